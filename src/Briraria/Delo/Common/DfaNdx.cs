/*
 * Builds a sorted index from key values to records held as IDirectFieldAccess, reading each key at
 * the positions a DirectFieldAccess supplies.
 */
using System;
using System.Collections.Generic;
using Search.Dictionary;

namespace Briraria.Delo.Common
{
	internal class DfaNdx
	{
		public string IndexName;
		internal SortedList<object, IDirectFieldAccess> _ndx;

		/// <summary>
		/// Keys come straight from pos1. Records with a null key are left out, and a repeated key
		/// makes SortedList.Add throw.
		/// </summary>
		public bool Build(List<EntityBase> buffer, DirectFieldAccess pke)
		{
			_ndx = new SortedList<object, IDirectFieldAccess>(buffer.Count);
			for (int i = 0; i != buffer.Count; i++)
			{
				var dfa = (IDirectFieldAccess)buffer[i];
				object key = dfa.vals[pke.pos1];
				if (key != null)
					_ndx.Add(key, dfa);
			}

			return true;
		}

		/// <summary>
		/// Uses DirectFieldAccess.Key, so when a second position is set the keys are strings such
		/// as "5 7".
		/// </summary>
		public bool BuildComposite(List<EntityBase> buffer, DirectFieldAccess pke)
		{
			_ndx = new SortedList<object, IDirectFieldAccess>(buffer.Count);
			for (int i = 0; i != buffer.Count; i++)
			{
				var dfa = (IDirectFieldAccess)buffer[i];
				object key = pke.Key(dfa);
				if (key != null)
					_ndx.Add(key, dfa);
			}

			return true;
		}


		/// <summary>
		/// Indexes the items of each record's nested list at position lev1list, not the records
		/// themselves, and uses the composite key only when pos2 is set.
		/// </summary>
		public bool Build1lev(List<EntityBase> buffer, DirectFieldAccess pke, int lev1list)
		{
			_ndx = new SortedList<object, IDirectFieldAccess>(buffer.Count);
			for (int i = 0; i != buffer.Count; i++)
			{
				var dfa = (IDirectFieldAccess)buffer[i];
				var list = (System.Collections.IList)dfa.vals[lev1list];
				for (int j = 0; j != list.Count; j++)
				{
					var lev1dfa = (IDirectFieldAccess)list[j];
					object key = pke.pos2 != Int32.MinValue ? pke.Key(lev1dfa) : lev1dfa.vals[pke.pos1];
					if (key != null)
						_ndx.Add(key, lev1dfa);
				}
			}

			return true;
		}
	}
}

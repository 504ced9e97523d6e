/*
 * Maps relation columns or property names to positions in a record's vals array through the EAD
 * lookup, and reads a one- or two-part key from those positions.
 */
using System;
using Search.Dictionary;

namespace Briraria.Delo.Common
{
	internal class DirectFieldAccess
	{
		private readonly EAD _ead;
		public bool IsComposite;
		/// <summary>
		/// int.MinValue marks a position that is not set; pos2 stays unset for single-column keys.
		/// </summary>
		public int pos1 = int.MinValue;
		public int pos2 = int.MinValue;

		private DirectFieldAccess(EAD ead)
		{
			_ead = ead;
		}

		/// <summary>
		/// With only pos1 set, the raw value is returned. With pos2 set, the two values are joined
		/// by a space, so 5 and 7 give "5 7".
		/// </summary>
		public object Key(IDirectFieldAccess dfa)
		{
			var value = dfa.vals[pos1];
			if (pos2 != Int32.MinValue)
			{
				value = String.Format("{0} {1}", value, dfa.vals[pos2]);
			}

			return value;
		}

		/// <summary>
		/// The first join condition sets pos1. Any later condition whose target column is not
		/// KIND_DOC sets pos2, and the last such condition wins. ForeignKey reads target columns,
		/// while FromRel reads source columns.
		/// </summary>
		public static DirectFieldAccess ForeignKey(EAD ead, Relation relation)
		{
			if (relation == null) return null;

			var dfa = new DirectFieldAccess(ead);

			for (int i = 0; i < relation.JoinConditions.Count; i++)
			{
				JoinCondition jc = relation.JoinConditions[i];
				if (i == 0)
					dfa.pos1 = dfa.FieldPos(jc.TargetColumn.Name);
				else
				{
					if (jc.TargetColumn.Name != "KIND_DOC")
					{
						dfa.pos2 = dfa.FieldPos(jc.TargetColumn.Name);
						dfa.IsComposite = true;
					}
				}
			}

			return dfa;
		}


		public static DirectFieldAccess FromRel(EAD ead, Relation relation)
		{
			if (relation == null) return null;

			var dfa = new DirectFieldAccess(ead);
			for (int i = 0; i < relation.JoinConditions.Count; i++)
			{
				JoinCondition jc = relation.JoinConditions[i];
				if (i == 0)
					dfa.pos1 = dfa.FieldPos(jc.SourceColumn.Name);
				else
				{
					if (jc.TargetColumn.Name != "KIND_DOC")
					{
						dfa.pos2 = dfa.FieldPos(jc.SourceColumn.Name);
						dfa.IsComposite = true;
					}
				}
			}

			return dfa;

		}

		int FieldPos(string name)
		{
			return _ead[name];
		}

		public static DirectFieldAccess FindPos(EAD ead, string propName)
		{
			var dfa = new DirectFieldAccess(ead);
			dfa.pos1 = dfa.FieldPos(propName);

			return dfa;
		}
	}
}

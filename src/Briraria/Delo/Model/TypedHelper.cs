/*
 * Helper bound to a request context and a typed entity. It finds the stored counterpart of a
 * proposed child by reference and tests whether selected fields changed.
 */
using System;
using System.Linq;

using Briraria.Delo.Common;

namespace Briraria.Delo.Model
{
	public class TypedHelper<T> : HelperBase, IEntityHelper where T : EntityBase
	{
		public RequestContextBase Context { get; set; }

		public T Entity { get; set; }

		/// <summary>
		/// Searches all nested children of the owner and returns the first whose reference matches
		/// the proposed entity, or null.
		/// </summary>
		public Tch FindChild<Tch>(Tch proposed, EntityBase originalOwner) where Tch : EntityBase
		{
			EntityBaseRef propRef = proposed.Ref;
			return originalOwner.Children<Tch>(true).FirstOrDefault(e => { return propRef.SameAs(e); });
		}

		public Tch FindChild<Tch>(Tch proposed) where Tch : EntityBase
		{
			EntityBaseRef propRef = proposed.Ref;
			return Entity.Children<Tch>(true).FirstOrDefault(e => { return propRef.SameAs(e); });
		}

		/// <summary>
		/// For an added entity, any listed field marked dirty counts as a change. Otherwise the
		/// proposed and original values are compared with object.Equals, so two nulls count as
		/// equal. An empty field list returns false.
		/// </summary>
		public bool IsFieldModified(EntityBase proposed, EntityBase original, params string[] testChange)
		{
			bool added = proposed._State == EntityStateEnum.Added;
			foreach (string item in testChange)
			{
				if (added)
				{
					if (proposed.IsDirty(item)) //если хоть одно поле изменено!
					{
						return true;
					}
				}
				else
				{
					if (!object.Equals(proposed[item], original[item]))
					{
						return true;
					}
				}
			}
			return false;
		}

	}
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Delo.Common
{
	/// <summary>
	/// Ссылка на сущность: значения первичного ключа по именам колонок.
	/// Refs are dictionary and cache keys, so Equals and GetHashCode follow SameAs.
	/// </summary>
	[Serializable]
	public abstract class EntityBaseRef
	{
		/// <summary>
		/// Key values by column name, case-insensitive, in the order they were set. Refs that keep
		/// their single key value themselves leave it null.
		/// </summary>
		protected Dictionary<string, object> _keys;

		protected EntityBaseRef()
		{
			_keys = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// keyCount is the capacity of _keys; 0 leaves _keys null.
		/// </summary>
		protected EntityBaseRef(int keyCount)
		{
			if (keyCount > 0)
				_keys = new Dictionary<string, object>(keyCount, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Значение ключевого поля; null when the name is not a key of this ref.
		/// </summary>
		public virtual object this[string keyName]
		{
			get { return _keys.TryGetValue(keyName, out var value) ? value : null; }
			protected set { _keys[keyName] = value; }
		}

		/// <summary>
		/// Имена ключевых полей
		/// </summary>
		public virtual string[] Keys => _keys.Keys.ToArray();

		/// <summary>
		/// Опции загрузки сущности по этой ссылке (EntityHelper.Load); null means the defaults.
		/// </summary>
		public LoadOptions LoadOptions { get; set; }

		/// <summary>
		/// Same ref type and equal values of every key.
		/// </summary>
		public virtual bool SameAs(EntityBaseRef other)
		{
			if (other == null || other.GetType() != GetType())
				return false;
			var keys = Keys;
			if (keys.Length != other.Keys.Length)
				return false;
			foreach (var key in keys)
				if (!Equals(this[key], other[key]))
					return false;
			return true;
		}

		/// <summary>
		/// The entity is of this ref's entity type and holds equal values in every key field.
		/// </summary>
		public virtual bool SameAs(EntityBase entity)
		{
			if (entity == null || entity.GetType() != GetEntityType())
				return false;
			foreach (var key in Keys)
				if (!Equals(this[key], entity[key]))
					return false;
			return true;
		}

		public virtual Type GetEntityType()
		{
			return EntitiesFactory.GetEntityType(GetType());
		}

		public virtual string GetEntityName()
		{
			return EntitiesFactory.GetEntityName(GetType());
		}

		/// <summary>
		/// Загрузить сущность по ссылке с её LoadOptions
		/// </summary>
		public T LoadEntity<T>() where T : EntityBase
		{
			return EntityHelper.Load<T>(this);
		}

		public override bool Equals(object obj)
		{
			return obj is EntityBaseRef other && SameAs(other);
		}

		/// <summary>
		/// Sum of the key values' hashes, so the order of the keys does not matter.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = GetType().GetHashCode();
			foreach (var key in Keys)
				hash = unchecked(hash + (this[key]?.GetHashCode() ?? 0));
			return hash;
		}

		/// <summary>
		/// "Name{k1 k2}", the key values joined by spaces as in a composite key string.
		/// </summary>
		public override string ToString()
		{
			return GetEntityName() + "{" + string.Join(" ", Keys.Select(key => this[key])) + "}";
		}
	}
}

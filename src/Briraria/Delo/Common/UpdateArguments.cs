using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Delo.Common
{
	/// <summary>
	/// Аргументы команды сохранения сущности: the entity's fields seen as named arguments, names
	/// case-insensitive, without the system fields. A value set here goes into the entity, so the
	/// output parameters of a save command (an identity key after an insert) reach the entity.
	/// Fields cannot be added or removed.
	/// </summary>
	internal class UpdateArguments : IDictionary<string, object>
	{
		private readonly EntityBase _entity;

		public UpdateArguments(EntityBase entity)
		{
			_entity = entity;
		}

		public object this[string key]
		{
			get { return _entity[key]; }
			set { _entity[key] = value; }
		}

		public ICollection<string> Keys => _entity.GetAttributesDictKeys(false).ToList();

		public ICollection<object> Values => Keys.Select(key => _entity[key]).ToList();

		public int Count => Keys.Count;

		public bool IsReadOnly => false;

		public bool ContainsKey(string key)
		{
			return _entity.TryGetValue(key, out _);
		}

		public bool TryGetValue(string key, out object value)
		{
			return _entity.TryGetValue(key, out value);
		}

		public bool Contains(KeyValuePair<string, object> item)
		{
			return _entity.TryGetValue(item.Key, out var value) && Equals(value, item.Value);
		}

		public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
		{
			foreach (var pair in this)
				array[arrayIndex++] = pair;
		}

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
		{
			foreach (var key in _entity.GetAttributesDictKeys(false))
				yield return new KeyValuePair<string, object>(key, _entity[key]);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void Add(string key, object value)
		{
			throw new NotSupportedException("Состав полей сущности не меняется через аргументы команды.");
		}

		public void Add(KeyValuePair<string, object> item)
		{
			Add(item.Key, item.Value);
		}

		public bool Remove(string key)
		{
			throw new NotSupportedException("Состав полей сущности не меняется через аргументы команды.");
		}

		public bool Remove(KeyValuePair<string, object> item)
		{
			return Remove(item.Key);
		}

		public void Clear()
		{
			throw new NotSupportedException("Состав полей сущности не меняется через аргументы команды.");
		}
	}
}

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using Briraria.Delo.Entities;

namespace Briraria.Delo.Common
{
	/// <summary>
	/// Карта полей типа сущности: имя поля -> позиция в EntityBase._values (без учёта регистра).
	/// Slots 0 and 1 are the system fields (_State, _DirtyFields); the type's public properties
	/// follow in declaration order from NextFldNum, except indexers, refs and those of EntityBase
	/// itself. A published map is never changed: RegisterAttrPos publishes a longer copy, so an
	/// older map of a type is always a prefix of the newer one.
	/// </summary>
	internal class EAD : Dictionary<string, int>
	{
		private static readonly ConcurrentDictionary<Type, EAD> _all = new ConcurrentDictionary<Type, EAD>();
		private static readonly object _lock = new object();

		/// <summary>
		/// Тип сущности
		/// </summary>
		internal readonly Type et;

		/// <summary>
		/// Имена полей по позициям
		/// </summary>
		internal readonly List<string> _Names;

		/// <summary>
		/// Позиции дочерних списков (свойства типа List&lt;X_Entity&gt;), создаваемых в InitValues
		/// </summary>
		internal readonly List<int> _Creators;

		/// <summary>
		/// Конструкторы списков, по одному на позицию из _Creators
		/// </summary>
		private readonly List<Func<object>> _listCtors;

		/// <summary>
		/// Конструктор сущности без параметров
		/// </summary>
		internal readonly Func<object> Ctor;

		/// <summary>
		/// Column plan of the last load of this type; DfaFillHelper checks it and replaces it.
		/// </summary>
		internal DfaDBreader Reader;

		private EAD(Type type) : base(StringComparer.OrdinalIgnoreCase)
		{
			et = type;
			_Names = new List<string>();
			_Creators = new List<int>();
			_listCtors = new List<Func<object>>();
			foreach (var name in EntityBase.SystemAttrubuteNames)
				AddName(name);

			foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
			{
				if (p.DeclaringType == typeof(EntityBase) || p.DeclaringType == typeof(CompositePKEntityBase)
					|| p.GetIndexParameters().Length != 0
					|| typeof(EntityBaseRef).IsAssignableFrom(p.PropertyType)
					|| ContainsKey(p.Name))
					continue;
				// Child lists are created with the entity, so a new record has empty lists.
				if (typeof(IList).IsAssignableFrom(p.PropertyType) && p.PropertyType.GetConstructor(Type.EmptyTypes) != null)
				{
					_Creators.Add(Count);
					_listCtors.Add(CtorFactory.NoArgExp(p.PropertyType));
				}
				AddName(p.Name);
			}

			if (!type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
				Ctor = CtorFactory.NoArgExp(type);
		}

		private EAD(EAD source) : base(source, StringComparer.OrdinalIgnoreCase)
		{
			et = source.et;
			_Names = new List<string>(source._Names);
			_Creators = source._Creators;
			_listCtors = source._listCtors;
			Ctor = source.Ctor;
		}

		private void AddName(string name)
		{
			Add(name, _Names.Count);
			_Names.Add(name);
		}

		/// <summary>
		/// Позиция поля или -1
		/// </summary>
		internal int FindPos(string attrName)
		{
			return TryGetValue(attrName, out int pos) ? pos : -1;
		}

		/// <summary>
		/// Новый массив значений: Count slots, the child lists created, the rest null.
		/// </summary>
		internal object[] InitValues()
		{
			var values = new object[Count];
			for (int i = 0; i < _Creators.Count; i++)
				values[_Creators[i]] = _listCtors[i]();
			return values;
		}

		/// <summary>
		/// Current map of the type; a type not registered yet is registered now.
		/// </summary>
		internal static EAD GetEAD(Type type)
		{
			return _all.TryGetValue(type, out var ead) ? ead : Register(type);
		}

		/// <summary>
		/// Builds the map of the type once; a type already registered keeps its map.
		/// </summary>
		internal static EAD Register(Type type)
		{
			return _all.GetOrAdd(type, t => new EAD(t));
		}

		/// <summary>
		/// Добавляет поле в карту типа. Returns the current map of the type holding the name: the
		/// one already published if another record added it, else a copy with the name appended.
		/// </summary>
		internal static EAD RegisterAttrPos(EAD ead, string attrName)
		{
			lock (_lock)
			{
				var current = GetEAD(ead.et);
				if (current.ContainsKey(attrName))
					return current;
				var result = new EAD(current);
				result.AddName(attrName);
				_all[ead.et] = result;
				return result;
			}
		}
	}
}

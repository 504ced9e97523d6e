/*
 * Provides typed single-key references to entities, keyed by an int, long or string Value, along
 * with a helper that turns reader rows into such references. Each closed reference type caches its
 * entity name, key column names and ToString format from EntitiesFactory in its static
 * constructor. EntityRefFillHelper inspects the columns once, on the first row, to decide which
 * key position each column fills and how its value is converted. It then builds one reference per
 * row through CtorFactory and appends it to the caller's list.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Text;
using Briraria.Delo.Utils;
using System.Collections.Generic;
using System.Reflection;

namespace Briraria.Delo.Common
{
	/// <summary>
	/// References an entity of type T by a single int key. base(0) is passed, the key itself is
	/// held in Value, and the indexer returns Value for any key name.
	/// </summary>
	[Serializable]
	public abstract class EntityIntRef<T> : EntityBaseRef, System.Runtime.Serialization.IDeserializationCallback where T : EntityBase
	{
		protected EntityIntRef(int value) : base(0)
		{
			Value = value;
		}

		public override object this[string keyName]
		{
			get { return Value; }
			protected set { Value = (int)value; }
		}

		protected int Value{ get; set;}

		#region IDeserializationCallback Members

		/// <summary>
		/// A reference deserialized from the base class's key dictionary has _keys set. The first
		/// value of that dictionary becomes Value and the dictionary is dropped, so afterwards only
		/// Value carries the key.
		/// </summary>
		void System.Runtime.Serialization.IDeserializationCallback.OnDeserialization(object sender)
		{
			if (_keys != null)
			{
				_keys.OnDeserialization(this);
				Value = (int)_keys.Values.First();
				_keys = null;
			}
		}

		#endregion
		
		public override bool SameAs(EntityBaseRef other)
		{
			var o = other as EntityIntRef<T>;
			return o != null && Value == o.Value;
		}

		/// <summary>
		/// Matches only when the entity's exact type is T and its first key value, boxed, equals
		/// Value. int.Equals(object) is false for a boxed long, so the entity must expose its key
		/// as an int.
		/// </summary>
		public override bool SameAs(EntityBase otherEntity)
		{
			return (otherEntity.GetType() == GetEntityType()) 
				&& Value.Equals(otherEntity[Keys[0]]);
		}

		private static string _EntityName;
		private static string[] _Keys;
		public override string[] Keys => _Keys;

		public T Entity => this.LoadEntity<T>();
		public override Type GetEntityType()
		{
			return typeof(T);
		}
		public override string GetEntityName()
		{
			return _EntityName;
		}

		/// <summary>
		/// Runs once for each closed T. The format doubles the braces, so for an entity name Foo
		/// and a Value of 42, ToString yields Foo{42}.
		/// </summary>
		static EntityIntRef()
		{
			_EntityName = EntitiesFactory.GetEntityName(typeof(T));
			_Format = _EntityName + "{{{0}}}";
			_Keys = EntitiesFactory.GetPrimaryKeyInfo(typeof(T))
				.Select(r => r.Name).ToArray();
		}

		private static string _Format;
		public override string ToString()
		{
            return string.Format(_Format, Value);
		}

		/// <summary>
		/// The hash depends only on Value, which agrees with SameAs(EntityBaseRef) comparing only
		/// Value.
		/// </summary>
		public override int GetHashCode()
		{
			return 851 + Value.GetHashCode();
		}
	}

	/// <summary>
	/// Follows the same design as EntityIntRef with a long key. The indexer setter goes through
	/// Convert.ToInt64, so any convertible number is accepted.
	/// </summary>
	[Serializable]
	public abstract class EntityLongRef<T> : EntityBaseRef, System.Runtime.Serialization.IDeserializationCallback where T : EntityBase
	{
		protected EntityLongRef(long value) : base(0)
		{
			Value = value;
		}
		public override object this[string keyName]
		{
			get { return Value; }
			protected set { Value = Convert.ToInt64(value); }
		}

		protected long Value{ get; set;}

		#region IDeserializationCallback Members
		void System.Runtime.Serialization.IDeserializationCallback.OnDeserialization(object sender)
		{
			if (_keys != null)
			{
				_keys.OnDeserialization(this);
				Value = (long)_keys.Values.First();
				_keys = null;
			}
		}

		#endregion
		
		public override bool SameAs(EntityBaseRef other)
		{
			var o = other as EntityLongRef<T>;
			return o != null && Value == o.Value;
		}

		/// <summary>
		/// long.Equals(object) needs a boxed long, so an entity that exposes its key as an int
		/// never matches.
		/// </summary>
		public override bool SameAs(EntityBase otherEntity)
		{
			return (otherEntity.GetType() == GetEntityType()) 
				&& Value.Equals(otherEntity[Keys[0]]);
		}

		private static string _EntityName;
		private static string[] _Keys;
		public override string[] Keys => _Keys;

		public T Entity => this.LoadEntity<T>();
		public override Type GetEntityType()
		{
			return typeof(T);
		}
		public override string GetEntityName()
		{
			return _EntityName;
		}
		
        static EntityLongRef()
		{
			_EntityName = EntitiesFactory.GetEntityName(typeof(T));
			_Format = _EntityName + "{{{0}}}";
			_Keys = EntitiesFactory.GetPrimaryKeyInfo(typeof(T))
				.Select(r => r.Name).ToArray();
		}

		
		private static string _Format;
		public override string ToString()
		{
            return string.Format(_Format, Value);
		}

		public override int GetHashCode()
		{
			return 851 + Value.GetHashCode();
		}
	}

	/// <summary>
	/// Follows the same design with a string key, which may be null.
	/// </summary>
	[Serializable]
	public abstract class EntityStringRef<T> : EntityBaseRef, System.Runtime.Serialization.IDeserializationCallback where T : EntityBase
	{
		protected EntityStringRef(string value) : base(0)
		{
			Value = value;
		}

		public override object this[string keyName]
		{
			get { return Value; }
			protected set { Value = (string)value; }
		}

		protected string Value{ get; set;}

		#region IDeserializationCallback Members

		void System.Runtime.Serialization.IDeserializationCallback.OnDeserialization(object sender)
		{
			if (_keys != null)
			{
				_keys.OnDeserialization(this);
				Value = (string)_keys.Values.First();
				_keys = null;
			}
		}

		#endregion

		public override bool SameAs(EntityBaseRef other)
		{
			var o = other as EntityStringRef<T>;
			return o != null && Value == o.Value;
		}

		public override bool SameAs(EntityBase otherEntity)
		{
			return (otherEntity.GetType() == GetEntityType()) 
				&& Value.Equals(otherEntity[Keys[0]]);
		}

		private static string _EntityName;
		private static string[] _Keys;
		public override string[] Keys => _Keys;

		public T Entity => this.LoadEntity<T>();
		public override Type GetEntityType()
		{
			return typeof(T);
		}
		public override string GetEntityName()
		{
			return _EntityName;
		}

		static EntityStringRef()
		{
			_EntityName = EntitiesFactory.GetEntityName(typeof(T));
			_Format = _EntityName + "{{{0}}}";
			_Keys = EntitiesFactory.GetPrimaryKeyInfo(typeof(T))
				.Select(r => r.Name).ToArray();
		}

		private static string _Format;
		public override string ToString()
		{
            return string.Format(_Format, Value);
		}

		public override int GetHashCode()
		{
			// A null Value hashes like a boxed 0, which gives 851.
			return 851 + (Value ?? (object)0).GetHashCode();
		}
	}
	#nullable enable
	/// <summary>
	/// Appends to the caller's list one reference of _entityRefType per reader row, created through
	/// CtorFactory from that row's key values.
	/// </summary>
	public class EntityRefFillHelper
	{
		private AssemblyName _entitiesAssemblyName;
		private Type _entityRefType;
		private System.Collections.IList _buffer;

		public EntityRefFillHelper(System.Collections.IList buffer, Type entityRefType)
		{
			_buffer = buffer;
			_entityRefType = entityRefType;
			_entitiesAssemblyName = new AssemblyName(_entityRefType.Assembly.FullName);
		}
		public void TakeResult(System.Data.Common.DbDataReader reader, string[] names)
		{
			Load(reader, names);
			AppTrace.Verbose("Загружены данные: {0}", this);
		}

		public override string ToString()
		{
			var sb = new StringBuilder();
			foreach (EntityBaseRef r in _buffer)
			{
				sb.AppendLine(r.ToString());
			}
			return sb.ToString();
		}

		/// <summary>
		/// argPos maps each reader column to its index in the key argument array, or to -1 for a
		/// skipped column. SW holds the conversion code for each column, and argLen is the number
		/// of key columns.
		/// </summary>
		internal class ReaderInfo
		{
			internal int argLen;
			internal int[]? argPos;
			internal int[]? SW;
			internal const int SW_ORIG = 0;
			internal const int SW_INT = 1;
			internal const int SW_DEC = 2;
			internal const int SW_INT16 = 3;
			internal const int SW_INT64 = 4;
		}

		/// <summary>
		/// The column layout is read once, on the first row, and reused for every following row. An
		/// empty result adds nothing.
		/// </summary>
		private void Load(System.Data.Common.DbDataReader reader, string[] names)
		{
			ReaderInfo? ri = null;
			bool isFirst = true;
			while (reader.Read())
			{
				if (isFirst)
				{
					ri = PrepareReaderInfo(reader, _entityRefType);
					isFirst = false;
				}
				EntityBaseRef e = CreateEntityRef(reader, _entityRefType, ri!);
				_buffer.Add(e);
			}
		}
		/// <summary>
		/// Key positions are taken in reader order, so the first column that is not skipped fills
		/// key 0, the next fills key 1, and so on. The conversion is picked by the first rule that
		/// matches. A declared key type of long or int wins first, then an ISN_ or ISL_ column name
		/// means long. After that the reader type decides: long or decimal becomes int or decimal
		/// according to EntitiesFactory.DecimalIsInt, short and bool become int, and string,
		/// DateTime, int and byte[] pass through unchanged. Any other type throws.
		/// </summary>
		private ReaderInfo PrepareReaderInfo(DbDataReader rdr, Type entityRefType)
		{
			var refKeyCols = EntitiesFactory.GetPrimaryKeyInfo(entityRefType);
			ReaderInfo ri = new ReaderInfo() 
			{
				argLen = refKeyCols.Length,
				argPos = new int[rdr.FieldCount],
				SW = new int[rdr.FieldCount],
			};
			int ac = 0;
			for (int i = 0; i < rdr.FieldCount; i++)
			{
				string fname = rdr.GetName(i);
				if (string.IsNullOrEmpty(fname))
				{
					throw AppTrace.Err("Имя колонки в результате не может быть пустой строкой.");
				}
				// DONT_LOAD__ columns can travel with the result without filling any key.
				if (fname.StartsWith("DONT_LOAD__", StringComparison.OrdinalIgnoreCase))
				{
					ri.argPos[i] = -1;
					continue;
				}
				// Extra columns are logged and then skipped like DONT_LOAD__ ones, since the key
				// has no position for them.
				if (ac >= ri.argLen)
				{
					AppTrace.Err("EntityRefFillHelper. лишняя колонка результата {0}.{1}",
						entityRefType.FullName, fname);
					ri.argPos[i] = -1;
					continue;
				}
				ri.argPos[i] = ac++;
				Type srcType = refKeyCols[ri.argPos[i]].DataType;
				Type dataType = rdr.GetFieldType(i);

				if (srcType == typeof(long))
				{
					ri.SW[i] = ReaderInfo.SW_INT64;
				}
				else if (srcType == typeof(int))
				{
					ri.SW[i] = ReaderInfo.SW_INT;
				}
				else if (fname.StartsWith("ISN_", StringComparison.OrdinalIgnoreCase))
				{
					ri.SW[i] = ReaderInfo.SW_INT64;
				}
				else if (fname.StartsWith("ISL_", StringComparison.OrdinalIgnoreCase))
				{
					ri.SW[i] = ReaderInfo.SW_INT64;
				}
				else if (dataType == typeof(long))
				{
					if (EntitiesFactory.DecimalIsInt(entityRefType.FullName, rdr, i))
					{
						ri.SW[i] = ReaderInfo.SW_INT;
					}
					else
					{
						ri.SW[i] = ReaderInfo.SW_DEC;
					}
				}
				else if (dataType == typeof(string) || dataType == typeof(DateTime)
					|| dataType == typeof(int) || dataType == typeof(long) || dataType == typeof(byte[]))
				{
					ri.SW[i] = ReaderInfo.SW_ORIG;
				}
				else if (dataType == typeof(decimal))
				{
					if (EntitiesFactory.DecimalIsInt(entityRefType.FullName, rdr, i))
					{
						ri.SW[i] = ReaderInfo.SW_INT;
					}
					else
					{
						ri.SW[i] = ReaderInfo.SW_DEC;
					}
				}
				else if (dataType == typeof(short) || dataType == typeof(bool))
				{
					ri.SW[i] = ReaderInfo.SW_INT;
				}
				else
				{
					throw AppTrace.Err("Не поддерживаемый в системе тип данных. {0}, ({1})"
						, dataType.FullName, entityRefType.FullName);
				}
			}
			return ri;
		}



		/// <summary>
		/// A single non-null column that fills a key takes a shortcut. A long code calls the
		/// constructor with one long, and a passed-through string calls it with that string.
		/// Otherwise, and for a null value, an argument array of argLen entries is built, with null
		/// left where a column is DBNull or skipped.
		/// </summary>
		private static EntityBaseRef CreateEntityRef(System.Data.Common.DbDataReader rdr, Type entityRefType, ReaderInfo ri)
		{
			if (rdr.FieldCount == 1 && !rdr.IsDBNull(0))
			{
				int argPos = ri.argPos![0];
				if (argPos >= 0)
				{
					if (ri.SW![0] == ReaderInfo.SW_INT64)
					{
						return CtorFactory.Create<EntityBaseRef>(entityRefType, Convert.ToInt64(rdr.GetValue(0)));
					}
					if (ri.SW[0] == ReaderInfo.SW_ORIG && rdr.GetValue(0) is string s)
					{
						return CtorFactory.Create<EntityBaseRef>(entityRefType, s);
					}
				}
			}

			// For example, columns DONT_LOAD__X and ISN_DOC with a one-part key give argPos [-1,
			// 0]. Two columns rule out the shortcut, and args[0] becomes the second column
			// converted to long.
			object[] args = new object[ri.argLen];
			for (int c = 0; c < rdr.FieldCount; c++)
			{
				int argPos = ri.argPos![c];
				if (rdr.IsDBNull(c) || argPos < 0)
					continue;

				switch (ri.SW![c])
				{
					case ReaderInfo.SW_ORIG:
						args[argPos] = rdr.GetValue(c);
						break;
					case ReaderInfo.SW_DEC:
						args[argPos] = Convert.ToDecimal(rdr.GetValue(c));
						break;
					case ReaderInfo.SW_INT:
					// SW_INT16 is converted the same way as SW_INT.
					case ReaderInfo.SW_INT16:
						args[argPos] = Convert.ToInt32(rdr.GetValue(c));
						break;
					case ReaderInfo.SW_INT64:
						args[argPos] = Convert.ToInt64(rdr.GetValue(c));
						break;
				}
			}
			return CtorFactory.Create<EntityBaseRef>(entityRefType, args);
		}
	}
#nullable disable
}

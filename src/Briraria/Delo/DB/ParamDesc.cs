/*
 * Describes one command parameter as immutable data: name, optional API alias, data type,
 * parameter kind, size, source row version and a default value kept as text, which GetDefaultValue
 * parses into the parameter's data type.
 */
using System;
using System.Data;
using System.Globalization;

namespace Briraria.Delo.DB
{
	public class ParamDesc
	{
		public readonly string Name;
		public readonly string ApiAlias;
		public readonly DataType DataType;
		public readonly ParamType ParamType;
		public readonly int Size;
		public readonly DataRowVersion SourceVersion;
		public readonly string DefaultValue;

		public ParamDesc(string name, string alias, DataType dataType, ParamType paramType, int size, DataRowVersion rowver, string defaultValue)
		{
			Name = name;
			ApiAlias = alias;
			DataType = dataType;
			ParamType = paramType;
			Size = size;
			SourceVersion = rowver;
			DefaultValue = defaultValue;
			// The default is parsed once and the result discarded, so an unparseable default, or
			// one on Bin or Blob, throws while the descriptor is built.
			if (DefaultValue != null) GetDefaultValue();
		}

		public ParamDesc(string name, DataType dataType, ParamType paramType, int size, DataRowVersion rowver, string defaultValue) :
			this(name, null, dataType, paramType, size, rowver, defaultValue) { }

		/// <summary>
		/// Constructors without a default use DataRowVersion.Default and no default value; the
		/// shortest pass a null alias and size 0.
		/// </summary>
		public ParamDesc(string name, string alias, DataType dataType, ParamType paramType, int size)
		{
			Name = name;
			ApiAlias = alias;
			DataType = dataType;
			ParamType = paramType;
			Size = size;
			SourceVersion = DataRowVersion.Default;
			DefaultValue = null;
		}

		public ParamDesc(string name, DataType dataType, ParamType paramType, int size) :
			this(name, null, dataType, paramType, size) { }

		public ParamDesc(string name, DataType dataType, ParamType paramType) :
			this(name, null, dataType, paramType, 0) { }

		public override string ToString()
		{
			return string.Format("Описание параметра: {{название {{{0}}}, тип {{{1}}}, тип данных {{{2}}}, размер {{{3}}}, версия {{{4}}}}}", Name, ParamType, DataType, Size, SourceVersion);
		}

		public object GetDefaultValue()
		{
			if (DefaultValue == null) throw DBTrace.Err("Параметр не имеет значения по умолчанию. ParamName = '{0}'", Name);
			// The literal [null] yields a database NULL whatever the data type.
			if (DefaultValue == "[null]") return DBNull.Value;
			switch (DataType)
			{
				// The invariant culture is used, so a decimal default is written as 12.5 on any
				// machine locale.
				case DataType.Date: return Convert.ToDateTime(DefaultValue, CultureInfo.InvariantCulture);
				case DataType.Decimal: return Convert.ToDecimal(DefaultValue, CultureInfo.InvariantCulture);
				case DataType.Int: return Convert.ToInt32(DefaultValue, CultureInfo.InvariantCulture);
				case DataType.Long: return Convert.ToInt64(DefaultValue, CultureInfo.InvariantCulture);
				case DataType.Clob:
				case DataType.String: return DefaultValue;
				default: throw DBTrace.Err("Использование параметра по умолчанию не поддерживается для данного типа данных. DataType = '{0}'", DataType);
			}
		}
	}
}

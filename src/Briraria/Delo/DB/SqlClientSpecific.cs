/*
 * Implements ProviderSpecific for SQL Server through Microsoft.Data.SqlClient. It maps data types
 * to SqlDbType, binds values under null and integer-width rules, reads output values back, tags
 * known server errors, and creates connections or clears their pool. The command hooks are empty,
 * so execution uses only the base defaults.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Briraria.Delo.DB
{
	internal class SqlClientSpecific : ProviderSpecific
	{
		public const string PROVIDER_NAME = "Microsoft.Data.SqlClient";

		public override void SetParamDataType(DbParameter prm, DataType dataType)
		{
			// The cast throws InvalidCastException for another provider's parameter; an unlisted
			// DataType is reported through DBTrace.Err.
			var sqlPrm = (SqlParameter)prm;
			switch (dataType)
			{
				case DataType.Bin:
					sqlPrm.SqlDbType = SqlDbType.VarBinary;
					break;
				case DataType.Blob:
					sqlPrm.SqlDbType = SqlDbType.Image;
					break;
				case DataType.Clob:
					sqlPrm.SqlDbType = SqlDbType.Text;
					break;
				case DataType.Date:
					sqlPrm.SqlDbType = SqlDbType.DateTime;
					break;
				case DataType.Decimal:
					sqlPrm.SqlDbType = SqlDbType.Decimal;
					break;
				case DataType.Int:
					sqlPrm.SqlDbType = SqlDbType.Int;
					break;
				case DataType.Long:
					sqlPrm.SqlDbType = SqlDbType.BigInt;
					break;
				case DataType.String:
					sqlPrm.SqlDbType = SqlDbType.VarChar;
					break;
				default:
					throw DBTrace.Err("SqlClientSpecific. Invalid dataType '{0}'", dataType);
			}
		}

		public override void SetParamDataType(DbParameter prm, Type dataType)
		{
			var sqlPrm = (SqlParameter)prm;
			// Only DateTime and decimal get their own type; every other CLR type, int included, is
			// sent as VarChar.
			if (dataType == typeof(DateTime))
				sqlPrm.SqlDbType = SqlDbType.DateTime;
			else if (dataType == typeof(decimal))
				sqlPrm.SqlDbType = SqlDbType.Decimal;
			else
				sqlPrm.SqlDbType = SqlDbType.VarChar;
		}

		public override void SetParamValue(DbParameter prm, object value)
		{
			var sqlPrm = (SqlParameter)prm;
			// null and DBNull become DBNull.Value; the next branch does the same for an empty
			// string on a String or AnsiString parameter.
			if (value == null || value is DBNull)
			{
				sqlPrm.Value = DBNull.Value;
			}
			else if ((sqlPrm.DbType == DbType.String || sqlPrm.DbType == DbType.AnsiString) && value is "")
			{
				sqlPrm.Value = DBNull.Value;
			}
			else if (sqlPrm.DbType == DbType.Int32 && value is long)
			{
				// A long on an Int32 parameter widens the parameter to BigInt instead of being
				// converted, e.g. 5L is sent as bigint 5; the parameter keeps this type for later
				// values.
				sqlPrm.SqlDbType = SqlDbType.BigInt;
				sqlPrm.DbType = DbType.Int64;
				sqlPrm.Value = value;
			}
			else if (sqlPrm.DbType == DbType.Int32 && !(value is int))
			{
				// Other non-int values are converted, e.g. 3m becomes 3; a value too large for
				// Int32, such as 5000000000m, gives a warning and is sent as BigInt.
				try
				{
					sqlPrm.Value = Convert.ToInt32(value);
				}
				catch (OverflowException)
				{
					DBTrace.Warn("Поданое значение параметра {0} не может быть сконвертировано в int32.", sqlPrm.ParameterName ?? string.Empty);
					sqlPrm.SqlDbType = SqlDbType.BigInt;
					sqlPrm.DbType = DbType.Int64;
					sqlPrm.Value = Convert.ToInt64(value);
				}
			}
			else
			{
				sqlPrm.Value = value;
			}
		}

		public override void CleanupExecute()
		{
		}

		public override void CommandCreated(DbCommand command, CmdDesc desc)
		{
		}

		public override void CommandPrepared(DbCommand command, CmdDesc desc)
		{
		}

		public override string ParamPrefix
		{
			get { return "@"; }
		}

		public override void SetCommandAttributes(DbCommand comm)
		{
		}

		protected override object GetParameterValue(DbParameter prm, ParamDesc pd)
		{
			object res;
			if (prm.Value == DBNull.Value)
				res = null;
			else if (pd.DataType == DataType.Long)
				res = Convert.ToInt64(prm.Value);
			else if (pd.DataType == DataType.Int)
			{
				// An Int output that does not fit in Int32 comes back as a long after a warning,
				// so callers may get either int or long.
				try
				{
					res = Convert.ToInt32(prm.Value);
				}
				catch (OverflowException)
				{
					DBTrace.Warn("Возвращаемое значение параметра {0} не может быть сконвертировано в int32.", pd.Name);
					res = Convert.ToInt64(prm.Value);
				}
			}
			else
				res = prm.Value;
			return res;
		}

		/// <summary>
		/// Обогащает исключение информацией (если исключение получено от СУБД и мы знаем как его обработать)
		/// </summary>
		public override void EnrichException(Exception exception)
		{
			if (!(exception is SqlException sqlException))
				return;

			// Only one of these numbers can match, so at most one DBExceptionInfo is stored; 50000
			// takes the first error's message as the user message.
			if (sqlException.Number == 50000)
				sqlException.Data[DBExceptionInfo.COMMON_DB_EXCEPTION_INFO] = new DBExceptionInfo { IsDeloLogic = true, UserMessage = sqlException.Errors[0].Message };

			if (sqlException.Number == 547)
				sqlException.Data[DBExceptionInfo.COMMON_DB_EXCEPTION_INFO] = new DBExceptionInfo { IsForeignKey = true };

			if (sqlException.Number == 2627)
				sqlException.Data[DBExceptionInfo.COMMON_DB_EXCEPTION_INFO] = new DBExceptionInfo { IsPrimaryKey = true };
		}

		/// <summary>
		/// Создает DbConnection для провайдера данных
		/// </summary>
		public static DbConnection CreateConnection()
		{
			return new SqlConnection();
		}

		/// <summary>
		/// Очищает пул соединений
		/// </summary>
		public static void ClearPool(DbConnection conn)
		{
			// as gives null for a connection of another type, and that null is what gets passed to
			// ClearPool.
			SqlConnection.ClearPool(conn as SqlConnection);
		}
	}
}

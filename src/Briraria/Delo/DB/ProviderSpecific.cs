/*
 * Gives each supported ADO.NET provider one common surface. The static helpers choose the concrete
 * subclass, build a bare connection, or clear a pool, based on a connection's runtime type name or
 * a provider name string. Instances wrap command execution and parameter handling. Execution
 * defaults are virtual, but parameter typing, value binding, output reading, error enrichment and
 * the command hooks are abstract and come from the subclass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Briraria.Delo.DB
{
#pragma warning disable CA1711 // Identifiers should not have incorrect suffix

	internal abstract class ProviderSpecific
#pragma warning restore CA1711 // Identifiers should not have incorrect suffix
	{
		/// <summary>
		/// Определяет поставщика
		/// </summary>
		public static ProviderSpecific Create(DbConnection conn)
		{
			// Matches by prefix of the full type name, so Microsoft.Data.SqlClient.SqlConnection
			// selects the SQL client subclass; an unmatched type ends in the exception below.
			string cName = conn.GetType().FullName;

			if (cName.StartsWith(SqlClientSpecific.PROVIDER_NAME))
				return new SqlClientSpecific();

			if (cName.StartsWith(OracleDataProviderSpecific.PROVIDER_NAME))
				return new OracleDataProviderSpecific();

			if (cName.StartsWith(NpgsqlSpecific.PROVIDER_NAME))
				return new NpgsqlSpecific();

			throw DBTrace.Err("Попытка создания команды для неподдерживаемого провайдера данных '{0}'", cName);
		}

		public static DbConnection CreateConnection(string providerName)
		{
			// Unlike Create, this needs an exact, case-sensitive match with a PROVIDER_NAME
			// constant, not a prefix.
			switch (providerName)
			{
				case SqlClientSpecific.PROVIDER_NAME:
					return SqlClientSpecific.CreateConnection();
				case OracleDataProviderSpecific.PROVIDER_NAME:
					return OracleDataProviderSpecific.CreateConnection();
				case NpgsqlSpecific.PROVIDER_NAME:
					return NpgsqlSpecific.CreateConnection();
			}
			throw DBTrace.Err("Не поддерживаемый провайдер данных '{0}'", providerName);
		}

		/// <summary>
		/// Очистка пула указанного соединения
		/// </summary>
		public static void ClearConnectionPool(DbConnection conn)
		{
			// Uses the same prefix dispatch as Create; each branch returns at once, so the final
			// error is reached only for an unknown type.
			string cName = conn.GetType().FullName;

			if (cName.StartsWith(SqlClientSpecific.PROVIDER_NAME))
			{
				SqlClientSpecific.ClearPool(conn);
				return;
			}

			if (cName.StartsWith(OracleDataProviderSpecific.PROVIDER_NAME))
			{
				OracleDataProviderSpecific.ClearPool(conn);
				return;
			}

			if (cName.StartsWith(NpgsqlSpecific.PROVIDER_NAME))
			{
				NpgsqlSpecific.ClearPool(conn);
				return;
			}

			throw DBTrace.Err("Попытка создания команды для неподдерживаемого провайдера данных '{0}'", cName);
		}

		public virtual void Dispose() { }

		public virtual void ResultFetched() { }

		public virtual DbDataReader ExecuteReader(DbCommand command, CmdDesc desc)
		{
			// SequentialAccess makes the reader give out the columns of a row strictly in order,
			// so callers must not go back to an earlier column; subclasses may override this.
			return command.ExecuteReader(CommandBehavior.SequentialAccess);
		}

		public virtual int ExecuteNonQuery(DbCommand command, CmdDesc desc)
		{
			return command.ExecuteNonQuery();
		}

		public virtual object ExecuteScalar(DbCommand command, CmdDesc desc)
		{
			return command.ExecuteScalar();
		}

		public abstract void SetParamDataType(DbParameter prm, DataType dataType);

		public abstract void SetParamDataType(DbParameter prm, Type dataType);

		public abstract void SetParamValue(DbParameter prm, object value);

		public abstract void CleanupExecute();

		public abstract void CommandCreated(DbCommand command, CmdDesc desc);

		public abstract void CommandPrepared(DbCommand command, CmdDesc desc);

		public abstract string ParamPrefix { get; }

		public abstract void SetCommandAttributes(DbCommand command);

		public virtual object GetParameterValue(DbCommand command, ParamDesc pd)
		{
			// Finds the command's parameter by pd.Name and lets the subclass convert its value.
			return GetParameterValue(command.Parameters[pd.Name], pd);
		}

		protected abstract object GetParameterValue(DbParameter prm, ParamDesc pd);

		/// <summary>
		/// Конвертация object в string
		/// </summary>
		public virtual string GetIncString(object value)
		{
			// null gives an empty string, a string comes back unchanged, and anything else uses
			// its own ToString.
			if (value == null)
				return string.Empty;
			if (value is string x)
				return x;
			return value.ToString();
		}

		public virtual IEnumerable<DbParameter> TraceDbParms(DbCommand command)
		{
			// OfType filters lazily, so the parameters are read when the caller enumerates the
			// result, not here.
			return command.Parameters.OfType<DbParameter>();
		}

		/// <summary>
		/// Обогащает исключение информацией (если исключение получено от СУБД и мы знаем как его обработать)
		/// </summary>
		public abstract void EnrichException(Exception exception);
	}
}

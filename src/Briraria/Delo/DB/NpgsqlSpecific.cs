/*
 * Adapts the shared database layer to PostgreSQL through Npgsql: it maps abstract types and values
 * onto Npgsql parameters, converts returned values back, and tags PostgreSQL errors with
 * DBExceptionInfo. For a procedure with result names, CommandCreated adds refcursor parameters,
 * CommandPrepared opens a read-committed transaction when none is attached, and ExecuteReader runs
 * the procedure and rewrites the command into FETCH ALL statements. ResultFetched commits that
 * transaction and Dispose rolls back one still held. Parameters dropped by the rewrite live on in
 * a snapshot that parameter reads and tracing use.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NpgsqlTypes;
using Npgsql;

namespace Briraria.Delo.DB
{
	internal class NpgsqlSpecific: ProviderSpecific
	{
		public const string PROVIDER_NAME = "Npgsql";

		/// <summary>
		/// Transaction opened by CommandPrepared; it stays open while cursors are read and is
		/// cleared only after ResultFetched commits it.
		/// </summary>
		private DbTransaction _tx = null;
		/// <summary>
		/// Filled once by SaveParameters before the command's parameters are cleared; once set,
		/// GetParameterValue and TraceDbParms read from it instead of the command.
		/// </summary>
		private IList<NpgsqlParameter> _savedParameters;

		public override void SetParamDataType(DbParameter prm, DataType dataType)
		{
			var p = ((NpgsqlParameter)prm);
			switch (dataType)
			{
				case DataType.Bin: p.NpgsqlDbType = NpgsqlDbType.Bytea; break;
				case DataType.Blob: p.NpgsqlDbType = NpgsqlDbType.Bytea; break;
				case DataType.Clob: p.NpgsqlDbType = NpgsqlDbType.Text; break;
				case DataType.Date: p.NpgsqlDbType = NpgsqlDbType.Timestamp; break;
				case DataType.Decimal: p.NpgsqlDbType = NpgsqlDbType.Numeric; break;
				case DataType.Int: p.NpgsqlDbType = NpgsqlDbType.Integer; break;
				case DataType.Long: p.NpgsqlDbType = NpgsqlDbType.Bigint; break;
				case DataType.String: p.NpgsqlDbType = NpgsqlDbType.Varchar; break;
				default: throw DBTrace.Err("NpgsqlSpecific. Invalid dataType '{0}'", dataType);
			}
		}

		/// <summary>
		/// int and long share the numeric mapping with decimal, so SetParamValue later passes such
		/// values through Convert.ToDecimal.
		/// </summary>
		public override void SetParamDataType(DbParameter prm, Type dataType)
		{
			var p = ((NpgsqlParameter)prm);
			if (dataType == typeof(DateTime)) { p.NpgsqlDbType = NpgsqlDbType.Timestamp; return; }
			if (dataType == typeof(decimal) || dataType == typeof(int) || dataType == typeof(long)) { p.NpgsqlDbType = NpgsqlDbType.Numeric; return; }
			p.NpgsqlDbType = NpgsqlDbType.Varchar;
		}

		public override void SetParamValue(DbParameter prm, object value)
		{
			var p = (NpgsqlParameter)prm;
			// Checked first, so an empty string becomes NULL for every parameter type, just like
			// null and DBNull.
			if (value == null || value is DBNull || value.ToString() == "") { p.Value = DBNull.Value; return; }
			if (value is Enum)
			{
				var pt = p.NpgsqlDbType;
				if (pt == NpgsqlDbType.Integer || pt == NpgsqlDbType.Smallint) { p.Value = ((int)value); return; }
				p.Value = value;
				return;
			}

			// A long on an integer parameter widens the parameter to bigint instead of trying an
			// int32 conversion.
			if (p.NpgsqlDbType == NpgsqlDbType.Integer && (value is long))
			{
				p.NpgsqlDbType = NpgsqlDbType.Bigint;
				p.Value = ((long)value);
				return;
			}

			if (p.NpgsqlDbType == NpgsqlDbType.Integer && !(value is int))
			{
				// A non-int value too large for int32, such as 3000000000m, throws
				// OverflowException; the parameter is then widened to bigint and converted with
				// Convert.ToInt64.
				try { p.Value = Convert.ToInt32(value); }
				catch (OverflowException) { DBTrace.Warn("Поданое значение параметра {0} не может быть сконвертировано в int32.", p.ParameterName ?? string.Empty); p.NpgsqlDbType = NpgsqlDbType.Bigint; p.Value = Convert.ToInt64(value); }
			}
			else if (p.NpgsqlDbType == NpgsqlDbType.Bigint && !(value is long))
			{
				p.Value = Convert.ToInt64(value);
			}
			else if (p.NpgsqlDbType == NpgsqlDbType.Numeric && !(value is decimal))
			{
				p.Value = Convert.ToDecimal(value);
			}
			else if (p.NpgsqlDbType == NpgsqlDbType.Varchar || p.NpgsqlDbType == NpgsqlDbType.Text)
			{
				var s = value as string;
				if (s == null) p.Value = Convert.ToString(value);
				else p.Value = value;
			}
			else p.Value = value;
		}

		public override void Dispose()
		{
			if (_tx != null) _tx.Rollback();
		}

		/// <summary>
		/// Committing and forgetting the transaction leaves Dispose nothing to roll back.
		/// </summary>
		public override void ResultFetched()
		{
			if (_tx != null)
			{
				_tx.Commit();
				_tx = null;
			}
		}

		public override void CleanupExecute()
		{
		}

		public override void CommandCreated(DbCommand command, CmdDesc desc)
		{
			if (desc.CmdType == CmdType.Proc && desc.ResultNameList.Count > 0)
			{
				foreach (string n in desc.ResultNameList)
				{
					var prm = ((NpgsqlCommand)command).CreateParameter();
					prm.ParameterName = n;
					prm.NpgsqlDbType = NpgsqlDbType.Refcursor;
					prm.Direction = ParameterDirection.InputOutput;
					prm.Value = DBNull.Value;
					command.Parameters.Add(prm);
				}
			}
		}

		/// <summary>
		/// A transaction already attached to the command is left alone and not stored in _tx, so
		/// only one opened here is committed or rolled back by this class.
		/// </summary>
		public override void CommandPrepared(DbCommand command, CmdDesc desc)
		{
			if (desc.CmdType == CmdType.Proc && desc.ResultNameList.Count > 0 && command.Transaction == null)
			{
				_tx = command.Connection.BeginTransaction(IsolationLevel.ReadCommitted);
				command.Transaction = _tx;
			}
		}

		public override string ParamPrefix { get { return ":"; } }

		public override void SetCommandAttributes(DbCommand comm)
		{
		}

		/// <summary>
		/// An Int descriptor tries Int32 and, on overflow such as 3000000000, logs a warning and
		/// returns Int64, so callers can receive a long for an Int parameter.
		/// </summary>
		protected override object GetParameterValue(DbParameter prm, ParamDesc pd)
		{
			object ret;
			if (prm.Value == DBNull.Value) ret = null;
			else if (pd.DataType == DataType.Long) ret = Convert.ToInt64(prm.Value);
			else if (pd.DataType == DataType.Int)
			{
				try { ret = Convert.ToInt32(prm.Value); }
				catch (OverflowException) { DBTrace.Warn("Возвращаемое значение параметра {0} не может быть сконвертировано в int32.", pd.Name); ret = Convert.ToInt64(prm.Value); }
			}
			else
				ret = prm.Value;
			return ret;
		}

		public override void EnrichException(Exception exception)
		{
			var pgEx = exception as PostgresException;
			if (pgEx == null) return;
			if (pgEx.SqlState == "P0001") // PL/pgSQL raise exception [USING MESSAGE = 'текст']
			{
				pgEx.Data[DBExceptionInfo.COMMON_DB_EXCEPTION_INFO] = new DBExceptionInfo { IsDeloLogic = true, UserMessage = pgEx.MessageText };
				return;
			}
			if (pgEx.SqlState == "23505") // Unique violation (primary key or unique constraint)
			{
				pgEx.Data[DBExceptionInfo.COMMON_DB_EXCEPTION_INFO] = new DBExceptionInfo { IsPrimaryKey = true };
				return;
			}
			if (pgEx.SqlState == "23503") // Foreign key
			{
				pgEx.Data[DBExceptionInfo.COMMON_DB_EXCEPTION_INFO] = new DBExceptionInfo { IsForeignKey = true };
			}
		}

		public static DbConnection CreateConnection()
		{
			return new NpgsqlConnection();
		}

		public static void ClearPool(DbConnection conn)
		{
			NpgsqlConnection.ClearPool(conn as NpgsqlConnection);
		}

		public override object GetParameterValue(DbCommand command, ParamDesc pd)
		{
			// After a FETCH rewrite the command has no parameters left, so values are looked up by
			// name in the snapshot.
			if (_savedParameters != null) return GetParameterValue(_savedParameters.FirstOrDefault(p => p.ParameterName == pd.Name), pd);
			return base.GetParameterValue(command, pd);
		}

		private void SaveParameters(NpgsqlCommand command)
		{
			if (_savedParameters == null)
			{
				_savedParameters = new List<NpgsqlParameter>();
				foreach (NpgsqlParameter p in command.Parameters) _savedParameters.Add(p);
			}
		}

		#region DbProviderSpecific override

		/// <summary>
		/// Returns rows of the refcursors a command produces rather than the cursor names. Cursor
		/// names come either from a procedure's refcursor parameters or from a result that is a
		/// single refcursor column; both routes replace the command text with FETCH statements and
		/// require a transaction.
		/// </summary>
		public override DbDataReader ExecuteReader(DbCommand command, CmdDesc desc)
		{
			NpgsqlDataReader reader;
			if (command.CommandType == CommandType.StoredProcedure && desc.ResultNameList.Count > 0)
			{
				// В postgreSQL "выходные" refcursor-параметры хранимых процедур клиенской частью предлагается 
				// обрабатывать точно таким же способом, как и у обычных функций, что приводит к проблемам 
				// при использовании nppgsql, т.к. метод NpgsqlCommand.Command.ExecuteReader понимает имена "выходных" параметров 
				// как имена явных курсоров и пытается получить их содержимое без явного выполнения "select * from refcursor-параметр". 
				// Поэтому: если есть "выходные" параметры типа refcursor, то выполняем процедуру без обращения к параметрам, 
				// затем получаем их команды fetch с именами refcursor параметров-курсоров, затем заменяем тексты и типы команд
				// и выполняем полученные команды fetch.
				// Процедуры, возвращающие один или несколько refcursor'ов, приходится запускать в транзакции, 
				// т.к. команда "fetch" (читатель курсора) должно запускаться явно открытой по незакрытой transaction 

				if (desc.ResultNameList.Count > 0 && command.Transaction == null) throw DBTrace.Err("Выполнение данной команды требует наличия транзакции.");

				// After this call each refcursor parameter holds the name of the cursor the
				// procedure opened.
				command.ExecuteNonQuery();

				NpgsqlParameterCollection prms = ((NpgsqlCommand)command).Parameters;
				StringBuilder sb = new StringBuilder();
				foreach (string p in desc.ResultNameList)
				{
					NpgsqlParameter prm = prms[p];
					if (prm.NpgsqlDbType != NpgsqlDbType.Refcursor) continue;
					if (prm.Direction == ParameterDirection.Output || prm.Direction == ParameterDirection.InputOutput)
					{
						string cur = null;
						if (prm.NpgsqlValue != null && prm.NpgsqlValue != DBNull.Value) cur = prm.NpgsqlValue.ToString();
						if (String.IsNullOrEmpty(cur)) throw DBTrace.Err("При выполнении хранимой процедуры вернулся не заполненный курсор \"{0}\".", prm.ParameterName);
						// For cursors c1 and c2 the text becomes FETCH ALL FROM "c1";FETCH ALL
						// FROM "c2"; giving one result set per cursor in ResultNameList order.
						sb.AppendFormat("FETCH ALL FROM \"{0}\";", cur);
						prms.Remove(prm);
					}
				}
				// The snapshot is taken before Clear so other output values stay readable; the
				// consumed cursor parameters were already removed and are not in it.
				SaveParameters((NpgsqlCommand)command);
				command.Parameters.Clear();
				command.CommandText = sb.ToString();
				command.CommandType = CommandType.Text;
			}

			reader = (NpgsqlDataReader)base.ExecuteReader(command, desc);
			// A function returning refcursors yields one refcursor column with one cursor name per
			// row; those names become the same FETCH text.
			if (reader.HasRows && reader.FieldCount == 1 && reader.GetDataTypeName(0) == "refcursor")
			{
				if (command.Transaction == null) throw DBTrace.Err("Выполнение данной команды требует наличия транзакции.");
				StringBuilder sb = new StringBuilder();
				while (reader.Read()) sb.AppendFormat("FETCH ALL FROM \"{0}\";", reader[0].ToString());
				reader.Close();
				SaveParameters((NpgsqlCommand)command);
				command.Parameters.Clear();
				command.CommandText = sb.ToString();
				command.CommandType = CommandType.Text;
				reader = (NpgsqlDataReader)base.ExecuteReader(command, desc);
			}
			return reader;
		}

		/// <summary>
		/// For a text command with Output or InputOutput parameters, takes their values from the
		/// first returned row and returns 1 when a row came back, else 0.
		/// </summary>
		public override int ExecuteNonQuery(DbCommand command, CmdDesc desc)
		{
			if (command.CommandType == CommandType.Text)
			{
				List<NpgsqlParameter> outParams = null;
				// Iterates a copy because Output parameters are removed from the collection inside
				// the loop.
				foreach (NpgsqlParameter p in ((NpgsqlCommand)command).Parameters.ToList())
				{
					if (p.Direction == ParameterDirection.InputOutput || p.Direction == ParameterDirection.Output)
					{
						if (outParams == null) outParams = new List<NpgsqlParameter>(command.Parameters.Count);
						outParams.Add(p);
						if (p.Direction == ParameterDirection.InputOutput) p.Direction = ParameterDirection.Input;
						else command.Parameters.Remove(p);
					}
				}

				if (outParams != null)
				{
					using (var reader = (NpgsqlDataReader)ExecuteReader(command, desc))
					{
						int ret = 0;
						// Directions and removed parameters are restored before reading, so the
						// command ends up as it came in.
						foreach (NpgsqlParameter p in outParams) { if (p.Direction == ParameterDirection.Output) command.Parameters.Add(p); else p.Direction = ParameterDirection.InputOutput; }
						if (reader.HasRows && reader.Read())
						{
							ret = 1;
							if (reader.FieldCount != outParams.Count) throw DBTrace.Err("Количество возвращаемых значений отличается от количества параметров.");
							// Values map by position: with outputs :a and :b and a statement
							// returning x, y, :a gets x and :b gets y; a different column count
							// throws.
							for (int i = 0; i < reader.FieldCount; i++) outParams[i].Value = reader[i];
						}

						return ret;
					}
				}
			}

			return base.ExecuteNonQuery(command, desc);
		}

		public override IEnumerable<DbParameter> TraceDbParms(DbCommand command)
		{
			return _savedParameters ?? base.TraceDbParms(command);
		}

		#endregion
	}
}

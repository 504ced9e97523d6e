/*
 * Adapts the shared database layer to Oracle through the managed ODP.NET client: it maps abstract
 * types onto OracleDbType, unwraps Oracle-specific returned values, tags Oracle errors with
 * DBExceptionInfo and adds refcursor output parameters. Large CLOB and BLOB values are deferred:
 * SetParamValue parks them in _lobValues and binds DBNull, CommandPrepared swaps them for
 * temporary LOBs written in the command's transaction, and CleanupExecute disposes those LOBs and
 * empties both collections.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Data.Common;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

namespace Briraria.Delo.DB
{
	internal class OracleDataProviderSpecific : ProviderSpecific
	{
		public const string PROVIDER_NAME = "Oracle.ManagedDataAccess.Client";
		/// <summary>
		/// Values of 30000 or more characters or bytes, keyed by parameter name, waiting for
		/// CommandPrepared to bind them.
		/// </summary>
		private Dictionary<string, object> _lobValues = null;
		private List<Stream> _lobList = null;

		public override void SetParamDataType(DbParameter prm, DataType dataType)
		{
			OracleParameter p = (OracleParameter)prm;
			switch (dataType)
			{
				case DataType.Bin: p.OracleDbType = OracleDbType.Raw; break;
				case DataType.Blob: p.OracleDbType = OracleDbType.Blob; break;
				case DataType.Clob: p.OracleDbType = OracleDbType.Clob; break;
				case DataType.Date: p.OracleDbType = OracleDbType.Date; break;
				case DataType.Decimal: p.OracleDbType = OracleDbType.Decimal; break;
				case DataType.Int: p.OracleDbType = OracleDbType.Int32; break;
				case DataType.Long: p.OracleDbType = OracleDbType.Int64; break;
				case DataType.String: p.OracleDbType = OracleDbType.Varchar2; break;
				default: throw DBTrace.Err("OracleDataProviderSpecific. Invalid dataType '{0}'", dataType);
			}
		}

		public override string ParamPrefix { get { return ":"; } }

		public override void SetParamDataType(DbParameter prm, Type dataType)
		{
			OracleParameter p = (OracleParameter)prm;
			if (dataType == typeof(DateTime)) { p.OracleDbType = OracleDbType.Date; return; }
			if (dataType == typeof(decimal)) { p.OracleDbType = OracleDbType.Decimal; return; }
			p.OracleDbType = OracleDbType.Varchar2;
		}

		public override void SetParamValue(DbParameter prm, object value)
		{
			OracleParameter p = (OracleParameter)prm;
			// DBNull also ends up as NULL here, since its ToString returns an empty string.
			if (value == null || value.ToString() == "") { p.Value = DBNull.Value; return; }
			if (p.OracleDbType == OracleDbType.Blob && value is byte[]) { p.Value = RegisterLobParam(p, value); return; }
			if (p.OracleDbType == OracleDbType.Clob && value is string) { p.Value = RegisterLobParam(p, value); return; }

			p.Value = value;
		}

		private object RegisterLobParam(DbParameter prm, object value)
		{
			/* Строка не влезает в параметр типа OracleDbType.Char т.к. не дает устанавливать Size
			 * 'Char' OracleParameter does not allow the Size property to be set. Please use the
			 * 'Clob', 'NClob',	or a 'Long' parameter instead.
			 * Нужно вместо нее создавать LOB-объект и записывать данные в него.
			 * С другой стороны в начале выполнения команды нет доступа к транзакции и для создания LOB-объекта
			 * нужна транзакция.	т.е. мы этим путем вытаскиваем доступ к DbTransaction при выполнении
			 * что заставляет нас создать соответсвующий метод в DbModuleEx'е
			*/

			if (_lobValues == null) _lobValues = new Dictionary<string, object>();

			// Strings count characters and byte arrays count bytes: a 29999-long value is bound
			// directly, a 30000-long one is parked and the parameter holds DBNull for now.
			int len = (value is byte[]) ? ((byte[])value).Length : ((string)value).Length;
			if (len < 30000) return value;
			// Dictionary.Add throws if the same parameter name is parked twice before
			// CleanupExecute empties the dictionary.
			_lobValues.Add(prm.ParameterName, value);
			return DBNull.Value;
		}

		public override void CleanupExecute()
		{
			if (_lobList != null)
			{
				_lobList.ForEach(lob => { lob.Dispose(); });
				_lobList.Clear();
			}
			if (_lobValues != null) _lobValues.Clear();
		}

		/// <summary>
		/// Creates an empty server-side temporary LOB through an anonymous PL/SQL block and returns
		/// the provider's stream for it. Needs a transaction; the LOB is recorded in _lobList so it
		/// outlives the helper command and is disposed by CleanupExecute.
		/// </summary>
		private Stream CreateTempLob(OracleDbType lobType, DbTransaction tx)
		{
			if (tx == null) throw DBTrace.Err("Выполнение данной команды требует наличия транзакции.");

			var tr = (OracleTransaction)tx;
			using (var oraComm = tr.Connection.CreateCommand())
			{
				oraComm.Transaction = tr;
				oraComm.CommandText = "declare xx " + lobType.ToString() + "; begin dbms_lob.createtemporary(xx, false, 0); :tempblob := xx; end;";
				oraComm.Parameters.Add(new OracleParameter("tempblob", lobType)).Direction = ParameterDirection.Output;
				oraComm.ExecuteNonQuery();
				var lob = (Stream)oraComm.Parameters[0].Value;
				if (_lobList == null) _lobList = new List<Stream>();
				_lobList.Add(lob);
				return lob;
			}
		}

		private OracleClob WriteLob(string buf, DbTransaction tx)
		{
			OracleClob lob = (OracleClob)CreateTempLob(OracleDbType.Clob, tx);
			// UnicodeEncoding(false, false) writes UTF-16 little-endian without a byte order mark;
			// the writer is only flushed, because disposing it would close the LOB stream that
			// becomes the parameter value.
			StreamWriter w = new StreamWriter(lob, new UnicodeEncoding(false, false));
			w.Write(buf);
			w.Flush();
			return lob;
		}

		private OracleBlob WriteLob(byte[] buf, DbTransaction tx)
		{
			OracleBlob lob = (OracleBlob)CreateTempLob(OracleDbType.Blob, tx);
			BinaryWriter w = new BinaryWriter(lob);
			w.Write(buf);
			w.Flush();
			return lob;
		}

		/// <summary>
		/// Adds one RefCursor output parameter per result name when there are several names, or one
		/// name that the text opens as :name. With result name cur and text containing OPEN :cur
		/// FOR, a parameter cur is added; without that text, none is.
		/// </summary>
		public override void CommandCreated(DbCommand command, CmdDesc desc)
		{
			if (desc.ResultNameList.Count > 1 || (desc.ResultNameList.Count == 1 && desc.CmdText.IndexOf("open :" + desc.ResultNameList[0], StringComparison.InvariantCultureIgnoreCase) >= 0))
			{
				foreach (string n in desc.ResultNameList)
				{
					OracleParameter prm = (OracleParameter)command.CreateParameter();
					prm.ParameterName = n;
					prm.OracleDbType = OracleDbType.RefCursor;
					prm.Direction = ParameterDirection.Output;
					command.Parameters.Add(prm);
				}
			}
		}

		public override void CommandPrepared(DbCommand command, CmdDesc desc)
		{
			if (command.CommandText.Contains("\r\n"))
				command.CommandText = command.CommandText.Replace("\r\n", "\n");

			// A Text command gets the parked raw value back; other command types get a temporary
			// BLOB or CLOB filled in the command's transaction, which must not be null.
			if (_lobValues != null)
			{
				foreach (string name in _lobValues.Keys)
				{
					object val = _lobValues[name];
					OracleParameter p = (OracleParameter)command.Parameters[name];
					if (command.CommandType == CommandType.Text) p.Value = val;
					else if (val is byte[]) p.Value = WriteLob((byte[])val, command.Transaction);
					else if (p.OracleDbType == OracleDbType.Clob && val is string) p.Value = WriteLob((string)val, command.Transaction);
				}
			}
		}

		/// <summary>
		/// Parameters are matched to :name placeholders by name instead of by their position in the
		/// collection.
		/// </summary>
		public override void SetCommandAttributes(DbCommand comm)
		{
			((OracleCommand)comm).BindByName = true;
		}

		/// <summary>
		/// Oracle returns provider types such as OracleDecimal or OracleString; any with IsNull set
		/// becomes null. Afterwards an Int descriptor tries Int32 and falls back to Int64 with a
		/// warning for values like 3000000000.
		/// </summary>
		protected override object GetParameterValue(DbParameter prm, ParamDesc pd)
		{
			object ret;
			if (prm.Value == DBNull.Value) ret = null;
			else
			{
				switch (((OracleParameter)prm).OracleDbType)
				{
					case OracleDbType.Int32: if (((OracleDecimal)prm.Value).IsNull) ret = null; else ret = (Int32)((OracleDecimal)prm.Value); break;
					case OracleDbType.Int64: if (((OracleDecimal)prm.Value).IsNull) ret = null; else ret = (Int64)((OracleDecimal)prm.Value); break;
					case OracleDbType.Decimal: if (((OracleDecimal)prm.Value).IsNull) ret = null; else ret = (decimal)((OracleDecimal)prm.Value); break;
					case OracleDbType.Varchar2: if (((OracleString)prm.Value).IsNull) ret = null; else ret = (string)((OracleString)prm.Value); break;
					case OracleDbType.Date: if (((OracleDate)prm.Value).IsNull) ret = null; else ret = (System.DateTime)((OracleDate)prm.Value); break;
					case OracleDbType.Byte: if (((OracleDecimal)prm.Value).IsNull) ret = null; else ret = (byte)((OracleDecimal)prm.Value); break;
					case OracleDbType.Raw: if (((OracleBinary)prm.Value).IsNull) ret = null; else ret = (byte[])((OracleBinary)prm.Value); break;
					case OracleDbType.TimeStamp: if (((OracleTimeStamp)prm.Value).IsNull) ret = null; else ret = (DateTime)((OracleTimeStamp)prm.Value); break;
					default: ret = prm.Value; break;
				}

				if (pd.DataType == DataType.Long) ret = Convert.ToInt64(ret);
				else if (pd.DataType == DataType.Int)
				{
					try { ret = Convert.ToInt32(ret); }
					catch (OverflowException) { DBTrace.Warn("Возвращаемое значение параметра {0} не может быть сконвертировано в int32.", pd.Name); ret = Convert.ToInt64(ret); }
				}
			}
			return ret;
		}

		public override void EnrichException(Exception exception)
		{
			OracleException oraEx = exception as OracleException;
			if (oraEx == null) return;

			if (oraEx.Number == 20000)	// Глобальное исключение deloxx
			{
				// The first ten characters are dropped, everything from the first occurrence of
				// ORA is cut, and the trimmed rest becomes UserMessage.
				var msg = oraEx.Message.Substring(10);
				var idx = msg.IndexOf("ORA");
				msg = (idx >= 0 ? msg.Remove(idx) : msg).Trim();
				exception.Data[DBExceptionInfo.COMMON_DB_EXCEPTION_INFO] = new DBExceptionInfo {IsDeloLogic = true, UserMessage = msg};
			}
			if (oraEx.Number == 4068)
			{
				oraEx.Data[DBExceptionInfo.COMMON_DB_EXCEPTION_INFO] = new DBExceptionInfo { IsRetriable = true /* пакет пересобран, измение бизнес-логики */ };
			}

			if (oraEx.Number == 2292)	// Dependent record exists
			{
				oraEx.Data[DBExceptionInfo.COMMON_DB_EXCEPTION_INFO] = new DBExceptionInfo { IsForeignKey = true };
			}

			if (oraEx.Number == 1)		// Unique or primary key already exists
			{
				oraEx.Data[DBExceptionInfo.COMMON_DB_EXCEPTION_INFO] = new DBExceptionInfo { IsPrimaryKey = true };
			}
		}

		public static DbConnection CreateConnection()
		{
			return new OracleConnection();
		}

		public static void ClearPool(DbConnection conn)
		{
			OracleConnection.ClearPool(conn as OracleConnection);
		}
	}
}

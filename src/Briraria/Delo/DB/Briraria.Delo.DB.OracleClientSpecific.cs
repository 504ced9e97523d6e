/*
 * Adapts Oracle client commands: parameter types, output cursor parameters for result sets, and
 * large binary or text values. SetParamValue sends values of 30000 or more bytes or characters as
 * DBNull and records them by parameter name. CommandPrepared then puts each recorded value back,
 * either directly for text commands or as a temporary LOB created inside the command's
 * transaction. The created LOBs stay in a list until CleanupExecute disposes of them and clears
 * both collections. That must happen before the same parameter name is recorded again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using System.IO;
using System.Text;

namespace Briraria.Delo.DB
{
  internal class OracleClientSpecific : ProviderSpecific
  {
    private const int MAX_BUFFER_LENGTH = 30000;

    /// <summary>
    /// Oversized LOB values waiting for CommandPrepared, keyed by parameter name.
    /// </summary>
    private Dictionary<string, object> _lobValues;
    /// <summary>
    /// Temporary LOBs created for the current execution, disposed by CleanupExecute.
    /// </summary>
    private List<OracleLob> _lobList;

    public override void SetParamDataType(DbParameter prm, DataType dataType)
    {
      OracleParameter oprm = (OracleParameter)prm;

      switch (dataType)
      {
        case DataType.Bin: oprm.OracleType = OracleType.Raw; break;
        case DataType.Blob: oprm.OracleType = OracleType.Blob; break;
        case DataType.Clob: oprm.OracleType = OracleType.Clob; break;
        case DataType.Date: oprm.OracleType = OracleType.DateTime; break;
        case DataType.Decimal: oprm.OracleType = OracleType.Number; break;
        case DataType.Int: oprm.OracleType = OracleType.Number; break;
        case DataType.String: oprm.OracleType = OracleType.VarChar; break;
        default: throw DBTrace.Err("OracleClientSpecific. Invalid dataType '{0}'", dataType);
      }
    }
    public override void SetParamDataType(DbParameter prm, Type dataType)
    {
      OracleParameter oprm = (OracleParameter)prm;

      if (dataType == typeof(DateTime)) oprm.OracleType = OracleType.DateTime;
      else if (dataType == typeof(decimal)) oprm.OracleType = OracleType.Number;
      else oprm.OracleType = OracleType.VarChar;
    }

    public override void SetParamValue(DbParameter prm, object value)
    {
      OracleParameter oprm = (OracleParameter)prm;
      // Null and values whose text is empty, such as "", are sent as database NULL.
      if (value == null || value.ToString() == "")
        oprm.Value = DBNull.Value;
      else if (oprm.OracleType == OracleType.Blob && value is byte[])
      {
        oprm.Value = RegisterLobParam(prm, value);
      }
      else if (oprm.OracleType == OracleType.Clob && value is string)
      {
        oprm.Value = RegisterLobParam(prm, value);
      }
      else
        oprm.Value = value;
    }

    public override void CleanupExecute()
    {
      if (_lobList != null)
      {
        _lobList.ForEach(delegate(OracleLob lob) { lob.Dispose(); });
        _lobList.Clear();
      }
      if (_lobValues != null)
      {
        _lobValues.Clear();
      }
    }

    public override void CommandCreated(DbCommand command, CmdDesc desc)
    {
      // Output cursor parameters are added when there are several results, or when the single
      // result is opened in the text. For example, result "cur" with "OPEN :cur" in the text,
      // matched without regard to case, adds an Output Cursor parameter named "cur".
      if (desc.ResultNameList.Count > 1 ||
          desc.ResultNameList.Count == 1 && desc.CmdText.IndexOf("open :"+desc.ResultNameList[0], StringComparison.InvariantCultureIgnoreCase) >=0)
      {
        foreach (string resName in desc.ResultNameList)
        {
          OracleParameter res = (OracleParameter)command.CreateParameter();
          res.ParameterName = resName;
          res.OracleType = OracleType.Cursor;
          res.Direction = ParameterDirection.Output;
          command.Parameters.Add(res);
        }
      }
    }

    public override void CommandPrepared(DbCommand command, CmdDesc desc)
    {
      //oracle complains about \r in commands
      if(command.CommandText.Contains("\r\n"))
        command.CommandText = command.CommandText.Replace("\r\n", "\n");

      //fix oversize lob params:
      if (_lobValues != null)
      {
        foreach (string prmName in _lobValues.Keys)
        {
          object value = _lobValues[prmName];
          OracleParameter prm = (OracleParameter)command.Parameters[prmName];

          // For text commands the recorded value goes back onto the parameter unchanged. For other
          // command types, byte arrays and Clob strings are written into temporary LOBs.
          if (command.CommandType == CommandType.Text)
            prm.Value = value; //cursor mode parameter
          else if (value is byte[])
            prm.Value = WriteLob((byte[])value, command.Transaction);
          else if (prm.OracleType == OracleType.Clob && value is string)
            prm.Value = WriteLob((string)value, command.Transaction);
        }
      }
    }

    /// <summary>Возвращает префикс, необходимый для именования параметров. Для SQL: "@", для Oracle: ":".</summary>
    public override string ParamPrefix
    {
      get { return ":"; }
    }

    // Oracle ODP не переваривает потоки и массивы размером более 32000 байт.
    // registerLobParam враппит выходящие за пределы лимита потоки и массивы в lob объекты.
    private object RegisterLobParam(DbParameter prm, object value)
    {
      if (_lobValues == null) _lobValues = new Dictionary<string,object>();

      int length = value is byte[] ? ((byte[])value).Length : ((string)value).Length;
      // Example: a 29999-byte array is returned as is, while a 30000-byte array is recorded and
      // replaced by DBNull until CommandPrepared runs. A second recording under the same name
      // before CleanupExecute makes Add throw.
      if (length < MAX_BUFFER_LENGTH) return value;

      _lobValues.Add(prm.ParameterName, value);
      return DBNull.Value;
    }

    private OracleLob WriteLob(string buf, DbTransaction tx)
    {
      OracleLob lob = CreateTempLob(OracleType.Clob, tx);
      // The CLOB receives UTF-16 little-endian text without a byte-order mark.
      StreamWriter writer = new StreamWriter(lob, new UnicodeEncoding(false, false));
      writer.Write(buf);
      writer.Flush();
      return lob;
    }

    private OracleLob WriteLob(byte[] buf, DbTransaction tx)
    {
      OracleLob lob = CreateTempLob(OracleType.Blob, tx);
      BinaryWriter writer = new BinaryWriter(lob);
      writer.Write(buf);
      writer.Flush();
      return lob;
    }

    private OracleLob CreateTempLob(OracleType lobType, DbTransaction tx)
    {
      // A temporary LOB is created through the transaction's connection, so commands with large
      // LOB values fail without a transaction.
      if (tx == null) throw DBTrace.Err("Выполнение данной команды требует наличия транзакции.");

      OracleTransaction otx = (OracleTransaction)tx;
      using (var cmd = otx.Connection.CreateCommand())
      {
        cmd.Transaction = otx;
        // The enum name (Blob or Clob) is used as the PL/SQL variable type. The anonymous block
        // creates the temporary LOB and returns it through the output parameter "tempblob".
        cmd.CommandText = "declare xx " + lobType + "; begin dbms_lob.createtemporary(xx, false, 0); :tempblob := xx; end;";
        cmd.Parameters.Add(new OracleParameter("tempblob", lobType)).Direction = ParameterDirection.Output;
        cmd.ExecuteNonQuery();

        OracleLob lob = (OracleLob)cmd.Parameters[0].Value;
        if (_lobList == null) _lobList = new List<OracleLob>();
        _lobList.Add(lob);
        return lob;
      }
    }

  }
}

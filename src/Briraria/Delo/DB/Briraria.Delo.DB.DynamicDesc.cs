/*
 * Expands a command template whose column list is decided at run time into a plain text command.
 * The marker parameters $DynamicColNames, $DynamicValues and $DynamicSet are removed, and the
 * matching placeholders in the text are replaced with lists generated for each column. Columns
 * come either from supplied DataColumns or from the dynamic columns of the entity named by a
 * "--DynamicEntityName(...)" marker in the text. The parameter prefix comes from the connection
 * type, ":" for Oracle or "@" for SQL Server. Each column also gets an In parameter unless one of
 * the same name was declared.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.Search;
using global::Search.Dictionary;

namespace Briraria.Delo.DB
{
  internal class DynamicDesc : CmdDesc
  {
    public DynamicDesc(string cmdText, CmdType cmdType, ICollection<ParamDesc> paramDescList)
      : base(cmdText, cmdType, paramDescList, null, null) { }

    public CmdDesc BuildWorkDesc(DataColumn[] dynColums, DbConnection connection)
    {
      ProviderSpecific ps = GetProviderSpecific(connection);
      CmdDescBuilder workDesc = new CmdDescBuilder();
      workDesc.CmdType = CmdType.Text;

      string dynamicColNames = null;
      string dynamicValues = null;
      string dynamicSetters = null;

      // Only the first parameter with each marker name is consumed. It switches the matching
      // expansion on and is not passed to the built command.
      foreach (ParamDesc pd in ParamDescList)
      {
        if (dynamicColNames == null && pd.Name.Equals("$DynamicColNames")) dynamicColNames = string.Empty;
        else if (dynamicValues == null && pd.Name.Equals("$DynamicValues")) dynamicValues = string.Empty;
        else if (dynamicSetters == null && pd.Name.Equals("$DynamicSet")) dynamicSetters = string.Empty;
          
        else workDesc.ParamDescList.Add(pd);
      }

      foreach (DataColumn column in dynColums)
      {
        // Each expansion begins with a comma. For columns A and B with prefix ":", the lists
        // become ",A,B", ",:A,:B" and ",A=:A,B=:B", so the text must supply the item before each
        // placeholder.
        if (dynamicColNames != null) dynamicColNames = dynamicColNames + "," + column.ColumnName;
        if (dynamicValues != null) dynamicValues = dynamicValues + "," + ps.ParamPrefix + column.ColumnName;
        if (dynamicSetters != null) dynamicSetters += "," + column.ColumnName + "=" + ps.ParamPrefix + column.ColumnName;


        // An explicitly declared parameter with the column name wins over the one derived from the
        // column type; the first loop has already added it, so it is not added twice.
        ParamDesc pd = ParamDescList.Contains(column.ColumnName) ?
          ParamDescList[column.ColumnName] :
          new ParamDesc(column.ColumnName, GetParamDataType(column), ParamType.In, 0);
        if (!workDesc.ParamDescList.Contains(pd)) workDesc.ParamDescList.Add(pd);
      }

      workDesc.CmdText = CmdText;
      // Placeholders are replaced only when their marker parameter was declared. Otherwise any
      // "{$...}" text stays as written.
      if (dynamicColNames != null) workDesc.CmdText = workDesc.CmdText.Replace("{$DynamicColNames}", dynamicColNames);
      if (dynamicValues != null) workDesc.CmdText = workDesc.CmdText.Replace("{$DynamicValues}", dynamicValues);
      if (dynamicSetters != null) workDesc.CmdText = workDesc.CmdText.Replace("{$DynamicSet}", dynamicSetters);

      CmdDesc res = workDesc.ToCmdDesc();
      DBTrace.Verbose("Преобразовано динамическое описание команды: {0}", res);
      return res;
    }

    public CmdDesc BuildWorkDesc(DbConnection connection)
    {
      ProviderSpecific ps = GetProviderSpecific(connection);
      CmdDescBuilder workDesc = new CmdDescBuilder();
      workDesc.CmdType = CmdType.Text;

      string dynamicColNames = null;
      string dynamicValues = null;
      string dynamicSetters = null;

      foreach (ParamDesc pd in ParamDescList)
      {
        if (dynamicColNames == null && pd.Name.Equals("$DynamicColNames")) dynamicColNames = string.Empty;
        else if (dynamicValues == null && pd.Name.Equals("$DynamicValues")) dynamicValues = string.Empty;
        else if (dynamicSetters == null && pd.Name.Equals("$DynamicSet")) dynamicSetters = string.Empty;

        else workDesc.ParamDescList.Add(pd);
      }

      // The columns come from the shared dictionary's entity definition rather than from supplied
      // columns, and only columns flagged as dynamic take part.
      var dictionary = DictionaryHelper.Current;

      var entityName = ExtractDynamicEntityName();
      foreach (var colPair in dictionary.Entities[entityName].EntityColumns)
      {
        var entityColumn = colPair.Value;
        if(!entityColumn.IsDynamic)
          continue;

        var colName = entityColumn.Name;

        if (dynamicColNames != null) dynamicColNames = dynamicColNames + "," + colName;
        if (dynamicValues != null) dynamicValues = dynamicValues + "," + ps.ParamPrefix + colName;
        if (dynamicSetters != null) dynamicSetters += "," + colName + "=" + ps.ParamPrefix + colName;


        ParamDesc pd = ParamDescList.Contains(colName) ?
          ParamDescList[colName] :
          new ParamDesc(colName, GetParamDataType(entityColumn.DataType), ParamType.In, 0, DataRowVersion.Default, "[null]");
        if (!workDesc.ParamDescList.Contains(pd)) workDesc.ParamDescList.Add(pd);
      }

      workDesc.CmdText = CmdText;
      if (dynamicColNames != null) workDesc.CmdText = workDesc.CmdText.Replace("{$DynamicColNames}", dynamicColNames);
      if (dynamicValues != null) workDesc.CmdText = workDesc.CmdText.Replace("{$DynamicValues}", dynamicValues);
      if (dynamicSetters != null) workDesc.CmdText = workDesc.CmdText.Replace("{$DynamicSet}", dynamicSetters);

      CmdDesc res = workDesc.ToCmdDesc();
      DBTrace.Verbose("Преобразовано динамическое описание команды: {0}", res);
      return res;
    }

    private string ExtractDynamicEntityName()
    {
      // Takes the text between "--DynamicEntityName(" and the next ")": "--DynamicEntityName(Doc)"
      // gives "Doc".
      int nameIndex = CmdText.IndexOf("--DynamicEntityName(") + "--DynamicEntityName(".Length;
      return CmdText.Substring(nameIndex, CmdText.IndexOf(")", nameIndex) - nameIndex);
    }

    private ProviderSpecific GetProviderSpecific(DbConnection connection)
    {
      if (connection is SqlConnection)
        return new SqlClientSpecific();
      if (connection is OracleConnection)
        return new OracleClientSpecific();
      throw DBTrace.Err("Попытка создания описания команды для неподдерживаемого провайдера данных '{0}'", connection.GetType().FullName);
    }
    private static DataType GetParamDataType(DataColumn dc)
    {
      return GetParamDataType(dc.DataType);
    }
    private static DataType GetParamDataType(Type t)
    {
      // Types other than int, DateTime and decimal map to String.
      if (t == typeof(int)) return DataType.Int;
      else if (t == typeof(DateTime)) return DataType.Date;
      else if (t == typeof(decimal)) return DataType.Decimal;
      else return DataType.String;
    }

    private static DataType GetParamDataType(string typeCode)
    {
      switch (typeCode)
      {
        case "dt": return DataType.Date;
        case "dec": return DataType.Decimal;
        // "bool" is passed as Int. An unlisted code throws.
        case "bool": return DataType.Int;
        case "string": return DataType.String;
      }
      throw AppTrace.Err("Неизвестный тип дополнительного реквизита '{0}'!", typeCode);
    }
  }
}

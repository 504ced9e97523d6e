/*
 * Builds a dictionary of command descriptions from XML for one database kind. The XML can come
 * from a file, an embedded resource, a reader or a loaded document. Each selected command element
 * becomes a CmdDesc: its text, type, parameters, result names and sort expressions are parsed, and
 * then database-specific rewrites are applied to the text and the sorts. Entries are keyed by
 * lower-cased id, so a later command with the same id replaces an earlier one after a warning.
 * Include elements are loaded recursively into the same dictionary after the current document's
 * commands, so included definitions win on duplicate ids.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Data;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using System.Reflection;
using Briraria.Delo.Search;
using System.Data.Common;

using global::Search.Dictionary;
using System.Linq;
using Briraria.Delo.Common;
namespace Briraria.Delo.DB
{
  internal class CmdDescReader
  {
    public CmdDescReader(string dbId, Dictionary<string, CmdDesc> dic)
    {
      _dbId = dbId;
      _dic = dic;
    }

    /// <summary>
    /// The static overloads use an empty database id. The XPath filter then keeps only commands
    /// whose db attribute is missing or empty, and none of the "ora"/"mss" rewrites apply.
    /// </summary>
    public static void LoadDic(XmlReader rdr, Dictionary<string, CmdDesc> dic)
    {
      new CmdDescReader(string.Empty, dic).LoadDic(rdr);
    }
    public static void LoadDic(string filename, Dictionary<string, CmdDesc> dic)
    {
      new CmdDescReader(string.Empty, dic).LoadDic(filename);
    }
    public static void LoadDic(XmlDocument doc, Dictionary<string, CmdDesc> dic)
    {
      new CmdDescReader(string.Empty, dic).LoadDic(doc);
    }

    public void LoadDic(XmlReader rdr)
    {
      XmlDocument doc = new XmlDocument();
      doc.Load(rdr);
      LoadDic(doc);
    }

    public void LoadDic(string filename)
    {
      DBTrace.Verbose("Получение XmlDocument с командами из '{0}'", filename);
      XmlDocument doc = new XmlDocument();
      // Clearing the resolver stops the document from fetching external resources it references
      // while loading.
      doc.XmlResolver = null;
      // The form is "resource:<resource name>, <assembly name>". For example, "resource:Cmds.xml,
      // Lib" loads the resource "Cmds.xml" from the assembly "Lib". Text without a comma makes
      // Substring throw.
      if (filename.StartsWith("resource:"))
      {
        string fileinasm = filename.Substring("resource:".Length);
        int commaPos = fileinasm.IndexOf(',');
        string inasmpath = fileinasm.Substring(0, commaPos).Trim();
        string asmName = fileinasm.Substring(commaPos + 1).Trim();
        Assembly asm = Assembly.Load(asmName);
        using (Stream stm = asm.GetManifestResourceStream(inasmpath))
         doc.Load(stm);
      }
      else
      {
        // A relative path is resolved against the web application root, so it needs a current HTTP
        // request.
        if (!Path.IsPathRooted(filename))
        {
          HttpContext ctx = HttpContext.Current;
          filename = ctx.Server.MapPath(Path.Combine(ctx.Request.ApplicationPath, filename));
        }
        doc.Load(filename);
      }
      LoadDic(doc);
    }

    public void LoadDic(XmlDocument doc)
    {
      DBTrace.Verbose("Загрузка словаря команд из XmlDocument. СУБД = '{0}'", _dbId);

      // Commands are matched at any depth under the root <commands> element. Includes, in
      // contrast, are read only as direct children of the root.
      string xpath = string.Format("/commands//command[not (@db) or @db='{0}']", _dbId);
      foreach (XmlElement cmdNode in doc.SelectNodes(xpath))
      {
        string id = GetCmdId(cmdNode);
        if (_dic.ContainsKey(id)) 
          DBTrace.Warn("Команда '{0}' уже содержится в словаре и будет переопределена.", id);

        DBTrace.Verbose("Разбор описания команды '{0}'", id);
        CmdDesc cmdDesc = GetCmdDesc(cmdNode);
        DBTrace.Verbose("Прочитано описание команды: {0}", cmdDesc);

        _dic[id] = cmdDesc;
      }

      //Обработка вложенных файлов с командами
      foreach (XmlElement elem in doc.SelectNodes("/commands/include"))
      {
        LoadDic(elem.GetAttribute("from"));
      }
    }

    // Приватные члены

    static string GetCmdId(XmlElement cmdNode)
    {
      // Ids are lower-cased, so "GetUser" and "getuser" are the same entry.
      return cmdNode.GetAttribute("id").ToLower();
    }

    CmdDesc GetCmdDesc(XmlElement cmdNode)
    {
      CmdDescBuilder cmdBld = new CmdDescBuilder();
      cmdBld.CmdText = GetCmdText(cmdNode);
      cmdBld.CmdType = GetCmdType(cmdNode);
      cmdBld.ParamDescList.AddRange(GetCmdParams(cmdNode));
      cmdBld.ResultNameList.AddRange(GetCmdResults(cmdNode));
      cmdBld.SortExprList.AddRange(GetCmdSorts(cmdNode));

      // For Oracle, "@name" is rewritten to ":name" for every parameter that is not Inc or Sort.
      // With parameters id and name, the pattern is \@((id|name)\b). It turns "@id" into ":id" but
      // leaves "@idx" alone because of the word boundary.
      if (_dbId == "ora")
      {
        string lastParams = string.Empty;
        foreach (ParamDesc pd in cmdBld.ParamDescList)
        {
          if (pd.ParamType == ParamType.Inc || pd.ParamType == ParamType.Sort) continue;
          lastParams += "|" + pd.Name;
        }
        if (lastParams.Length > 0)
          ReplaceCmdTextAndSort(cmdBld, @"\@((" + lastParams.Substring(1) + @")\b)", ":$1");

        // Lines marked "--ora:" or "--mss:" lose the marker, so the rest of the line becomes
        // active SQL only for that database.
        ReplaceCmdTextAndSort(cmdBld, "--ora:", "");
        ReplaceCmdTextAndSort(cmdBld, " @t ", " table(cast(ids_coll as id_t)) ");
      }
      else if (_dbId == "mss")
      {
        ReplaceCmdTextAndSort(cmdBld, "--mss:", "");
      }

      // Per-command regex elements for the current database run after the built-in rewrites, in
      // document order.
      foreach (XmlElement elem in cmdNode.SelectNodes(string.Format("regex[@db='{0}']", _dbId)))
      {
        ReplaceCmdTextAndSort(cmdBld, elem.GetAttribute("pattern"), elem.InnerText);
      }

      // Runs last so that the expanded fragment is not touched by the rewrites above.
      ReplaceMultiLoad(cmdBld);

      return cmdBld.ToCmdDesc();
    }

    static void ReplaceCmdTextAndSort(CmdDescBuilder cmdBld, string pattern, string replacement)
    {
      Regex regex = new Regex(pattern);
      cmdBld.CmdText = regex.Replace(cmdBld.CmdText, replacement);
      for (int i = 0; i < cmdBld.SortExprList.Count; i++)
        cmdBld.SortExprList[i] = regex.Replace(cmdBld.SortExprList[i], replacement);
    }

    /// <summary>
    /// Replaces the word "multiload" with the text of the command "multiload &lt;type&gt;", where
    /// the type comes from the first parameter, and puts that parameter's name wherever the text
    /// has {arg}. The matching multiload command must already be in the dictionary, so it has to be
    /// loaded before the commands that use it.
    /// </summary>
    void ReplaceMultiLoad(CmdDescBuilder cmdBld)
    {
      if (!cmdBld.CmdText.Contains("multiload")) return;

      ParamDesc pd = cmdBld.ParamDescList[0];
      string mlCmdId = "multiload " + pd.DataType.ToString().ToLower();
      string mlCmdText = _dic[mlCmdId].CmdText.Replace("{arg}", pd.Name);
      cmdBld.CmdText = cmdBld.CmdText.Replace("multiload", mlCmdText);
    }

    static string GetCmdText(XmlElement cmdNode)
    {
      StringBuilder sb = new StringBuilder(cmdNode.InnerText.Length);
      // Only the command element's own text nodes are joined. Text inside child elements such as
      // arg, result, sort or regex is left out.
      foreach (XmlNode xn in cmdNode.SelectNodes("text()"))
        sb.Append(xn.InnerText);
      return sb.ToString().Trim();
    }
    static CmdType GetCmdType(XmlElement cmdNode)
    {
      if (!cmdNode.HasAttribute("type")) return CmdType.Text;

      switch (string.Intern(cmdNode.GetAttribute("type")))
      {
        case "text" : return CmdType.Text;
        case "proc": return CmdType.Proc;
        case "clr": return CmdType.Clr;
        default: throw DBTrace.Err("Unknown command type attribute value '{0}'.", cmdNode.GetAttribute("type"));
      }
    }
    static ParamDesc[] GetCmdParams(XmlElement cmdNode)
    {
      List<ParamDesc> paramList = new List<ParamDesc>();
      // Both arg and context elements become parameters, in document order.
      foreach (XmlNode xn in cmdNode.SelectNodes("arg|context"))
        paramList.Add(GetParamDesc((XmlElement)xn));

      return paramList.ToArray();
    }
    static ParamDesc GetParamDesc(XmlElement paramNode)
    {
      ParamDescBuilder paramBld = new ParamDescBuilder();
      paramBld.Name = GetParamName(paramNode);
      paramBld.ParamType = GetParamType(paramNode);
      paramBld.DataType = GetParamDataType(paramNode);
      paramBld.Size = GetParamSize(paramNode);
      paramBld.SourceVersion = GetParamRowVersion(paramNode);
      paramBld.DefaultValue = GetParamDefaultValue(paramNode);
      return paramBld.ToParamDesc();
    }
    static string GetParamName(XmlElement paramNode)
    {
      return paramNode.GetAttribute("name");
    }
    static string[] GetCmdResults(XmlElement cmdNode)
    {
      return GetCmdDescStringArray(cmdNode, "result", "name");
    }

    static string[] GetCmdSorts(XmlElement cmdNode)
    {
      List<string> strList = new List<string>();
      foreach (XmlElement sortNode in cmdNode.SelectNodes("sort"))
        strList.Add(sortNode.InnerText);
      return strList.ToArray();
    }

    static string[] GetCmdDescStringArray(XmlElement cmdNode, string nodeName, string attrName)
    {
      List<string> strList = new List<string>();
      foreach (XmlElement xe in cmdNode.SelectNodes(nodeName))
        strList.Add(xe.GetAttribute(attrName));
      return strList.ToArray();
    }

    static ParamType GetParamType(XmlElement paramNode)
    {
      // A context element is always a Context parameter, whatever its direction attribute says.
      if (paramNode.Name.Equals("context")) return ParamType.Context;
      if (!paramNode.HasAttribute("direction")) return ParamType.In;

      switch (string.Intern(paramNode.GetAttribute("direction")))
      {
        case "inc": return ParamType.Inc;
        case "out": return ParamType.Out;
        case "in": return ParamType.In;
        case "context": return ParamType.Context;
        case "sort": return ParamType.Sort;
        default: throw DBTrace.Err("Unknown parameter direction attribute value '{0}'.", paramNode.GetAttribute("direction"));
      }
    }
    static DataType GetParamDataType(XmlElement paramNode)
    {
      if (!paramNode.HasAttribute("type")) return DataType.String;

      switch (string.Intern(paramNode.GetAttribute("type")))
      {
        case "string": return DataType.String;
        case "int": return DataType.Int;
        case "dt": return DataType.Date;
        case "dec": return DataType.Decimal;
        case "blob": return DataType.Blob;
        case "bin": return DataType.Bin;
        default: throw DBTrace.Err("Unknown parameter type attribute value '{0}'.", paramNode.GetAttribute("type"));
      }
    }
    static int GetParamSize(XmlElement paramNode)
    {
      if (!paramNode.HasAttribute("size")) return 0;
      // A non-numeric size attribute makes Convert throw.
      return Convert.ToInt32(paramNode.GetAttribute("size"));
    }
    static DataRowVersion GetParamRowVersion(XmlElement paramNode)
    {
      if (!paramNode.HasAttribute("rowver")) return DataRowVersion.Default;

      switch (string.Intern(paramNode.GetAttribute("rowver")))
      {
        case "original": return DataRowVersion.Original;
        case "current": return DataRowVersion.Current;
        case "proposed": return DataRowVersion.Proposed;
        case "default": return DataRowVersion.Default;
        default: throw DBTrace.Err("Unknown parameter rowver attribute value '{0}'.", paramNode.GetAttribute("rowver"));
      }
    }
    static string GetParamDefaultValue(XmlElement paramNode)
    {
      // A null result means no default, which is different from an empty default attribute.
      if (!paramNode.HasAttribute("default")) return null;
      return paramNode.GetAttribute("default");
    }
    private Dictionary<string, CmdDesc> _dic;
    private string _dbId = string.Empty;
  }
}

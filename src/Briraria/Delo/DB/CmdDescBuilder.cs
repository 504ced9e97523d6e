/*
 * Reads one <command> XML element into a builder and turns it into a CmdDesc for a given database
 * id. ReadXml and ReadCmdParam fill the text, parameter, result, sort, regex and special lists.
 * ToCmdDesc copies the text and sort expressions and runs Transform on the copies, which applies
 * the ora, mss or pgs dialect rewrites, then the regex replacements for that database, then the
 * multiload preamble. The builder's own fields stay unchanged, so one builder can serve several
 * database ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Briraria.Delo.DB
{
    [Serializable]
    public class CmdDescBuilder : IXmlSerializable
    {
        /// <summary>
        /// A marker such as '--mss:' is removed for its database, so the rest of that line becomes
        /// live SQL there and stays an SQL comment elsewhere; for example, '--mss:top 10' becomes
        /// 'top 10' only for mss. The combined forms oramss, orapgs and msspgs each match two
        /// databases.
        /// </summary>
        static readonly Regex _reCommentOra = new Regex(@"--(ora|oramss|orapgs):", RegexOptions.Compiled);
        static readonly Regex _reCommentMss = new Regex(@"--(mss|oramss|msspgs):", RegexOptions.Compiled);
        static readonly Regex _reCommentPgs = new Regex(@"--(pgs|orapgs|msspgs):", RegexOptions.Compiled);
        static readonly Regex _reTable = new Regex(@" @t ", RegexOptions.Compiled);
        /// <summary>
        /// Without RegexOptions.Multiline, ^ anchors at the start of the whole text. So only a
        /// command that begins with 'multiload', after any whitespace, qualifies, and only that
        /// word is replaced.
        /// </summary>
        static readonly Regex _reMultiload = new Regex(@"^\s*multiload", RegexOptions.None);
        static readonly Dictionary<string, string> _multiloadPreambles = new Dictionary<string, string>()
        {
            { "multiload int ora", @"
		declare ids_coll id_t; begin
		ids_coll := get_isns_table(:{arg}, :ids);
" },
		{ "multiload int mss", @"
		declare @t IsnTable;
		if @{arg} is not null begin  
			insert into @t values (@{arg})  
		end else begin  
			declare @param xml = cast('<i>' + replace(convert(varchar(max), @ids),'|','</i><i>') + '</i>' as xml);
			insert into @t (tisn)
			select i.value('.','bigint') tisn from @param.nodes('//i') x(i)
		end;
" },
		{ "multiload string ora", @"
		declare ids_coll id_t; begin
		ids_coll := get_dues_table(:{arg}, :ids);
" },
		{ "multiload string mss", @"
		declare @t DueTable;
		if @{arg} is not null begin  
			insert into @t values (@{arg})  
		end else begin  
			declare @param xml = cast('<i>' + replace(convert(varchar(max), @ids),'|','</i><i>') + '</i>' as xml);
			insert into @t (tdue)
			select i.value('.','varchar(248)') tdue from @param.nodes('//i') x(i)
		end;
" },
		{ "multiload long ora", @"
		declare ids_coll id_t; begin
		ids_coll := get_isns_table(:{arg}, :ids);
" },
		{ "multiload long mss", @"
		declare @t IsnTable;
		if @{arg} is not null begin  
			insert into @t values (@{arg})  
		end else begin  
			declare @param xml = cast('<i>' + replace(convert(varchar(max), @ids),'|','</i><i>') + '</i>' as xml);
			insert into @t (tisn)
			select i.value('.','bigint') tisn from @param.nodes('//i') x(i)
		end;
" }, {"multiload int pgs", @"
		--multiload int
" }, {"multiload string pgs", @"
		--multiload string
" }, {"multiload long pgs", @"
		--multiload string
" }, };

        public string Id = string.Empty;
        /// <summary>
        /// Database ids from the db attribute, split on commas exactly as written, with no
        /// trimming.
        /// </summary>
        public string[] DbIds = new string[0];
        public CmdType CmdType;
        public bool NeedImpersonation;
        public string CmdText = string.Empty;

        /// <summary>
        /// Order matters here. Cmd stores values in slots by their index in this list, and
        /// ReplaceMultiLoad treats the first entry as the multiload argument.
        /// </summary>
        public readonly List<ParamDesc> ParamDescList = new List<ParamDesc>();
        public readonly List<string> ResultNameList = new List<string>();
        /// <summary>
        /// Kept in file order; a Sort parameter value n in Cmd selects entry n - 1.
        /// </summary>
        public readonly List<string> SortExprList = new List<string>();
        public readonly List<CmdDescReplace> ReplaceList = new List<CmdDescReplace>();
        public readonly List<SpecialParm> SpecialParms = new List<SpecialParm>();

        /// <summary>
        /// A named value for one database id, or for every database when DbId is empty.
        /// </summary>
        public class SpecialParm
        {
            public readonly string DbId;
            public readonly string Name;
            public readonly object Value;

            public SpecialParm(string dbId, string name, object value)
            {
                this.DbId = dbId;
                this.Name = name;
                this.Value = value;
            }

            public SpecialParm(string name, object value)
                : this("", name, value)
            {
            }
        }

        /// <summary>
        /// ToArray gives a fresh sorts array and cmdText is a local, so Transform never changes the
        /// builder's lists. Special parameters for all databases and for dbId are grouped by name,
        /// and the last in file order wins. With x=1 for all followed by x=2 for ora, ora gets 2
        /// and mss gets 1; in the reverse order, ora would get 1.
        /// </summary>
        internal CmdDesc ToCmdDesc(string dbId = "")
        {
            string cmdText = this.CmdText;
            string[] sorts = SortExprList.ToArray();
            Transform(dbId, ref cmdText, sorts);

            Dictionary<string, object> specialParms = SpecialParms.Where(sp => sp.DbId == "" || sp.DbId == dbId).GroupBy(sp => sp.Name).ToDictionary(ig => ig.Key, ig => ig.Last().Value);

            return new CmdDesc(cmdText, this.CmdType, ParamDescList, ResultNameList, sorts, NeedImpersonation, specialParms);
        }

        /// <summary>
        /// Parameter renaming and marker removal run first, then the configured regex replacements,
        /// then multiload. This order lets the regex entries see dialect text but never the
        /// preamble inserted last.
        /// </summary>
        private void Transform(string dbId, ref string cmdText, string[] sorts)
        {
            if (dbId == "ora")
            {
                string allArgs = string.Empty;
                foreach (var paramDesc in this.ParamDescList)
                {
                    if (paramDesc.ParamType != ParamType.Inc
                        && paramDesc.ParamType != ParamType.Sort)
                    {
                        // Builds '|a|b' from every bound parameter name; Substring(1) drops the
                        // leading bar to form the alternation.
                        allArgs += "|" + paramDesc.Name;
                    }
                }
                if (allArgs.Length > 0)
                {
                    // Turns '@name' into ':name'. The \b after the group keeps '@id' from matching
                    // inside '@idx' when only id is a parameter.
                    ReplaceCmdTextAndSort(@"\@((" + allArgs.Substring(1) + @")\b)", ":$1", ref cmdText, sorts);
                }
                this.ReplaceCmdTextAndSort(_reCommentOra, "", ref cmdText, sorts);
                // For ora, the id table becomes a cast of ids_coll, the collection that the ora
                // preambles assign.
                this.ReplaceCmdTextAndSort(_reTable, " table(cast(ids_coll as id_t)) ", ref cmdText, sorts);
            }
            else if (dbId == "mss")
            {
                this.ReplaceCmdTextAndSort(_reCommentMss, "", ref cmdText, sorts);
            }
            else if (dbId == "pgs")
            {
                this.ReplaceCmdTextAndSort(_reCommentPgs, "", ref cmdText, sorts);
            }

            // regex
            foreach (CmdDescReplace replace in ReplaceList.Where(r => r.DbId == null || r.DbId == dbId))
            {
                // Entries with a null DbId come from regex elements without a db attribute and
                // apply to every database.
                this.ReplaceCmdTextAndSort(replace.Pattern, replace.Text, ref cmdText, sorts);
            }
            // Multiload
            ReplaceMultiLoad(dbId, ref cmdText, sorts);
        }

        private void ReplaceCmdTextAndSort(string pattern, string replacement, ref string cmdText, string[] sorts)
        {
            Regex re = new Regex(pattern);
            ReplaceCmdTextAndSort(re, replacement, ref cmdText, sorts);
        }

        /// <summary>
        /// Each rewrite is applied both to the text and to every sort expression, so the order by
        /// text that Cmd appends later uses the same dialect.
        /// </summary>
        private void ReplaceCmdTextAndSort(Regex re, string replacement, ref string cmdText, string[] sorts)
        {
            cmdText = re.Replace(cmdText, replacement);
            for (int i = 0; i < sorts.Length; i++)
            {
                sorts[i] = re.Replace(sorts[i], replacement);
            }
        }

        private void ReplaceMultiLoad(string dbId, ref string cmdText, string[] sorts)
        {
            if (!_reMultiload.IsMatch(cmdText))
            {
                return;
            }
            // The first parameter is taken as the multiload argument; an empty list throws here.
            ParamDesc paramDesc = this.ParamDescList[0];
            // Int, Long and String lowercase to int, long and string, the only types that have
            // preamble entries.
            string argType = paramDesc.DataType.ToString().ToLower();
            string ddl = _multiloadPreambles["multiload " + argType + " " + dbId]
                .Replace("{arg}", paramDesc.Name);

            // Only the leading word is replaced. The ora preamble's ':{arg}' is already in bind
            // form, because parameter renaming ran before this step.
            cmdText = _reMultiload.Replace(cmdText, ddl);
            if (dbId == "pgs")
            {
                // For numeric ids, pgs replaces @t with an unnest over @ids split on '|', cast to
                // bigint and named tisn.
                if (argType == "int" || argType == "long")
                {
                    ReplaceCmdTextAndSort(_reTable, " (select unnest(string_to_array(@ids, '|'))::bigint as tisn) ", ref cmdText, sorts);
                }
                else
                {
                    // For string ids the pgs text keeps "tisn" column names, which are renamed to
                    // "tdue" only when the command's own text has a "--pgs:" marker (Transform has
                    // already removed it from cmdText); that rename touches cmdText and not the
                    // sort expressions.
                    if (Regex.IsMatch(this.CmdText, "--pgs:"))
                    {
                        cmdText = Regex.Replace(cmdText, @"\btisn\b", "tdue", RegexOptions.IgnoreCase);
                    }
                    ReplaceCmdTextAndSort(_reTable, " (select unnest(string_to_array(@ids, '|'))::varchar as tdue) ", ref cmdText, sorts);
                }
            }
        }

        #region IXmlSerializable Members

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Any element other than &lt;command&gt; is skipped whole so reading can continue at the
        /// next sibling.
        /// </summary>
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            if (!reader.IsStartElement("command"))
            {
                reader.Skip();
                return;
            }
            if (reader.HasAttributes)
            {
                if (reader.MoveToAttribute("id"))
                {
                    Id = reader.Value;
                }
                if (reader.MoveToAttribute("type"))
                {
                    // An unknown type value leaves CmdType as it was.
                    switch (string.Intern(reader.Value))
                    {
                        case "text": { this.CmdType = CmdType.Text; break; }
                        case "proc": { this.CmdType = CmdType.Proc; break; }
                        case "clr": { this.CmdType = CmdType.Clr; break; }
                    }
                }
                if (reader.MoveToAttribute("db"))
                {
                    DbIds = reader.Value.Split(',');
                }
                if (reader.MoveToAttribute("NeedImpersonation"))
                {
                    // Only the exact text 'true' turns impersonation on.
                    NeedImpersonation = (reader.Value == "true");
                }
                reader.MoveToElement();
            }
            // The empty flag must be read before ReadStartElement, because that call moves the
            // reader past a self-closing <command/>.
            bool isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (!isEmptyElement)
            {
                // MoveToContent skips comments, processing instructions and whitespace, so the
                // loop handles only elements and text until </command>.
                while (reader.MoveToContent() != XmlNodeType.EndElement)
                {
                    if (reader.IsStartElement("arg") || reader.IsStartElement("context"))
                    {
                        ReadCmdParam(reader);
                    }
                    else if (reader.IsStartElement("regex"))
                    {
                        string dbIds = reader.GetAttribute("db");
                        string pattern = reader.GetAttribute("pattern");
                        string text = reader.ReadElementString();
                        // Without a db attribute, one entry with a null DbId applies everywhere;
                        // 'ora,mss' adds one entry per id.
                        if (dbIds == null)
                        {
                            ReplaceList.Add(new CmdDescReplace(dbIds, pattern, text));
                        }
                        else
                        {
                            foreach (string dbId in dbIds.Split(','))
                            {
                                ReplaceList.Add(new CmdDescReplace(dbId, pattern, text));
                            }
                        }
                    }
                    else if (reader.IsStartElement("result"))
                    {
                        this.ResultNameList.Add(reader.GetAttribute("name"));
                        reader.Skip();
                    }
                    else if (reader.IsStartElement("sort"))
                    {
                        SortExprList.Add(reader.ReadElementString());
                    }
                    else if (reader.IsStartElement("special"))
                    {
                        // A missing db becomes an empty string, which Split turns into a single
                        // entry with an empty DbId; ToCmdDesc applies that entry to every
                        // database. An empty value is stored as null.
                        string dbIds = reader.GetAttribute("db") ?? string.Empty;
                        string name = reader.GetAttribute("name");
                        string value = reader.ReadElementString();
                        if (string.IsNullOrEmpty(value))
                        {
                            value = null;
                        }
                        foreach (string dbId in dbIds.Split(','))
                        {
                            SpecialParms.Add(new SpecialParm(dbId, name, value));
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA)
                    {
                        // Text and CDATA pieces between child elements are joined with no
                        // separator, and the result is trimmed after the loop.
                        CmdText += reader.ReadContentAsString();
                    }
                    else
                    {
                        reader.Skip();
                    }
                } // while
                this.CmdText = this.CmdText.Trim();
                reader.ReadEndElement(); //</command>
            }
        }

        private void ReadCmdParam(XmlReader reader)
        {
            if (reader.IsStartElement("arg") || reader.IsStartElement("context"))
            {
                string name = reader.GetAttribute("name");
                string alias = reader.GetAttribute("alias");
                if (string.IsNullOrWhiteSpace(alias))
                {
                    alias = null;
                }
                
                // A <context> element always gives Context; for <arg>, a missing or unknown
                // direction gives In.
                ParamType paramType = ParamType.In;
                if (reader.Name == "context")
                {
                    paramType = ParamType.Context;
                }
                else
                {
                    switch (string.Intern(reader.GetAttribute("direction") ?? ""))
                    {
                        case "inc": { paramType = ParamType.Inc; break; }
                        case "out": { paramType = ParamType.Out; break; }
                        case "in": { paramType = ParamType.In; break; }
                        case "context": { paramType = ParamType.Context; break; }
                        case "sort": { paramType = ParamType.Sort; break; }
                    }
                }
                // A missing or unknown type gives String; 'dt' maps to Date and 'dec' to Decimal.
                DataType dataType = DataType.String;
                switch (string.Intern(reader.GetAttribute("type") ?? ""))
                {
                    case "string": { dataType = DataType.String; break; }
                    case "int": { dataType = DataType.Int; break; }
                    case "long": { dataType = DataType.Long; break; }
                    case "dt": { dataType = DataType.Date; break; }
                    case "dec": { dataType = DataType.Decimal; break; }
                    case "blob": { dataType = DataType.Blob; break; }
                    case "bin": { dataType = DataType.Bin; break; }
                    case "clob": { dataType = DataType.Clob; break; }
                }
                int size = 0;
                // TryParse leaves 0 for a missing or non-numeric size, and Cmd then sets no
                // explicit size.
                int.TryParse(reader.GetAttribute("size"), out size);

                DataRowVersion sourceVersion = DataRowVersion.Default;
                switch (string.Intern(reader.GetAttribute("rowver") ?? ""))
                {
                    case "original": sourceVersion = DataRowVersion.Original; break;
                    case "current": sourceVersion = DataRowVersion.Current; break;
                    case "proposed": sourceVersion = DataRowVersion.Proposed; break;
                    case "default": sourceVersion = DataRowVersion.Default; break;
                }

                string paramDefault = reader.GetAttribute("default");

                // Skip moves past the whole element, including any children, before the
                // description is stored.
                reader.Skip();
                ParamDescList.Add(new ParamDesc(name, alias, dataType, paramType, size, sourceVersion, paramDefault));
            }
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // Only reading is supported; serializing a builder to XML throws.
            throw new NotSupportedException();
        }

        #endregion
    }

    /// <summary>
    /// One rewrite read from a &lt;regex&gt; element: matches of Pattern are replaced by Text for
    /// DbId alone, or for every database when DbId is null.
    /// </summary>
    public class CmdDescReplace
    {
        public readonly string DbId;
        public readonly string Pattern;
        public readonly string Text;

        public CmdDescReplace(string dbId, string pattern, string text)
        {
            this.DbId = dbId;
            this.Pattern = pattern;
            this.Text = text;
        }
    }

    /// <summary>
    /// Root of a command file; XmlSerializer reads each &lt;command&gt; child through
    /// CmdDescBuilder's own ReadXml.
    /// </summary>
    [XmlRoot("commands")]
    public class CmdDescBuilderList
    {
        public CmdDescBuilderList()
            : base()
        {
            this.Commands = new List<CmdDescBuilder>();
        }

        [XmlElement("command")]
        public List<CmdDescBuilder> Commands { get; set; }
    }
}

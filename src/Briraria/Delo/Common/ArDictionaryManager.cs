/*
 * Builds, from database metadata, a description of the extra dynamic columns attached to five
 * record kinds, then registers it for search criteria, for generated load, insert and update
 * commands, and for decimal field handling. Fill drives the whole pass. RefreshCriteries reads the
 * column lists per section, and RefreshCommands and RegisterDecimalFields both consume the
 * resulting DictionaryElem, so it must be built first. The useTimeout flag, exposed through
 * UseTimeOut, decides whether the base class's RefreshInterval is armed so the pass repeats. Fill
 * carries that flag from the previous instance into the new one.
 */
using System;
using System.Collections.Generic;
using Briraria.Delo.App;
using Briraria.Delo.Common;
using Briraria.Delo.DB;
using Briraria.Delo.SearchEngine.Dictionary;
using System.Linq;
using Briraria.Delo.SearchEngine.Dictionary.Xml;
using System.Data;

namespace Briraria.Delo.Common
  {
    public class ArDictionaryManager : OneForAll<ArDictionaryManager>
    {
        /// <summary>
        /// Each entry is "entity name:section code". RefreshCriteries splits it on the colon, uses
        /// the first part as the EntityElem name and passes the second to the
        /// dictionary_extention_section query. The RC and PRJ entries share a code, so both get the
        /// same column list, which RegisterDecimalFields relies on. Names must stay unique, because
        /// later lookups use Single.
        /// </summary>
        public static List<string> Sections = new List<string>
        {
            "AR_RC_VALUE:R",
            "AR_RUBRIC_VALUE:T",
            "AR_PRJ_VALUE:R",
            "AR_ORGANIZ_VALUE:O",
            "AR_CITIZEN_VALUE:C"
        };
        /// <summary>
        /// Backing flag for UseTimeOut. Fill assigns it directly from the previous instance,
        /// bypassing the setter's side effects.
        /// </summary>
        private bool useTimeout;
        public bool UseTimeOut
        {
            get { return useTimeout; }
            set
            {
                // Assigning the current value again is a no-op, so repeated assignments neither
                // re-arm the interval nor call Stop.
                if (value == useTimeout)
                {
                    return;
                }
                useTimeout = value;
                // Turning the flag on arms the base class's RefreshInterval with 300000 (5 * 1000
                // * 60) for both arguments; turning it off calls Stop.
                if (useTimeout)
                {
                    RefreshInterval(5 * 1000 * 60, 5 * 1000 * 60); //зачитка словаря каждые 5 минут
                }
                else
                {
                    Stop();
                }
            }
        }

        /// <summary>
        /// Runs one complete dictionary pass. prev is the earlier instance, or null, and its timer
        /// setting is inherited. Criteria are loaded under "Delo ar", and commands under "Delo
        /// entities ar" with the four listed names.
        /// </summary>
        public override void Fill(ArDictionaryManager prev)
        {
            Pulse.MarkState("RefreshCriteriesAndCommands", "");
            DictionaryElem ardic = RefreshCriteries();
            CriteriesManager.LoadFragmentDic("Delo ar", ardic, "default");
            // The command list starts empty and is filled by RefreshCommands before being handed
            // to CmdDescManager.
            var arEntitiesUpdateCommands = new CmdDescBuilderList();
            RefreshCommands(ardic, arEntitiesUpdateCommands);
            CmdDescManager.LoadFragmentDic("Delo entities ar", arEntitiesUpdateCommands, "default", new[] { "defsimple", "management", "agent", "wfservice" });
            RegisterDecimalFields(ardic);

            Head head = (Head)WorkContext.Current.Head;

            // On the first pass prev is null and useTimeout keeps its default of false, so no
            // interval is armed until UseTimeOut is set.
            if (prev != null)
            {
                useTimeout = prev.useTimeout;
            }

            // The interval is re-armed here because the flag was copied into the field without
            // going through the setter.
            if (useTimeout)
            {
                RefreshInterval(5 * 1000 * 60, 5 * 1000 * 60); //зачитка словаря каждые 5 минут
            }
        }

        /// <summary>
        /// Registers every column typed as decimal with EntitiesFactory under the fully qualified
        /// entity type name. The AR_RC_VALUE columns are registered for both the RC and the PRJ
        /// entity types, which works because both sections are read with the same code. Single
        /// throws if the named entity is missing from ardic or occurs more than once.
        /// </summary>
        private void RegisterDecimalFields(DictionaryElem ardic)
        {
            foreach (ColumnElem col in ardic.Entities.Single(e => e.Name == "AR_RC_VALUE").Columns.Where(c => c.Type == typeof(decimal).FullName))
            {
                EntitiesFactory.RegisterDecimalField("Briraria.Delo96.Api.Entities.AR_RC_VALUE_Entity", col.Name);
                EntitiesFactory.RegisterDecimalField("Briraria.Delo96.Api.Entities.AR_PRJ_VALUE_Entity", col.Name);
            }
            foreach (ColumnElem col in ardic.Entities.Single(e => e.Name == "AR_ORGANIZ_VALUE").Columns.Where(c => c.Type == typeof(decimal).FullName))
            {
                EntitiesFactory.RegisterDecimalField("Briraria.Delo96.Api.Entities.AR_ORGANIZ_VALUE_Entity", col.Name);
            }
            foreach (ColumnElem col in ardic.Entities.Single(e => e.Name == "AR_CITIZEN_VALUE").Columns.Where(c => c.Type == typeof(decimal).FullName))
            {
                EntitiesFactory.RegisterDecimalField("Briraria.Delo96.Api.Entities.AR_CITIZEN_VALUE_Entity", col.Name);
            }
        }

        /// <summary>
        /// Builds one EntityElem per Sections entry, in Sections order, turning each returned row's
        /// FieldName and DataType into a dynamic, quoted ColumnElem. A section that returns no rows
        /// still yields an entity, with no columns.
        /// </summary>
        private DictionaryElem RefreshCriteries()
        {
            DictionaryElem da = new DictionaryElem();
            foreach (string section in Sections)
            {
                string[] sectionInfo = section.Split(':');
                // A fresh table per section keeps rows from one section out of the next.
                DataTable t = new DataTable();
                WorkContext.Current.Head.Fill("dictionary_extention_section", new DataTableFillHelper(t).TakeResult, sectionInfo[1]);
                EntityElem entity = new EntityElem { Name = sectionInfo[0] };
                foreach (DataRow row in t.Rows)
                {
                    string dataType;
                    // Maps the stored type tag to a .NET type name. For example, DataType "dec"
                    // yields System.Decimal, which RegisterDecimalFields later matches. "bool" is
                    // typed as System.Int32, and any other tag aborts the whole pass with an
                    // exception.
                    switch ((string)row["DataType"])
                    {
                        case "string":
                            dataType = typeof(string).FullName;
                            break;
                        case "dt":
                            dataType = typeof(DateTime).FullName;
                            break;
                        case "dec":
                            dataType = typeof(decimal).FullName;
                            break;
                        case "bool":
                            dataType = typeof(int).FullName;
                            break;
                        default:
                            throw new System.Exception("unknown datatype");
                    }
                    // The cast expects a string; a DBNull FieldName throws InvalidCastException.
                    string colName = (string)row["FieldName"];
                    ColumnElem col = new ColumnElem { Name = colName, Type = dataType, IsDynamic = true, IsQuoted = true };
                    entity.Columns.Add(col);
                }
                da.Entities.Add(entity);
            }

            return da;
        }

        /// <summary>
        /// For each of the five entities, builds a table-load, an insert and an update command
        /// description, each with an Id of the form "&lt;entity&gt;_Entity$&lt;action&gt;", and
        /// declares the key parameters. It then hands them, with the matching EntityElem, to
        /// EntityHelper.BuildCommands along with arEntitiesUpdateCommands. The {Columns}, {Values}
        /// and {Sets} markers are left for that call, always placed after the fixed key columns.
        /// </summary>
        private void RefreshCommands(DictionaryElem ardic, CmdDescBuilderList arEntitiesUpdateCommands)
        {
            {//AR_RC_VALUE_Entity
                CmdDescBuilder table_load = new CmdDescBuilder { Id = "AR_RC_VALUE_Entity$TableLoad" };
                // The left join from DOC_RC returns every document row, with the AR columns null
                // where no AR_RC_VALUE row exists yet. The key is re-aliased REAL_ISN_RC so it
                // does not clash with isn_rc in the outer select.
                table_load.CmdText = "select rc.isn_doc isn_rc, ar.* from DOC_RC rc left join (select isn_rc \"REAL_ISN_RC\", rc_kind {Columns} FROM AR_RC_VALUE) ar on rc.isn_doc = ar.\"REAL_ISN_RC\"";
                table_load.ParamDescList.Add(new ParamDesc("ISN_RC", DataType.Long, ParamType.In));
                table_load.ParamDescList.Add(new ParamDesc("RC_KIND", DataType.Int, ParamType.In));

                CmdDescBuilder add = new CmdDescBuilder { Id = "AR_RC_VALUE_Entity$Added" };
                add.CmdText = "insert into AR_RC_VALUE (isn_rc, rc_kind {Columns}) values (@ISN_RC, @RC_KIND {Values})";
                add.ParamDescList.Add(new ParamDesc("ISN_RC", DataType.Long, ParamType.In));
                add.ParamDescList.Add(new ParamDesc("RC_KIND", DataType.Int, ParamType.In));

                CmdDescBuilder modify = new CmdDescBuilder { Id = "AR_RC_VALUE_Entity$Modified" };
                // Assigning isn_rc to itself keeps the SET clause non-empty whatever {Sets} adds;
                // the other updates below use the same pattern.
                modify.CmdText = "update AR_RC_VALUE set isn_rc = isn_rc {Sets} where isn_rc = @ISN_RC";
                modify.ParamDescList.Add(new ParamDesc("ISN_RC", DataType.Long, ParamType.In));

                EntityHelper.BuildCommands(add, modify, table_load, ardic.Entities.Single(e => e.Name == "AR_RC_VALUE"), arEntitiesUpdateCommands);
            }

            {//AR_RUBRIC_VALUE_Entity
                CmdDescBuilder table_load = new CmdDescBuilder { Id = "AR_RUBRIC_VALUE_Entity$TableLoad" };
                table_load.CmdText = "select rub.isn_ref_rubric, ar.* from REF_RUBRIC rub left join (select isn_ref_rubric \"REAL_ISN_REF_RUBRIC\" {Columns} FROM AR_RUBRIC_VALUE) ar on rub.isn_ref_rubric = ar.\"REAL_ISN_REF_RUBRIC\"";
                table_load.ParamDescList.Add(new ParamDesc("ISN_REF_RUBRIC", DataType.Long, ParamType.In));

                CmdDescBuilder add = new CmdDescBuilder { Id = "AR_RUBRIC_VALUE_Entity$Added" };
                add.CmdText = "insert into AR_RUBRIC_VALUE (isn_ref_rubric {Columns}) values (@ISN_REF_RUBRIC {Values})";
                add.ParamDescList.Add(new ParamDesc("ISN_REF_RUBRIC", DataType.Long, ParamType.In));

                CmdDescBuilder modify = new CmdDescBuilder { Id = "AR_RUBRIC_VALUE_Entity$Modified" };
                modify.CmdText = "update AR_RUBRIC_VALUE set isn_ref_rubric = isn_ref_rubric {Sets} where isn_ref_rubric = @ISN_REF_RUBRIC";
                modify.ParamDescList.Add(new ParamDesc("ISN_REF_RUBRIC", DataType.Long, ParamType.In));

                EntityHelper.BuildCommands(add, modify, table_load, ardic.Entities.Single(e => e.Name == "AR_RUBRIC_VALUE"), arEntitiesUpdateCommands);
            }

            {//AR_PRJ_VALUE_Entity
                CmdDescBuilder table_load = new CmdDescBuilder { Id = "AR_PRJ_VALUE_Entity$TableLoad" };
                table_load.CmdText = "select prj.isn_prj, ar.* from PRJ_RC prj left join (select isn_prj \"REAL_ISN_PRJ\" {Columns} FROM AR_PRJ_VALUE) ar on prj.isn_prj = ar.\"REAL_ISN_PRJ\"";
                table_load.ParamDescList.Add(new ParamDesc("ISN_PRJ", DataType.Long, ParamType.In));

                CmdDescBuilder add = new CmdDescBuilder { Id = "AR_PRJ_VALUE_Entity$Added" };
                add.CmdText = "insert into AR_PRJ_VALUE (isn_prj {Columns}) values (@ISN_PRJ {Values})";
                add.ParamDescList.Add(new ParamDesc("ISN_PRJ", DataType.Long, ParamType.In));

                CmdDescBuilder modify = new CmdDescBuilder { Id = "AR_PRJ_VALUE_Entity$Modified" };
                modify.CmdText = "update AR_PRJ_VALUE set isn_prj = isn_prj {Sets} where isn_prj = @ISN_PRJ";
                modify.ParamDescList.Add(new ParamDesc("ISN_PRJ", DataType.Long, ParamType.In));

                EntityHelper.BuildCommands(add, modify, table_load, ardic.Entities.Single(e => e.Name == "AR_PRJ_VALUE"), arEntitiesUpdateCommands);
            }

            {//AR_ORGANIZ_VALUE_Entity
                CmdDescBuilder table_load = new CmdDescBuilder { Id = "AR_ORGANIZ_VALUE_Entity$TableLoad" };
                // Organization rows are keyed by isn_node but addressed by DUE, so both are
                // selected and both are declared as parameters.
                table_load.CmdText = "select org.due, org.isn_node, ar.* from ORGANIZ_CL org left join (select isn_node \"REAL_ISN_NODE\" {Columns} FROM AR_ORGANIZ_VALUE) ar on org.isn_node = ar.\"REAL_ISN_NODE\"";
                table_load.ParamDescList.Add(new ParamDesc("DUE", DataType.String, ParamType.In));
                table_load.ParamDescList.Add(new ParamDesc("ISN_NODE", DataType.Long, ParamType.In));

                CmdDescBuilder add = new CmdDescBuilder { Id = "AR_ORGANIZ_VALUE_Entity$Added" };
                // The insert takes isn_node from organiz_cl by DUE. If no organiz_cl row has that
                // DUE, the select returns nothing and no row is inserted.
                add.CmdText = "insert into AR_ORGANIZ_VALUE (isn_node {Columns}) select organiz_cl.isn_node {Values} from organiz_cl where due = @DUE";
                add.ParamDescList.Add(new ParamDesc("DUE", DataType.String, ParamType.In));

                CmdDescBuilder modify = new CmdDescBuilder { Id = "AR_ORGANIZ_VALUE_Entity$Modified" };
                // The update resolves DUE to isn_node through a scalar subquery, so it only needs
                // the DUE parameter.
                modify.CmdText = "update AR_ORGANIZ_VALUE set isn_node = isn_node {Sets} where isn_node = (select organiz_cl.isn_node from organiz_cl where organiz_cl.due = @DUE)";
                modify.ParamDescList.Add(new ParamDesc("DUE", DataType.String, ParamType.In));

                EntityHelper.BuildCommands(add, modify, table_load, ardic.Entities.Single(e => e.Name == "AR_ORGANIZ_VALUE"), arEntitiesUpdateCommands);
            }

            {//AR_CITIZEN_VALUE_Entity
                CmdDescBuilder table_load = new CmdDescBuilder { Id = "AR_CITIZEN_VALUE_Entity$TableLoad" };
                table_load.CmdText = "select cit.isn_citizen, ar.* from CITIZEN cit left join (select isn_citizen \"REAL_ISN_CITIZEN\" {Columns} FROM AR_CITIZEN_VALUE) ar on cit.isn_citizen = ar.\"REAL_ISN_CITIZEN\"";
                table_load.ParamDescList.Add(new ParamDesc("ISN_CITIZEN", DataType.Long, ParamType.In));

                CmdDescBuilder add = new CmdDescBuilder { Id = "AR_CITIZEN_VALUE_Entity$Added" };
                add.CmdText = "insert into AR_CITIZEN_VALUE (isn_citizen {Columns}) values (@ISN_CITIZEN {Values})";
                add.ParamDescList.Add(new ParamDesc("ISN_CITIZEN", DataType.Long, ParamType.In));

                CmdDescBuilder modify = new CmdDescBuilder { Id = "AR_CITIZEN_VALUE_Entity$Modified" };
                modify.CmdText = "update AR_CITIZEN_VALUE set isn_citizen = isn_citizen {Sets} where isn_citizen = @ISN_CITIZEN";
                modify.ParamDescList.Add(new ParamDesc("ISN_CITIZEN", DataType.Long, ParamType.In));

                EntityHelper.BuildCommands(add, modify, table_load, ardic.Entities.Single(e => e.Name == "AR_CITIZEN_VALUE"), arEntitiesUpdateCommands);
            }
        }

        /// <summary>
        /// Triggers a pass through the base class's RefreshInterval with 0 and -1, then clears
        /// UseTimeOut. The setter calls Stop only if the flag was true, because assigning the same
        /// value returns early.
        /// </summary>
        public static void RunOnce()
        {
            OneForAll<ArDictionaryManager>.RefreshInterval(0, -1);
            OneForAll<ArDictionaryManager>.Current.UseTimeOut = false;
        }
    }
    }

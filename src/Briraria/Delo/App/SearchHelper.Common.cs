/*
 * Turns one set of search arguments into SQL and runs it through the head, handing rows to a
 * TakeResult collector. Process picks how a page is produced. The first way is a paging command
 * that receives the generated SQL in the "subselect" or "critselect" argument. The second fetches
 * the whole id list and passes one page of ids in "ids". The third loads every row into a buffer
 * and trims it in memory. GetSqlForIds builds the query from merge parts, join parts and the sort
 * expression, with helpers that rewrite sort fields for each DBMS. All steps share the _Args
 * dictionary, writing values that the later command execution reads back, along with the bind
 * parameters gathered in _ParametersForAppend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Text.RegularExpressions;
using Briraria.Delo.Common;
using Search.Dictionary;
using Briraria.Delo.DB;

using Search.Nodes;
using Search.Criterion;
using Search.Intf;
using System.Data.Common;


namespace Briraria.Delo.App
{
  /// <summary>
  /// Holds the state of one search: the arguments object it reads and writes, the bind parameters
  /// gathered while building criteria, the row buffer used by in-memory paging, and the cached
  /// empty-criterion setting.
  /// </summary>
  class SearchHelper
  {
    #region Fields

    private readonly Head _head;
    private readonly SearchArguments _Args;
    /// <summary>
    /// Filled by BuildMergePart from each merge part's criteria; GetSqlForIds turns every entry
    /// into an input parameter and copies its value into _Args.
    /// </summary>
    private List<ParameterDescription> _ParametersForAppend = new List<ParameterDescription>();

    /// <summary>
    /// Created by FillPage; BufferResult adds typed columns to it before the rows are loaded.
    /// </summary>
    DataTable buf = null;
    /// <summary>
    /// Null until the first empty criterion value is met, then caches whether such values throw.
    /// </summary>
    private bool? _ThrowEmptyCritException;

    #endregion

    internal SearchHelper(Head head, SearchArguments args)
    {
      _head = head;
      _Args = args;
    }

    #region Utils

    /// <summary>
    /// The command name is derived from the result type, e.g. Result "DOC_FOLDER_ITEM" runs
    /// "Search-DOC_FOLDER_ITEM", with _Args supplying the parameter values.
    /// </summary>
    private void Fill(CmdDesc desc, TakeResult collector)
    {
      _head.Fill("Search-" + _Args.Result, desc, collector, _Args);
    }

    /// <summary>
    /// Long keys are reported as Int32 unless the column name starts with ISL_, so a long ISN_DOC
    /// key yields "Int32" and selects the "pager Int32" command, while a long ISL_ key yields
    /// "Int64"; any other type gives its own name, e.g. "String".
    /// </summary>
    internal string GetPkTypeForPager(EntityColumn field)
    {
      if (field.DataType == typeof(long) && !field.Name.StartsWith("ISL_", StringComparison.OrdinalIgnoreCase))
        return typeof(int).Name;
      return field.DataType.Name;
    }

    #endregion

    #region Process

    /// <summary>
    /// The early branches run before any paging logic. With no collector, only the SQL text is
    /// produced and stored in "sql". In Count and Exist modes, GetSqlForIds must run first, because
    /// it writes the generated query into _Args, where the scalar command reads it.
    /// </summary>
    internal void Process(TakeResult collector)
    {
      if (collector == null)
      {
        _Args["sql"] = GetSqlForIds(null).CmdText;
        return;
      }
      //#752183: Поиск документов с типом быстрого доступа Все обращения. Если запрос только на подсчет количества
      if (_Args.LoadMode == LoadMode.Count)
      {
        GetSqlForIds(null); //Генерируем запрос dbo.Skobki
        // The scalar is stored both in the dictionary and, converted to int, in the TotalRecords
        // property.
        _Args["TotalRecords"] = _head.FetchScalar("COUNT_Skobki", _Args);
        _Args.TotalRecords = Convert.ToInt32(_Args["TotalRecords"]);
        return;
      }
      //#761719: Добавить режим проверки существования записей, удовлетворяющих критериям поиска
      if (_Args.LoadMode == LoadMode.Exist)
      {
        GetSqlForIds(null); //Генерируем запрос dbo.Skobki
        object exist = _head.FetchScalar("EXIST_Skobki", _Args);
        _Args.TotalRecords = Convert.ToInt32(exist);
        _Args["TotalRecords"] = _Args.TotalRecords;
        return;
      }
      // Query items are prepared only when at least one is present.
      if (_Args.QueryItems != null && _Args.QueryItems.Count > 0)
        _Args.PrepareQueryItems();
      //Если обсуждение - "Справочник документов", то запросы берутся с префиксом "notempdb_"
      Func<string, CmdDesc> alias = cmdID =>
      {
        CmdDesc desc = null;
        // The match ignores case, so "pager Int32" built from GetPkTypeForPager hits it. For the
        // two folder-item results a "notempdb_" variant is tried first, and the plain command is
        // used when that variant has no description.
        if ("pager int32".Equals(cmdID, System.StringComparison.OrdinalIgnoreCase))
        {
          if (_Args.Result == "DOC_FOLDER_ITEM" || _Args.Result == "PRJ_FOLDER_ITEM")
          {
            desc = _head.Alias.TryDescribeCmd("notempdb_" + cmdID);
            if (desc != null)
              return desc;
          }
        }
        return _head.Alias.TryDescribeCmd(cmdID);
      };

      var listCmd = _Args.ListCmdID != null ? alias(_Args.ListCmdID) : null;
      // Without a page command ID, the list command doubles as the page command.
      var pageCmd = _Args.PageCmdID != null ? alias(_Args.PageCmdID) : listCmd;
      if (pageCmd == null && _Args.SimplePaging && _Args.RecordsPerPage > 0)  //если директива
      {
        // On the first page "pagerlight_onlytop" is tried, and "pagerlight" is the fallback when
        // it is absent or when the start row is not zero.
        if (_Args.StartRowIndex == 0)
          pageCmd = alias("pagerlight_onlytop");   //быстрый выбор первых n записей
        if (pageCmd == null)
          pageCmd = alias("pagerlight");   //пейджер без излишнего выбора  connectionby.
      }
      //  Если для заданного типа сущности для ключа введен тип данных, то для ключа Int32 будет получен другой запрос.
      if (pageCmd == null)
      {
        // The entity-based pager is chosen only for a single-column key, a positive page size and
        // no "orderby" criterion. Default mode uses "pager <type>" and Table mode uses "tablepager
        // <type>". Composite keys or an explicit order leave pageCmd null.
        var entity = SearchDictionary.Entities[_Args.Result];
        if (_Args.LoadMode == LoadMode.Default && _Args.RecordsPerPage > 0 && entity.PrimaryKey.Count == 1 && !_Args.Criteria.ContainsKey("orderby"))
        {
          pageCmd = alias("pager " + GetPkTypeForPager(entity.PrimaryKey[0]));
          _Args["pkName"] = entity.PrimaryKey[0].Name;
        }
        else if (_Args.LoadMode == LoadMode.Table && _Args.RecordsPerPage > 0 && entity.PrimaryKey.Count == 1 && !_Args.Criteria.ContainsKey("orderby"))
        {
          pageCmd = alias("tablepager " + GetPkTypeForPager(entity.PrimaryKey[0]));
          _Args["pkName"] = entity.PrimaryKey[0].Name;
        }
      }

      // Must be computed before GetSqlForIds runs, because that call always replaces a null
      // pageCmd with a built command. In-memory paging applies only when no paging command was
      // found at all.
      bool needFillPage = pageCmd == null && _Args.RecordsPerPage > 0;
      // Minus one marks the total as unknown unless the id list or the command itself supplies it.
      int totalRecords = -1;

      // A null pageCmd is replaced by a plain text command holding the generated SQL. A command
      // that declares subselect or critselect keeps its own text and gets the SQL through _Args.
      if (pageCmd == null || pageCmd.ParamDescList.Contains("subselect") || pageCmd.ParamDescList.Contains("critselect"))
      {
        //генерируем запрос в параметре subselect
        pageCmd = GetSqlForIds(pageCmd);
      }
      else if (pageCmd.ParamDescList.Contains("ids"))
      {
        // Shortcut when ids are already supplied, paging is off and the list and page commands are
        // the same. The total is the number of non-empty entries, e.g. "5,7,,9" counts 3.
        if (_Args.ContainsKey("ids") && _Args.RecordsPerPage == 0 && !string.IsNullOrEmpty(_Args.PageCmdID) && _Args.ListCmdID == _Args.PageCmdID)
          _Args.TotalRecords = ((string)_Args["ids"]).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length;
        else
        {
          // Otherwise the full id list is fetched and only the current page of ids is passed on,
          // while the full count is kept in "total_ids_count".
          _Args["ids"] = GetPageIds(listCmd);
          _Args["total_ids_count"] = _Args.TotalRecords;
        }
        // the count of the ids stays, unless the page command returns its own
        totalRecords = _Args.TotalRecords;

        // An empty page of ids ends the search without running the page command; the TotalRecords
        // property keeps the list count.
        if (string.IsNullOrEmpty((string)_Args["ids"]))
          return;
      }

      // Paging values are written only for parameters the command declares. For example, start row
      // 20 with 10 rows per page gives EndRowIndex 30.
      if (pageCmd.ParamDescList.Contains("StartRowIndex"))
        _Args["StartRowIndex"] = _Args.StartRowIndex;
      if (pageCmd.ParamDescList.Contains("EndRowIndex"))
        _Args["EndRowIndex"] = _Args.StartRowIndex + _Args.RecordsPerPage;
      if (pageCmd.ParamDescList.Contains("RecordsPerPage"))
        _Args["RecordsPerPage"] = _Args.RecordsPerPage;

      // Both outputs are reset to minus one before the fill, so a command that declares them as
      // parameters can overwrite them; they are read back after the fill.
      _Args["TotalRecords"] = totalRecords;
      _Args.TotalRecords = totalRecords;
      _Args["InaccessibleCount"] = -1;
      _Args.InaccessibleCount = -1;

      if (needFillPage)
        FillPage(pageCmd, collector);
      else
        Fill(pageCmd, collector);

      if (pageCmd.ParamDescList.Contains("TotalRecords"))
        _Args.TotalRecords = Convert.ToInt32(_Args["TotalRecords"]);

      if (pageCmd.ParamDescList.Contains("InaccessibleCount"))
        _Args.InaccessibleCount = Convert.ToInt32(_Args["InaccessibleCount"]);
    }

    /// <summary>
    /// Only Int64 and Decimal columns are defined here; other columns are left to
    /// DataTableFillHelper. Names that look like identifiers (DATA_I*, ISN_*, ISL_*, *_ISN, *_ISL,
    /// *_WHO) become Int64. Other numbers become Decimal, unless EntitiesFactory.DecimalIsInt,
    /// keyed by result plus list and page command IDs, reports them as integers, in which case they
    /// become Int32.
    /// </summary>
    private void BufferResult(DbDataReader reader, string[] resultNames)
    {
      for (int i = 0; i < reader.FieldCount; i++)
      {
        var type = reader.GetFieldType(i);
        if (type == typeof(Int64) || type == typeof(Decimal))
        {
          var name = reader.GetName(i);
          bool isInt = name.StartsWith("DATA_I", StringComparison.OrdinalIgnoreCase) ||
                       name.StartsWith("ISN_", StringComparison.OrdinalIgnoreCase) ||
                       name.StartsWith("ISL_", StringComparison.OrdinalIgnoreCase) ||
                       name.EndsWith("_ISN", StringComparison.OrdinalIgnoreCase) ||
                       name.EndsWith("_ISL", StringComparison.OrdinalIgnoreCase) ||
                       name.EndsWith("_WHO", StringComparison.OrdinalIgnoreCase);

          if (isInt)
            buf.Columns.Add(new DataColumn(name, typeof(Int64)));
          else if (!EntitiesFactory.DecimalIsInt(_Args.Result + _Args.ListCmdID + _Args.PageCmdID, reader, i))
            buf.Columns.Add(new DataColumn(name, typeof(Decimal)));
          else
            buf.Columns.Add(new DataColumn(name, typeof(Int32)));
        }
      }
      new DataTableFillHelper(buf).TakeResult(reader, resultNames);
    }

    /// <summary>
    /// Loads every matching row, records the full count as TotalRecords, then cuts the page out of
    /// the table. With 45 rows, 10 per page and start 20: left is 30, so rows 30 to 44 are removed,
    /// then rows 0 to 19, leaving 20 to 29. The collector then receives a reader over the trimmed
    /// table, whose result name is the table name.
    /// </summary>
    private void FillPage(CmdDesc desc, TakeResult collector)
    {
      //т.к. при первом чтении результата баз, еще некоторые атрибуты остаются NULL с которыми дальше
      //нам работать не обойтись, получим результат в таблицу
      buf = new DataTable(_Args.Result);
      Fill(desc, new TakeResult(BufferResult));
      // количество записей от сервера получить не пытаемся.. ибо в sql2000 сложно :)
      _Args.TotalRecords = buf.Rows.Count;

      DataRowCollection rows = buf.Rows;
      int take = _Args.RecordsPerPage; //количество выбираемых записей
      int skip = _Args.StartRowIndex; //начиная с какой записи
      int left = Math.Min(take + skip, rows.Count);
      // A zero result from take plus skip (no paging requested) keeps every row. If it is still
      // zero, the table is empty.
      if (left == 0)
        left = rows.Count;
      if (left == 0)
        skip = 0;
      //удаляем хвостик
      while (left < rows.Count)
        rows.RemoveAt(left);
      // A start beyond the data clamps to the row count, e.g. start 50 over 45 rows removes every
      // row and yields an empty page.
      skip = Math.Min(skip, rows.Count);
      for (int i = skip - 1; i > -1; i--)
        rows.RemoveAt(i);
      //эмулируем ридер
      collector(buf.CreateDataReader(), new string[] { buf.TableName });
    }

    /// <summary>
    /// Runs the list command, takes the first column of every row and joins the current page of
    /// values with commas. TotalRecords becomes the full list size.
    /// </summary>
    private string GetPageIds(CmdDesc listCmd)
    {
      //генерируем запрос в параметре subselect (если нужно)
      if (listCmd.ParamDescList.Contains("subselect"))
        listCmd = GetSqlForIds(listCmd);
      //выбираем весь список ИД-ов
      DataTable idsList = new DataTable();
      Fill(listCmd, new TakeResult((new DataTableFillHelper(idsList)).TakeResult));
      _Args.TotalRecords = idsList.Rows.Count;
      //вырезаем нужную страницу
      StringBuilder sb = new StringBuilder();
      //постраничный выбор
      int take = _Args.RecordsPerPage; //количество выбираемых записей
      int skip = _Args.StartRowIndex; //начиная с какой записи
      int lastRowIndex = Math.Min(take + skip, idsList.Rows.Count);
      if (lastRowIndex == 0)
        lastRowIndex = idsList.Rows.Count;
      // A start at or past the end moves to the last full or partial page. For 45 ids, 10 per page
      // and start 50: lastRowIndex is 45, and skip becomes (ceil(4.5) - 1) * 10 = 40, so ids 40 to
      // 44 are returned instead of nothing.
      if (lastRowIndex > 0 && lastRowIndex <= skip)
        skip = Convert.ToInt32(Math.Ceiling(1.0 * idsList.Rows.Count / take) - 1) * take;
      for (int i = skip; i < lastRowIndex; i++)
      {
        if (sb.Length > 0)
          sb.Append(",");
        sb.Append(idsList.Rows[i][0].ToString());
      }
      return sb.ToString();
    }

    #endregion

    /// <summary>
    /// Builds the complete search SQL. It writes pkName, rtName, critselect (merged criteria only),
    /// resultAlias, obJoins, ob and subselect into _Args for commands that consume them. It returns
    /// either srcDesc unchanged or a new descriptor carrying the appended bind parameters.
    /// </summary>
    private CmdDesc GetSqlForIds(CmdDesc srcDesc)
    {
      Entity entity = SearchDictionary.Entities[_Args.Result];
      _Args["pkName"] = entity.PrimaryKey[0].Name;
      _Args["rtName"] = _Args.Result;

      string subselect = "";  //$_SUBSELECT
      CmdDesc desc = srcDesc;
      CmdDescBuilder bld = null;

      // This static counter numbers generated aliases. BuildMerge also draws from it, so resetting
      // it here restarts the numbering for each query.
      Node._nextID = 0;

      // A separate list is needed because PrepareOrderByJoins appends joins for sort fields to it.
      // The sort expression must therefore be resolved before the join SQL below is generated.
      var joinList = _Args.Parts.Where(p => p.PartType.Contains("join")).ToList();

      //псевдоним для сортировки, чтобы сортировать по полю из подчиненных таблиц
      string orderBy = _Args.OrderBy;
      if (!String.IsNullOrEmpty(orderBy))
        PrepareOrderByJoins(joinList, ref orderBy);

      bool needHead = true;
      subselect = BuildMerge(_Args, needHead);
      _Args["critselect"] = subselect;

      //$_JOINS
      String joins = "";
      // The alias keeps its leading space, e.g. " r0", which the insertion below and the "rt"
      // replacement rely on.
      string resultAlias = ResultAlias(subselect);

      _Args["resultAlias"] = resultAlias;
      foreach (SearchArguments join in joinList)
      {
        joins += " ";
        joins += BuildJoin(join, _Args.Result, resultAlias);
      }
      // A join to READ_PROT under alias obf0 is narrowed to the current user by prefixing its ON
      // clause with a USER_ISN condition.
      if (joins != null && joins.Contains("READ_PROT obf0 on ", StringComparison.InvariantCulture))
      {
        //#704950: Статистика поиска //#739684: Статистика /#757916 !18
        joins = joins.Replace("READ_PROT obf0 on ", "READ_PROT obf0 on  obf0.USER_ISN=" + WorkContext.Current.UserID + " and ");
      }

      // Joins are spliced in right after the first occurrence of the alias following FROM. For
      // example, "... FROM DOC r0 WHERE ..." becomes "... FROM DOC r0 <joins> WHERE ...".
      var fromPos = subselect.IndexOf("FROM");
      int i = subselect.IndexOf(resultAlias, fromPos) + resultAlias.Length;
      subselect = subselect.Substring(0, i) + joins + (i != subselect.Length ? subselect.Substring(i) : "");

      _Args["obJoins"] = joins.Replace(resultAlias, "rt");

      // вставляем сортировку
      if (!String.IsNullOrEmpty(orderBy))
      {
        // On "mss" the sort helper functions free_num_for_sort and get_first_* are qualified with
        // the dbo schema.
        if (_head.Alias.DbId() == "mss")
        {
          //#757269 - на медо запрос выполняется на дефолтную бд
          if (orderBy.Contains("free_num_for_sort"))
            orderBy = orderBy.Replace("free_num_for_sort", "dbo.free_num_for_sort");
          if (orderBy.Contains("get_first_"))
            orderBy = orderBy.Replace("get_first_", "dbo.get_first_");
        }
        //типа нужно что сомпилировался запрос верно
        _Args["ob"] = orderBy.Replace("{ResultAlias}", "rt");
        subselect = subselect + " order by " + orderBy.Replace("{ResultAlias}", resultAlias);
      }

      AppTrace.Verbose("Сформирован поисковый запрос: {0}", subselect);

      _Args["subselect"] = subselect;

      // A new descriptor is built when there is no source command or when bind parameters were
      // collected. It copies the source's parameters, result names and sort expressions, then adds
      // the collected parameters. Its text is the source command's text if there is one, otherwise
      // the generated SQL as a Text command.
      if (srcDesc == null || _ParametersForAppend.Count > 0)
      {
        if (bld == null)
        {
          //если srcDesc != null - то он будет использоваться, а bld только для переменных
          bld = new CmdDescBuilder();
          if (srcDesc == null)
            bld.ResultNameList.Add(_Args.Result);
        }

        if (srcDesc != null)
        {
          foreach (var pd in srcDesc.ParamDescList)
            bld.ParamDescList.Add(pd);
          foreach (var rn in srcDesc.ResultNameList)
            bld.ResultNameList.Add(rn);
          foreach (var se in srcDesc.SortExprList)
            bld.SortExprList.Add(se);
        }

        foreach (var pd in _ParametersForAppend)
        {
          // Parameter type follows the runtime value: Int32 to Int, Int64 to Long, DateTime to
          // Date, byte[] to Bin, and anything else, null included, to String.
          DataType tp = DataType.String;
          if (pd.Value is Int32)
            tp = DataType.Int;
          else if (pd.Value is Int64)
            tp = DataType.Long;
          else if (pd.Value is DateTime)
            tp = DataType.Date;
          else if (pd.Value is byte[])
            tp = DataType.Bin;

          bld.ParamDescList.Add(new ParamDesc(pd.Name, tp, ParamType.In, 0));
          // The value is copied into _Args under the parameter name so the fill can bind it.
          _Args[pd.Name] = pd.Value;
        }
      }

      if (bld != null)
      {
        bld.CmdText = srcDesc != null ? srcDesc.CmdText : subselect;
        bld.CmdType = srcDesc != null ? srcDesc.CmdType : CmdType.Text;
        desc = bld.ToCmdDesc("");
      }

      return desc;
    }
    /// <summary>
    /// Returns the text from the first space up to the first dot, so "SELECT t1.ISN ..." gives "
    /// t1" with its leading space. This assumes the SQL starts with an alias-qualified column.
    /// </summary>
    private String ResultAlias(String sql)
    {
      return sql.Substring(sql.IndexOf(" "), sql.IndexOf(".") - sql.IndexOf(" "));
    }
    /// <summary>
    /// Criteria SQL for one merge part. A PartAlias becomes a constant column inserted before the
    /// first " FROM", e.g. ",'a1' PARTALIAS". In Table mode the select list is expanded with routed
    /// columns. The part's bind parameters are added to _ParametersForAppend.
    /// </summary>
    private string BuildMergePart(SearchArguments sa)
    {
      Criteria crit = BuildCriteria(sa);
      string subselect = crit.GetSql(crit.BuildOption);
      //установить PartAlias
      if (sa.PartAlias != null)
        subselect = subselect.Insert(subselect.IndexOf(" FROM"), String.Format(",'{0}' PARTALIAS", sa.PartAlias));

      //при построении запроса в режиме таблицы - выталкиваем в наружу определенные атрибуты прямых и непрямых сущностей =)
      if (sa.LoadMode == LoadMode.Table)
        subselect = TableModeSql(subselect, crit.Dictionary);
      if (crit.BuildOption.ParameterDescriptions.Length > 0)
        _ParametersForAppend.AddRange(crit.BuildOption.ParameterDescriptions);
      return subselect;
    }

    private string BuildMerge(SearchArguments firstSA, bool needHead)
    {
      string mergeSql = "";
      // The first arguments object comes first, followed by its parts whose type starts with
      // "merge"; Union drops duplicates.
      SearchArguments[] merges = new SearchArguments[] { firstSA }.Union(firstSA.Parts.Where(p => p.PartType.StartsWith("merge"))).ToArray();
      foreach (var merge in merges)
      {
        string subselectMerge = BuildMergePart(merge);
        // Each part is preceded by its type with "merge " removed, e.g. "merge union" adds " union
        // ".
        if (merge.PartType != null)
          mergeSql += " " + merge.PartType.Replace("merge ", "") + " ";
        mergeSql += subselectMerge;
      }
      // Several merged parts are wrapped so the outer query selects only the key. For example:
      // "SELECT r0.KEY FROM ENTITY r0 join (<merged>) t3 on t3.KEY=r0.KEY", where the t alias
      // takes the next Node counter value.
      if (merges.Length != 1 && needHead)
      {
        string resultAlias = ResultAlias(mergeSql).Trim();
        string head = "SELECT {0}.{1} FROM {2} {0} join ({3}) {4} on {4}.{1}={0}.{1}";
        mergeSql = String.Format(head, resultAlias, SearchDictionary.Entities[firstSA.Result].PrimaryKey[0].Name,
          firstSA.Result,  //#687684
          mergeSql, "t" + Node._nextID++);
      }
      return mergeSql;
    }

    /// <summary>
    /// Reads ThrowEmptyCritException from the work context only once and caches it; a missing entry
    /// counts as false. When false, the empty value still reaches the criteria unchanged.
    /// </summary>
    private void WrongCrit(string result, string key)
    {
      if (!_ThrowEmptyCritException.HasValue)
      {
        var et = WorkContext.Current.Get<ThrowEmptyCritException>(() => null);
        _ThrowEmptyCritException = et != null ? et.Throw : false;
      }
      if (_ThrowEmptyCritException.GetValueOrDefault())
        throw AppTrace.Err("Установка пустого критерия. Ищем='{0}' критерий='{1}'", result, key);
    }

    /// <summary>
    /// The DbId selects the dialect: "ora" gives Oracle, "mss" gives MSSql, and any other id gives
    /// PgSql. Result is set before the criteria, and each empty-string value is checked by
    /// WrongCrit before being set.
    /// </summary>
    private Criteria BuildCriteria(SearchArguments sa)
    {
      Criteria crit = new Criteria(SearchDictionary);
      crit.BuildOption = new BuildSqlOptions();
      if (_head.Alias.DbId() == "ora")
        crit.BuildOption.Dbms = DbmsType.Oracle;
      else if (_head.Alias.DbId() == "mss")
        crit.BuildOption.Dbms = DbmsType.MSSql;
      else
        crit.BuildOption.Dbms = DbmsType.PgSql;
      crit.BuildOption.ConvertVariableToParameter = sa.UseBindParams;

      crit.SetValue("Result", sa.Result);
      foreach (var f in sa.Criteria)
      {
        if (f.Value == string.Empty)
          WrongCrit(sa.Result, f.Key);
        crit.SetValue(f.Key, f.Value);
      }
      return crit;
    }

    private void AppendBindParams(Criteria ca, CmdDesc srcDesc, ref CmdDescBuilder bld)
    {
      if (bld == null)
      {
        //если srcDesc != null - то он будет использоваться, а bld только для переменных
        bld = new CmdDescBuilder();
        if (srcDesc == null)
          bld.ResultNameList.Add(_Args.Result);
      }

      if (srcDesc != null)
      {
        foreach (var pd in srcDesc.ParamDescList)
          bld.ParamDescList.Add(pd);
        foreach (var rn in srcDesc.ResultNameList)
          bld.ResultNameList.Add(rn);
        foreach (var se in srcDesc.SortExprList)
          bld.SortExprList.Add(se);
      }

      foreach (var pd in ca.BuildOption.ParameterDescriptions)
      {
        DataType tp = DataType.String;
        if (pd.Value is Int32)
          tp = DataType.Int;
        else if (pd.Value is Int64)
          tp = DataType.Long;
        else if (pd.Value is DateTime)
          tp = DataType.Date;
        else if (pd.Value is byte[])
          tp = DataType.Bin;

        bld.ParamDescList.Add(new ParamDesc(pd.Name, tp, ParamType.In, 0));
        _Args[pd.Name] = pd.Value;
      }
    }

    /// <summary>
    /// For every entity column with a Route such as "REL/COL", the method walks the relations by
    /// slash-separated name from the result entity. It adds left joins keyed by entity name and
    /// selects "Target.COL ColumnName". For example, "R1/NAME" on column X adds one join to R1's
    /// target T and ",T.NAME X". The query is then rebuilt as "select alias.*,... FROM Entity alias
    /// joins &lt;text after the alias&gt;".
    /// </summary>
    private String TableModeSql(String sql, Dictionary _dict)
    {
      //запрос с кучей джойнов
      Entity ent = _dict.Entities[_Args.Result];
      String from = sql.Substring(sql.IndexOf(" "), sql.IndexOf(".") - sql.IndexOf(" "));
      String wSelect = from + ".*";
      String joins = "";
      //выбирать с учетом доступа к документу 
      List<JoinCondition> joinedConditions = new List<JoinCondition>();
      foreach (var col in ent.EntityColumns)
      {
        //router-ы - идущие через точку 
        if (col.Value.Route != null)
        {
          String[] spRouter = col.Value.Route.Split('/');

          //начало пути
          String lastResult = from;

          Relation r = ent.Relations[spRouter[0]];
          for (int spi = 0; spi != spRouter.Length - 1; spi++)
          {
            //При проверках создавалось впечатление, что можно не смотреть на условия джойна 
            // - т.к. рутеры идут типовые  и только для уникальных значений. НО
            //если возникнут проблемы с выборкой(или с производительностью), то припилить условия в джойн
            bool firstParam = true;
            foreach (var joinc in r.JoinConditions)
            {

              // A relation whose target entity, compared case-insensitively, was already joined by
              // an earlier condition is skipped entirely. Later conditions of a relation that did
              // join are added with "and".
              if (!firstParam || !joinedConditions.Exists(j => j.TargetColumn.Entity.Name.ToUpper().Equals(joinc.TargetColumn.Entity.Name.ToUpper())))
              {
                joins += String.Format(firstParam ? " left join {0} on {0}.{1}={2}.{3}" : " and {0}.{1}={2}.{3}",
                    joinc.TargetColumn.Entity.Name, joinc.TargetColumn.Name, lastResult, joinc.SourceColumn.Name);
                firstParam = false;
                joinedConditions.Add(joinc);
              }
            }
            lastResult = r.Target.Name;
            //для последнего router-a строим select
            if (spi == spRouter.Length - 2)
              wSelect += String.Format(",{0}.{1} {2}", r.Target.Name, spRouter[spRouter.Length - 1], col.Value.Name);
            else
              r = r.Target.Relations[spRouter[spi + 1]];

          }

        }
      }
      String criteria = sql.Substring(sql.IndexOf("FROM"));
      criteria = criteria.Substring(criteria.IndexOf(from) + from.Length);

      sql = String.Format("select {0} FROM {1} {2} {3} {4}", wSelect, ent.Name, from, joins, criteria);

      return sql;
    }

    /// <summary>
    /// The join phrase is the part type without " relation", e.g. "left join relation" gives "left
    /// join". The path splits on '/' or '.', and each hop's alias is PartAlias plus a countdown, so
    /// alias j over three hops gives j2, j1, j. Each TargetFilter adds "and alias.col in (...)"
    /// from '|'-separated values, e.g. "1|2|3" becomes "1,2,3".
    /// </summary>
    private String BuildJoin(SearchArguments sa, String masterResult, String masterAlias)
    {
      Entity masterEntity = SearchDictionary.Entities[masterResult];

      string phrase = sa.PartType.Replace(" relation", "");

      String[] pathParts = sa.PartPath.Split(new char[] { '/', '.' });

      String joins = "";
      String curAlias = masterAlias;
      for (int i = 0; i != pathParts.Length; i++)
      {
        Relation direct = masterEntity.Relations[pathParts[i]];
        string code = sa.PartAlias + (pathParts.Length - i == 1 ? "" : (pathParts.Length - i - 1).ToString());

        bool first = true;
        foreach (var jc in direct.JoinConditions)
        {
          joins += String.Format(!first ? " and {4}.{1}={2}.{3}" : " {5} {0} {4} on {4}.{1}={2}.{3}",
            jc.TargetColumn.Entity.Name, jc.TargetColumn.Name, curAlias, jc.SourceColumn.Name, code, phrase);
          first = false;
        }

        //Для референтных блоков с кодом
        if (direct.TargetFilter != null)
        {
          for (int index = 0; index < direct.TargetFilter.Columns.Count; ++index)
          {
            joins += string.Format(" and {0}.{1} in ({2})", code, direct.TargetFilter.Columns[index].Name,
                                   string.Join(",", direct.TargetFilter.Values[index].Split('|')));
          }
        }

        masterEntity = direct.Target;
        curAlias = code;

      }
      if (sa.Result == null)
        sa.Result = masterEntity.Name;
      // With criteria, Result is forced to the last entity on the path. The criteria SQL is built
      // with its alias renamed to the join alias, and everything after WHERE is appended to the ON
      // clause after "AND".
      if (sa.Criteria.Count > 0)
      {
        sa.Result = masterEntity.Name;

        Criteria crit = BuildCriteria(sa);
        string subselect = crit.GetSql(crit.BuildOption);
        string resultAlias = ResultAlias(subselect).Trim();
        //монопенисуем все совпадения alias-a результата в части where + добавляем.
        subselect = subselect.Replace(resultAlias + ".", curAlias + ".");
        joins = joins + " AND " + subselect.Substring(subselect.IndexOf("WHERE") + 5);

      }

      // Nested join parts are built recursively against the last entity and alias of this path.
      foreach (var part in sa.Parts.Where(p => p.PartType.Contains("join")))
        joins += BuildJoin(part, sa.Result, curAlias);

      return joins;
    }
    /// <summary>
    /// An exact PartAlias match wins. Otherwise a generated "obf" alias whose PartPath equals the
    /// name is reused, so repeated sort paths share joins.
    /// </summary>
    private SearchArguments FindOBjoin(string joinName, IEnumerable<SearchArguments> joinList)
    {
      // сначала пытаемся найти по имени, тогда не делаем абсолютно бесполезную работу
      return joinList.FirstOrDefault(j => j.PartAlias == joinName)
          // если не нашли, тогда ищем автоматический alias
          ?? joinList.FirstOrDefault(j => j.PartAlias.StartsWith("obf") && j.PartPath == joinName);
    }
    /// <summary>
    /// Sort items are separated by '|' and the results are joined with ", ". An item containing '('
    /// is kept as is. An undotted item gets "{ResultAlias}." in front, and a PARTALIAS field is
    /// left alone. In other items, every segment but the last is a relation: existing join parts
    /// are reused as far as the names match, and the remaining segments become new joins.
    /// </summary>
    private void PrepareOrderByJoins(List<SearchArguments> joinList, ref string orderBy)
    {
      // для этих проекций будет left join
      string[] defLeftFrom = new[] { "REF_SEND_SORT_VIEW", "DOC_RC_INP_NAME_SORT_VIEW", "MEDO_SORT_RS_VIEW",
          "CBR_SORT_PRJ_ALL_WHO_VIEW", "CBR_SORT_EXE_VIEW", "CBR_SORT_PRJ_ALL_EXE_VIEW", "CBR_SORT_BOSSRES_RES_VIEW", 
          "CBR_SORT_BOSSRES_REPLY_VIEW", "CBR_SORT_BOSSRES_READERS_VIEW", "CBR_SORT_READED_VIEW", "CBR_SORT_OUTDATE_VIEW" };
      string[] orderSplit = orderBy.Split('|');
      for (int i = 0; i < orderSplit.Length; i++)
      {
        if (orderSplit[i].Contains('('))
          //function ignored
          continue;
        string[] spField = orderSplit[i].Split('.');
        if (spField.Length < 2)
        {
          orderSplit[i] = CorrectCollation("{ResultAlias}." + orderSplit[i]);
          continue;
        }
        if (spField[1] == "PARTALIAS")
        {
          continue;
        }

        SearchArguments curOBjoin = FindOBjoin(spField[0], joinList);

        int j = curOBjoin != null ? 1 : 0;
        for (; curOBjoin != null && j < spField.Length - 1; j++)
        {
          SearchArguments nextOBjoin = FindOBjoin(spField[j], curOBjoin.Parts.Where(p => p.PartType.Contains("join")));
          if (nextOBjoin == null)
            break;

          curOBjoin = nextOBjoin;
        }
        string jAlias = curOBjoin != null ? curOBjoin.PartAlias : "obf" + i;

        for (; j < spField.Length - 1; j++)
        {
          // Generated aliases count down to the plain one. For item 0 "REF.DEPT.NAME DESC" with no
          // existing join, REF gets obf01 as a new top-level join, DEPT gets obf0 via Compose, and
          // the field becomes "obf0.NAME DESC".
          int len = spField.Length - j - 2;
          jAlias = "obf" + i + (len == 0 ? "" : len.ToString());
          string phrase = "left join";
          // Sort views in defLeftFrom are joined with a plain join, and any other segment gets a
          // left join.
          if (defLeftFrom.Contains(spField[j]))
            phrase = "join";

          if (curOBjoin != null)
          {
            curOBjoin = curOBjoin.Compose(jAlias, phrase, spField[j]);
          }
          else
          {
            curOBjoin = new SearchArguments { PartAlias = jAlias, PartType = phrase, PartPath = spField[j] };
            joinList.Add(curOBjoin);
          }
        }
        orderSplit[i] = CorrectCollation(jAlias + "." + spField[spField.Length - 1]);
      }
      orderBy = String.Join(", ", orderSplit);
    }



    /// <summary>
    /// Each pattern matches either the qualified field ending in one of that DBMS's listed columns
    /// or a whitespace followed by ASC or DESC, ignoring case.
    /// </summary>
    private static RegexOptions _correctCollationRegexOptions = RegexOptions.IgnoreCase | RegexOptions.Compiled;
    private static Regex _correctCollationRegexPgs = new Regex(@"(.+\.(CLASSIF_NAME|NOTE))|(\s(ASC|DESC))", _correctCollationRegexOptions);
    private static Regex _correctCollationRegexOra = new Regex(@"(.+\.(CLASSIF_NAME|CONTROL_STATE|CORRESP_NUM))|(\s(ASC|DESC))", _correctCollationRegexOptions);
    private static Regex _correctCollationRegexMss = new Regex(@"(.+\.(CLASSIF_NAME|CONTROL_STATE|ITEM_NUMBER|CORRESP_NUM))|(\s(ASC|DESC))", _correctCollationRegexOptions);



    /*
     #743604 - сортировка списков
     Парсим строку выражения через regex и оборачиваем поле в coalesce (или добавляем COLLATE "C" для PostgreSQL)
    */
    private string CorrectCollation(string obField)
    {
      obField = obField.Trim();

      Regex regex = null;
      // The pattern is chosen by DbId, with the "mss" pattern as the fallback for unknown ids.
      switch (_head.Alias.DbId())
      {
        case "ora": regex = _correctCollationRegexOra; break;
        case "mss": regex = _correctCollationRegexMss; break;
        case "pgs": regex = _correctCollationRegexPgs; break;
        default: regex = _correctCollationRegexMss; break;
      }

      MatchCollection tokens = regex.Matches(obField);

      // Only a field plus a direction, i.e. two distinct matches, is rewritten. For example,
      // "x.CLASSIF_NAME DESC" gives "coalesce(x.CLASSIF_NAME, 'я') DESC" outside PostgreSQL, or
      // adds COLLATE "C" before the direction on "pgs". CONTROL_STATE uses 0 as its default.
      if (tokens.Count == 2 && tokens[0].ToString() != tokens[1].ToString())
      {
        var newField = "";
        if (_head.Alias.DbId() != "pgs")
        {
          string defaultValue = "'я'";
          if (obField.Contains("CONTROL_STATE"))
            defaultValue = "0";

          newField = "coalesce(" + tokens[0] + ", " + defaultValue + ")" + tokens[1];
        }
        else
        {
          //СОРТИРУЕМ БЕЗ УЧЕТА РЕГИСТРА, НО В Text.cs НУЖНО ВКЛЮЧИТЬ кулацию по умолчанию на колонку типа text
          newField = tokens[0] + " COLLATE \"C\" " + tokens[1];
        }

        //#738052: Некорректная сортировка по "АР\Номер корреспонденции"
        if (obField.Contains("CORRESP_NUM_SEARCH"))
          newField = newField.Replace("CORRESP_NUM", "CORRESP_NUM_SEARCH");

        return newField;
      }

      return OrderByFunc(obField);
    }

    /// <summary>
    ///   Переопределяет сортировку для особых колонок (например - контролей)
    /// </summary>
    /// <param name="obField">Передаваемая колонка для сортировки</param>
    /// <returns>Вороченное поле для сортировки</returns>
    private string OrderByFunc(string obField)
    {
      // Only the first comma part is examined; fieldArr[0] is the field and fieldArr[1] the
      // direction. Passing the array to string.Format fills {0} and {1} from it, and each rewrite
      // requires a direction.
      var firstField = obField.Split(',')[0];
      var fieldArr = firstField.Split(' ');

      string[] FNs = new string[] { "MEETING_NUM", "FREE_NUM_DOS", "RSCONSISTS", "FREE_NUM_REESTR" };
      string[] FRFs = new string[] { "RES_FIRST_REPLY_FIRST" };  // очерердность по возрастанию
      string[] freeMap = new string[] { "REGION_FIRST", "REGION_FULL_FIRST" };  // очерердность по возрастанию

      if (FNs.Any(field => obField.Contains(field)) && fieldArr.Length > 1)
      {
        //#750208: Сортировка грид-а по Свободному рег. номеру включает в себя сортивку по Регистрационному номеру.
        fieldArr[0] = fieldArr[0].Replace("FREE_NUM_DOS", "FREE_NUM");
        fieldArr[0] = fieldArr[0].Replace("FREE_NUM_REESTR", "FREE_NUM");
        fieldArr[0] = fieldArr[0].Replace("RSCONSISTS", "CONSISTS");

        // For example, "rt.FREE_NUM_DOS DESC" becomes "free_num_for_sort(rt.FREE_NUM) DESC ",
        // while any CONSISTS field is wrapped in coalesce with 'я'.
        if (!fieldArr[0].Contains("CONSISTS"))
          return string.Format("free_num_for_sort({0}) {1} ", fieldArr);
        else
          return string.Format("coalesce(free_num_for_sort({0}), 'я') {1} ", fieldArr);
      }

      if (FRFs.Any(field => obField.Contains(field)) && fieldArr.Length > 1)
      {
        fieldArr[0] = fieldArr[0].Replace("RES_FIRST_REPLY_FIRST", "ISN_DOC");
        return string.Format("get_first_inner_reply({0}) {1} ", fieldArr);
      }
      if (freeMap.Any(field => obField.Contains(field)) && fieldArr.Length > 1)
      {
        bool first_FULL = fieldArr[0].Contains("FULL"); //true - пришел FULL
        fieldArr[0] = fieldArr[0].Replace("REGION_FIRST", "ISN_DOC").Replace("REGION_FULL_FIRST", "ISN_DOC");

        // The second argument is 1 for the FULL variant and 0 otherwise. On "pgs" the closing
        // parenthesis gets a smallint cast, e.g. "get_first_rc_region(rt.ISN_DOC, 0::smallint) ASC
        // ".
        var res = !first_FULL ? string.Format("get_first_rc_region({0}, 0) {1} ", fieldArr) :
                                string.Format("get_first_rc_region({0}, 1) {1} ", fieldArr);
        if (_head.Alias.DbId() == "pgs") // не работает срконвертация
          res = res.Replace(")", "::smallint)");

        if (_Args.OrderBy.Contains("ISN_PRJ"))
          res = res.Replace("get_first_rc_region", "get_first_prj_region").Replace("ISN_DOC", "ISN_PRJ");
        return res;
      }

      // Any other field with a direction gains a null-test key before the original. ACCEPT_CONTROL
      // ranks nulls 0, and every other field ranks nulls 1. For example, "rt.X ASC" becomes "case
      // when rt.X is null then 1 else 0 end ASC, rt.X ASC".
      if (obField.Contains("ACCEPT_CONTROL"))
      {
        //сначала все записи только рассмотрения потом разрешение
        if (fieldArr.Length != 1)
          return string.Format("case when {0} is null then 0 else 1 end {1}, ", fieldArr) + obField;
        else
          return obField;
      }
      else
      {
        //если родительский узел то его выводим последним
        if (fieldArr.Length != 1)
          return string.Format("case when {0} is null then 1 else 0 end {1}, ", fieldArr) + obField;
        else
          return obField;
      }
    }
    /// <summary>
    /// Shared by every step that resolves entities, keys and relations.
    /// </summary>
    private global::Search.Dictionary.Dictionary SearchDictionary
    {
      get { return _head.SearchDictionary; }
    }
  }
}

/*
 * Loads, searches and caches entities for the current work context, and builds the database
 * commands used to load them. Callers pass references to Load. It returns entities already held in
 * the session cache and reads the rest through Fill, either in batches of joined key values or one
 * key at a time. It then puts the rows back in the order of the input references, using a key
 * comparer and a binary search. Fill uses a dictionary command if one exists. Otherwise
 * BuildAndRegisterCmd builds a root command and one command per child relation from table
 * subselects and registers them. All this work shares per-thread buffers, which Load creates on a
 * thread's first call and clears after each call.
 */
namespace Briraria.Delo.Common
{
	using System.Collections.Concurrent;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;

	using global::Search.Dictionary;

	/// <summary>
	/// Работа с коллекциями сущностей: загрузка, заполнение, поиск
	/// </summary>
	public static class EntityHelper
	{
		/// <summary>
		/// Однажды аллоцированный буфер для формирования одиночных массивов из ссылок. Потоконезависим.
		/// </summary>
		[ThreadStatic] private static EntityBaseRef[] singleRefArray;

		/// <summary>
		/// Буфер для сбора результатов без кэширования. Потоконезависим.
		/// </summary>
		[ThreadStatic] private static List<EntityBase> resBuf;
		
		/// <summary>
		/// Буфер для сбора результатов частичной загрузки до сбора полного результата. Потоконезависим.
		/// </summary>
		[ThreadStatic] private static List<EntityBase> fillBuf;

		/// <summary>
		/// Буфер для аргументов множественной загрузки. Потоконезависим.
		/// </summary>
		[ThreadStatic] private static CmdArguments loadCmdArgs;

		/// <summary>
		/// Однажды аллоцированная структура для сравнения сущностей по ключу. Потоконезависима.
		/// </summary>
		[ThreadStatic] private static EntityByRefComparer comparer;

		/// <summary>
		/// Однажды аллоцированная структура-обертка для объекта, который может быть сведен к ссылке для сравнения с сущностями по ключу. Потоконезависим.
		/// </summary>
		[ThreadStatic] private static EntityRefWrapper refWrapper;

		/// <summary>
		/// Collects batch key values as "v1|v2|...|" before they are passed as the "ids" argument.
		/// It is per-thread like the other buffers and is created together with resBuf.
		/// </summary>
		[ThreadStatic] private static StringBuilder ids;
		#region Сравнение 

		private class EntityRefWrapper : EntityBase
		{
			private EntityBaseRef _ref;

			public override EntityBaseRef Ref { get { return _ref; } }

			public override EntityBaseRef OwnerRef { get { return null; } }

			public void SetRef(EntityBaseRef refa)
			{
				_ref = refa;
			}
		}

		/// <summary>
		/// Orders entities by the primary key columns set through SetPki, comparing column by
		/// column until one differs. For a wrapper, values come from its Ref; for a real entity,
		/// from its own indexer.
		/// </summary>
		private class EntityByRefComparer : IComparer<EntityBase>
		{
			private EntityColumn[] _pki;

			public void SetPki(EntityColumn[] pki)
			{
				this._pki = pki;
			}

			public int Compare(EntityBase x, EntityBase y)
			{
				// With no key set, every pair compares equal, so a sort leaves the order unchanged
				// and a search matches any element.
				if (_pki == null)
					return 0;

				int res = 0;
				foreach (var col in _pki)
				{
					res = EntityHelper.Compare(
						(x as EntityRefWrapper) == null ? x[col.Name] : x.Ref[col.Name],
						(y as EntityRefWrapper) == null ? y[col.Name] : y.Ref[col.Name]);
					if (res != 0)
						break;
				}

				return res;
			}
		}

		/// <summary>
		/// Equality of references uses SameAs, while the hash comes from the object's own
		/// GetHashCode. Hash-based collections give correct results only if equal references also
		/// hash alike.
		/// </summary>
		public class EntityRefEqualityComparer<T> : IEqualityComparer<T> where T : EntityBaseRef
		{
			public bool Equals(T x, T y)
			{
				return x.SameAs(y);
			}

			public int GetHashCode(T obj)
			{
				return obj.GetHashCode();
			}
		}

		/// <summary>
		/// Compares entities by their Ref. AddUnique uses this to detect an entity that is already
		/// in a collection.
		/// </summary>
		public class EntityByRefEqualityComparer<T> : IEqualityComparer<T> where T : EntityBase
		{
			public bool Equals(T x, T y)
			{
				return x.Ref.SameAs(y.Ref);
			}

			public int GetHashCode(T obj)
			{
				return obj.Ref.GetHashCode();
			}
		}

		/// <summary>
		/// Turns a key value into something Comparer can order. Null and IComparable values pass
		/// through unchanged. A byte array becomes upper-case hex, two digits per byte, so { 0x0A,
		/// 0xFF } becomes "0AFF". Any other type raises an error.
		/// </summary>
		private static object MakeComparable(object val)
		{
			if (val == null || val is IComparable)
				return val;

			if (val is byte[])
				return string.Concat((val as byte[]).Select(elem => elem.ToString("X2")).ToArray());

			throw AppTrace.Err("В первичном ключе сущности найдено значение не поддерживающее интерфейс IComparable и не byte[].");
		}

		/// <summary>
		/// Uses the invariant comparer, so the ordering of strings does not depend on the thread
		/// culture. A null value orders before any non-null value.
		/// </summary>
		public static int Compare(object x, object y)
		{
			return Comparer.DefaultInvariant.Compare(MakeComparable(x), MakeComparable(y));
		}

		#endregion

		#region Сохранение и загрузка сущностей

		/// <summary>
		/// Загрузка для сущности по ссылке с учетом состояния в кэше и запрета перезагрузки
		/// </summary>
		/// <typeparam name="T">Тип загружаемой сущности</typeparam>
		/// <param name="entityRef">Ссылка на сущность</param>
		/// <returns>Сущность или ссылка == null</returns>
		public static T Load<T>(EntityBaseRef entityRef) where T : EntityBase
		{
			// Uses the options stored in the reference itself; LoadForEdit and Reload pass
			// explicit options instead.
			return Load<T>(entityRef, entityRef.LoadOptions);
		}

		public static T Load<T>(EntityBaseRef entityRef, LoadOptions loadOptions) where T : EntityBase
		{
			Entities.EntitiesCache cache = WorkContext.Current.EntitiesCache;
			// The cache is checked first unless ForceReload is set, and the lookup is scoped by
			// the options' CmdID.
			if (cache != null && (loadOptions == null || !loadOptions.ForceReload))
			{
				T entity = default(T);
				var cmdId = loadOptions == null ? null : loadOptions.CmdID;
				if ((entity = cache.Get<EntityBase>(entityRef, cmdId) as T) != null)
					return entity;
			}

			// Reuses a one-element per-thread array instead of allocating one for each single
			// load. The batch overload copies the references into its own array at once.
			if (singleRefArray == null)
				singleRefArray = new EntityBaseRef[1];
			singleRefArray[0] = entityRef;
			return Load<T>(singleRefArray, loadOptions).FirstOrDefault();
		}

		public static T LoadForEdit<T>(EntityBaseRef entityRef) where T : EntityBase
		{
			return Load<T>(entityRef, LoadOptions.ForEdit);
		}

		public static IEnumerable<T> Load<T>(IEnumerable<EntityBaseRef> refs) where T : EntityBase
		{
			return Load<T>(refs, null);
		}

		public static IEnumerable<T> Load<T>(IEnumerable<EntityBaseRef> refs, LoadOptions loadOptions) where T : EntityBase
		{
			// The buffers are cleared in finally so the next call on this thread starts empty,
			// even after an exception. This is possible because _Load returns a list it fully
			// built itself, not a lazy sequence over the buffers.
			try
			{
				// Признак первого вызова потока
				if (resBuf == null)
				{
					// resBuf being null marks the first call on this thread. Every shared buffer
					// is created together here, and Fill and BuildPKCondition depend on these
					// buffers existing.
					resBuf = new List<EntityBase>();
					fillBuf = new List<EntityBase>();
					loadCmdArgs = new CmdArguments();
					comparer = new EntityByRefComparer();
					refWrapper = new EntityRefWrapper();
					ids = new StringBuilder();
				}

				return _Load<T>(refs, loadOptions ?? LoadOptions.Default);
			}
			finally
			{
				resBuf.Clear();
				fillBuf.Clear();
				loadCmdArgs.Clear();
				ids.Clear();
			}
		}

		/// <summary>
		/// Загрузка для коллекции сущностей
		/// </summary>
		/// <typeparam name="T">Тип загружаемых сущностей</typeparam>
		/// <param name="refs">Коллекция ссылок</param>
		/// <returns>Коллекция сущностей.</returns>
		private static IEnumerable<T> _Load<T>(IEnumerable<EntityBaseRef> refs, LoadOptions loadOptions) where T : EntityBase
		{
			var loadStart = DateTime.Now;
			// Null references are dropped and the sequence is materialised once, because it is
			// enumerated several times below.
			refs = refs.Where(r => r != null).ToArray();
			int refCount = refs.Count();
			if (refCount == 0)
				return new List<T>();

			var result = new List<T>(refCount);
			// The first reference fixes the entity type, its name and its key. Any later reference
			// of another type raises an error inside the loop.
			var refType = refs.First().GetType();
			var entType = EntitiesFactory.GetEntityType(refType);
			var entName = EntitiesFactory.GetEntityName(refType);
			// An entity without primary key info gets an empty key array. Matching then falls back
			// to the first key of the first reference, further down.
			var pki = EntitiesFactory.GetPrimaryKeyInfo(refType) ?? new EntityColumn[0];

			var entCache = WorkContext.Current.EntitiesCache;
			var head = WorkContext.Current.Head;
			var loadCmdId = String.IsNullOrEmpty(loadOptions.CmdID) ? null : loadOptions.CmdID;

			#region Прочитать все сущности

			// заполнить буфер аргументов запроса загрузки
			foreach (var pk in pki)
				loadCmdArgs.Add(pk.Name, null);
			var batch = false;
			string fldName = null;
			ids.Length = 0;
			// Batch mode applies only to a single key column of type int, long or string. All
			// matching keys then go into one "ids" argument instead of one query per reference.
			if (pki.Length == 1 && (pki[0].DataType == typeof(int) || pki[0].DataType == typeof(long) || pki[0].DataType == typeof(string)))
			{				
				loadCmdArgs.Add("ids", null);
				batch = true;
				fldName = pki[0].Name;
			}
			long fillCount = 0;
			// Distinct avoids loading the same reference twice. Duplicates are still restored
			// later, because the matching step walks the full refs list.
			foreach (var refer in refs.Distinct())
			{
				if (refer.GetType() != refType)
					throw AppTrace.Err("Множественная загрузка - неоднородные ссылки");

				if (!loadOptions.ForceReload)
				{
					EntityBase ent = entCache?.Get<EntityBase>(refer, loadCmdId);
					if (ent != null)
					{
						// A cached entity of the wrong type is only logged and is then read from
						// the database like a cache miss.
						if (ent.GetType() != entType)
							AppTrace.Warn("Из кеша получена сущность неверного типа. Ожидается:{0}, получено:{1} по {2}.", entType, ent.GetType(), refer);
						else
						{
							resBuf.Add(ent);
							continue;
						}
					}
				}

				if (batch)
				{
					// Each key value is turned into text before being joined, and no single value
					// may be longer than 4000 characters.
					var pi = refer[fldName].ToString();
					if (pi.Length > 4000)
						throw AppTrace.Err("Множественная загрузка - идентификатор больше {0} символов.", 4000);

					// Before an append that would push the buffer past 4000 characters, the
					// current batch is flushed. For example, 3998 buffered characters plus a
					// 5-character id gives 4003, so the buffer is sent first and the id starts a
					// new batch. An empty buffer is never flushed here, because a single id is at
					// most 4000 characters.
					if (ids.Length + pi.Length > 4000)
					{
						// ToString(0, Length - 1) drops the trailing "|", so "12|345|" is sent as
						// "12|345".
						loadCmdArgs["ids"] = ids.ToString(0, ids.Length - 1);
						Fill(head, entName, pki, loadCmdId, ref fillCount);
						ids.Length = 0;
					}
					ids.Append(pi);
					ids.Append("|");
				}
				else
				{
					// завести параметры в буфере запроса
					foreach (var pki1 in pki)
						loadCmdArgs[pki1.Name] = refer[pki1.Name];
					// Without batch mode, each reference costs one Fill with its key columns
					// written into the shared arguments.
					Fill(head, entName, pki, loadCmdId, ref fillCount);
				}
			}
			// This sends the last partial batch, which the loop leaves in the buffer.
			if (batch && ids.Length > 0)
			{
				loadCmdArgs["ids"] = ids.ToString(0, ids.Length - 1);
				Fill(head, entName, pki, loadCmdId, ref fillCount);
			}
			#endregion

			// Without key info, a result is kept only if its first key value equals that of the
			// first reference. If the reference has no keys at all, every row read is returned.
			if (pki.Count() == 0)
			{
				var referCopy = refs.First();
				if (referCopy != null && referCopy.Keys.Any())
				{
					var key = referCopy.Keys[0];
					var val = referCopy[key];
					foreach (var ent in resBuf)
					{
						var v = ((T)ent)[key];
						if (v != null && Compare(val, v) == 0)
							result.Add((T)ent);
					}
				}
				else
				{
					foreach (var ent in resBuf)
						result.Add((T)ent);
				}
			}
			else
			{
				#region Сопоставить сущности по ссылкам

				// Sorting by key allows a binary search for each reference. Results follow the
				// order of refs, so refs [5, 3, 5] give [e5, e3, e5], and references with no row
				// are left out.
				comparer.SetPki(pki);
				resBuf.Sort(comparer);
				foreach (var refer1 in refs)
				{
					refWrapper.SetRef(refer1);
					int pos = resBuf.BinarySearch(refWrapper, comparer);
					if (pos >= 0)
						result.Add((T)resBuf[pos]);
				}
				#endregion
			}

			#region Занести результат в кэш

			// Everything returned is added to the cache, together with the number of rows read
			// from the database and the load start time.
			entCache?.AppendToCache(result, loadOptions, fillCount, loadStart);
					
			#endregion

			return result;
		}

		private static void Fill(IHead h, string entityName, EntityColumn[] pki, string specCmdId, ref long readCount)
		{
			// Without a special command id, the name is the entity type name plus "$Load".
			string loadCmdName = specCmdId ?? EntitiesFactory.GetEntityType(entityName).Name + dbCmdNameLoadSuffix;
			// Building commands needs the concrete Head type, with its command dictionary. Any
			// other head is rejected before the query runs.
			var head = h as Briraria.Delo.App.Head;
			if (head == null)
				throw AppTrace.Err("попытка загрузки данных без доступа к БД");
			// сформировать вспомогательный обработчик для результата запроса
			var fillHelper = new Entities.DfaFillHelper(fillBuf, EntitiesFactory.GetEntityType(entityName), loadCmdName);

			// If the caller named a special command, it must already exist. Only the default load
			// command is built on demand.
			var loadCmdExists = head.Alias.TryDescribeCmd(loadCmdName) != null;
			if (!loadCmdExists && !string.IsNullOrEmpty(specCmdId))
				throw AppTrace.Err("специальная команда отсутсвует в словаре {CmdId}", specCmdId);

			// An existing command runs on its own. A built one may come back as a root command
			// plus a list of child commands that must run after it.
			var cmdInfo = loadCmdExists ? 
				(CmdName: loadCmdName, children: (List<string>)null) : 
				BuildAndRegisterCmd(head, entityName, pki, loadCmdName);
		    
			// выполнить запрос
			h.Fill(
				cmdInfo.CmdName,
				fillHelper.TakeResult,
			    loadCmdArgs);

		    if (cmdInfo.children != null)
		    {
		        foreach (var childCmd in cmdInfo.children)
		        {
                    // Child result sets go into the same helper through TakeResultChild, with the
                    // same arguments as the root, because child commands reuse the root's
                    // parameters.
                    head.Fill(childCmd, fillHelper.TakeResultChild(), loadCmdArgs);
		        }
		    }


			// readCount totals the rows read over all Fill calls of one load, and _Load passes
			// this total to the cache.
			readCount += fillHelper.Count;

			// Rows are moved from fillBuf into resBuf, and fillBuf is emptied for the next Fill.
			resBuf.AddRange(fillBuf);
			fillBuf.Clear();
		}

        
        /// <summary>
        /// Registers the root command "Expand-&lt;entity&gt;" and its child commands. It then tries
        /// to merge them into one command under loadCmdId. If that succeeds, or there are no
        /// children, it returns (loadCmdId, null), so later Fill calls find that command directly.
        /// Otherwise it returns the root name and the child list for separate execution.
        /// </summary>
        private static (string CmdName, List<string> children) BuildAndRegisterCmd(Briraria.Delo.App.Head head, string entityName, EntityColumn[] pki, string loadCmdId)
        {
            var cmdName = "Expand-" + entityName;
		    GetOrBuildCmd(head, cmdName, cmdBuilder => BuildExpandRootCmd(head, entityName, pki, cmdBuilder));

		    List<string> children;
		    children = ExpandChildren(head, new[] {entityName}, cmdName);



            // A text format for combining result sets is chosen by the database id. CrusorFmt
            // renders one result from its name ({0}) and SQL ({1}), and BlockFmt wraps all of
            // them. An unknown id gives null.
            var fmt = head.Alias.DbId() == "ora" ? new { BlockFmt = "begin\r\n{0}\r\nend;", CrusorFmt = "open :{0} for\r\n{1};\r\n" } :
                   (head.Alias.DbId() == "mss" ? new { BlockFmt = "begin\r\n{0}\r\nend;", CrusorFmt = "{1};\r\n" } :
                   (head.Alias.DbId() == "pgs" ? new { BlockFmt = "{0}", CrusorFmt = "{1};\r\n" } : null));

			if (fmt != null || children == null)
			{
				var originalCmdDesc = head.Alias.DescribeCmd(cmdName);

			    var b = new Briraria.Delo.DB.CmdDescBuilder {Id = loadCmdId, DbIds = new[] {head.Alias.DbId()}};

			    if (children != null)
				{
				    // The root comes first, then each child in ExpandChildren order. The result
				    // name lists are filled in the same order, so each result set keeps its name.
				    var text = string.Format(fmt.CrusorFmt, originalCmdDesc.ResultNameList[0], originalCmdDesc.CmdText);
                    b.ResultNameList.Add(originalCmdDesc.ResultNameList[0]);
				    foreach (var childCmd in children)
				    {
                        var childDesc = head.Alias.DescribeCmd(childCmd);
                        text += string.Format(fmt.CrusorFmt, childDesc.ResultNameList[0], childDesc.CmdText);
                        b.ResultNameList.Add(childDesc.ResultNameList[0]);
				    }
				    b.CmdText = string.Format(fmt.BlockFmt, text);
				}
				else
				{
					b.CmdText = originalCmdDesc.CmdText;
				}
				// Only the root's parameters are copied, because child commands inherit the root's
				// parameters in BuildExpandChildCmd.
				b.ParamDescList.AddRange(originalCmdDesc.ParamDescList.OfType<Briraria.Delo.DB.ParamDesc>());
				Briraria.Delo.DB.CmdDescManager.LoadCmdBuilder("EntityHelper", b, "default");
				Briraria.Delo.DB.DBTrace.Verbose("Cоздание команды загрузки {CmdId}, {CmdText}", loadCmdId, b.CmdText);
				return (loadCmdId, null);
			}

			return (cmdName, children);
        }

        /// <summary>
        /// Walks the relation tree depth first. A relation is followed only if the parent type has
        /// a "&lt;relation&gt;_List" property. A command named from the full path, such as
        /// "Expand-A-B-C", is built for each one, and it comes just before its own descendants in
        /// the list. Returns null when no relation qualifies.
        /// </summary>
        private static List<string> ExpandChildren(Briraria.Delo.App.Head head, IEnumerable<string> parents, string parentCmdId)
        {
            List<string> children = null;
            var parentType = EntitiesFactory.GetEntityType(parents.Last());
            foreach (var rel in head.SearchDictionary.Entities[parents.Last()].Relations.Values)
            {
                if (parentType.GetProperty(rel.Name + "_List") == null)
                    continue;

                var cmdName = "Expand-" + string.Join("-", parents) + "-" + rel.Name;

                GetOrBuildCmd(head, cmdName, cmdBuilder => BuildExpandChildCmd(head, parents, parentCmdId, rel, cmdBuilder));
                
                if (children == null)
                    children = new List<string>();
                children.Add(cmdName);

                // The recursion adds the relation name to the path and passes this child's
                // command, which is then joined as the parent of the next level.
                var nested = ExpandChildren(head, parents.Concat(new[] { rel.Name }), cmdName);
                if (nested != null)
                    children.AddRange(nested);
            }
            return children;
        }

	    /// <summary>
	    /// Builds and registers a command only if the dictionary does not yet describe cmdId. The
	    /// build delegate fills in the text, result names and parameters.
	    /// </summary>
	    private static void GetOrBuildCmd(Briraria.Delo.App.Head head, string cmdId, Action<Briraria.Delo.DB.CmdDescBuilder> buildCmd)
	    {
            var cmdDesc = head.Alias.TryDescribeCmd(cmdId);
            if (cmdDesc != null)
                return;

	        var b = new Briraria.Delo.DB.CmdDescBuilder
	        {
	            Id = cmdId,
	            DbIds = new[] {head.Alias.DbId()}
	        };


	        buildCmd(b);


	        AppTrace.Verbose("Сформирована команда запроса для загрузки сущностей. CmdId = {0}. SqlText = '{1}'.", b.Id, b.CmdText);
	        Briraria.Delo.DB.CmdDescManager.LoadCmdBuilder("EntityHelper", b, "default");
	    }

        /// <summary>
        /// Wraps the entity's table subselect as t and restricts it by key. A key that cannot be
        /// expressed as a condition raises an error, and the entity then needs a special load
        /// command.
        /// </summary>
        private static void BuildExpandRootCmd(Briraria.Delo.App.Head head, string entityName, EntityColumn[] pki, Briraria.Delo.DB.CmdDescBuilder cmdBuilder)
        {
            cmdBuilder.ResultNameList.Add(entityName);
            var tableLoadCmd = GetTableLoadCmd(head, entityName);
            cmdBuilder.CmdText = string.Format("select t.* from ( {0}\r\n) t", tableLoadCmd);
            // BuildPKCondition reads the shared loadCmdArgs, so the shape of the condition depends
            // on whether batch mode set "ids" before this Fill.
            var cond = BuildPKCondition(cmdBuilder, pki, "t");
            if (!cond)
                throw AppTrace.Err("Для загрузки сущности в словаре должна быть определена специальная команда. Entity = '{0}'", entityName);

        }

        private static void BuildExpandChildCmd(Briraria.Delo.App.Head head, IEnumerable<string> parents, string parentCmdId, Relation rel, Briraria.Delo.DB.CmdDescBuilder cmdBuilder)
        {
            // The result name is prefixed with the path below the root, joined by "__". For
            // parents [A, B] and relation C it is "B__C"; for parents [A] it is "C".
            var prefix = parents.Count() > 1 ? string.Join("__", parents.Skip(1)) + "__" : "";
            cmdBuilder.ResultNameList.Add(prefix + rel.Name);

            var tableLoadCmd = GetTableLoadCmd(head, rel.Name);
            cmdBuilder.CmdText = string.Format("select t.* from ( {0}\r\n) t", tableLoadCmd);

            var condition = "";



            foreach (var cond in rel.JoinConditions)
            {
                if (condition != "")
                    condition += " and ";
                // Each join condition ties a child column (t) to a parent column (s). Several
                // conditions are joined with "and", and none gives "1 = 1".
                condition += string.Format("t.{0} = s.{1}", cond.TargetColumn.Name, cond.SourceColumn.Name);
            }
            if (string.IsNullOrEmpty(condition))
                condition = "1 = 1";

            var parentCmd = head.Alias.DescribeCmd(parentCmdId);
            var idx = parentCmd.CmdText.IndexOf(" order by ");
            // Everything from the first " order by " is cut off, so the parent SQL can be used as
            // a joined subquery.
            var parentSql = idx >= 0 ? parentCmd.CmdText.Remove(idx) : parentCmd.CmdText;

            cmdBuilder.CmdText += string.Format(" join ( {0}\r\n) s on {1}", parentSql, condition);

            if (rel.TargetFilter != null && rel.TargetFilter.Columns.Count > 0)
                cmdBuilder.CmdText += string.Format(" where t.{0} in ({1})", rel.TargetFilter.Columns[0].Name, string.Join(",", rel.TargetFilter.Values[0].Split('|')));

            var defOrderBy = EntitiesFactory.GetDefaultOrderBy(EntitiesFactory.GetEntityType(rel.Name));
            if (defOrderBy != null)
                cmdBuilder.CmdText += " order by " + string.Join(",", defOrderBy.Split('|').Select(col => "t." + col));

            cmdBuilder.ParamDescList.AddRange(parentCmd.ParamDescList.OfType<Briraria.Delo.DB.ParamDesc>());
        }

        
        /// <summary>
        /// A dictionary command named "&lt;entity&gt;_Entity$TableLoad" takes priority. Otherwise a
        /// table-mode search is run only to obtain its generated "subselect" text.
        /// </summary>
        private static string GetTableLoadCmd(Briraria.Delo.App.Head head, string entityName)
        {
            var specTableLoadCmdId = entityName + "_Entity$TableLoad";
            var specDesc = head.Alias.TryDescribeCmd(specTableLoadCmdId);
            if (specDesc != null)
                return specDesc.CmdText;

            var sa = new SearchArguments();
            sa.Result = entityName;
            sa.LoadMode = LoadMode.Table;
            head.Search(null, sa);
            return (string)sa["subselect"];
        }

        /// <summary>
        /// Adds a key condition to cmdBuilder, either a join against the "ids" list or a where
        /// clause with one parameter per key column. It returns false only when "ids" is set and
        /// the key has more than one column.
        /// </summary>
        private static bool BuildPKCondition(Briraria.Delo.DB.CmdDescBuilder cmdBuilder, EntityColumn[] pki, string alias)
        {
            object idsSource;
            if (loadCmdArgs.TryGetValue("ids", out idsSource) && idsSource != null)
            {
                if (pki.Length != 1)
                    return false;

                string idsType;
                // Integer keys whose names start with ISN_ or ISL_ are given the bigint type;
                // other integer keys get int, and strings get varchar(2000).
                if (pki[0].DataType == typeof(Int32) || pki[0].DataType == typeof(Int64))
                    idsType = pki[0].Name.StartsWith("ISN_", StringComparison.OrdinalIgnoreCase)
                              || pki[0].Name.StartsWith("ISL_", StringComparison.OrdinalIgnoreCase)
                                  ? "bigint"
                                  : "int";
                else
                    idsType = "varchar(2000)";

                // One line is written for each database id in the builder, each marked with its
                // own "--id:" prefix, and each splits @ids on "|" into a one-column key set.
                var parse = "";
                if(cmdBuilder.DbIds.Contains("pgs"))
                    parse += "--pgs:select unnest(string_to_array(@ids, '|'))::" + idsType + " as " + pki[0].Name + "\r\n";
                if(cmdBuilder.DbIds.Contains("mss"))
                    parse += "--mss:select convert(" + idsType + ", due) as " + pki[0].Name + " from dbo.get_dues_table(null, @ids)\r\n";
                if (cmdBuilder.DbIds.Contains("ora"))
                    parse += "--ora:select cast(tdue as " + (idsType.Equals("bigint") ? "int" : idsType) + ") as " + pki[0].Name + " from table(get_dues_table(null, @ids))\r\n";

                cmdBuilder.CmdText += " join (" + parse + ") pk on " + alias + "." + pki[0].Name + " = pk." + pki[0].Name;
                cmdBuilder.ParamDescList.Add(new Briraria.Delo.DB.ParamDesc("ids", Briraria.Delo.DB.DataType.String, Briraria.Delo.DB.ParamType.In, 0));
            }
            else
            {
                // With an empty key, no condition is added, but true is still returned.
                string predef = null;
                foreach (var col in pki)
                {
                    if (predef != null)
                        predef += " and ";
                    else
                        predef = " where ";
                    var dbName = loadCmdArgs[col.Name];
                    predef += alias + "." + col.Name + " = @" + col.Name;
                    cmdBuilder.ParamDescList.Add(new Briraria.Delo.DB.ParamDesc(col.Name, GetParamDataType(col.DataType), Briraria.Delo.DB.ParamType.In, 0));
                }
                cmdBuilder.CmdText += predef;

            }
            return true;
        }

		#region Создание команд чтения и записи - тех клиентская реализация без "родной" поддержки

		private const string dbCmdNameLoadSuffix = "$Load";

		/// <summary>
		/// Создать наборы команд для констуктора из заготовок документа
		/// </summary>
		internal static void BuildCommands(
			Briraria.Delo.DB.CmdDescBuilder ins, 
			Briraria.Delo.DB.CmdDescBuilder upd, 
			Briraria.Delo.DB.CmdDescBuilder sel,
			Briraria.Delo.SearchEngine.Dictionary.Xml.EntityElem ent, 
			Briraria.Delo.DB.CmdDescBuilderList cmdList)
		{
			// Each list starts as null, and concatenation treats null as empty. Columns a and b
			// therefore give cols `, "a", "b"`, with a leading comma the templates must allow for.
			// With no columns, the placeholders are simply removed.
			string cols = null, vals = null, sets = null;
			foreach (var c in ent.Columns)
			{
				string nm = c.Name;
				cols += ", \"" + nm + "\"";
				vals += ", @" + nm;
				sets += ", \"" + nm + "\" = @" + nm;
				// The same parameter description is added to both insert and update, and the
				// select gets none.
				var pd = new Briraria.Delo.DB.ParamDesc(nm, GetParamDataType(c.Type), Briraria.Delo.DB.ParamType.In, 0, System.Data.DataRowVersion.Default, "[null]");
				ins.ParamDescList.Add(pd);
				upd.ParamDescList.Add(pd);
			}
			ins.CmdText = ins.CmdText.Replace("{Columns}", cols).Replace("{Values}", vals);
			upd.CmdText = upd.CmdText.Replace("{Sets}", sets);
			sel.CmdText = sel.CmdText.Replace("{Columns}", cols);

			cmdList.Commands.Add(ins);
			cmdList.Commands.Add(upd);
			cmdList.Commands.Add(sel);

			return;
		}

		/// <summary>
		/// Maps a CLR type to a parameter type. Any type not listed becomes String.
		/// </summary>
		private static Briraria.Delo.DB.DataType GetParamDataType(Type t)
		{
			if (t == typeof(DateTime))
				return Briraria.Delo.DB.DataType.Date;
			if (t == typeof(decimal))
				return Briraria.Delo.DB.DataType.Decimal;
			if (t == typeof(Int32))
				return Briraria.Delo.DB.DataType.Int;
			if (t == typeof(Int64))
				return Briraria.Delo.DB.DataType.Long;
			if (t == typeof(byte[]))
				return Briraria.Delo.DB.DataType.Bin;
			return Briraria.Delo.DB.DataType.String;
		}

		/// <summary>
		/// Does the same mapping for a type given by name. Unlike the Type overload, it has no
		/// binary case, so byte arrays map to String.
		/// </summary>
		private static Briraria.Delo.DB.DataType GetParamDataType(string t)
		{
			switch (t)
			{
				case "System.DateTime":
					return Briraria.Delo.DB.DataType.Date;
				case "System.Decimal":
					return Briraria.Delo.DB.DataType.Decimal;
				case "System.Int32":
					return Briraria.Delo.DB.DataType.Int;
				case "System.Int64":
					return Briraria.Delo.DB.DataType.Long;
				default:
					return Briraria.Delo.DB.DataType.String;
			}
		}

		#endregion

		#region Методы поиска сущностей

		/// <summary>
		/// Выполнить поиск и загрузить из него результат. Общий метод. Тип результата запроса должен существовать или определяться предварительно.
		/// </summary>
		/// <typeparam name="T">Тип сущности результата запроса</typeparam>
		/// <param name="args">Аргументы поиска</param>
		/// <returns>Список найденных сущностей</returns>
		public static List<T> Search<T>(SearchArguments args) where T : EntityBase
		{
			// An empty result name is filled in from T, and an abstract T is resolved through that
			// name. A concrete type is required to create entities or references.
			LoadOptions loadOptions = args.LoadOptions ?? LoadOptions.Default;
			Type resultType = typeof(T);
			if (string.IsNullOrEmpty(args.Result))
				args.Result = EntitiesFactory.GetEntityName(resultType);
			if (resultType.IsAbstract)
				resultType = EntitiesFactory.GetEntityType(args.Result);
			if (resultType.IsAbstract)
				throw AppTrace.Err("Не указан реальный тип результата");
			var loadCmdName = loadOptions.CmdID ?? resultType.Name + dbCmdNameLoadSuffix;

			// In Refs mode, the search returns only references. The entities are then read through
			// Load, so cached ones are reused and the order of the search is kept.
			if (args.LoadMode == LoadMode.Refs)
			{
				var refType = EntitiesFactory.GetRefType(resultType);
				var listType = typeof (List<>).MakeGenericType(refType);
				var list = CtorFactory.Create<IList>(listType);
				var fillHelper = new EntityRefFillHelper(list, refType);
				WorkContext.Current.Head.Search(fillHelper.TakeResult, args);
				// A TotalRecords of -1 after the search is replaced by the number of rows actually
				// received.
				if (args.TotalRecords == -1)
					args.TotalRecords = list.Count;
				return Load<T>(list.Cast<EntityBaseRef>(), loadOptions)
					.ToList();
			}
			else
			{
				var result = new List<EntityBase>();
				var fillHelper = new Entities.DfaFillHelper(result, resultType, loadCmdName);
				WorkContext.Current.Head.Search(fillHelper.TakeResult, args);
				if (args.TotalRecords == -1)
					args.TotalRecords = result.Count;
				// OfType drops any row that did not come out as a T.
				return result.OfType<T>().ToList();
			}
		}

		/// <summary>
		/// Выполнить поиск по ссылочному типу и загрузить из него результат. Общий метод. Тип результата запроса должен существовать или определяться предварительно.
		/// </summary>
		/// <typeparam name="T">Ссылочный тип сущности результата запроса</typeparam>
		/// <param name="args">Аргументы поиска</param>
		/// <returns>Список найденных ссылочных сущностей</returns>
		public static List<T> SearchRef<T>(SearchArguments args) where T : EntityBaseRef
		{
			// Works like Search but stops at references and loads no entities.
			var refType = typeof(T);
			if (string.IsNullOrEmpty(args.Result))
				args.Result = EntitiesFactory.GetEntityName(refType);
			if (refType.IsAbstract)
				refType = EntitiesFactory.GetRefType(args.Result);
			if (refType.IsAbstract)
				throw AppTrace.Err("Не указан реальный тип результата");

			var result = new List<T>();
			var fillHelper = new EntityRefFillHelper(result, refType);
			WorkContext.Current.Head.Search(fillHelper.TakeResult, args);
			if (args.TotalRecords == -1)
				args.TotalRecords = result.Count;
			return result;
		}


		#endregion

		#region Общие и вспомогательные методы

		/// <summary>
		/// Получить ссылочный тип по типу сущности и первичному ключу
		/// </summary>
		/// <param name="type">Тип сущности</param>
		/// <param name="pkFields">Значения первичного ключа по порядку</param>
		/// <returns>Созданная ссылка</returns>
		public static EntityBaseRef RefFromPK(Type type, params object[] pkFields)
		{
			// The key values must be given in the key's column order, since they go straight to
			// the reference constructor.
			var refType = EntitiesFactory.GetRefType(type);
			return CtorFactory.Create<EntityBaseRef>(refType, pkFields);
		}

		/// <summary>
		/// Пустой ли первичный ключ сущности?
		/// </summary>
		/// <param name="entity">Сущность</param>
		/// <returns>да/нет</returns>
		public static bool IsEmptyPK(EntityBase entity)
		{
			var keyinfo = EntitiesFactory.GetPrimaryKeyInfo(entity.GetType());
			// An entity type with no key is never treated as having an empty key.
			if (keyinfo == null || keyinfo.Length == 0)
				return false;
			for (int i = 0; i < keyinfo.Length; i++)
			{
				object v = null;
				entity.TryGetValue(keyinfo[i].Name, out v);
				if (v != null)
				{
					// A numeric zero counts as empty only for a newly added entity. For example,
					// key 0 in state Added is empty, and in any other state it is not. A missing
					// or null value counts as empty, and non-null values of other types do not
					// make the key non-empty.
					if (v is long && (((long)v) != 0 || entity._State != EntityStateEnum.Added))
						return false;
					if (v is int && (((int)v) != 0 || entity._State != EntityStateEnum.Added))
						return false;
					if (v is string && (string)v != "")
						return false;
					if (v is byte[] && ((byte[])v).Length != 0)
						return false;
				}
			}
			return true;
		}

		#endregion

		#region Методы расширения

        /// <summary>
        /// Выполнить запрос и получить результат
        /// </summary>
        /// <typeparam name="ET">Тип сущности результата</typeparam>
        /// <param name="src">Запрос</param>
        /// <returns>Результат</returns>
		public static List<ET> Search<ET>(this Query<ET> src) where ET : EntityBase
		{
			return Search<ET>(src.SA);
		}

        /// <summary>
        /// Перечитать сущность. Ставшую неактуальной. Загрузив свежую копию.
        /// </summary>
        /// <typeparam name="ET">Тип сущности</typeparam>
        /// <param name="ent">Сущность результата</param>
        /// <param name="loadOptions">Опции загрузки</param>
        /// <returns>Перечитанная сущность</returns>
		public static ET Reload<ET>(this ET ent, LoadOptions loadOptions) where ET : EntityBase
		{
			// Whether the cache is bypassed depends on ForceReload in the given options.
			return EntityHelper.Load<ET>(ent.Ref, loadOptions);
		}

		#endregion

		#region Работа с сессионным кэшем

		/// <summary>
		/// Зарегистрировать в кэше сущностей и транзакции факт изменения сущности по ссылке
		/// </summary>
		/// <param name="entityRef">Ссылка на сущность</param>
		public static void RegisterChanged(EntityBaseRef entityRef)
		{
			// The change is recorded in the entity cache, if there is one, and always in the work
			// context.
			var entCache = WorkContext.Current.EntitiesCache;
			if (entCache != null)
				entCache.RegisterChanged(entityRef);
			WorkContext.Current.RegisterChanged(entityRef);
		}

		/// <summary>
		/// Занести сущность в кэш
		/// </summary>
		/// <param name="entity">Сущность</param>
		public static void Remember(EntityBase entity)
		{
			var cache = WorkContext.Current.EntitiesCache;
			if (cache != null)
				cache.RememberInLoaded(entity);
		}

		/// <summary>
		/// Добавить сущность в коллекцию, если такой нет (сущность уже есть в коллекции)
		/// </summary>
		/// <typeparam name="T">Тип сущностей</typeparam>
		/// <param name="collection">Класс, реализующий ICollection</param>
		/// <param name="elem">Сущность</param>
		/// <returns>true, если сущность добавлена в коллекцию; иначе false</returns>
		public static bool AddUnique<T>(this ICollection<T> collection, T elem) where T : EntityBase
		{
			// Membership is found by a linear scan that compares Refs with SameAs, so the cost
			// grows with the size of the collection.
			bool ok = !collection.Contains(elem, new EntityByRefEqualityComparer<T>());
			if (ok)
				collection.Add(elem);
			return ok;
		}

		/// <summary>
		/// Очистить кеш от загруженных сущностей
		/// </summary>
		public static void ClearLoaded()
		{
			// Does nothing when the work context has no entity cache.
			var cache = WorkContext.Current.EntitiesCache;
			if (cache != null)
				cache.ClearLoaded();
		}

		#endregion

		#endregion
	}
}

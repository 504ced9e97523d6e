/*
 * Locates, loads, caches and merges search dictionaries. The location comes from the work
 * context's SearchDictionary alias parameter and names either an embedded resource or a file.
 * Current returns the cached dictionary and loads it on a cache miss. MergeDictionaries folds a
 * second dictionary into a main one without replacing anything already present.
 */
using System;
using Search.Dictionary;
using Search.Criterion;
using System.Web;
using System.IO;
using Briraria.Delo.Common;
using System.Reflection;

namespace Briraria.Delo.Search
{
	internal class DictionaryHelper
	{
		private const string RES_PREFIX = "resource:";

		/// <summary>
		/// Adds entities and criteria missing from _main. Columns and relations of an entity
		/// already present are added to that main entity when it lacks them.
		/// </summary>
		public static void MergeDictionaries(ref global::Search.Dictionary.Dictionary _main, global::Search.Dictionary.Dictionary _add)
		{
			if(_main == null)
			{
				// The caller's reference is set, so a caller passing a null main gets _add.
				_main = _add;
				return;
			}
			if(_add == null)
				return;			

			// Entity keys are tested with the main dictionary's own lookup. The column and
			// relation passes below, however, match main entity keys ignoring case, so the extra
			// parts go to every main entity whose key differs only in case.
			foreach(System.Collections.Generic.KeyValuePair<string, global::Search.Dictionary.Entity> entity in _add.Entities)
			{
				if(!_main.Entities.ContainsKey(entity.Key))
				{
					_main.AddEntity(entity.Value);
					continue;
				}
				foreach(System.Collections.Generic.KeyValuePair<string, global::Search.Dictionary.EntityColumn> column in entity.Value.EntityColumns)
				{
					foreach(System.Collections.Generic.KeyValuePair<string, global::Search.Dictionary.Entity> mainEntity in _main.Entities)
					{
						if (0 == String.Compare(mainEntity.Key, entity.Key, true) && !mainEntity.Value.EntityColumns.ContainsKey(column.Key))
						{
							mainEntity.Value.AddEntityColumn(column.Value);
						}						
					}
				}

				foreach(System.Collections.Generic.KeyValuePair<string, global::Search.Dictionary.Relation> relation in entity.Value.Relations)
				{
					foreach(System.Collections.Generic.KeyValuePair<string, global::Search.Dictionary.Entity> mainEntity in _main.Entities)
					{
						if (0 == String.Compare(mainEntity.Key, entity.Key, true) && !mainEntity.Value.Relations.ContainsKey(relation.Key))
						{
							mainEntity.Value.AddRelation(relation.Value);
						}						
					}
				}
			}
			// Criteria are added only under keys the main dictionary lacks, so existing criteria
			// are kept.
			foreach(System.Collections.Generic.KeyValuePair<string, CriterionDescriptor> criterionDescriptor in _add.Criteria)
			{
				if(!_main.Criteria.ContainsKey(criterionDescriptor.Key))
					_main.AddCriterionDescriptor(criterionDescriptor.Value);
			}			
		}

        public static string GetDictionaryFileName(out bool isResource)
        {
            string dicStr = WorkContext.Current.Head.GetAliasParam("SearchDictionary");

            // The prefix test ignores case. Example: "resource:Some.Res, SomeAsm" returns
            // "Some.Res, SomeAsm" with isResource true.
            if (dicStr.StartsWith(DictionaryHelper.RES_PREFIX, StringComparison.InvariantCultureIgnoreCase))
            {
                isResource = true;
                return dicStr.Substring(DictionaryHelper.RES_PREFIX.Length);
            }
            else
            {
                // Relative file paths are mapped under the web application's root, which needs a
                // current HTTP request.
                if (!Path.IsPathRooted(dicStr))
                {
                    HttpContext ctx = HttpContext.Current;
                    dicStr = ctx.Server.MapPath(Path.Combine(ctx.Request.ApplicationPath, dicStr));
                }
                isResource = false;
                return dicStr;
            }
        }

		public static global::Search.Dictionary.Dictionary LoadDictionary()
		{
			// The dictionary is registered under a fixed name in a new DManager and read back
			// through its indexer.
			string name = "__main";
			DManager dictionaryManager = new DManager();
			bool isResource;
			string dicFile = GetDictionaryFileName(out isResource);
			if (isResource)
			{
				// The resource value must contain a comma. The text before the first comma is the
				// resource name, and the rest is the name of the assembly to load.
				string pair = dicFile;
				string resource = pair.Substring(0, pair.IndexOf(',')).Trim();
				string assembly = pair.Substring(pair.IndexOf(',') + 1).Trim();
				using (Stream manifestStream = System.Reflection.Assembly.Load(assembly).GetManifestResourceStream(resource))
				{
					dictionaryManager.LoadDictionary(name, manifestStream);
				}
			}
			else
			{
				dictionaryManager.LoadDictionary(name, dicFile);
			}

			return dictionaryManager[name];
		}

		public static global::Search.Dictionary.Dictionary Current
		{
			get
			{
                global::Search.Dictionary.Dictionary dict = null;

                // Without a cache the dictionary is reloaded on every access; with one, it is
                // stored under "SearchDictionary" after the first load.
                ICache dictCache = WorkContext.Current.Cache;
                if (dictCache != null)
                {
                    dict = (global::Search.Dictionary.Dictionary)dictCache["SearchDictionary"];
                }
                if (dict == null)
                {
					dict = LoadDictionary();
                    if (dictCache != null)
                    {
                        dictCache["SearchDictionary"] = dict;
                    }
                }

				return dict;
			}
		}
	}
}

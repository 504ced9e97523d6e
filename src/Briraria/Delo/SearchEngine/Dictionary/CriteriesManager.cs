using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Briraria.Delo.Common;
using Briraria.Delo.SearchEngine.Dictionary.Xml;
using Briraria.Delo.Utils.Xml;
using Search.Dictionary;

namespace Briraria.Delo.SearchEngine.Dictionary
{
    /// <summary>
    /// Менеджер загрузки фрагментов поискового словаря.
    /// </summary>
    public static class CriteriesManager
    {
        /// <summary>
        /// Holds the assembled dictionaries by tag, ignoring case. The whole map is replaced, never
        /// changed in place, so it can be read without the lock.
        /// </summary>
        private static Dictionary<string, global::Search.Dictionary.Dictionary> _dictionaryCache;

        /// <summary>
        /// Инициализировать фрагмент поискового словаря, из файла ресурса дополнительной сборки.
        /// </summary>
        /// <param name="resource">Путь к ресурсному файлу, где первая часть - путь к ресурсу, вторая - путь к dll, например: "resource:Briraria.Delo.CriteriesTasks.xml,Briraria.Delo.Logic"</param>
        /// <param name="tag">Метка для раздельности группировки фрагментов словаря.</param>
        /// <param name="tags">Дополнительные метки для раздельности группировки фрагментов словаря.</param>
        public static void LoadFragmentRes(string resource, string tag = "default", params string[] tags)
        {
            // удаляем тэг "resource:"
            if (resource.StartsWith(RES_PREFIX, StringComparison.InvariantCultureIgnoreCase))
                resource = resource.Substring(RES_PREFIX.Length);

            string xml;

            // The resource is "name,assembly". If there is no comma, parts[1] is out of range.
            var parts = resource.Split(',', StringSplitOptions.None);
            var name = parts[0].Trim();
            var dll = parts[1].Trim();

            var asm = System.Reflection.Assembly.Load(dll);

            using (var stream = asm.GetManifestResourceStream(name))
            {
                xml = new StreamReader(stream).ReadToEnd();
            }

            LoadFragmentXml(resource, xml, tag, tags);
        }

        /// <summary>
        /// Инициализировать фрагмент поискового словаря, из файла ресурса дополнительной сборки.
        /// </summary>
        /// <param name="fromAssembly">Дополнительная сборка</param>
        /// <param name="resourceName">Путь к ресурсному файлу, в формате 'ProjectDefaultNamespace.Folder.FileName.xml'?
        /// Например: Briraria.Delo.CriteriesTasks.xml</param>
        /// <param name="tag">Метка для раздельности группировки фрагментов словаря.</param>
        /// <param name="tags">Дополнительные метки для раздельности группировки фрагментов словаря.</param>
        public static void LoadFragmentRes(Assembly fromAssembly, string resourceName, string tag = "default", params string[] tags)
        {
            // The resource name gets the assembly's simple name as a prefix, unless it already is a full name.
            var fullResName = fromAssembly.GetManifestResourceNames().Contains(resourceName) ? resourceName : fromAssembly.GetName().Name + "." + resourceName;

            using (var stream = fromAssembly.GetManifestResourceStream(fullResName))
            {
                if (stream == null)
                {
                    throw AppTrace.Err("Не найден ресурс '{0}'.", fullResName);
                }

                var xml = new StreamReader(stream).ReadToEnd();

                LoadFragmentXml(fullResName, xml, tag, tags);
            }
        }

        /// <summary>
        /// Инициализировать фрагмент поискового словаря, из XML.
        /// </summary>
        /// <param name="name">Имя фргмента поискового словаря.</param>
        /// <param name="xml">Фрагмент поискового словаря в формате XML.</param>
        /// <param name="tag">Метка для раздельности группировки фрагментов словаря.</param>
        /// <param name="tags">Дополнительные метки для раздельности группировки фрагментов словаря.</param>
        public static void LoadFragmentXml(string name, string xml, string tag = "default", params string[] tags)
        {
            var dicElem = Utils.Xml.XmlSerializationHelper.DeserializeFromXml<DictionaryElem>(xml);
            LoadFragmentDic(name, dicElem, tag, tags);
        }

        /// <summary>
        /// Fragments are keyed by name, and loading the same name again replaces the earlier one.
        /// This map also serves as the lock.
        /// </summary>
        private static Dictionary<string, CriteriesManager.DictionaryFragment> _fragments = new Dictionary<string, DictionaryFragment>();

        private static Dictionary<string, global::Search.Dictionary.Dictionary> CreateDictionaryCache(Dictionary<string, global::Search.Dictionary.Dictionary> oldCache = null)
        {
            if (oldCache != null)
                return new Dictionary<string, global::Search.Dictionary.Dictionary>(oldCache, StringComparer.InvariantCultureIgnoreCase);
            return new Dictionary<string, global::Search.Dictionary.Dictionary>(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Инициализировать фрагмент поискового словаря, из сущности поискового словаря.
        /// </summary>
        /// <param name="name">Имя фргмента поискового словаря.</param>
        /// <param name="dicElem">Фрагмент поискового словаря в виде сущности.</param>
        /// <param name="tag">Метка для раздельности группировки фрагментов словаря.</param>
        /// <param name="tags">Дополнительные метки для раздельности группировки фрагментов словаря.</param>
        public static void LoadFragmentDic(string name, DictionaryElem dicElem, string tag = "default", params string[] tags)
        {
            lock (_fragments)
            {
                // The main tag is merged with the extra tags, and duplicates are dropped.
                tags = tags.Union(Enumerable.Repeat(tag, 1)).ToArray();

                AppTrace.Info("Загрузка фрагмента поискового словаря. name = '{0}', tags = '{1}'", name, string.Join(",", tags));

                _fragments[name] = new DictionaryFragment()
                {
                    Name = name,
                    Dic = dicElem,
                    Tags = tags
                };

                var newCache = CreateDictionaryCache();
                var dc = _dictionaryCache;
                if (dc != null)
                {
                    // Cached dictionaries for the affected tags are dropped so the next
                    // GetDictionary rebuilds them. Tags are matched ignoring case, as the cache keys are.
                    foreach (var item in dc.Keys)
                        if (!tags.Contains(item, StringComparer.InvariantCultureIgnoreCase))
                            newCache.Add(item, dc[item]);
                }
                _dictionaryCache = newCache;
            }
        }

        public static event EventHandler OnDictionaryChanged;

        /// <summary>
        /// Checks the cache without locking first, then checks again under the lock before building
        /// the dictionary.
        /// </summary>
        internal static global::Search.Dictionary.Dictionary GetDictionary(string tag)
        {
            global::Search.Dictionary.Dictionary dictionary;
            var dc = _dictionaryCache;
            if (dc != null && dc.TryGetValue(tag, out dictionary))
            {
                return dictionary;
            }

            lock (_fragments)
            {
                dc = _dictionaryCache;
                if (dc != null && dc.TryGetValue(tag, out dictionary))
                {
                    return dictionary;
                }

                AppTrace.Verbose("Сборка поискового словаря. tag = '{0}'", tag);
                dictionary = new global::Search.Dictionary.Dictionary();
                
                // Tags are matched ignoring case. A tag with no fragments gives an empty
                // dictionary, which is cached too.
                var fragm = _fragments.Values.Where(df => df.Tags.Any(t => string.Compare(t, tag, true) == 0))
                    .Select(df => df.Dic).ToArray();
                dictionary.LoadAll(fragm);

                var newCache = CreateDictionaryCache(dc);
                newCache.Add(tag, dictionary);
                _dictionaryCache = newCache;

                // The event is raised while the lock is still held, each time a dictionary is
                // built.
                if (OnDictionaryChanged != null)
                    OnDictionaryChanged(null, new EventArgs());
                return dictionary;
            }
        }

        private const string RES_PREFIX = "resource:";

        class DictionaryFragment
        {
            public string Name { get; set; }
            public DictionaryElem Dic { get; set; }
            public string[] Tags { get; set; }
        }
    }
}

/*
 * Keeps a process-wide, thread-safe registry of command descriptions keyed by command id and a
 * "tag db" dictionary id. It is filled from XML fragments held as assembly resources, from raw XML
 * or from deserialized builder lists. Every loading path ends in LoadCmdBuilder, which registers
 * one lazily built CmdDesc per tag and database id. TryDescribeCmd reads them back and builds a
 * description on first lookup.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Briraria.Delo.Utils.Xml;
using Briraria.Delo.Common;
using Briraria.Delo.Utils;

namespace Briraria.Delo.DB {
	public static class CmdDescManager {
		/// <summary> Загрузка фрагмента из ресурсов. </summary>
		public static void LoadFragmentRes(string resource, string tag = "default", params string[] tags)
		{
			// An optional "resource:" prefix, matched ignoring case, is stripped; the rest must
			// read "resource name, assembly name", since element 1 of the comma split names the
			// assembly and element 0 the resource.
			const string RES_PREFIX = "resource:";
			if(resource.StartsWith(RES_PREFIX, StringComparison.InvariantCultureIgnoreCase))
				resource = resource.Substring(RES_PREFIX.Length);

			string content;
			using(Stream stream = Assembly.Load(resource.Split(',')[1].Trim()).GetManifestResourceStream(resource.Split(',')[0].Trim())) {
				if (stream == null) {
					throw AppTrace.Err("Не найдена сборка или ресурс '{0}'.", resource);
				}

				content = new StreamReader(stream).ReadToEnd();
				var doc = new XmlDocument();
				doc.LoadXml(content);
				// Any child of the commands root other than a command element only stops an
				// attached debugger; loading goes on either way.
				var lostStuff = doc.SelectNodes("/commands/*[not(self::command)]");
				if (lostStuff!.Count > 0 && Debugger.IsAttached)
				{
					Debugger.Break();
				}
			}

			LoadFragmentXml(resource, content, tag, tags);
		}

		/// <summary> Загрузка фрагмента из ресурсов файла. </summary>
		public static void LoadFragmentRes(Assembly fromAssembly, string resourceName, string tag = "default", params string[] tags)
		{
			string resFullname = fromAssembly.GetName().Name + "." + resourceName;
			using(Stream stream = fromAssembly.GetManifestResourceStream(resFullname)) {
				if (stream == null) {
					throw AppTrace.Err("Не найден ресурс '{0}'.", resFullname);
				}

				string content = new StreamReader(stream).ReadToEnd();

				LoadFragmentXml(resFullname + ", " + fromAssembly.GetName().Name, content, tag, tags);
			}
		}

		/// <summary> Загрузка фрагмента из ресурсов файла. </summary>
		/// <typeparam name="T"> Соберка которой принадлежит тип, является assembly из которого будет загружен ресурс.</typeparam>
		public static void LoadFragmentRes<T>(string resourceName, string tag = "default", params string[] tags)
		{
			Assembly assembly = typeof(T).Assembly;
			LoadFragmentRes(assembly, resourceName, tag, tags);
		}

		public static void LoadFragmentXml(string name, string xml, string tag = "default", params string[] tags)
		{
			var list = Utils.Xml.XmlSerializationHelper.DeserializeFromXml<CmdDescBuilderList>(xml);
			LoadFragmentDic(name, list, tag, tags);
		}

		public static void LoadFragmentDic(string name, CmdDescBuilderList cmdDescList, string tag = "default", params string[] tags)
		{
			AppTrace.Info("Загрузка фрагмента словаря команд. name = '{0}', tags = '{1}'", name, String.Join(",", tags));
			foreach (CmdDescBuilder builder in cmdDescList.Commands)
				LoadCmdBuilder(name, builder, tag, tags);
		}

		public static void LoadCmdBuilder(string name, CmdDescBuilder cmdDescBuilder, string tag = "default", params string[] tags)
		{
			if(string.IsNullOrEmpty(cmdDescBuilder.Id))
				throw AppTrace.Err("Нельзя регистрировать команды без идентификатора в словаре. CmdText = '{0}'.", cmdDescBuilder.CmdText);

			// Cross product of the tags plus tag, with duplicates dropped by Union, and the
			// builder's own database ids or the default list; for example tag "default", tags
			// {"web"} and no DbIds give six pairs, "web ora" through "default pgs".
			var dbsByTags =
				from t in tags.Union(new[] {tag})
				join dbms in cmdDescBuilder.DbIds.Length > 0 ? cmdDescBuilder.DbIds : DBMSs on 1 equals 1
				select new { Tag = t, DbId = dbms };

			foreach (var dicId in dbsByTags.ToArray()) {
				// ToCmdDesc runs only on the first lookup of this key, separately for each
				// database id, and marks the result as coming from the dictionary.
				var entry = new CmdDictionaryEntry {
					Desc = new Lazy<CmdDesc>(() => {
						var res = cmdDescBuilder.ToCmdDesc(dicId.DbId);
						res.CmdID = cmdDescBuilder.Id;
						res.InDic = true;
						return res;
					}),
					FragmentName = name
				};
				string cmdId = cmdDescBuilder.Id;
				// An id such as "override GetList" registers as "GetList" and replaces whatever
				// entry another fragment stored under that key.
				bool bOverride = cmdId.StartsWith("override ");
				if (bOverride)
					cmdId = cmdId.Substring(9);
				var entryId = new CmdDictionaryEntryId(cmdId, dicId.Tag + " " + dicId.DbId);
				// Without override, an existing entry is replaced only when it came from the same
				// fragment name, so reloading a fragment refreshes its commands.
				var stored = _dictionary.AddOrUpdate(
					entryId,
					entry,
					(id, oldEntry) => bOverride ? entry
						: oldEntry.FragmentName == entry.FragmentName ? entry
						: oldEntry);
				// The Lazy instance identifies the entry just built; if another fragment's entry
				// was kept, registration fails here while the old entry stays in place.
				if(!bOverride && !ReferenceEquals(stored.Desc, entry.Desc)) {
					throw AppTrace.Err("Команда уже существует в другом фрагменте словаря. " +
						"id = '{0}', tag = '{1}', db = '{2}', fragment = '{3}', fragment2 = '{4}'.",
					  cmdDescBuilder.Id, dicId.Tag, dicId.DbId, entry.FragmentName, stored.FragmentName);
				}
			}
		}

		/// <summary>
		/// Lookup ignores case in both ids; it returns null when nothing is registered and
		/// otherwise builds or returns the cached description.
		/// </summary>
		internal static CmdDesc TryDescribeCmd(string cmdId, string dicId) {
			if (!_dictionary.TryGetValue(new CmdDictionaryEntryId(cmdId, dicId), out var result))
				return null;
			return result.Desc.Value;
		}

		static readonly ConcurrentDictionary<CmdDictionaryEntryId, CmdDictionaryEntry> _dictionary =
							   new ConcurrentDictionary<CmdDictionaryEntryId, CmdDictionaryEntry>();
		static readonly string[] DBMSs = new[] { "ora", "mss", "pgs" };

		struct CmdDictionaryEntry {
			public Lazy<CmdDesc> Desc { get; set; }
			public string FragmentName { get; set; }
		}

		[DebuggerDisplay("{DicId} {CmdId}")]
		struct CmdDictionaryEntryId : IEquatable<CmdDictionaryEntryId> {
			string _cmdId;
			string _dicId;

			public string CmdId {
				get { return _cmdId; }
			}

			public string DicId {
				get { return _dicId; }
			}

			public CmdDictionaryEntryId(string cmdId, string dicId) {
				_cmdId = cmdId;
				_dicId = dicId;
			}

			/// <summary>
			/// Hashes both ids with the same case-insensitive comparer Equals uses, so keys
			/// differing only in case land on one entry.
			/// </summary>
			public override int GetHashCode() {
				int hash = 17;
				hash = hash * 23 + StringComparer.InvariantCultureIgnoreCase.GetHashCode(CmdId);
				hash = hash * 23 + StringComparer.InvariantCultureIgnoreCase.GetHashCode(DicId);
				return hash;
			}

			public override bool Equals(object other) {
				if (!(other is CmdDictionaryEntryId)) return false;
				return Equals((CmdDictionaryEntryId)other);
			}

			public bool Equals(CmdDictionaryEntryId other) {
				return StringComparer.InvariantCultureIgnoreCase.Compare(CmdId, other.CmdId) == 0
					&& StringComparer.InvariantCultureIgnoreCase.Compare(DicId, other.DicId) == 0;
			}
		}
	}
}

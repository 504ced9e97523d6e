/*
 * Serves named logo resources, as raw bytes or parsed XML, whose default content comes from files
 * and can be overridden by rows read from the database. Resources are registered with AddResource
 * or ReplaceResource, and Init starts a loop that calls Refresh every minute. Refresh rebuilds the
 * whole set from the table and swaps it in under a lock. Readers index the current dictionary
 * without locking and get the content, its timestamp or a hash-based path.
 */
namespace Briraria.Delo.Wapi
{
    using Briraria.Delo.Abstractions.DI;
    using Briraria.Delo.App;
    using Briraria.Delo.Common;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml;
    using Briraria.Platform.Logging;

    [Obsolete("Ждем решение от Платформы")]
    public static class LogoManager
    {
        public static event EventHandler OnDictionaryChanged;

        /// <summary>
        /// Marker bytes: a database value equal to them is treated as no content, just like NULL.
        /// </summary>
        private static readonly byte[] empty_mss_blob;
        private static readonly SHA1 sha;
        private static readonly ILoggerFactory LoggerFactory;
        private static readonly ILogger Logger;
        static LogoManager()
        {
            // Registering the code-page provider makes code page 1251 available for encoding the
            // marker.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            LoggerFactory = StaticServiceProvider.GetService<ILoggerFactory>();
            Logger = LoggerFactory.CreateLogger(typeof(LogoManager));
            empty_mss_blob = Encoding.GetEncoding(1251).GetBytes("empty_mss_blob");
            sha = SHA1.Create();
        }

        internal static Dictionary<string, LogoResource> Resources = new Dictionary<string, LogoResource>(StringComparer.InvariantCultureIgnoreCase);
        private static readonly object _resourcesLock = new object();
        private static Task _refreshTask = null;

        /// <summary>
        /// Content plus a string hash. Absent content leaves Contents null and Hash empty, so two
        /// empty instances count as equal.
        /// </summary>
        public class ContentsAndHash
        {
            public readonly byte[] Contents;
            public readonly string Hash;
            public ContentsAndHash(DbDataReader rdr)
            {
                Hash = "";
                var value = rdr.GetValue(1);
                if (value == null || value is DBNull)
                    return;
                var contents = (byte[])value;
                if (contents.SequenceEqual(empty_mss_blob))
                    return;
                this.Contents = contents;
                // The hash joins the SHA-1 bytes as decimal numbers with no separator, so bytes 10
                // and 255 give "10255".
                Hash = string.Join("", sha.ComputeHash(Contents));
            }
            public ContentsAndHash(string filename)
            {
                Hash = "";
                if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                {
                    this.Contents = File.ReadAllBytes(filename);
                    Hash = string.Join("", sha.ComputeHash(Contents));
                }
            }
            public bool HashEquals(ContentsAndHash other)
            {
                return other != null && other.Hash == Hash;
            }
        }

        public class LogoResource
        {
            public string Name;
            public string ResourcePath;
            public ContentsAndHash Db;
            public ContentsAndHash Orig;
            private ContentsAndHash _curr;
            private object _currObj;
            private DateTime _lastTime = DateTime.MinValue;
            private readonly Func<byte[], object> _getObjFunc;

            /// <summary>
            /// Copies the fields for Refresh. The ContentsAndHash objects and the current converted
            /// object are shared, not duplicated, and LastTime is kept.
            /// </summary>
            public LogoResource(LogoResource source)
            {
                Name = source.Name;
                ResourcePath = source.ResourcePath;
                Db = source.Db;
                Orig = source.Orig;
                _getObjFunc = source._getObjFunc;
                _curr = source._curr;
                _currObj = source._currObj;
                _lastTime = source._lastTime;
            }
            /// <summary>
            /// The default content is read from the file ResourcePath/Name. A missing file leaves
            /// it empty, and the converter then gets null.
            /// </summary>
            public LogoResource(string name, string resourcePath, Func<byte[], object> getObjFunc)
            {
                Name = name;
                ResourcePath = resourcePath;
                _getObjFunc = getObjFunc;
                Orig = new ContentsAndHash(Path.Combine(ResourcePath, Name));
                Curr = Orig;
            }
            /// <summary>
            /// Prefers database content when present, else the file default, and assigns only when
            /// the hash differs. CurrObj is therefore rebuilt, and LastTime moves, only when the
            /// content really changes.
            /// </summary>
            public void RefreshContents()
            {
                if (Db == null || Db.Contents == null)
                {
                    if (Curr.HashEquals(Orig))
                        return;
                    Curr = Orig;
                }
                else
                {
                    if (Curr.HashEquals(Db))
                        return;
                    Curr = Db;
                }
            }
            public ContentsAndHash Curr
            {
                get { return _curr; }
                // Every assignment reruns the converter and stamps LastTime cut down to whole
                // seconds, so 5.734 seconds past the minute becomes 5.000.
                private set
                {
                    _curr = value;
                    _currObj = _getObjFunc(value.Contents);
                    _lastTime = DateTime.Now;
                    _lastTime = _lastTime.AddTicks(-(_lastTime.Ticks % TimeSpan.TicksPerSecond));
                }
            }
            public object CurrObj { get { return _currObj; } }
            public DateTime LastTime { get { return _lastTime; } }
        }
        /// <summary>
        /// Starts the refresh loop when none has been started yet; the first refresh runs a minute
        /// later, not immediately.
        /// </summary>
        public static void Init()
        {
            if (_refreshTask == null)
            {
                _refreshTask = Task.Run(() => RefreshTask());
            }
        }
        /// <summary>
        /// Registers a name only if it is absent, so a second call with the same name is ignored.
        /// The xml flag selects parsing into an XmlDocument instead of raw bytes.
        /// </summary>
        public static void AddResource(string resName, string defPath, bool xml = false)
        {
            lock (_resourcesLock)
            if (!Resources.ContainsKey(resName))
            {
                if (!xml)
                    Resources.Add(resName, new LogoResource(resName, defPath, GetByteArrayObj));
                else
                    Resources.Add(resName, new LogoResource(resName, defPath, GetXmlDocObj));
            }
        }
        /// <summary>
        /// Replaces only an existing name. The new entry is always in byte mode, with fresh file
        /// content and no database override until the next Refresh.
        /// </summary>
        public static void ReplaceResource(string resName, string defPath)
        {
            lock (_resourcesLock)
            if (Resources.ContainsKey(resName))
            {
                Resources.Remove(resName);
                Resources.Add(resName, new LogoResource(resName, defPath, GetByteArrayObj));
            }
        }
        /// <summary>
        /// Returns the live dictionary; after a Refresh swap, the returned reference no longer sees
        /// updates.
        /// </summary>
        public static Dictionary<string, LogoResource> Registrators()
        {
            return Resources;
        }
        private static object GetByteArrayObj(byte[] contents)
        {
            return contents;
        }
        /// <summary>
        /// Null content, from a missing file or database value, yields null instead of a document.
        /// </summary>
        private static object GetXmlDocObj(byte[] contents)
        {
            if (contents == null)
                return null;
            var doc = new XmlDocument();
            var ms = new MemoryStream(contents);
            doc.Load(ms);
            return doc;
        }
        /// <summary>
        /// An endless async void loop in which each Refresh runs after a 60000 ms delay.
        /// </summary>
        private static async void RefreshTask()
        {
            for (; ; )
            {
                await Task.Delay(60000);
                Refresh();
            }
        }
        /// <summary>
        /// Builds a new dictionary and swaps it in at the end, so readers never see a half-updated
        /// set; resources added or replaced meanwhile wait for the swap and are kept.
        /// </summary>
        public static void Refresh()
        {
            using var ctx = GetLogContext();
            lock (_resourcesLock)
            try
            {
                var newResources = new Dictionary<string, LogoResource>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var current in Resources)
                {
                    var newResource = new LogoResource(current.Value) { Db = null };
                    newResources.Add(current.Key, newResource);
                }
                Facade.Open(String.Empty);
                try
                {
                    // Names are upper-cased and quoted, and single quotes inside them are doubled,
                    // so logo.png and o'k become 'LOGO.PNG','O''K'. The case-insensitive
                    // dictionary then matches the names that come back.
                    var names = String.Join(",", newResources.Keys.Select(key => "'" + key.ToUpper().Replace("'", "''") + "'").ToArray());
                    WorkContext.Current.Head.Fill("web_logo_templates", (rdr, _) =>
                    {
                        while (rdr.Read())
                        {
                            var name = rdr.GetString(0);
                            // A returned name that is not in the set throws, which ends the
                            // refresh through the catch below and leaves the old set in place.
                            newResources[name].Db = new ContentsAndHash(rdr);
                        }
                    }, names);
                    // Resources with no row keep Db null and fall back to their file default.
                    foreach (var res in newResources.Values)
                    {
                        res.RefreshContents();
                    }
                    Resources = newResources;
                }
                finally
                {
                    // Drops the thread's work context, disposing its head, whether or not the read
                    // succeeded.
                    WorkContext.DropCurrent();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("При попытке обновить логотип приложения произошла ошибка: {0}", ex);
            }
        }
        /// <summary>
        /// Throws for an unknown name, and for an XML resource, whose object is an XmlDocument
        /// rather than bytes.
        /// </summary>
        public static byte[] GetImageItem(string name)
        {
            return (byte[])Resources[name].CurrObj;
        }
        public static DateTime GetResourceTime(string name)
        {
            return Resources[name].LastTime;
        }
        /// <summary>
        /// The hash in the path changes whenever the content does. An unknown name makes the lookup
        /// throw, and the bare name is returned instead.
        /// </summary>
        public static string GetImageLink(string name)
        {
            try
            {
                return "CoreHost/FOP/Logo/" + name + "/" + Resources[name].Curr.Hash;
            }
            catch
            {
                return name;
            }
        }
        public static string GetXMLNode(string resName, string node)
        {
            if (!Resources.ContainsKey(resName))
                return "";
            // A byte-mode resource with content fails this cast.
            var resourceDocument = (XmlDocument)Resources[resName].CurrObj;
            // Returns null when the document is empty or has no such node.
            return resourceDocument?.SelectSingleNode("/logo/" + node)?.InnerText;
        }

        /// <summary>
        /// Tags log entries written while the returned scope is open with Operation set to
        /// LogoManager; Refresh disposes the scope on exit.
        /// </summary>
        private static IDisposable GetLogContext()
        {
            ILogContext logContext = StaticServiceProvider.ServiceProvider.GetRequiredService<ILogContext>();
            return logContext.SetProperties(("Operation", "LogoManager"));
        }
    }
}

/*
 * Checks where traces go. Traces reach the host's logging, where CapturingLoggerProvider records
 * them, or nothing reaches it once the cached factory and the service provider are cleared. Other
 * tests drive the long-command monitor through configuration keys and read its warnings and
 * stacks.log. They also write and roll over SharedLogWriter files, print the trace wrappers, and
 * read and write XML through XmlAccessor. Entries from every test stay in one shared queue, so
 * each test tags its messages with a fresh Guid or a command id and filters on that.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using Briraria.Delo.Abstractions.DI;
using Briraria.Delo.Common;
using Briraria.Delo.DB;
using Briraria.Delo.Exceptions;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Briraria.Delo.Tests;

/// <summary>
/// Tracing through the caller's ILoggerCtx, long-command warnings, stack keys, the shared XML log,
/// the trace wrappers and XmlAccessor.
/// </summary>
public class TraceTests : IDisposable
{
    /// <summary>
    /// Registered by TestHost as a logger provider of the host's logging, under the LoggerCtx.
    /// </summary>
    public static readonly CapturingLoggerProvider Captured = new();

    /// <summary>
    /// One command sleeps for a given number of seconds to pass the long-command threshold. The
    /// other reads a table that does not exist, so its failure gets logged.
    /// </summary>
    const string Commands = """
        <commands>
          <command id="i7_trace_sleep" type="text">select pg_sleep(@seconds)<arg name="seconds" type="dec"/></command>
          <command id="i7_bad_sql" type="text">select close_level from i7_no_such_table</command>
        </commands>
        """;

    /// <summary>
    /// Folders made by NewDir, deleted with their contents in Dispose.
    /// </summary>
    readonly List<string> _dirs = new();

    public TraceTests()
    {
        // Loaded in the constructor so that the commands exist whichever test runs first.
        CmdDescManager.LoadFragmentXml("i7 TraceTests", Commands);
    }

    public void Dispose() => _dirs.ForEach(d => Directory.Delete(d, true));

    string NewDir()
    {
        _dirs.Add(Directory.CreateTempSubdirectory("i7-").FullName);
        return _dirs[^1];
    }

    /// <summary>
    /// Returns the distinct, sorted categories of captured entries that contain the text.
    /// </summary>
    static string[] CategoriesWith(string text) =>
        Captured.Entries.Where(e => e.Message.Contains(text)).Select(e => e.Category).Distinct().OrderBy(c => c).ToArray();

    [Fact]
    public void Traces_ReachRegisteredLoggerCtx()
    {
        var id = Guid.NewGuid().ToString("N");
        // Err formats its arguments and returns an exception carrying the text; LogicTrace's is a
        // LogicException. The failing command is logged under the DB category.
        Assert.Equal("app " + id, AppTrace.Err("app {0}", id).Message);
        Assert.IsType<LogicException>(LogicTrace.Err("logic {0}", id));
        UiTrace.Warn("ui {0}", id);
        using (TestHost.Session())
            Assert.ThrowsAny<Exception>(() => TestHost.Head.Execute("i7_bad_sql"));

        Assert.Equal(new[] { "Briraria.Delo.App", "Briraria.Delo.Logic", "Briraria.Delo.UI" }, CategoriesWith(id));
        Assert.Equal(new[] { "Briraria.Delo.DB" }, CategoriesWith("i7_no_such_table"));
    }

    [Fact]
    public void Traces_FallBackToTraceSources_WithoutServiceProvider()
    {
        // The factory keeps the host's ILoggerCtx once taken; it is put aside to see the library before the host starts.
        var real = typeof(AppTrace).Assembly.GetType("Briraria.Delo.Trace.TraceLoggerFactory")
            .GetField("_Real", BindingFlags.NonPublic | BindingFlags.Static);
        // The cached factory and the service provider are saved here and put back in finally,
        // since later tests need both.
        var keptFactory = real.GetValue(null);
        var keptProvider = StaticServiceProvider.ServiceProvider;
        var id = Guid.NewGuid().ToString("N");
        try
        {
            real.SetValue(null, null);
            StaticServiceProvider.ServiceProvider = null;

            Assert.Equal("fallback " + id, AppTrace.Err("fallback {0}", id).Message);
            AppTrace.Info("fallback {0}", id);
            LogicTrace.Warn("fallback {0}", id);
            UiTrace.Warn("fallback {0}", id);
        }
        finally
        {
            StaticServiceProvider.ServiceProvider = keptProvider;
            real.SetValue(null, keptFactory);
        }
        // With neither in place, no entry reaches the captured provider.
        Assert.Empty(CategoriesWith(id));
    }

    [Fact]
    public void LongCommand_IsReportedByMonitor_AndItsStackWrittenToStacksLog()
    {
        var dir = NewDir();
        var (keptWarn, keptDir) = (TestHost.Config["Briraria:LongCmdWarnMilliSeconds"], TestHost.Config["Briraria:BaseLogsDirPath"]);
        // A threshold of 0 makes every command long. A fresh logs folder makes stacks.log the
        // test's own.
        TestHost.Config["Briraria:LongCmdWarnMilliSeconds"] = "0";
        TestHost.Config["Briraria:BaseLogsDirPath"] = dir;
        try
        {
            // The threshold is reread at most every two seconds.
            Thread.Sleep(2100);
            // Three seconds of sleep outlast the threshold plus one second, so the monitor warns
            // while the command still runs.
            using (TestHost.Session())
                TestHost.Head.FetchScalar("i7_trace_sleep", 3.0);

            var warnings = Captured.Entries.Where(e => e.Category == "Briraria.Delo.DB" && e.Level == LogLevel.Warning
                && e.Message.Contains("'i7_trace_sleep'")).Select(e => e.Message).ToArray();
            // The monitor reports the running command (-1 seconds) after threshold + 1 s; its end is reported with
            // the seconds spent and a stack key.
            Assert.Contains(warnings, m => m.Contains("Секунды = -1."));
            var ended = warnings.Single(m => Regex.IsMatch(m, "Стек=[0-9a-f]{32}"));
            // The ended warning must report at least the three seconds slept, and no more than
            // 6.5.
            Assert.InRange(double.Parse(Regex.Match(ended, @"Секунды = ([\d.]+)\.").Groups[1].Value, CultureInfo.InvariantCulture), 3, 6.5);
            var key = Regex.Match(ended, "Стек=([0-9a-f]{32})").Groups[1].Value;

            var path = Path.Combine(dir, "stacks.log");
            // The test polls for stacks.log up to 50 times at 100 ms, about five seconds in all,
            // until it holds the key framed as --key--.
            for (int i = 0; i < 50 && !(File.Exists(path) && File.ReadAllText(path).Contains("--" + key + "--")); i++)
                Thread.Sleep(100);
            Assert.Contains("--" + key + "--", File.ReadAllText(path));
        }
        finally
        {
            TestHost.Config["Briraria:LongCmdWarnMilliSeconds"] = keptWarn;
            TestHost.Config["Briraria:BaseLogsDirPath"] = keptDir;
            // The restored settings are also reread only every two seconds. Waiting keeps later
            // tests from running with a threshold of 0.
            Thread.Sleep(2100);
        }
    }

    [Fact]
    public void SharedLogWriter_AppendsItems_AndStartsNewFilePastItsSize()
    {
        var dir = NewDir();
        var writer = new SharedLogWriter(Path.Combine(dir, "shared.xml"));
        // The space in "a b" is written escaped as a_x0020_b. The null value is left out, and the
        // DateTime is written in ISO form.
        writer.WriteItem(new Dictionary<string, object> { ["a b"] = 1, ["skip"] = null });
        writer.WriteItem(new Dictionary<string, object> { ["when"] = new DateTime(2024, 5, 3, 14, 30, 0) });

        var items = XDocumentItems(writer.LogFileName);
        Assert.Equal(new[] { "a_x0020_b=1", "when=2024-05-03T14:30:00" }, items);

        // After the item of over a million characters, the next write starts a new file. The old
        // file, renamed to match shared_*.xml, keeps all three earlier items.
        writer.WriteItem(new Dictionary<string, object> { ["big"] = new string('x', 1000001) });
        writer.WriteItem(new Dictionary<string, object> { ["next"] = 2 });
        Assert.Equal(new[] { "next=2" }, XDocumentItems(writer.LogFileName));
        var rolled = Directory.GetFiles(dir, "shared_*.xml").Single();
        Assert.Equal(3, XDocumentItems(rolled).Length);

        // A bare file name is written in the current folder.
        var bare = "i7-" + Guid.NewGuid().ToString("N") + ".xml";
        try
        {
            new SharedLogWriter(bare).WriteItem(new Dictionary<string, object> { ["c"] = 3 });
            Assert.Equal(new[] { "c=3" }, XDocumentItems(bare));
        }
        finally
        {
            File.Delete(bare);
            File.Delete(bare + ".lock");
        }
    }

    /// <summary>
    /// Flattens each item element into name=value pairs joined by ';'.
    /// </summary>
    static string[] XDocumentItems(string path) =>
        System.Xml.Linq.XDocument.Load(path).Root.Elements("item")
            .Select(i => string.Join(";", i.Elements().Select(e => e.Name.LocalName + "=" + e.Value))).ToArray();

    [Fact]
    public void SharedLogWriter_Refuses_LockedFileAndMissingName()
    {
        var name = Path.Combine(NewDir(), "shared.xml");
        // Holding the .lock file with FileShare.None makes the write fail with a message
        // containing LOCK, and the log file is never created.
        using (File.Open(name + ".lock", FileMode.OpenOrCreate, FileAccess.Read, FileShare.None))
        {
            var ex = Assert.Throws<Exception>(() => new SharedLogWriter(name).WriteItem(new Dictionary<string, object> { ["a"] = 1 }));
            Assert.Contains("LOCK", ex.Message);
        }
        Assert.False(File.Exists(name));

        // A writer with no file name fails on its first write.
        var noName = Assert.Throws<Exception>(() => new SharedLogWriter().WriteItem(new Dictionary<string, object>()));
        Assert.Equal("Не задано имя файла журнала", noName.Message);
    }

    [Fact]
    public void TraceWrappers_PrintTheirContent()
    {
        var nested = new SortedList { ["a"] = 1, ["b"] = new SortedList { ["c"] = 2 } };
        // Entries print as key:value separated by commas, and nested dictionaries go in braces.
        Assert.Equal("a:1,b:{c:2}", new TraceDictionary(nested).ToString());
        Assert.Equal("x:1,y:{c:2}", new TraceEnumerator(new Dictionary<string, object> { ["x"] = 1, ["y"] = new SortedList { ["c"] = 2 } }).ToString());

        var ds = new DataSet("ds");
        ds.Tables.Add("t").Columns.Add("v");
        ds.Tables[0].Rows.Add("7");
        // Line endings are normalised so the DataSet's XML compares the same on any platform.
        Assert.Equal("<ds>\r\n  <t>\r\n    <v>7</v>\r\n  </t>\r\n</ds>".ReplaceLineEndings(), new TraceDataSet(ds).ToString().ReplaceLineEndings());
        Assert.Equal("null", new TraceDataSet(null).ToString());
        Assert.Equal("null", new TraceEntity(null).ToString());
    }

    [Fact]
    public void XmlAccessor_ReadsAndWritesPropertiesByXPath()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<doc a='1'><p><q>7</q></p><items><item k='x'>X</item><item k='y'>Y</item></items></doc>");
        var acc = new XmlAccessor(doc.DocumentElement);

        // Paths are XPath relative to the element: "@" reads an attribute, a missing node gives
        // null, and the empty path reads the node's own text. The index given to Properties counts
        // from zero.
        Assert.Equal("1", acc["@a"]);
        Assert.Equal(7, acc.GetInt("p/q"));
        Assert.Null(acc["nothing"]);
        Assert.Equal("Y", acc.Properties("items/item", 1)[""]);
        Assert.Equal("Y", acc.GetItem("items/item", "@k", "y").GetString(""));
        Assert.Equal(2, acc.ItemsCount("items/item"));

        // Setting a path that does not exist creates it, and "p@name" puts the attribute on p,
        // read back as p/@name. After null is set, the attribute reads as null.
        acc["props/p@name"] = "v";
        acc["@a"] = null;
        Assert.Equal("v", acc["props/p/@name"]);
        Assert.Null(acc["@a"]);
        // The XPath form with a slash before the at sign sets the attribute on the same container.
        acc["props/p/@kind"] = "w";
        Assert.Equal("w", acc["props/p/@kind"]);
        Assert.Equal(1, acc.ItemsCount("props/p"));
        // A key that no item has creates a new item carrying it.
        Assert.Equal("z", acc.GetItem("items/item", "@k", "z")["@k"]);
        Assert.Equal(3, acc.ItemsCount("items/item"));
        // A key value with an apostrophe is found again once created.
        acc.GetItem("items/item", "@k", "O'Brien")[""] = "O";
        Assert.Equal("O", acc.GetItem("items/item", "@k", "O'Brien").GetString(""));
        Assert.Equal(4, acc.ItemsCount("items/item"));
    }
}

/// <summary>
/// Keeps every formatted log entry of the host's logging, for the tests to look at.
/// </summary>
public sealed class CapturingLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Never cleared and filled from any thread, so tests search it for text that is theirs alone.
    /// </summary>
    public readonly ConcurrentQueue<(string Category, LogLevel Level, string Message)> Entries = new();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void Dispose()
    {
    }

    sealed class Logger(CapturingLoggerProvider owner, string category) : ILogger
    {
        /// <summary>
        /// Every level reports as enabled; what arrives still depends on the host's logging
        /// filters.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// Stores the text the formatter builds from the state and the exception, under the
        /// logger's category.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
            owner.Entries.Enqueue((category, logLevel, formatter(state, exception)));
    }
}

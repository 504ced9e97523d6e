using Briraria.Delo.App;
using Briraria.Delo.Common;
using Xunit;

namespace Briraria.Delo.Tests;

/// <summary>
/// Open a session on the configured alias, bind the user, end it.
/// </summary>
public class SessionTests
{
    // StaticServiceProvider.ServiceProvider must be set before the first Facade call
    public SessionTests() => _ = TestHost.Services;

    [Fact]
    public void OpenBindsUserAndDropCurrentEndsSession()
    {
        Facade.Open("Default");
        Facade.SetUserIsn(42);
        Assert.Equal("42", WorkContext.Current.UserID);
        Assert.Equal("42", TestHost.Head.FetchScalar("example_whoami"));

        // a new Open forgets the user: the connection is bound to -1 until SetUserIsn
        Facade.Open("Default");
        Assert.Null(WorkContext.Current.UserID);
        Assert.Equal("-1", TestHost.Head.FetchScalar("example_whoami"));

        WorkContext.DropCurrent();
        Assert.Null(WorkContext.Current.Head);
    }

    [Fact]
    public void DropCurrentRollsBackOpenTransaction()
    {
        var kind = "drop-" + Guid.NewGuid().ToString("N");
        using (TestHost.Session())
        {
            TestHost.Head.BeginDbTran();
            TestHost.Head.Execute("example_item_add", new CmdArguments("id", TestHost.Head.GetSeq("example_seq"), "kind", kind, "name", "x"));
        }
        using (TestHost.Session())
            Assert.Equal(0, CommandTests.CountItems(kind));
    }

    [Fact]
    public void UnknownProviderFailsOpenWithLibraryMessage()
    {
        var old = TestHost.Config["Briraria:DbProvider"];
        TestHost.Config["Briraria:DbProvider"] = "Sybase";
        try
        {
            var ex = Assert.ThrowsAny<Exception>(() => Facade.Open("Default"));
            Assert.Equal("Не известный провайдер данных в конфигурации: Sybase", ex.Message);
            // the failed Open leaves no context behind
            Assert.Null(WorkContext.Current.Head);
        }
        finally
        {
            TestHost.Config["Briraria:DbProvider"] = old;
            WorkContext.DropCurrent();
        }
    }

    [Fact]
    public void MissingDefaultConnectionStringFailsFirstCommand()
    {
        var old = TestHost.Config["ConnectionStrings:Default"];
        TestHost.Config["ConnectionStrings:Default"] = null;
        try
        {
            // Open only reads the configuration; the connection is opened by the first command
            using (TestHost.Session())
            {
                var ex = Assert.Throws<InvalidOperationException>(() => TestHost.Head.FetchScalar("example_dbname"));
                Assert.Equal("The ConnectionString property has not been initialized.", ex.Message);
                // the library reports the failure with its own message before it rethrows
                Assert.Contains(TraceTests.Captured.Entries, e => e.Message.Contains("Ошибка при подготовке нового соединения с БД для команды") && e.Message.Contains(ex.Message));
            }
        }
        finally
        {
            TestHost.Config["ConnectionStrings:Default"] = old;
        }
    }
}

using Briraria.Delo.App;
using Briraria.Delo.Common;
using Briraria.Delo.DB;
using Npgsql;
using Xunit;

namespace Briraria.Delo.Tests;

/// <summary>
/// Named commands of db/pgs/commands.xml through IHead, LockHelper and the clr command.
/// </summary>
public class CommandTests
{
    internal static int CountItems(string kind)
    {
        var n = 0;
        TestHost.Head.Fill("example_items", (reader, names) => { while (reader.Read()) n++; }, new CmdArguments("kind", kind));
        return n;
    }

    static void AddItem(string kind) =>
        TestHost.Head.Execute("example_item_add", new CmdArguments("id", TestHost.Head.GetSeq("example_seq"), "kind", kind, "name", "x"));

    [Fact]
    public void FillReadsSeveralRows()
    {
        using var session = TestHost.Session();
        var rows = new List<string>();
        TestHost.Head.Fill("example_items", (reader, names) => { while (reader.Read()) rows.Add(reader.GetString(1)); }, new CmdArguments("kind", "letter"));
        Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, rows);
    }

    [Fact]
    public void SortArgumentPicksExpressionAndDirection()
    {
        CmdDescManager.LoadFragmentXml("CommandTests sort", """
            <commands>
              <command id="example_items_sorted" type="text">select name from example_item where kind = @kind
                <arg name="kind" type="string"/><arg name="so" direction="sort" type="int"/><sort>name ASC</sort></command>
            </commands>
            """);
        using var session = TestHost.Session();
        List<string> Names(int so)
        {
            var rows = new List<string>();
            TestHost.Head.Fill("example_items_sorted", (reader, names) => { while (reader.Read()) rows.Add(reader.GetString(0)); }, new CmdArguments("kind", "letter", "so", so));
            return rows;
        }
        Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, Names(1));
        Assert.Equal(new[] { "Gamma", "Beta", "Alpha" }, Names(-1));
    }

    [Fact]
    public void ExecuteReturnsOutParameter()
    {
        using var session = TestHost.Session();
        var args = new CmdArguments("asName", "example_seq", "airet", 0L);
        TestHost.Head.Execute("get_seq", args);
        var first = (long)args["airet"];
        Assert.True(first > 0);
        Assert.Equal(first + 1, TestHost.Head.GetSeq("example_seq"));
    }

    [Fact]
    public void RollbackLeavesNothingCommitKeepsRow()
    {
        var kind = "tx-" + Guid.NewGuid().ToString("N");
        var events = new List<string>();
        using var session = TestHost.Session();
        var head = TestHost.Head;
        ((IHeadTransacted)head).OnCommit += (s, e) => events.Add("commit");
        ((IHeadTransacted)head).OnRollback += (s, e) => events.Add("rollback");

        head.BeginDbTran();
        AddItem(kind);
        head.Rollback();
        Assert.False(head.InDbTran);
        Assert.Equal(0, CountItems(kind));

        head.BeginDbTran();
        AddItem(kind);
        head.Commit();
        Assert.Equal(1, CountItems(kind));
        Assert.Equal(new[] { "rollback", "commit" }, events);
    }

    [Fact]
    public void SetUserIsnRefusedInsideTransaction()
    {
        using var session = TestHost.Session(1);
        TestHost.Head.BeginDbTran();
        var ex = Assert.ThrowsAny<Exception>(() => Facade.SetUserIsn(2));
        Assert.Equal("Попытка имперсонировать соединение с БД после открытия транзакции.", ex.Message);
        Assert.Equal("1", WorkContext.Current.UserID);
        Assert.Equal("1", TestHost.Head.FetchScalar("example_whoami"));
        TestHost.Head.Rollback();
    }

    [Fact]
    public void GetDBLockWaitsForHolderTransaction()
    {
        var lockId = "example-" + Guid.NewGuid().ToString("N");
        using var session = TestHost.Session(1);
        TestHost.Head.BeginDbTran();
        TestHost.Head.GetDBLock(lockId);

        var second = Task.Run(() =>
        {
            using (TestHost.Session(2))
            {
                TestHost.Head.BeginDbTran();
                TestHost.Head.GetDBLock(lockId);
                TestHost.Head.Commit();
            }
        });
        Assert.False(second.Wait(500));
        TestHost.Head.Commit();
        Assert.True(second.Wait(10000));
    }

    [Fact]
    public void LockHelperRefusesSecondUserUntilUnLock()
    {
        long objectId;
        LockRecord mine;
        using (TestHost.Session(1))
        {
            objectId = TestHost.Head.GetSeq("example_seq");
            Assert.True(LockHelper.Lock("example", objectId, 1, "sid-1", out mine));
        }
        using (TestHost.Session(2))
        {
            Assert.False(LockHelper.Lock("example", objectId, 2, "sid-2", out var locker));
            Assert.Equal(1, locker.ISN_USER);
        }
        using (TestHost.Session(1))
            LockHelper.UnLock(mine);
        using (TestHost.Session(2))
        {
            Assert.True(LockHelper.Lock("example", objectId, 2, "sid-2", out var locker));
            LockHelper.UnLock(locker);
        }
    }

    [Fact]
    public void ClrCommandRunsScript()
    {
        using var session = TestHost.Session();
        var ran = false;
        Assert.Equal(0, TestHost.Head.Execute("ExecuteScript", new CmdArguments("$script", (Action)(() => ran = true))));
        Assert.True(ran);
    }

    [Fact]
    public void UseReadOnlyDBGoesToReportsOnlyWhenLicensed()
    {
        var main = new NpgsqlConnectionStringBuilder(TestHost.Config["ConnectionStrings:Default"]);
        // the read-only copy: another database of the same server
        TestHost.Config["ConnectionStrings:Reports"] = new NpgsqlConnectionStringBuilder(main.ConnectionString) { Database = "postgres" }.ConnectionString;
        try
        {
            using var session = TestHost.Session();
            var ro = new CmdArguments { LoadOptions = LoadOptions.ReadOnly };
            Assert.Equal(main.Database, TestHost.Head.FetchScalar("example_dbname"));
            // the example's licence gate refuses: the read-only option stays on the main database
            Assert.Equal(main.Database, TestHost.Head.FetchScalar("example_dbname", ro));

            // the test's own call grants the licence
            ((Briraria.Delo.App.Head)TestHost.Head)._useROByLicense = () => true;
            Assert.Equal("postgres", TestHost.Head.FetchScalar("example_dbname", ro));
        }
        finally
        {
            TestHost.Config["ConnectionStrings:Reports"] = null;
        }
    }
}

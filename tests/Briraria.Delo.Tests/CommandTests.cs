/*
 * Runs named commands against the example PostgreSQL database through TestHost.Head. The tests
 * check reading rows, sort arguments, out parameters, transactions with their commit and rollback
 * events, user impersonation, database locks and LockHelper locks, the script command, and routing
 * to the read-only database. They also cover dictionary fragments added at run time, duplicate-key
 * detection, and parameter handling in the Oracle and SQL Server providers. Commands come from the
 * shipped dictionary or from fragments that CmdDescManager.LoadFragmentXml adds under a name, and
 * each test opens a TestHost session, some of them for a given user number.
 */
using Briraria.Delo.App;
using Briraria.Delo.Common;
using Briraria.Delo.DB;
using Microsoft.Data.SqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using Xunit;

namespace Briraria.Delo.Tests;

/// <summary>
/// Named commands of db/pgs/commands.xml through IHead, LockHelper and the clr command.
/// </summary>
public class CommandTests
{
    /// <summary>
    /// Counts rows by stepping the reader inside the Fill callback without reading any column, so
    /// the result does not depend on the row shape.
    /// </summary>
    internal static int CountItems(string kind)
    {
        var n = 0;
        TestHost.Head.Fill("example_items", (reader, names) => { while (reader.Read()) n++; }, new CmdArguments("kind", kind));
        return n;
    }

    /// <summary>
    /// Each row takes a new id from example_seq, so repeated adds never collide on the key.
    /// </summary>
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
        // The so argument has the sort direction: the two calls below check that a positive value
        // keeps the ASC order of the sort element and a negative value reverses it.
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
        // get_seq writes the sequence value back into args under airet, and the next GetSeq on the
        // same sequence must then yield exactly one more.
        var args = new CmdArguments("asName", "example_seq", "airet", 0L);
        TestHost.Head.Execute("get_seq", args);
        var first = (long)args["airet"];
        Assert.True(first > 0);
        Assert.Equal(first + 1, TestHost.Head.GetSeq("example_seq"));
    }

    [Fact]
    public void RollbackLeavesNothingCommitKeepsRow()
    {
        // A unique kind keeps this test's rows apart from those of other runs, so the count starts
        // at zero.
        var kind = "tx-" + Guid.NewGuid().ToString("N");
        var events = new List<string>();
        using var session = TestHost.Session();
        var head = TestHost.Head;
        ((IHeadTransacted)head).OnCommit += (s, e) => events.Add("commit");
        ((IHeadTransacted)head).OnRollback += (s, e) => events.Add("rollback");

        head.BeginDbTran();
        AddItem(kind);
        head.Rollback();
        // Rollback ends the transaction, and the row added inside it is gone.
        Assert.False(head.InDbTran);
        Assert.Equal(0, CountItems(kind));

        head.BeginDbTran();
        AddItem(kind);
        head.Commit();
        Assert.Equal(1, CountItems(kind));
        // Each ending fires its own handler once, in the order the transactions ended.
        Assert.Equal(new[] { "rollback", "commit" }, events);
    }

    [Fact]
    public void SetUserIsnRefusedInsideTransaction()
    {
        using var session = TestHost.Session(1);
        TestHost.Head.BeginDbTran();
        // Changing the user after BeginDbTran is refused, and both the context and the database
        // session keep user 1.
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
        // This transaction holds the lock until its Commit below.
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
        // Half a second with the second session still unfinished shows it is waiting on the lock;
        // once the holder commits, it must finish within ten seconds.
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
            // Lock reports success and hands back the record needed to release it; a second user's
            // failed attempt receives the current holder in locker instead.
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
        // The $script argument carries a delegate that the command runs; Execute returns 0 and the
        // flag shows the delegate ran.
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
            // LoadOptions.ReadOnly asks for the read-only connection, and example_dbname reports
            // which database answered.
            var ro = new CmdArguments { LoadOptions = LoadOptions.ReadOnly };
            Assert.Equal(main.Database, TestHost.Head.FetchScalar("example_dbname"));
            // the example's licence gate refuses: the read-only option stays on the main database
            Assert.Equal(main.Database, TestHost.Head.FetchScalar("example_dbname", ro));

            // the test's own call grants the licence
            ((Briraria.Delo.App.Head)TestHost.Head)._useROByLicense = () => true;
            // Once the licence is granted, the same command runs on the postgres database named in
            // the Reports string.
            Assert.Equal("postgres", TestHost.Head.FetchScalar("example_dbname", ro));
        }
        finally
        {
            // Clearing the Reports string sends later tests back to the main database only.
            TestHost.Config["ConnectionStrings:Reports"] = null;
        }
    }

    [Fact]
    public void DictionaryTakesCdataTextRegexForAllDatabasesAndMultiloadStringColumn()
    {
        // Loads three commands: SQL in CDATA so that ">" needs no escaping, a regex element that
        // turns "left" into "right" in the command text, and a multiload command whose pgs line
        // selects from the table parameter @t.
        CmdDescManager.LoadFragmentXml("CommandTests dictionary", """
            <commands>
              <command id="example_cdata" type="text"><![CDATA[select 2 > 1]]></command>
              <command id="example_regex" type="text">select 'left'::text<regex pattern="left">right</regex></command>
              <command id="example_multiload" type="text">multiload
                --pgs:select tisn from @t t order by 1
                <arg name="id" type="string"/><arg name="ids" type="string"/></command>
            </commands>
            """);
        using var session = TestHost.Session();
        Assert.Equal(true, TestHost.Head.FetchScalar("example_cdata"));
        Assert.Equal("right", TestHost.Head.FetchScalar("example_regex"));
        var rows = new List<string>();
        // ids holds two values separated by "|", which come back as two rows sorted by the
        // command's order by, while id stays null.
        TestHost.Head.Fill("example_multiload", (reader, names) => { while (reader.Read()) rows.Add(reader.GetString(0)); }, new CmdArguments("id", null, "ids", "b|a"));
        Assert.Equal(new[] { "a", "b" }, rows);
    }

    [Fact]
    public void DuplicateKeyIsFlaggedAsPrimaryKey()
    {
        using var session = TestHost.Session();
        var args = new CmdArguments("id", TestHost.Head.GetSeq("example_seq"), "kind", "dup", "name", "x");
        TestHost.Head.Execute("example_item_add", args);
        var ex = Assert.ThrowsAny<Exception>(() => TestHost.Head.Execute("example_item_add", args));
        // GetCommonDbException maps the provider error to a common form whose IsPrimaryKey marks
        // the second insert of the same id.
        Assert.True(DBExceptionInfo.GetCommonDbException(ex)?.IsPrimaryKey);
    }

    [Fact]
    public void FillReadsRowOfProcedureWithoutCursors()
    {
        using var session = TestHost.Session(1);
        var args = new CmdArguments("asid", "sid-fill", "akind", "example", "aisn", TestHost.Head.GetSeq("example_seq"), "auisn", 0L, "ares", 0);
        var row = new List<long>();
        // check_in_web's results arrive as one row read through Fill, with no cursors; that row is
        // (1, 1).
        TestHost.Head.Fill("check_in_web", (reader, names) => { while (reader.Read()) { row.Add(reader.GetInt64(0)); row.Add(reader.GetInt32(1)); } }, args);
        TestHost.Head.Execute("check_out_web", args);
        Assert.Equal(new[] { 1L, 1L }, row);
    }

    [Fact]
    public void FailedStreamRequestKeepsNoConnection()
    {
        CmdDescManager.LoadFragmentXml("CommandTests failing", """<commands><command id="example_fails" type="text">select 1/0</command></commands>""");
        using var session = TestHost.Session(1);
        // Division by zero makes the command fail when the stream is requested.
        Assert.ThrowsAny<Exception>(() => TestHost.Head.GetDbDataStream("example_fails", new CmdArguments(), out _));
        // The next command opens its own connection for the user bound now.
        Facade.SetUserIsn(2);
        Assert.Equal("2", TestHost.Head.FetchScalar("example_whoami"));
    }

    [Fact]
    public void OracleAndSqlServerParameters()
    {
        // A NULL RAW output value comes back as null.
        var command = new OracleCommand();
        command.Parameters.Add(new OracleParameter("sign", OracleDbType.Raw) { Value = OracleBinary.Null });
        Assert.Null(new OracleDataProviderSpecific().GetParameterValue(command, new ParamDesc("sign", DataType.Bin, ParamType.Out)));

        // A large BLOB of a procedure goes through a temporary LOB, which needs a transaction.
        var proc = new CmdDescBuilder { CmdType = CmdType.Proc, CmdText = "put_file" };
        proc.ParamDescList.Add(new ParamDesc("data", DataType.Blob, ParamType.In));
        using (TestHost.Session())
        using (var cmd = new Cmd(new OracleConnection(), proc.ToCmdDesc("ora")))
        {
            // 40000 bytes is large enough to take the temporary LOB path, so the command refuses
            // to run outside a transaction, with the message checked below.
            cmd["data"] = new byte[40000];
            var ex = Assert.ThrowsAny<Exception>(() => cmd.ExecuteNonQuery(null));
            Assert.Equal("Выполнение данной команды требует наличия транзакции.", ex.Message);
        }

        // SQL Server: an empty string goes out as NULL on a VarChar parameter; an untyped one takes any value.
        var sql = new SqlClientSpecific();
        var varchar = new SqlParameter();
        sql.SetParamDataType(varchar, DataType.String);
        sql.SetParamValue(varchar, "");
        Assert.Equal(DBNull.Value, varchar.Value);
        var untyped = new SqlParameter();
        sql.SetParamValue(untyped, 5);
        Assert.Equal(5, untyped.Value);
    }
}

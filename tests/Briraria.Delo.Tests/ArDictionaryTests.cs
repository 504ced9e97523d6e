using Briraria.Delo.Common;
using Xunit;

namespace Briraria.Delo.Tests;

/// <summary>
/// Additional fields read from ar_descript (dictionary_extention_section) into search criteria and the
/// AR_* save commands; AR_RC_VALUE's fixed part is in the example's entities.xml.
/// </summary>
public class ArDictionaryTests
{
    /// <summary>
    /// The SQL of a search over AR_RC_VALUE by one criterion, built in a new session (a session keeps the
    /// search dictionary it first read).
    /// </summary>
    static string SearchSql(string criterion)
    {
        using var session = TestHost.Session();
        var sa = new SearchArguments { Result = "AR_RC_VALUE" };
        sa.Criteria[criterion] = "x";
        TestHost.Head.Search(null, sa);
        return (string)sa["sql"];
    }

    [Fact]
    public void RunOnce_FieldsBecomeCriteria_AndUpdateCommandsWriteRow()
    {
        using (TestHost.Session())
            ArDictionaryManager.RunOnce();
        Assert.Contains("\"AR_NOTE\"", SearchSql("AR_RC_VALUE.AR_NOTE"));

        using var session = TestHost.Session();
        var isn = TestHost.Head.GetSeq("exm_doc_seq");
        TestHost.Head.Execute("AR_RC_VALUE_Entity$Added", new CmdArguments("ISN_RC", isn, "RC_KIND", 1, "AR_NOTE", "first", "AR_SUM", 12.5m));
        Assert.Equal(12.5m, TestHost.Sql("select \"AR_SUM\" from ar_rc_value where isn_rc = $1", isn));
        // $Modified sets every field: the ones not given become null.
        TestHost.Head.Execute("AR_RC_VALUE_Entity$Modified", new CmdArguments("ISN_RC", isn, "AR_NOTE", "second", "AR_URGENT", 1));
        Assert.Equal("second|1|", TestHost.Sql("select concat_ws('|', \"AR_NOTE\", \"AR_URGENT\", coalesce(\"AR_SUM\"::text, '')) from ar_rc_value where isn_rc = $1", isn));

        // An organisation is addressed by its due: the insert finds its isn_node in organiz_cl.
        var due = "0." + isn + ".";
        TestHost.Sql("insert into organiz_cl (isn_node, due) values ($1, $2)", isn, due);
        TestHost.Head.Execute("AR_ORGANIZ_VALUE_Entity$Added", new CmdArguments("DUE", due, "AR_NOTE", "organisation"));
        Assert.Equal("organisation", TestHost.Sql("select \"AR_NOTE\" from ar_organiz_value where isn_node = $1", isn));
    }

    [Fact]
    public void RefreshInterval_RemountsOnTimerThread_WithNewField()
    {
        TestHost.Sql("delete from ar_descript where field_name = 'AR_EXTRA'; alter table ar_rc_value drop column if exists \"AR_EXTRA\"");
        TestHost.Sql("insert into ar_descript values ('R', 'AR_EXTRA', 'string'); alter table ar_rc_value add column \"AR_EXTRA\" varchar(100)");

        // Each call fires one refresh now on a timer thread, which opens its own session to read the fields.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            OneForAll<ArDictionaryManager>.RefreshInterval();
            Thread.Sleep(100);
            try
            {
                return SearchSql("AR_RC_VALUE.AR_EXTRA").Contains("\"AR_EXTRA\"");
            }
            catch (Exception)
            {
                return false;
            }
        }, 10000));
        OneForAll<ArDictionaryManager>.Stop();
    }

    [Fact]
    public void Current_ReadersWaitingOnAFailedFirstBuild_GetItsError()
    {
        TestHost.Sql("delete from ar_descript where field_name = 'AR_BAD'; insert into ar_descript values ('R', 'AR_BAD', 'money')");
        OneForAll<ArDictionaryManager>.Current = null;
        Task<ArDictionaryManager> Read() => Task.Factory.StartNew(() =>
        {
            using (TestHost.Session())
                return OneForAll<ArDictionaryManager>.Current;
        }, TaskCreationOptions.LongRunning);
        // A lock on ar_descript holds the first reader's build until the others wait for it.
        using var conn = new Npgsql.NpgsqlConnection(TestHost.Config["ConnectionStrings:Default"]);
        conn.Open();
        var tran = conn.BeginTransaction();
        new Npgsql.NpgsqlCommand("lock table ar_descript", conn, tran).ExecuteNonQuery();
        try
        {
            var readers = new[] { Read(), null, null };
            Assert.True(SpinWait.SpinUntil(() => (long)TestHost.Sql("select count(*) from pg_locks l join pg_database d on d.oid = l.database where d.datname = current_database() and relation = 'ar_descript'::regclass and not granted") > 0, 10000));
            readers[1] = Read();
            readers[2] = Read();
            Thread.Sleep(200);
            tran.Rollback();

            // The unknown data type fails the build; each waiting reader then builds itself and fails alike.
            Assert.True(SpinWait.SpinUntil(() => readers.All(r => r.IsCompleted), 10000));
            Assert.All(readers, r => Assert.Equal("unknown datatype", r.Exception?.InnerException?.Message));
        }
        finally
        {
            tran.Dispose();
            TestHost.Sql("delete from ar_descript where field_name = 'AR_BAD'");
        }
    }
}

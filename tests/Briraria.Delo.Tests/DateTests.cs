/*
 * Checks helpers that depend on the database's clock and state against a live session, and checks
 * DateConverter's macro expansion against dates computed locally. The constructor registers two
 * SQL commands under a fragment name before any test runs: one sets the session time zone inside a
 * transaction, the other replaces the db_close_level row. Cached singletons (the internal
 * DbTimeShift held by OneForAll<>, and CheckDbClosed.Current) are cleared by hand after each
 * change so that the next read queries the database. They are cleared again after the rollback or
 * cleanup so later tests see the real values.
 */
using System.Globalization;
using Briraria.Delo.App;
using Briraria.Delo.Common;
using Briraria.Delo.DB;
using Briraria.Delo.Search;
using Xunit;

namespace Briraria.Delo.Tests;

/// <summary>
/// The database clock and the date macros; the database-closed flag.
/// </summary>
public class DateTests
{
    /// <summary>
    /// The third set_config argument (true) keeps the time zone local to the current transaction,
    /// so a rollback undoes it. The close-level command always deletes and inserts only when the
    /// level is not null, so passing null leaves no row.
    /// </summary>
    const string Commands = """
        <commands>
          <command id="i7_set_timezone" type="text">select set_config('TimeZone', @tz, true)<arg name="tz" type="string"/></command>
          <command id="i7_set_close_level" type="text">delete from db_close_level; insert into db_close_level (close_level) select @level where @level is not null<arg name="level" type="string"/></command>
        </commands>
        """;

    public DateTests()
    {
        // This runs before every test, because xUnit builds one instance per test.
        CmdDescManager.LoadFragmentXml("i7 DateTests", Commands);
    }

    /// <summary>
    /// Makes the next read of the shared DbTimeShift read the database again (the type is internal).
    /// </summary>
    static void ForgetDbTimeShift() =>
        typeof(OneForAll<>).MakeGenericType(typeof(DbDateTime).Assembly.GetType("Briraria.Delo.Common.DbTimeShift"))
            .GetProperty("Current").SetValue(null, null);

    [Fact]
    public void DbDateTime_AppliesShiftReadFromDbClock()
    {
        using (TestHost.Session())
        {
            // Inside the transaction the database clock runs three hours ahead of this process.
            var ahead = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours + 3;
            // The transaction must already be open: outside one, a transaction-local setting would
            // end together with its own single statement.
            TestHost.Head.BeginDbTran();
            try
            {
                // For example, a local offset of +3 gives ahead = 6, so the server clock reads
                // UTC+6, three hours past this process's local time.
                TestHost.Head.FetchScalar("i7_set_timezone", ahead.ToString(CultureInfo.InvariantCulture));
                ForgetDbTimeShift();
                // The range of one minute either side of three hours absorbs the time that passes
                // between the two clock reads.
                Assert.InRange(DbDateTime.Shift.TotalMinutes, 179, 181);
                Assert.InRange((DbDateTime.Now - DateTime.Now).TotalMinutes, 179, 181);
            }
            finally
            {
                TestHost.Head.Rollback();
                // Clearing the cached shift after the rollback makes the next read see the
                // restored time zone, which the check below expects to be zero.
                ForgetDbTimeShift();
            }
            Assert.InRange(DbDateTime.Shift.TotalMinutes, -1, 1);
        }
    }

    /// <summary>
    /// The "/" in a custom format pattern is the culture's date-separator placeholder, which the
    /// culture test below relies on.
    /// </summary>
    const string F = "dd/MM/yyyy";

    static string D(DateTime d) => d.ToString(F);

    public static IEnumerable<object[]> Macros()
    {
        var t = DateTime.Today;
        // Monday of this week: DayOfWeek counts Sunday as 0, so (+6)%7 maps Monday to 0 and Sunday
        // to 6; a Sunday therefore steps back six days.
        var monday = t.AddDays(-(((int)t.DayOfWeek + 6) % 7));
        var month = new DateTime(t.Year, t.Month, 1);
        // First month of the quarter: for August (8), (8-1)/3*3+1 = 7, which is July.
        var quarter = new DateTime(t.Year, (t.Month - 1) / 3 * 3 + 1, 1);
        // Each row pairs a macro with its expected "from:to" string. Two explicit hnd dates come
        // back in ascending order, while a single null bound stays where it was written. Two
        // nulls, date.tomorrow and a bare "today" give an empty string, and date.null and
        // date.notnull give the isnull and isnotnull markers.
        return new[]
        {
            new object[] { "date.hnd:05/03/2024:01/02/2024", D(new DateTime(2024, 2, 1)) + ":" + D(new DateTime(2024, 3, 5)) },
            new object[] { "date.hnd:null:05/03/2024", "null:" + D(new DateTime(2024, 3, 5)) },
            new object[] { "date.hnd:05/03/2024:null", D(new DateTime(2024, 3, 5)) + ":null" },
            new object[] { "date.hnd:null:null", "" },
            new object[] { "date.n_today:3", D(t) + ":" + D(t.AddDays(3)) },
            new object[] { "date.n_today:-3", D(t.AddDays(-3)) + ":" + D(t) },
            new object[] { "date.n_before:2", "null:" + D(t.AddDays(2)) },
            new object[] { "date.n_after:-1", D(t.AddDays(-1)) + ":null" },
            new object[] { "date.now", D(t) + ":" + D(t) },
            new object[] { "date.cur_week", D(monday) + ":" + D(monday.AddDays(6)) },
            new object[] { "date.cur_month", D(month) + ":" + D(month.AddMonths(1).AddDays(-1)) },
            new object[] { "date.cur_quarter", D(quarter) + ":" + D(quarter.AddMonths(3).AddDays(-1)) },
            new object[] { "date.cur_year", D(new DateTime(t.Year, 1, 1)) + ":" + D(new DateTime(t.Year, 12, 31)) },
            new object[] { "date.prev_week", D(monday.AddDays(-7)) + ":" + D(monday.AddDays(-1)) },
            new object[] { "date.prev_month", D(month.AddMonths(-1)) + ":" + D(month.AddDays(-1)) },
            new object[] { "date.prev_quarter", D(quarter.AddMonths(-3)) + ":" + D(quarter.AddDays(-1)) },
            new object[] { "date.prev_year", D(new DateTime(t.Year - 1, 1, 1)) + ":" + D(new DateTime(t.Year - 1, 12, 31)) },
            new object[] { "date.week", D(t.AddDays(-7)) + ":" + D(t) },
            new object[] { "date.month", D(t.AddMonths(-1)) + ":" + D(t) },
            new object[] { "date.quarter", D(t.AddMonths(-3)) + ":" + D(t) },
            new object[] { "date.year", D(t.AddYears(-1)) + ":" + D(t) },
            new object[] { "date.null", "isnull" },
            new object[] { "date.notnull", "isnotnull" },
            new object[] { "date.tomorrow", "" },
            new object[] { "today", "" },
        };
    }

    [Theory]
    [MemberData(nameof(Macros))]
    public void ConvertDate_GivesRangeOfEachMacro(string macro, string expected)
    {
        Assert.Equal(expected, new DateConverter(false).ConvertDate(macro));
    }

    [Fact]
    public void ConvertDate_FixedPattern_UnderCultureWithOtherSeparator()
    {
        // Switches to a culture whose separator is ".". The expected "/" in the result shows that
        // ConvertDate's output does not follow the current culture's separator.
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.DateTimeFormat.DateSeparator = ".";
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = culture;
        try
        {
            Assert.Equal("01/02/2024:05/03/2024", new DateConverter(false).ConvertDate("date.hnd:05/03/2024:01/02/2024"));
        }
        finally
        {
            // Restoring the culture in finally keeps a failed assertion from leaking the "."
            // separator into other tests on this thread.
            CultureInfo.CurrentCulture = saved;
        }
    }

    [Fact]
    public void CheckDbClosed_ReadsIsDBClosed()
    {
        using (TestHost.Session())
        {
            try
            {
                TestHost.Head.Execute("i7_set_close_level", "2");
                // Clearing the cached instance forces the next read of Current to query the
                // database again.
                CheckDbClosed.Current = null;
                Assert.Equal(2, CheckDbClosed.Current.CloseLevel);
            }
            finally
            {
                // Wrapping null in an array passes one null argument instead of a null params
                // array, so the command deletes the row and inserts none.
                TestHost.Head.Execute("i7_set_close_level", new object[] { null });
                CheckDbClosed.Current = null;
            }
            // No row: the database is open.
            Assert.Equal(0, CheckDbClosed.Current.CloseLevel);
        }
    }
}

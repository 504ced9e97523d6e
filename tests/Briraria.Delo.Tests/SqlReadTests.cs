/*
 * Checks Sql.Read and Sql.Cursor over exm_doc_list. Columns fill same-named properties whatever
 * their case, properties without a column keep their initial value, and an integer column fills an
 * enum property. The cursor callback gets a one-based position and the previous row, and stops
 * once it returns false.
 */
using Briraria.Delo.Common;
using Xunit;

namespace Briraria.Delo.Tests;

/// <summary>
/// Rows of a named command (exm_doc_list over the example's documents) mapped to plain objects.
/// </summary>
public class SqlReadTests
{
    public class DocRow
    {
        public long Isn_Doc { get; set; }
        public string Name { get; set; }
        public DateTime? Doc_Date { get; set; }
        /// <summary>
        /// Has no matching column, so after reading it must still hold "unset".
        /// </summary>
        public string NotAColumn { get; set; } = "unset";
    }

    [Fact]
    public void Read_MatchesColumnsToPropertiesIgnoringCase()
    {
        using var session = TestHost.Session();
        var rows = Sql.Read<DocRow>("exm_doc_list", new CmdArguments("prefix", ""));

        Assert.Equal(new long[] { 1, 2 }, rows.Take(2).Select(r => r.Isn_Doc));
        Assert.Equal(new DateTime(2024, 3, 5), rows[1].Doc_Date);
        Assert.All(rows, r => Assert.False(string.IsNullOrEmpty(r.Name)));
        Assert.All(rows, r => Assert.Equal("unset", r.NotAColumn));
    }

    public enum DocNo { First = 1, Second = 2 }

    public class DocNoRow
    {
        public DocNo Isn_Doc { get; set; }
    }

    [Fact]
    public void Read_FillsEnumPropertyFromIntegerColumn()
    {
        using var session = TestHost.Session();
        // Keys 1 and 2 are converted to the enum members that share those numbers.
        var rows = Sql.Read<DocNoRow>("exm_doc_list", new CmdArguments("prefix", ""));

        Assert.Equal(new[] { DocNo.First, DocNo.Second }, rows.Take(2).Select(r => r.Isn_Doc));
    }

    [Fact]
    public void Cursor_PassesPositionAndPrevious_StopsOnFalse()
    {
        using var session = TestHost.Session();
        var seen = new List<(int Pos, long? Prev, long Isn)>();
        Sql.Cursor<DocRow>("exm_doc_list", (row, pos, prev) =>
        {
            seen.Add((pos, prev?.Isn_Doc, row.Isn_Doc));
            // Returning false at position 2 ends the walk after two rows; the first row has no
            // previous one.
            return pos < 2;
        }, new CmdArguments("prefix", ""));

        Assert.Equal(new (int, long?, long)[] { (1, null, 1), (2, 1, 2) }, seen);
    }
}

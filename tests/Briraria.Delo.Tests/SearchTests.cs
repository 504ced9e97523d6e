/*
 * Checks criteria-driven search. Each test fills SearchArguments with a result entity and
 * criterion strings. It then reads the result keys through TestHost.Head.Search, or reads back the
 * SQL text the build leaves under "sql". Dictionaries come from the example's search dictionary or
 * from XML fragments loaded at run time. Tests that switch Briraria:DbProvider put PostgreSQL back
 * in finally. The covered forms are ranges, negation, relations of capacity one and many, paging,
 * counts, ordering, merged parts, aggregates and typed queries.
 */
using Briraria.Delo.App;
using Briraria.Delo.Common;
using Briraria.Delo.Example;
using Briraria.Delo.SearchEngine.Dictionary;
using Search.Criterion;
using Search.Intf;
using Search.Nodes;
using Xunit;

namespace Briraria.Delo.Tests;

/// <summary>
/// Search over the example's search dictionary (example/search.xml: srch_org with its documents srch_doc
/// in db/pgs/schema.sql) on PostgreSQL, through the model's EXM_DOC for the typed calls, and the SQL text that
/// the Oracle and SQL Server decorators build.
/// </summary>
public class SearchTests
{
    /// <summary>
    /// Documents of the first quarter of 2024 that are not outgoing, latest first.
    /// </summary>
    static SearchArguments FirstQuarterNotOutgoing(LoadMode loadMode = LoadMode.Default)
    {
        var sa = new SearchArguments { Result = "SRCH_DOC", LoadMode = loadMode };
        // A "from:to" value is an inclusive day range in day/month/year order, and "^" negates.
        // Sql_ForEachDbms traces this very value: it becomes BETWEEN the first day at 00:00:00 and
        // the last day at 23:59:59, followed by KIND <> the enumeration's number.
        sa.Criteria["SRCH_DOC.REG_DATE"] = "01/01/2024:31/03/2024";
        sa.Criteria["SRCH_DOC.KIND"] = "^Outgoing";
        // The orderby value is a column and a direction separated by a bar.
        sa.Criteria["orderby"] = "REG_DATE|DESC";
        return sa;
    }

    static List<long> Keys(SearchArguments sa)
    {
        var keys = new List<long>();
        // The callback drains the reader and keeps only the first column, which the SQL tests show
        // is the result entity's key (SRCH_DOC10.ISN_DOC).
        TestHost.Head.Search((reader, names) => { while (reader.Read()) keys.Add(Convert.ToInt64(reader.GetValue(0))); }, sa);
        return keys;
    }

    static string Sql(SearchArguments sa)
    {
        // With a null callback the search is still built, and its SQL text is read back from the
        // arguments under "sql".
        TestHost.Head.Search(null, sa);
        return (string)sa["sql"];
    }

    [Fact]
    public void LoadFragmentXml_TwoCriteria_PostgreSqlTextWithValuesInlined()
    {
        // The join names the target side first.
        CriteriesManager.LoadFragmentXml("SearchTests cards", @"<dictionary><entities>
  <entity name=""FRAG_CARD""><columns>
    <column name=""ISN_CARD"" type=""System.Int64"" primaryKey=""true""/>
    <column name=""OWNER_ISN"" type=""System.Int64""/>
    <column name=""CARD_DATE"" type=""System.DateTime""/></columns>
    <relations><relation name=""OWNER"" capacity=""1"" target=""FRAG_PERSON"" join=""t.ISN_PERSON eq s.OWNER_ISN""/></relations>
  </entity>
  <entity name=""FRAG_PERSON""><columns>
    <column name=""ISN_PERSON"" type=""System.Int64"" primaryKey=""true""/>
    <column name=""SURNAME"" type=""System.String""/></columns>
  </entity></entities></dictionary>");
        using var session = TestHost.Session();
        var sa = new SearchArguments { Result = "FRAG_CARD", UseBindParams = true };
        // Giving "null" as the upper end leaves only the >= side. The quoted text after "=" is
        // compared upper-cased on both sides, as the expected text shows.
        sa.Criteria["FRAG_CARD.CARD_DATE"] = "01/01/2024:null";
        sa.Criteria["OWNER.SURNAME"] = "=\"ivanov\"";

        Assert.Equal("SELECT FRAG_CARD10.ISN_CARD FROM FRAG_CARD FRAG_CARD10 JOIN FRAG_PERSON FRAG_PERSON16"
            + " ON FRAG_PERSON16.ISN_PERSON = FRAG_CARD10.OWNER_ISN WHERE (FRAG_CARD10.CARD_DATE >= (TIMESTAMP '2024-01-01 00:00:00')"
            + " AND UPPER(FRAG_PERSON16.SURNAME) = 'IVANOV')", Sql(sa));
        // No value type is set to become a parameter, so bind parameters asked for still come out as literals.
        Assert.False(sa.ContainsKey("p0"));
    }

    [Fact]
    public void Search_RangeAndNegation_Ordered_ReturnsKeys()
    {
        using var session = TestHost.Session();
        // Three documents of the quarter that are not outgoing, newest first.
        Assert.Equal(new long[] { 103, 106, 101 }, Keys(FirstQuarterNotOutgoing()));
    }

    [Fact]
    public void Search_OnlyNegatedCriteria_ExcludeTheirRows()
    {
        using var session = TestHost.Session();
        // Takes alternating criterion names and values. An odd count would make pairs[i + 1] index
        // past the end.
        static SearchArguments Docs(params string[] pairs)
        {
            var sa = new SearchArguments { Result = "SRCH_DOC" };
            for (int i = 0; i < pairs.Length; i += 2)
                sa.Criteria[pairs[i]] = pairs[i + 1];
            return sa;
        }
        // Without orderby the row order is not fixed, so the keys are sorted before they are
        // compared.
        Assert.Equal(new long[] { 103, 104, 105 }, Keys(Docs("SRCH_DOC.KIND", "^Outgoing", "SRCH_DOC.PAGES", "^3")).Order());
        // Across the capacity-1 relation: the documents of the other organisations, with or without a positive criterion.
        Assert.Equal(new long[] { 101, 102, 105 }, Keys(Docs("ORG.NAME", "^beta")).Order());
        Assert.Equal(new long[] { 101, 102, 105 }, Keys(Docs("ORG.NAME", "^beta", "SRCH_DOC.PAGES", "1:10")).Order());
    }

    [Fact]
    public void Search_Page_ThroughPager()
    {
        using var session = TestHost.Session();
        // RecordsPerPage and StartRowIndex cut the rows ordered by REG_DATE down to a page of two,
        // here 106 and 102.
        var sa = new SearchArguments { Result = "SRCH_DOC", OrderBy = "REG_DATE", RecordsPerPage = 2, StartRowIndex = 2 };
        Assert.Equal(new long[] { 106, 102 }, Keys(sa));
    }

    [Fact]
    public void Search_CountAndExist()
    {
        using var session = TestHost.Session();
        // In Count mode nothing is read, so the callback is empty; TotalRecords carries the number
        // of matches. That is three, the same rows Search_RangeAndNegation_Ordered_ReturnsKeys
        // returns.
        var count = FirstQuarterNotOutgoing(LoadMode.Count);
        TestHost.Head.Search((reader, names) => { }, count);
        Assert.Equal(3, count.TotalRecords);

        var exist = FirstQuarterNotOutgoing(LoadMode.Exist);
        TestHost.Head.Search((reader, names) => { }, exist);
        Assert.Equal(1, exist.TotalRecords);
        var none = new SearchArguments { Result = "SRCH_DOC", LoadMode = LoadMode.Exist };
        // In Exist mode TotalRecords is 1 or 0. Here "100:null" is open at the top and no document
        // matches it.
        none.Criteria["SRCH_DOC.PAGES"] = "100:null";
        TestHost.Head.Search((reader, names) => { }, none);
        Assert.Equal(0, none.TotalRecords);
    }

    [Fact]
    public void Search_AcrossManyRelation_IsExists()
    {
        using var session = TestHost.Session();
        var some = new SearchArguments { Result = "SRCH_ORG" };
        // A criterion across the capacity-many DOC relation keeps an organisation when any of its
        // documents matches.
        some.Criteria["DOC.REG_DATE"] = "01/02/2024:31/03/2024";
        Assert.Equal(new long[] { 1, 2 }, Keys(some).Order());
        // Negated: organisations without an outgoing document, the one without documents too.
        var none = new SearchArguments { Result = "SRCH_ORG" };
        none.Criteria["DOC.KIND"] = "^Outgoing";
        Assert.Equal(new long[] { 2, 3, 4 }, Keys(none).Order());
    }

    [Fact]
    public void SearchRef_RangeAndNegation_OverTheModel()
    {
        using var session = TestHost.Session();
        var sa = new SearchArguments();
        sa.Criteria["EXM_DOC.DOC_DATE"] = "01/01/2030:31/12/2030";
        // A "^" before quoted text negates a text match. Together with the date range, only
        // document 9001 remains.
        sa.Criteria["EXM_DOC.NAME"] = "^\"beta\"";
        Assert.Equal(new[] { new EXM_DOC_Ref(9001) }, EntityHelper.SearchRef<EXM_DOC_Ref>(sa));
    }

    [Fact]
    public void Query_TypedAndTextCriteria()
    {
        using var session = TestHost.Session();
        var typed = new Query<EXM_DOC_Entity>(LoadMode.Refs);
        // SetCriterion takes the raw criterion text. TextCriterion matches the word "sample",
        // which both returned names contain.
        typed.SetCriterion(d => d.DOC_DATE, "01/01/2030:31/12/2030");
        typed.TextCriterion(d => d.NAME, "sample", false);
        Assert.Equal(new[] { "Search sample alpha", "Search sample beta" },
            EntityHelper.Search<EXM_DOC_Entity>(typed.SA).Select(d => d.NAME).Order());

        var logic = new Query<EXM_DOC_Entity>();
        // With "&" both words must occur, so only the gamma document is found.
        logic.TextCriterionWithLogic(d => d.NAME, "sample&gamma");
        Assert.Equal(new[] { new EXM_DOC_Ref(9003) }, EntityHelper.SearchRef<EXM_DOC_Ref>(logic.SA));
    }

    [Theory]
    [InlineData("PostgreSQL", "(TIMESTAMP '2024-01-01 00:00:00') AND (TIMESTAMP '2024-03-31 23:59:59')")]
    [InlineData("Oracle", "to_date('01/01/2024 00 00 00','dd/mm/yyyy hh24 mi ss') AND to_date('31/03/2024 23 59 59','dd/mm/yyyy hh24 mi ss')")]
    [InlineData("SQLServer", "CONVERT(DATETIME,'01/01/2024 00:00:00',101) AND CONVERT(DATETIME,'03/31/2024 23:59:59',101)")]
    public void Sql_ForEachDbms(string dbProvider, string range)
    {
        // The provider is read by Facade.Open, so it is set before the session opens. The finally
        // block restores PostgreSQL for the tests that follow, which run one at a time. SQL Server
        // writes the range month first, with style 101.
        TestHost.Config["Briraria:DbProvider"] = dbProvider;
        try
        {
            using var session = TestHost.Session();
            Assert.Equal("SELECT SRCH_DOC10.ISN_DOC FROM SRCH_DOC SRCH_DOC10 WHERE (SRCH_DOC10.REG_DATE BETWEEN " + range
                + " AND SRCH_DOC10.KIND <> 2) ORDER BY SRCH_DOC10.REG_DATE DESC", Sql(FirstQuarterNotOutgoing()));
        }
        finally
        {
            TestHost.Config["Briraria:DbProvider"] = "PostgreSQL";
        }
    }

    [Fact]
    public void Search_Errors()
    {
        using var session = TestHost.Session();
        var unknown = new SearchArguments { Result = "SRCH_DOC" };
        unknown.Criteria["SRCH_DOC.NO_SUCH"] = "1";
        // An unknown criterion name fails the build, and the message names it.
        Assert.Contains("неизвестный критерий SRCH_DOC.NO_SUCH", Assert.ThrowsAny<Exception>(() => Sql(unknown)).Message);

        var nullRange = new SearchArguments { Result = "SRCH_DOC" };
        // A range whose two ends are both open is refused with an InvalidOperationException.
        nullRange.Criteria["SRCH_DOC.PAGES"] = "null:null";
        Assert.Equal("Range cannot be {null:null}", Assert.Throws<InvalidOperationException>(() => Sql(nullRange)).Message);

        // The switch is taken from the current work context. With Throw set, an empty criterion
        // value fails the build with a message naming the criterion.
        WorkContext.Current.Get<ThrowEmptyCritException>().Throw = true;
        var empty = new SearchArguments { Result = "SRCH_DOC" };
        empty.Criteria["SRCH_DOC.PAGES"] = "";
        Assert.Contains("критерий='SRCH_DOC.PAGES'", Assert.ThrowsAny<Exception>(() => Sql(empty)).Message);
    }

    [Fact]
    public void Search_OrderByLastColumnWithoutDirection_Ascending()
    {
        using var session = TestHost.Session();
        var sa = new SearchArguments { Result = "SRCH_DOC" };
        // Columns and directions alternate. The trailing REG_NUM has no direction and sorts
        // ascending within each KIND, and KIND itself is descending.
        sa.Criteria["orderby"] = "KIND|DESC|REG_NUM";
        Assert.Equal(new long[] { 104, 106, 102, 101, 103, 105 }, Keys(sa));
    }

    [Fact]
    public void Search_MergedParts_WithPartAlias()
    {
        using var session = TestHost.Session();
        // PartAlias names this part. Compose adds part p2, joined by "merge union" and given its
        // own Result and criterion, so the keys are the documents with 3 pages or with 5.
        var sa = new SearchArguments { Result = "SRCH_DOC", PartAlias = "p1" };
        sa.Criteria["SRCH_DOC.PAGES"] = "3";
        var part = sa.Compose("p2", "merge union", null);
        part.Result = "SRCH_DOC";
        part.Criteria["SRCH_DOC.PAGES"] = "5";
        Assert.Equal(new long[] { 101, 103 }, Keys(sa).Order());
    }

    [Fact]
    public void Search_TextWithQuote()
    {
        using var session = TestHost.Session();
        var sa = new SearchArguments { Result = "SRCH_ORG" };
        // The quotes mark the literal text, and the apostrophe inside is part of the value;
        // organisation 4 is still found.
        sa.Criteria["SRCH_ORG.NAME"] = "\"o'hara\"";
        Assert.Equal(new long[] { 4 }, Keys(sa));
    }

    [Fact]
    public void LoadFragmentRes_FullResourceName()
    {
        // The full name, as the parameter's doc shows it, loads the example's search dictionary again.
        CriteriesManager.LoadFragmentRes(typeof(ExampleFacadeSpecific).Assembly, "Briraria.Delo.Example.search.xml");
        using var session = TestHost.Session();
        Assert.Equal(new long[] { 103, 106, 101 }, Keys(FirstQuarterNotOutgoing()));
    }

    [Fact]
    public void Search_AggregateOverEnumCriterion()
    {
        // Count takes the number, not a name of the KIND enumeration: organisations with two documents.
        using var session = TestHost.Session();
        var sa = new SearchArguments { Result = "SRCH_ORG" };
        sa.Criteria["Count(DOC.KIND)"] = "2";
        Assert.Equal(new long[] { 1, 2 }, Keys(sa).Order());
    }

    [Fact]
    public void Criteria_GetSqlTwice_GivesTheSameText()
    {
        using var session = TestHost.Session();
        var crit = new Criteria(CriteriesManager.GetDictionary("default")) { BuildOption = new BuildSqlOptions { Dbms = DbmsType.PgSql } };
        crit.SetValue("Result", "SRCH_DOC");
        crit.SetValue("SRCH_DOC.PAGES", "3|5");
        // Node._nextID feeds the numbers in aliases such as SRCH_DOC10. Resetting it before each
        // build is what makes the two texts comparable.
        Node._nextID = 0;
        var first = crit.GetSql(crit.BuildOption);
        Node._nextID = 0;
        Assert.Equal(first, crit.GetSql(crit.BuildOption));
    }

    [Fact]
    public void AliasedNode_Clone_KeepsValueAndAlias()
    {
        // The clone must keep both the wrapped value and the alias for Decorate to print "1 AS
        // ONE".
        var clone = new AliasedNode(new ValueTextNode(1), "ONE").Clone();
        Assert.Equal("1 AS ONE", clone.Decorate(new BuildSqlOptions { Dbms = DbmsType.PgSql }.GetDecorator()));
    }

    /// <summary>
    /// A free number (its text, else its number column), nodes with their children, and a rate.
    /// </summary>
    const string Fragment = @"<dictionary><entities>
  <entity name=""FRAG_NUM""><columns>
    <column name=""ISN_NUM"" type=""System.Int64"" primaryKey=""true""/>
    <column name=""FREE_NUM"" type=""System.String""/>
    <column name=""ORDER_NUM"" type=""System.Int32""/>
    <column name=""RATE"" type=""System.Double""/></columns></entity>
  <entity name=""FRAG_NODE""><columns>
    <column name=""ISN_NODE"" type=""System.Int64"" primaryKey=""true""/>
    <column name=""ISN_PARENT"" type=""System.Int64""/>
    <column name=""KIND"" type=""System.Int32""/></columns>
    <relations><relation name=""CHILD"" capacity=""*"" target=""FRAG_NODE"" join=""s.ISN_NODE eq t.ISN_PARENT""/></relations>
  </entity></entities>
  <criteries><critery name=""FRAG_NUM.FREE"" mask=""Many, Range, Like"" type=""System.String"" route=""FRAG_NUM/(ISN_NUM, FREE_NUM, ORDER_NUM)"" onParse=""ParseFreeNum""/></criteries>
</dictionary>";

    [Fact]
    public void Sql_FragmentCriteria()
    {
        // Sql_SqlServer_KeepsAllDecimals loads the same fragment under the same name, and both
        // tests pass, so a second load does not fail.
        CriteriesManager.LoadFragmentXml("SearchTests fragment", Fragment);
        using var session = TestHost.Session();
        // A free number up to 5 compares the number column.
        var upTo = new SearchArguments { Result = "FRAG_NUM" };
        // The fragment's onParse handler picks which route column a value compares. The open lower
        // end leaves only <=.
        upTo.Criteria["FRAG_NUM.FREE"] = "null:5";
        Assert.EndsWith("WHERE FRAG_NUM6.ORDER_NUM <= 5", Sql(upTo));
        // Past the labelled node, each bracketed set joins a child of its own: nodes with children of kinds 1 and 2.
        var children = new SearchArguments { Result = "FRAG_NODE" };
        children.Criteria["FRAG_NODE.KIND:n # CHILD.KIND"] = "(1)(2)";
        // Splitting on "EXISTS" gives one more piece than there are occurrences, so 2 means two
        // EXISTS subqueries.
        Assert.Equal(2, Sql(children).Split("EXISTS").Length - 1);
    }

    [Fact]
    public void Sql_SqlServer_KeepsAllDecimals()
    {
        CriteriesManager.LoadFragmentXml("SearchTests fragment", Fragment);
        TestHost.Config["Briraria:DbProvider"] = "SQLServer";
        try
        {
            using var session = TestHost.Session();
            var sa = new SearchArguments { Result = "FRAG_NUM" };
            // A double with four decimals must come out unrounded in the SQL Server text.
            sa.Criteria["FRAG_NUM.RATE"] = "1.0625";
            Assert.EndsWith("WHERE FRAG_NUM6.RATE = 1.0625", Sql(sa));
        }
        finally
        {
            TestHost.Config["Briraria:DbProvider"] = "PostgreSQL";
        }
    }
}

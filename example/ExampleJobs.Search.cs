using Briraria.Delo.Common;

namespace Briraria.Delo.Example;

public static partial class ExampleJobs
{
    /// <summary>
    /// Searches for the given entity of the search dictionary (search.xml) by criterion=value pairs
    /// ("orderby=COLUMN|DESC" sorts) and prints the keys found, one row a line, then their count.
    /// </summary>
    public static void Search(string result, string[] pairs)
    {
        var args = new SearchArguments { Result = result };
        foreach (var pair in pairs)
        {
            var eq = pair.IndexOf('=');
            args.Criteria[pair.Substring(0, eq)] = pair.Substring(eq + 1);
        }
        var found = 0;
        WorkContext.Current.Head.Search((reader, resultNames) =>
        {
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                Console.WriteLine(string.Join("\t", values));
                found++;
            }
        }, args);
        Console.WriteLine($"found: {found}");
    }
}

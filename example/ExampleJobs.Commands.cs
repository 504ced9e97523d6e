using Briraria.Delo.Common;

namespace Briraria.Delo.Example;

/// <summary>
/// The jobs the example runs once on its command line.
/// </summary>
public static partial class ExampleJobs
{
    /// <summary>
    /// Runs a named command with name=value arguments: "fill" prints the rows, "exec" the out values.
    /// </summary>
    public static void RunCommand(string mode, string cmdId, string[] pairs)
    {
        var args = new CmdArguments();
        foreach (var pair in pairs)
        {
            var eq = pair.IndexOf('=');
            args[pair.Substring(0, eq)] = pair.Substring(eq + 1);
        }
        var head = WorkContext.Current.Head;
        if (mode == "fill")
        {
            head.Fill(cmdId, (reader, resultNames) =>
            {
                do
                {
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        Console.WriteLine(string.Join("\t", values));
                    }
                }
                while (reader.NextResult());
            }, args);
        }
        else
        {
            Console.WriteLine($"rows: {head.Execute(cmdId, args)}");
            foreach (var kv in args)
                Console.WriteLine($"{kv.Key} = {kv.Value}");
        }
    }
}

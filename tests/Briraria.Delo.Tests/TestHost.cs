using Briraria.Delo.App;
using Briraria.Delo.Common;
using Briraria.Delo.Example;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Briraria.Delo.Tests;

/// <summary>
/// The test process plays the API host once: configuration (changeable by tests), services and the
/// example's facade, on the PostgreSQL named by BRIRARIA_TEST_PG.
/// </summary>
public static class TestHost
{
    public static readonly IConfigurationRoot Config;
    public static readonly IServiceProvider Services;

    static TestHost()
    {
        Config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:Default"] = Environment.GetEnvironmentVariable("BRIRARIA_TEST_PG")
                ?? throw new InvalidOperationException("BRIRARIA_TEST_PG is not set: run the tests through .ci/run"),
            ["Briraria:DbProvider"] = "PostgreSQL",
            ["Briraria:FacadeSpecificTypeName"] = "Briraria.Delo.Example.ExampleFacadeSpecific, Briraria.Delo.Example",
            ["Logging:LogLevel:Default"] = "Warning",
        }).Build();
        Services = ExampleHost.Start(Config, ConfigureServices);
    }

    /// <summary>
    /// The host is started before any test runs, so the facade always finds the service provider.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void StartHost() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(TestHost).TypeHandle);

    /// <summary>
    /// Services that only the tests register.
    /// </summary>
    static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Briraria.Platform.Fdulz.Abstractions.IFileStoreCloner>(new Briraria.Platform.Fdulz.FileStoreCloner(Path.Combine(Path.GetTempPath(), "briraria-clones")));
        services.AddSingleton<Microsoft.Extensions.Logging.ILoggerProvider>(TraceTests.Captured);
        services.AddSingleton<Briraria.Delo.Platform.Abstractions.IGlobalDeloCacheInvalidator>(EntityTests.Invalidations);
    }

    /// <summary>
    /// Opens the default alias for a user; disposing drops the work context.
    /// </summary>
    public static IDisposable Session(long userIsn = 1)
    {
        Facade.Open("Default");
        Facade.SetUserIsn(userIsn);
        return new Dropper();
    }

    public static IHead Head => WorkContext.Current.Head;

    /// <summary>
    /// Runs SQL straight on the test database ($1, $2 … take the values); returns the first value.
    /// </summary>
    public static object Sql(string text, params object[] values)
    {
        using var conn = new Npgsql.NpgsqlConnection(Config["ConnectionStrings:Default"]);
        conn.Open();
        using var cmd = new Npgsql.NpgsqlCommand(text, conn);
        foreach (var value in values)
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = value });
        return cmd.ExecuteScalar();
    }

    sealed class Dropper : IDisposable
    {
        public void Dispose() => WorkContext.DropCurrent();
    }
}

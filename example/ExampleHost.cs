using Briraria.Delo.Abstractions.DI;
using Briraria.Delo.Trace;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Briraria.Delo.Example;

/// <summary>
/// What the API host does before it calls the library: configuration, services and the static provider.
/// </summary>
public static class ExampleHost
{
    public static IServiceProvider Start(IConfiguration configuration, Action<IServiceCollection> more = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton(configuration);
        services.AddLogging(b => b.AddConfiguration(configuration.GetSection("Logging")).AddConsole());
        services.AddSingleton<ILoggerCtx, LoggerCtx>();
        services.AddSingleton<Briraria.Platform.Logging.ILogContext>(Briraria.Platform.Logging.LogContext.Current);
        services.AddSingleton<Briraria.Delo.Platform.Abstractions.IGlobalDeloCacheInvalidator, Briraria.Delo.Common.GlobalDeloCacheInvalidator>();
        more?.Invoke(services);
        var provider = services.BuildServiceProvider();
        StaticServiceProvider.ServiceProvider = provider;
        return provider;
    }
}

/// <summary>
/// The library's logger factory over Microsoft.Extensions.Logging.
/// </summary>
public class LoggerCtx : ILoggerCtx
{
    readonly ILoggerFactory _factory;

    public LoggerCtx(ILoggerFactory factory) => _factory = factory;

    [Obsolete]
    public string Operation => Briraria.Platform.Logging.LogContext.Current.Operation;

    public ILogger CreateLogger(string categoryName) => _factory.CreateLogger(categoryName);

    public void AddProvider(ILoggerProvider provider) => _factory.AddProvider(provider);

    public void Dispose()
    {
    }
}

/*
 * Minimal ILoggerFactory that hands out one TraceLogger per fixed trace source name. Real returns
 * the service registered as ILoggerCtx once a service provider exists and caches it; until then,
 * each read returns a new TraceLoggerFactory.
 */
using Briraria.Delo.Abstractions.DI;
using Microsoft.Extensions.Logging;
using System;

namespace Briraria.Delo.Trace
{
    /// <summary>
    /// Для совместимости с DI
    /// </summary>
    internal class TraceLoggerFactory : ILoggerFactory
    {
        private static string[] sources = new [] {
            "Briraria.Delo.App",
            "Briraria.Delo.DB",
            "Briraria.Delo.UI",
            "Briraria.Delo.Logic",
            "foo"
        };

        private static ILoggerFactory _Real = null;
        public static ILoggerFactory Real
        {
            get
            {
                if (_Real == null)
                {
                    if (StaticServiceProvider.ServiceProvider == null)
                        return new TraceLoggerFactory();

                    _Real = StaticServiceProvider.GetService<ILoggerCtx>();
                }
                return _Real;
            }
        }

        private TraceLogger[] _loggers;

        /// <summary>
        /// Providers are ignored; output goes only to the trace sources.
        /// </summary>
        public void AddProvider(ILoggerProvider provider)
        {
        }

        public ILogger CreateLogger(string categoryName)
        {
            // The loggers are created on the first call, one per source, and every later request
            // for that name gets the same logger back.
            if (_loggers == null)
            {
                _loggers = new TraceLogger[sources.Length];
                for (int i = 0; i != sources.Length; i++)
                {
                    _loggers[i] = new TraceLogger(sources[i]);
                }
            }

            var index = Array.IndexOf(sources, categoryName);
            // Any category not in the list falls back to index 4, the "foo" source.
            if (index == -1)
                index = 4;
            return _loggers[index];
        }
        public void Dispose()
        { }
    }
}

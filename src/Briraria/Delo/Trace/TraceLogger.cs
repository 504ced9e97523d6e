/*
 * Adapts Microsoft.Extensions.Logging to a System.Diagnostics TraceSource named at construction.
 * Each log call formats the state with the caller's formatter and emits the result as a trace
 * event with id 0. IsEnabled maps the level and asks DeloTraceContext.ShouldTrace with that type
 * and the source name. BeginScope returns null, so scopes carry nothing.
 */
using Briraria.Delo.Diagnostics;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;

namespace Briraria.Delo.Trace
{
    internal class TraceLogger : ILogger
    {
        private TraceSource source;
        public TraceLogger(string sourcename)
        {
            source = new TraceSource(sourcename);
        }

        /// <summary>
        /// Trace and Debug both become Verbose, so the trace side cannot tell them apart. Any other
        /// value, such as None (6), is cast by its number.
        /// </summary>
        private TraceEventType TraceLevel(LogLevel logLevel)
        {
            // Microsoft.Extensions.Logging.Abstractions.dll:
            //  LogLevel.
            //      Trace = 0,
            //      Debug = 1,
            //      Information = 2,
            //      Warning = 3,
            //      Error = 4,
            //      Critical = 5,
            //      None = 6

            // System.dll
            //  TraceEventType.
            //      Critical = 1,
            //      Error = 2,
            //      Warning = 4,
            //      Information = 8,
            //      Verbose = 16

            switch (logLevel)
            {
                case LogLevel.Trace: return TraceEventType.Verbose;
                case LogLevel.Debug: return TraceEventType.Verbose;
                case LogLevel.Information: return TraceEventType.Information;
                case LogLevel.Warning: return TraceEventType.Warning;
                case LogLevel.Error: return TraceEventType.Error;
                case LogLevel.Critical: return TraceEventType.Critical;
                default: return (TraceEventType)logLevel;
            }
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            var type = TraceLevel(logLevel);
            return DeloTraceContext.ShouldTrace(type, source.Name);
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // The message is built before any level check, on every call.
            var message = formatter(state, exception);

            source.TraceEvent(TraceLevel(logLevel), 0, message);
        }
    }
}

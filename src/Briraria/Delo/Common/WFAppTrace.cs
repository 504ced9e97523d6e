/*
 * Writes error, warning, information and verbose events to one shared TraceSource. Each write runs
 * inside a scope opened by a replaceable initializer, and no formatting or tracing failure
 * escapes. Err does not throw: it returns the exception for the caller to throw.
 */
using System;
using System.Diagnostics;

namespace Briraria.Delo.Common
{

    /// <summary>
    /// Trace helpers on the "Briraria.Delo.App" source, each wrapped in an optional trace context.
    /// </summary>
    public static class WFAppTrace
    {

        public static readonly TraceSource Source = new TraceSource("Briraria.Delo.App");

        /// <summary>
        /// Returns null by default; a using block over null skips disposal, so no scope is opened
        /// until an initializer is set.
        /// </summary>
        private static Func<IDisposable> _deloTraceContextEnter = () => null;

        public static void SetDeloTraceContextInitializer(Func<IDisposable> enterFunc)
        {
            _deloTraceContextEnter = enterFunc;
        }

        public static Exception Err(string message, params object[] args)
        {
            using (_deloTraceContextEnter())
            {
                try
                {
                    // If formatting or tracing throws, the catch returns an exception carrying the
                    // raw, unformatted message.
                    string msg = string.Format(message, args);
                    Source.TraceEvent(TraceEventType.Error, 0, msg);
                    return new Exception(msg);
                }
                catch
                {
                    return new Exception(message);
                }
            }
        }

        public static void Warn(string message, params object[] args)
        {
            using (_deloTraceContextEnter())
            {
                try
                {
                    // Formatting happens inside TraceEvent, and any exception from it or from the
                    // listeners is swallowed.
                    Source.TraceEvent(TraceEventType.Warning, 0, message, args);
                }
                catch { }
            }
        }

        public static void Info(string message, params object[] args)
        {
            using (_deloTraceContextEnter())
            {
                try
                {
                    Source.TraceEvent(TraceEventType.Information, 0, message, args);
                }
                catch { }
            }
        }

        public static void Verbose(string message, params object[] args)
        {
            using (_deloTraceContextEnter())
            {
                try
                {
                    Source.TraceEvent(TraceEventType.Verbose, 0, message, args);
                }
                catch { }
            }
        }

    }
}

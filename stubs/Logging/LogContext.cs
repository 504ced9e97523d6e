// Stand-in for the maker's platform logging library (Briraria.Platform.Logging), which no package
// registry serves. It keeps the logging properties of the current call flow; only the members that
// the back end calls are here.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Briraria.Platform.Logging
{
    /// <summary>
    /// Sets logging properties for the current call flow until the returned scope is disposed.
    /// </summary>
    public interface ILogContext
    {
        IDisposable SetProperties(params (string Name, object Value)[] properties);
    }

    /// <summary>
    /// Logging properties of the current call flow (async-local).
    /// </summary>
    public class LogContext : ILogContext
    {
        static readonly AsyncLocal<Dictionary<string, object>> _properties = new AsyncLocal<Dictionary<string, object>>();

        public static LogContext Current { get; } = new LogContext();

        /// <summary>
        /// The "Operation" property, or null when none is set.
        /// </summary>
        public string Operation
        {
            get
            {
                var props = _properties.Value;
                return props != null && props.TryGetValue("Operation", out var value) ? value?.ToString() : null;
            }
        }

        public IDisposable SetProperties(params (string Name, object Value)[] properties)
        {
            var previous = _properties.Value;
            var props = previous == null ? new Dictionary<string, object>() : new Dictionary<string, object>(previous);
            foreach (var (name, value) in properties)
                props[name] = value;
            _properties.Value = props;
            return new Scope(previous);
        }

        sealed class Scope : IDisposable
        {
            readonly Dictionary<string, object> _previous;

            public Scope(Dictionary<string, object> previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                _properties.Value = _previous;
            }
        }
    }
}

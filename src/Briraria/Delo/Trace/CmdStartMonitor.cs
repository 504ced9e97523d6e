using Briraria.Delo.DB;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Briraria.Delo.Trace
{
    /// <summary>
    /// Tracks running commands and calls TraceCmd(true) once for each one still registered after
    /// its deadline.
    /// </summary>
    internal class CmdStartMonitor
    {
        public static CmdStartMonitor Current = new CmdStartMonitor();

        private ConcurrentDictionary<CmdTracer, DateTime> _warnAt =
            new ConcurrentDictionary<CmdTracer, DateTime>();

        private Task _start;

        public void Reg(CmdTracer tracer)
        {
            // The deadline is the configured warning threshold plus one second. Registering the
            // same tracer again replaces its deadline.
            _warnAt[tracer] = DateTime.Now.AddMilliseconds(DBTrace.WarnMilliSeconds.GetValue() + 1000);
            // The polling loop starts only when none is running, and it stops once the map
            // empties; the check is made under the lock that the ending loop also takes.
            lock (_warnAt)
            {
                if (_start == null)
                {
                    _start = Task.Run(WarnOnce);
                }
            }
        }

        public void UnReg(CmdTracer tracer)
        {
            _warnAt.TryRemove(tracer, out _);
        }

        public async Task WarnOnce()
        {
            while (_warnAt.Count != 0)
            {
                await Task.Delay(100);

                var curTime = DateTime.Now;

                // The map is copied to an array first, so the entries can be removed while the
                // loop runs.
                var kvs = _warnAt.Where(kv => kv.Value < curTime).ToArray();

                foreach (var kv in kvs)
                {
                    // Each entry is removed before its warning is traced, so a command is reported
                    // at most once.
                    UnReg(kv.Key);
                    kv.Key.TraceCmd(true);
                }
            }

            // A command registered while the loop was ending starts a new loop.
            lock (_warnAt)
            {
                _start = _warnAt.Count != 0 ? Task.Run(WarnOnce) : null;
            }
        }
    }
}

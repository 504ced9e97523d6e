/*
 * Keeps two process-wide diagnostic records in concurrent collections: a bounded queue of the
 * latest events with their timestamps, and the last message and time recorded for each state key.
 */
namespace Briraria.Delo.Common
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;


    public static class Pulse
    {
        public const int MaxHistoryCnt = 200;
        static ConcurrentDictionary<string, Tuple<string, DateTime>> _State = new ConcurrentDictionary<string, Tuple<string, DateTime>>();
        static ConcurrentQueue<Tuple<string, object, DateTime>> _Latest = new ConcurrentQueue<Tuple<string, object, DateTime>>();

        /// <summary>
        /// After enqueuing, the oldest entries are dequeued until at most MaxHistoryCnt remain, so
        /// the 201st call drops the first entry.
        /// </summary>
        public static void AddHistory(string s, object o = null)
        {
            _Latest.Enqueue(new Tuple<string, object, DateTime>(s, o, DateTime.Now));
            while (_Latest.Count > MaxHistoryCnt)
            {
                Tuple<string, object, DateTime> r;
                _Latest.TryDequeue(out r);
            }
        }
        public static Tuple<string, object, DateTime>[] History()
        {
            return _Latest.ToArray();
        }
        public static void MarkState(string key, string msg = "")
        {
            _State[key] = new Tuple<string, DateTime>(msg, DateTime.Now);
        }
        /// <summary>
        /// Enumerates lazily over the live dictionary, turning each key's message and time into the
        /// same triple shape that History returns.
        /// </summary>
        public static IEnumerable<Tuple<string, object, DateTime>> State()
        {
            foreach (var kvp in _State)
            {
                yield return new Tuple<string, object, DateTime>(kvp.Key, kvp.Value.Item1, kvp.Value.Item2);
            }
        }
    }
}

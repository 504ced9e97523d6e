/*
 * Records for each key a moment until which a change is treated as in progress, and answers
 * whether a read taken at a given time falls before that moment. Old entries are pruned by a
 * background pass started from Lock, and ConsistentAfter marks how far back the remaining entries
 * still reach.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Briraria.Delo.Common
{
    public class OperationLockTimeout<T>
    {
        readonly ConcurrentDictionary<T, DateTime> _locks = new();
        public int ExpirationSeconds = 2;
        public int HistorySeconds = 60;
        Task CleanTask = Task.CompletedTask;
        internal DateTime ConsistentAfter = DateTime.Now;
        public void Lock(T key)
        {
            // For example, with ExpirationSeconds 2, a Lock at 10:00:00 makes Locked true for
            // reads stamped before 10:00:02 and false from then on.
            _locks[key] = DateTime.Now.AddSeconds(ExpirationSeconds);
            if (CleanTask.IsCompleted)
            {
                CleanTask = Task.Run(CleanAsync);
            } 
        }
        public bool Locked(T key, DateTime consitentAt)
        {
            // A key absent from the map has no recorded change; callers check ConsistentAfter
            // for history that may already have been cleaned.
            return _locks.TryGetValue(key, out var expiredAt) && consitentAt < expiredAt;
        }
        async Task CleanAsync()
        {
            await Task.Delay(1000);
            ConsistentAfter = DateTime.Now.AddSeconds(-HistorySeconds);
            // Entries whose expiry is older than HistorySeconds are dropped. The pair overload of
            // TryRemove removes an entry only if its value is unchanged, so a key that was locked
            // again after the snapshot stays.
            var r = _locks.Where(kv => kv.Value < ConsistentAfter).ToArray();
            for (int z = 0; z != r.Length; z++)
            {
                if (r[z].Value < ConsistentAfter)
                    _locks.TryRemove(r[z]);
            }
        }
    }
}

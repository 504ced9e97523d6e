/*
 * Clears the whole in-memory cache, ignoring the reason; completes synchronously despite being
 * async.
 */
using System.Threading.Tasks;
using Briraria.Delo.Platform.Abstractions;

namespace Briraria.Delo.Common
{
    public class GlobalDeloCacheInvalidator : IGlobalDeloCacheInvalidator
    {
        public async Task InvalidateAsync(string reason)
        {
            App.MemCache.Current.ClearAll();
        }
    }
}

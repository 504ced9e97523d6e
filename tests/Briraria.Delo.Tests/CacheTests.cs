/*
 * Tests the shared cache reached through WorkContext.Current.Cache and GetCached. They check that
 * entries last until they expire or are set to null, that the sliding window comes from
 * configuration, that a changed main connection string empties the cache, and that
 * InvalidateCachingServices clears it through the registered global invalidator. Each test uses
 * fresh keys so that tests sharing the one cache do not see each other's entries.
 */
using Briraria.Delo.Common;
using Briraria.Delo.Platform.Storage.Extensions;
using Xunit;

namespace Briraria.Delo.Tests;

/// <summary>
/// The shared memory cache behind WorkContext.Cache and the global cache invalidation.
/// </summary>
public class CacheTests
{
    /// <summary>
    /// A new GUID on every call keeps the key unique across tests and runs that share the cache.
    /// </summary>
    static string NewKey() => "i7 " + Guid.NewGuid();

    [Fact]
    public void Cache_KeepsEntries_UntilExpiredOrCleared()
    {
        using (TestHost.Session())
        {
            var cache = WorkContext.Current.Cache;
            string kept = NewKey(), shortLived = NewKey();
            cache[kept] = "v";
            cache.Insert(shortLived, "w", TimeSpan.FromMilliseconds(200));
            Assert.Equal("v", cache[kept]);
            Assert.Equal("w", cache[shortLived]);

            // 400 ms is twice the 200 ms lifetime of the short entry, which leaves margin for
            // timer granularity before the entry must be gone.
            Thread.Sleep(400);
            Assert.Null(cache[shortLived]);
            Assert.Equal("v", cache[kept]);
            // Assigning null through the indexer removes the entry, as the null read that follows
            // shows.
            cache[kept] = null;
            Assert.Null(cache[kept]);
        }
    }

    [Fact]
    public void Cache_TakesSlidingWindowFromConfiguration()
    {
        var kept = TestHost.Config["Briraria:Cache:SlidingExpirationMinutes"];
        TestHost.Config["Briraria:Cache:SlidingExpirationMinutes"] = "0";
        try
        {
            // The setting is reread at most every two seconds; a zero window is refused by the memory cache.
            Thread.Sleep(2100);
            using (TestHost.Session())
                Assert.Throws<ArgumentOutOfRangeException>(() => WorkContext.Current.Cache[NewKey()] = "v");
        }
        finally
        {
            TestHost.Config["Briraria:Cache:SlidingExpirationMinutes"] = kept;
            // Waiting again lets the restored window be picked up before other tests write to the
            // cache.
            Thread.Sleep(2100);
        }
    }

    [Fact]
    public void GetCached_ComputesOnce()
    {
        using (TestHost.Session())
        {
            var key = NewKey();
            int calls = 0;
            Assert.Equal("1", WorkContext.Current.GetCached(key, () => (++calls).ToString()));
            Assert.Equal("1", WorkContext.Current.GetCached(key, () => (++calls).ToString()));
            // The factory ran only once: the second call returned the cached "1" instead of
            // computing "2".
            Assert.Equal(1, calls);
        }
    }

    [Fact]
    public void ChangedMainConnectionString_ClearsCache()
    {
        var key = NewKey();
        var main = TestHost.Config["ConnectionStrings:Default"];
        using (TestHost.Session())
            WorkContext.Current.Cache[key] = "v";
        // Appending an Application Name changes the connection string while still pointing at the
        // same database.
        TestHost.Config["ConnectionStrings:Default"] = main + ";Application Name=CacheTests";
        try
        {
            using (TestHost.Session())
                Assert.Null(WorkContext.Current.Cache[key]);
        }
        finally
        {
            TestHost.Config["ConnectionStrings:Default"] = main;
        }
    }

    [Fact]
    public void InvalidateCachingServices_ReachesRegisteredGlobalInvalidator()
    {
        using (TestHost.Session())
        {
            var key = NewKey();
            WorkContext.Current.Cache[key] = "v";
            // The key-value callback returns null for every name; only the entity name reaches the
            // invalidators as their reason.
            TestHost.Services.InvalidateCachingServices("AnyEntity", name => null);
            Assert.Null(WorkContext.Current.Cache[key]);
        }
    }
}

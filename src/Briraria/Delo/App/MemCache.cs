/*
 * Keeps values in one process-wide MemoryCache and serves them both as IMemCache and through the
 * string-keyed ICache members. Storing null removes the key instead, so a null from GetValue
 * always means a miss.
 */
using Briraria.Delo.Common;
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Briraria.Delo.App
{
  class MemCache : IMemCache, ICache
  {
    static public MemCache Current = new MemCache();
    static CfgValue<int> _SlidingExpirationMinutes = new CfgValue<int>("Briraria:Cache:SlidingExpirationMinutes", defaultValue: 10);

    /// <summary>
    /// This store is static, so every MemCache instance, not just Current, reads and clears the
    /// same entries.
    /// </summary>
    static MemoryCache mc = new MemoryCache(new MemoryCacheOptions());

    internal bool TryGetValue(object key, out object val) => mc.TryGetValue(key, out val);

    public object GetValue(object cacheKey)
    {
      var res = mc.TryGetValue(cacheKey, out var ret);
      if (res)
      {
        UiTrace.GetLogger().LogInformation("Из кеша '{cacheKey}'", cacheKey);
        AppTrace.Verbose("Значение полученное из кэша: {0}", ret);
      }
      return ret;
    }

    public void Remember(object cacheKey, object val, TimeSpan absoluteExpiration)
    {
      if (val == null)
      {
        mc.Remove(cacheKey);
        return;
      }
      // An entry expires at whichever limit comes first, and the sliding window is read from
      // configuration on each call. For example, with 5 minutes absolute and the default 10
      // sliding, the entry lasts at most 5 minutes.
      var mceo = new MemoryCacheEntryOptions()
        .SetAbsoluteExpiration(absoluteExpiration)
        .SetSlidingExpiration(TimeSpan.FromMinutes(_SlidingExpirationMinutes.GetValue()));
      mc.Set(cacheKey, val, mceo);

    }

    public void Remove(object cacheKey) => mc.Remove(cacheKey);

    public void ClearAll()
    {
      Pulse.MarkState("Cache", "Clear$All");
      // можно отовсюду удалять по одному, но этот способ должен быть эффективнее и бесспорно быстрее
      mc.Clear();
    }

    #region ICache
    object ICache.this[string key]
    {
      get => GetValue(key);
      // Indexer writes always get an absolute expiration of 5 minutes; null under "$ALL" clears
      // the entire cache, as in StaticCache.
      set { if (key == "$ALL" && value == null) ClearAll(); else Remember(key, value, TimeSpan.FromMinutes(5)); }
    }

    void ICache.Insert(string key, object value, TimeSpan expiration) => Remember(key, value, expiration);
    #endregion //ICache

  }
}

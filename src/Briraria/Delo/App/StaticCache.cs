/*
 * A process-wide key-value cache kept in static fields, where the first read after each
 * five-minute period clears all entries. Items carry no expiry of their own.
 */
using Briraria.Delo.Common;
using System;
using System.Collections.Concurrent;

namespace Briraria.Delo.App
{
  class StaticCache : ICache
  {
    static ConcurrentDictionary<string, object> cache;
    static DateTime expired;


    static StaticCache()
    {
      cache = new ConcurrentDictionary<string, object>();
      expired = DateTime.Now.AddMinutes(5);
    }

    public object this[string key]
    {
      get
      {
        // That read returns null even for a stored key; a read at minute six, for example, empties
        // everything.
        if (expired < DateTime.Now)
        {
          cache.Clear();
          expired = DateTime.Now.AddMinutes(5);
          Pulse.MarkState("StaticCache", "ClearByTimeout");
          return null;
        }

        object result;
        var found = cache.TryGetValue(key, out result);
        if (found)
        {
          UiTrace.Info("Из кеша '{0}'", key);
          AppTrace.Verbose("Значение полученное из кэша: {0}", result);
        }

        return result;
      }

      set { Insert(key, value, TimeSpan.FromMinutes(1)); }
    }

    public void Insert(string key, object value, TimeSpan expiration)
    {
      // A null value under "$ALL" empties the whole cache.
      if (key == "$ALL" && value == null)
      {
        Pulse.MarkState("Cache", "Clear$All");
        cache.Clear();
        return;
      }

      object removed;
      // A null value, or an expiration below one minute such as 30 seconds, removes the key
      // instead of storing it.
      if (value == null)
        cache.TryRemove(key, out removed);
      else if (expiration < TimeSpan.FromMinutes(1))
        cache.TryRemove(key, out removed);
      else
      {
        cache[key] = value;
      }
    }
  }
}

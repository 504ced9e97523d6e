/*
 * Two unrelated helpers live here: configuration access that differs between web and desktop
 * hosts, and a cache over the ASP.NET cache. AliasEnvironment reads the "CustomAppSettings"
 * section once, at construction, and serves keyed values from it. Its subclasses look up
 * connection strings through WebConfigurationManager or ConfigurationManager, and both throw when
 * the name is absent. WebCache prefixes every key with an alias name, so several aliases can share
 * one HttpContext cache without colliding. Items kept for a minute or longer are tied to shared
 * per-duration sentinel entries, so whole groups expire together.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.Caching;
using System.Web.Configuration;
using Briraria.Delo.Common;
using Briraria.Delo.Common.Config;
using Briraria.Delo.Common.Log;
using System.Web.UI;

namespace Briraria.Delo.App
{
  internal abstract class AliasEnvironment
  {
    /// <summary>
    /// Filled by the constructor from the "CustomAppSettings" configuration section; both GetConfig
    /// overloads read through it.
    /// </summary>
    protected CustomAppSettings customAppSettings;

    public AliasEnvironment()
    {
      customAppSettings = (CustomAppSettings)ConfigurationManager.GetSection("CustomAppSettings");
    }

    public string GetConfig(string key)
    {
      return customAppSettings.GetConfigValue(key);
    }
    public string GetConfig(string key, string defaultValue)
    {
      return customAppSettings.GetConfigValue(key, defaultValue);
    }

    public abstract ConnectionStringSettings GetConnectionStringSettings(string connectionStringName);
    public abstract void ValidateConfig(Alias alias);
  }

  internal class WebAliasEnvironment : AliasEnvironment
  {
    public override ConnectionStringSettings GetConnectionStringSettings(string connectionStringName)
    {
      ConnectionStringSettings res = WebConfigurationManager.ConnectionStrings[connectionStringName];
      if (res == null) throw AppTrace.Err("В конфигурационном файле не найдена строка подключения с именем '{0}'", connectionStringName);
      return res;
    }
    public override void ValidateConfig(Alias alias)
	  {

    }
  }
  
  internal class WinAliasEnvironment : AliasEnvironment
  {
    public override ConnectionStringSettings GetConnectionStringSettings(string connectionStringName)
    {
      ConnectionStringSettings res = ConfigurationManager.ConnectionStrings[connectionStringName];
      if (res == null) throw AppTrace.Err("В конфигурационном файле не найдена строка подключения с именем '{0}'", connectionStringName);
      return res;
    }
    public override void ValidateConfig(Alias alias)
    {
    }
  }

	/// <summary>
	/// Every member reads HttpContext.Current, so it works only while a web request is being
	/// processed.
	/// </summary>
	internal class WebCache : ICache
	{
		public WebCache(string aliasName)
		{
			this._aliasName = aliasName;
		}

		#region ICache Members

		public object this[string key]
		{
			get
			{
				return HttpContext.Current.Cache[AliasedKey(key)];
			}

			set
			{
				// Assigning through the indexer always uses a one-minute lifetime, so the item
				// takes the sentinel-group path in Insert.
				Insert(key, value, TimeSpan.FromMinutes(1));
			}
		}

		public void Insert(string key, object value, TimeSpan expiration)
		{
			Cache cache = HttpContext.Current.Cache;
			string aliasedKey = AliasedKey(key);
			// A null value removes the aliased entry instead of storing it.
			if (value == null)
				cache.Remove(aliasedKey);
			else
			{
				// Lifetimes under one minute get a plain absolute expiration and skip the sentinel
				// entries below.
				if (expiration < TimeSpan.FromMinutes(1))
				{
					cache.Insert(aliasedKey, value, null, DateTime.Now.Add(expiration), Cache.NoSlidingExpiration);
					return;
				}
				// The "$ALL" sentinel never expires, and every duration sentinel depends on it, so
				// removing it evicts every grouped item of this alias.
				string allItemsKey = AliasedKey("$ALL");
				if (cache.Get(allItemsKey) == null)
					cache.Add(allItemsKey, "yes", null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration,
						CacheItemPriority.High, null);
				// TotalSeconds is rounded to a whole number: 90.6 seconds becomes 91, which yields
				// the sentinel key "$EXPIRATION-91".
				int dur = Convert.ToInt32(expiration.TotalSeconds);
				string durationKey = AliasedKey(string.Format("$EXPIRATION-{0}", dur));
				// The sentinel is created only by the first insert of a given duration. Later
				// items join it and expire when it expires. With 300 seconds, an item added 290
				// seconds after the sentinel was created lives about 10 seconds.
				if (cache.Get(durationKey) == null)
					cache.Add(durationKey, "yes", new CacheDependency(null, new string[] { allItemsKey }),
						DateTime.Now.AddSeconds(dur), Cache.NoSlidingExpiration, CacheItemPriority.High, null);
				// The item has no expiration of its own and is evicted through its dependency on
				// the duration sentinel.
				cache.Insert(aliasedKey, value,
					new CacheDependency(null, new string[] { durationKey }), Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration);
			}
		}

		#endregion

		string AliasedKey(string key)
		{
			return _aliasName + key;
		}
		private string _aliasName;
	}
}

using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Briraria.Delo.DB;
using Briraria.Delo.ContentStorage;
using Briraria.Delo.SearchEngine.Dictionary;
using Briraria.Delo.Common;
using Briraria.Delo.Utils;
using Search;
using Search.Dictionary;
using Briraria.Delo.Trace;
using Briraria.Delo.Abstractions.DI;

namespace Briraria.Delo.App
{
  /// <summary>
  /// Фасад для доступа к бизнес-операциям и данным системы.
  /// </summary>
  public static class Facade
  {

    /// <summary>
    /// Специфическое для определенных сборок сообщество
    /// </summary>
    private static FacadeSpecificBase _facadeSpecific;


    /// <summary>
    /// Открывает фасад на работу в определенном Alias
    /// </summary>
    /// <param name="aliasName">Имя alias</param>
    public static void Open(string aliasName)
    {
      // If the session cannot be opened, the work context created for it is dropped before the
      // exception is rethrown, so a failed Open leaves no half-built context behind.
      try
      {
        _facadeSpecific.Open(aliasName);
      }
      catch
      {
        //открыть не смогли - стираем контекст, который заказали для этой цели
        WorkContext.DropCurrent();
        throw;
      }
    }

    public static void SetUserIsn(long userIsn)
    {
      _facadeSpecific.SetUserIsn(userIsn);
    }

    /// <summary>
    /// Runs once on first use of the facade. The implementation type is read from configuration,
    /// and Type.GetType is called with throwOnError and ignoreCase, so an unknown type name fails
    /// here and not on a later call.
    /// </summary>
    static Facade()
    {
      var cfg = StaticServiceProvider.GetService<IConfiguration>();
      // This default type name applies only when the configuration key is absent.
      var fstName = cfg.GetValue<string>("Briraria:FacadeSpecificTypeName", "Briraria.Delo96.Api.FacadeSpecificWeb, Briraria.Delo96.Api");
      _facadeSpecific = (FacadeSpecificBase)Activator.CreateInstance(Type.GetType(fstName, true, true));
      _facadeSpecific.Init();
    }

  }
}

using Briraria.Delo.Common;
using Briraria.Delo.DB;
using Briraria.Delo.SearchEngine.Dictionary;
using Briraria.Delo.Trace;
using Briraria.Delo.Abstractions.DI;
using Search;
using System;
using System.Data;
using System.Data.Common;

namespace Briraria.Delo.App
{
  /// <summary>
  /// Специфическое для определенных сборок сообщество
  /// </summary>
  public abstract class FacadeSpecificBase
  {
    /// <summary>
    /// Создает статические контекстные объекты (Head, UserID, CultureInfo ит.п) во всех потоках.
    /// Код трассировки должен проверить и, возможно, пересоздать объекты в своем контексте если что-то важное изменилось.
    /// Сообщество предоставляет Creator и использует контекст в ходе бизнес логики без затрат на отыскание объектов в контейнере с привязкой к потоку.
    /// </summary>
    protected internal static Func<WorkContext> WorkContextCreator = () => new WorkContext();

    /// <summary>
    /// Alias Head-а
    /// </summary>
    [Obsolete]
    protected string Head_AliasDbId => ((Head)WorkContext.Current.Head).Alias.DbId();

    /// <summary>
    /// Отправляет в БД запрос на получение некоторого значения. Открывает временное соединение с БД.
    /// </summary>
    /// <param name="cmdText">Текст команды.</param>
    /// <returns>Объект с полученным значением или <see langword="null"/>, если запрос не вернул данных.</returns>
    [Obsolete]
    protected object Fetch(string cmdText)
    {
      // The reader callback stores only the first column of the first row. With no rows the result
      // stays null, and a DBNull value is also returned as null.
      object result = null;
      ((Head)WorkContext.Current.Head).Fill("dynamic", new CmdDesc(cmdText, CmdType.Text, Array.Empty<ParamDesc>()), (reader, resultNames) => { if (reader.Read()) { result = reader.GetValue(0); } }, new CmdArguments());
      if (result != DBNull.Value)
      {
        return result;
      }
      return null;
    }

    /// <summary>
    /// перезагружает словари, потому что они там, в бизнес-логике, всякий раз кэшируются
    /// </summary>
    [Obsolete]
    protected void Head_ReloadDictionaries()
    {
      var h = (Head)WorkContext.Current.Head;
      h.SearchDictionary = CriteriesManager.GetDictionary(h.Alias.SearchDictionaryTag);
    }

    [Obsolete]
    protected void SetUseWebCache(bool value)
    {
    }

    protected internal virtual void Init()
    {
    }

    protected internal virtual void Open(string aliasName)
    {
      // Opening before the service provider exists only logs a warning with the call stack; the
      // open still goes on.
      if (StaticServiceProvider.ServiceProvider == null)
        AppTrace.Warn("Facade.Open до окончание ConfigureServices {stack}", new StackSer((System.Diagnostics.StackTrace)null));
      // Each open replaces the context's Head and clears UserID, so SetUserIsn has to be called
      // again after Open.
      Alias a = Alias.MountAlias(aliasName);
      WorkContext.Current.Head = new Head(a);
      WorkContext.Current.UserID = null;

    }

    protected internal virtual void SetUserIsn(long userIsn)
    {
      Head Head = (Head)WorkContext.Current.Head;
      Head.SetUserIsn(userIsn);
      // The Head is impersonated first, so UserID changes only when Head.SetUserIsn did not throw,
      // which it does inside a transaction.
      WorkContext.Current.UserID = userIsn.ToString();
    }

    protected void SetUseROByLicense(Func<bool> useROByLicense)
    {
      Head Head = (Head)WorkContext.Current.Head;
      Head._useROByLicense = useROByLicense;
    }
  }
}

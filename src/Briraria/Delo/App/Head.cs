using System;
using System.Collections.Generic;
using System.Threading;
using System.Data.Common;
using Search;
using System.Data;
using Briraria.Delo.Common;
using Briraria.Delo.DB;
using Search.Dictionary;
using Briraria.Delo.SearchEngine;
using Briraria.Delo.SearchEngine.Dictionary;
using System.IO;
using Briraria.Delo.ContentStorage;
using Briraria.Delo.Utils;
using Npgsql;

namespace Briraria.Delo.App
{
  /// <summary>
  /// Дескриптор, объединяющий соединение с БД и транзакцию в рамках одной базы.
  /// Фактически, представляет активную сессию фасада.
  /// </summary>
  /// <remarks>
  /// <para>Вне транзакции соединение с базой данных открывается и закрывается при выполнении каждой операции, 
  /// что позволяет пулу соединений минимизировать время в течении которого соединение с БД будет удерживаться.</para>
  /// </remarks>
  internal class Head : IHead, IDisposable, IHeadTransacted
  {
    /// <summary>
    /// Outside a transaction this holds a connection only for the length of one operation. Inside a
    /// transaction it stays open until Commit, Rollback or Close.
    /// </summary>
    private DbConnection _conn;
    private DbTransaction _currTran;

    internal LastHeadUse _lastUse;

    internal Func<bool> _useROByLicense;

    /// <summary>
    /// Создает дескриптор для доступа к данным
    /// </summary>
    /// <param name="alias">Описание канала доступа к БД и словаризации.<seealso cref="Alias"/></param>
    public Head(Alias alias)
    {
      AppTrace.Verbose("Создание объекта Head. Алиас='{0}'", alias.Name);
      Alias = alias;
    }

    /// <summary>
    /// Описание параметров подключения к БД
    /// </summary>
    internal Alias Alias { get; private set; }

    private global::Search.Dictionary.Dictionary _SearchDictionary = null;

    internal global::Search.Dictionary.Dictionary SearchDictionary
    {
      get
      {
        // Loaded lazily on first access. The setter, or a null value, makes the next read load the
        // dictionary again.
        if (_SearchDictionary == null)
        {
          _SearchDictionary = CriteriesManager.GetDictionary(Alias.SearchDictionaryTag);
        }

        return _SearchDictionary;
      }
      set { _SearchDictionary = value; }
    }

    internal void SetUserIsn(long userIsn)
    {
      // The user is bound to a connection when that connection opens, so changing it during an
      // open transaction would not reach the connection the transaction already uses.
      if (_currTran != null)
      {
        throw AppTrace.Err("Попытка имперсонировать соединение с БД после открытия транзакции.");
      }
      _lastUse.UserID = userIsn;
    }


    /// <summary>
    /// Получить значение для последовательности
    /// </summary>
    /// <param name="SeqName">Название последовательности</param>
    /// <returns>Значение последовательности</returns>
    public long GetSeq(string SeqName)
    {
      var args = new CmdArguments("asName", SeqName, "airet", 0);
      Execute("get_seq", args);
      // "airet" is an output parameter written back into args by PopArguments. A value of zero or
      // less, including the initial 0 left unchanged, counts as failure.
      long seq = Convert.ToInt64(args["airet"]);
      if (seq <= 0)
        throw AppTrace.Err("Значение идентификатора из последовательности {0} не получено.", SeqName);
      return seq;
    }

    private void CreateAndOpenConnection(bool useRO = false)
    {
      // The duration is measured with CmdTracer ticks and rounded to two decimals, so 1.234 s is
      // logged as 1.23. DateTime.Now is kept only to show the start time in the warning.
      var startTick = CmdTracer.NowTicks;
      var start = DateTime.Now;
      _conn = ProviderSpecific.CreateConnection(Alias.ProviderName);
      _conn.ConnectionString = useRO ? Alias.ConnectionStringRO : Alias.ConnectionString;
      _conn.Open();
      var durSec = Math.Round(TimeSpan.FromTicks(CmdTracer.NowTicks - startTick).TotalSeconds, 2);
      var dbName = useRO ? "RO" : "RW";
      if (DBTrace.NeedWarn("open connection", durSec))
      {
        DBTrace.Warn("Открытие соединения.{db}.от={Start:HH:mm:ss.fff}. Секунды = {Sec}.", dbName, start, durSec);
      }
    }

    /// <summary>
    /// Открытие соединение с БД для транзакции
    /// </summary>
    private void OpenConnectionPerTransaction()
    {
      // An open connection is reused, so calling this more than once opens no second connection.
      if (_conn != null && _conn.State != ConnectionState.Closed)
        return;
      try
      {
        CreateAndOpenConnection();
        ImpersonateConnection();
      }
      catch (Exception e)
      {
        // The connection is closed before rethrowing, so a failed impersonation does not leave an
        // open, unimpersonated connection in _conn.
        CloseConnection();
        AppTrace.Err("Ошибка при подготовке нового соединения с БД для транзакции:{0}", e);
        throw;
      }
    }

    /// <summary>
    /// Закрытие соединения с БД.
    /// </summary>
    private void CloseConnection()
    {
      if (_conn != null && _conn.State != ConnectionState.Closed)
      {
        try { _conn.Close(); }
        catch (Exception ex)
        {
          AppTrace.Warn("ошибка закрытия соединения {0}", ex);
        }

        AppTrace.Verbose("Закрыто соединение с БД.");
      }
      // Reset even when Close throws, so the next operation always creates a fresh connection.
      _conn = null;
    }

    /// <summary>
    /// Открывает соединение с БД чтобы выполнить команду без транзакции.
    /// </summary>
    /// <param name="needImpersonation">Если <see langword="true"/>, настраивает соединение с БД на текущего пользователя.</param>
    /// <returns>Возвращает <see langword="true"/>, если было необходимо открыть новое соединение, и <see langword="false"/> – если снаружи уже было готовое соединение.</returns>
    private bool OpenConnectionPerOperation(bool needImpersonation, bool useRO = false)
    {
      // When a connection is already open, which is the case inside a transaction, it is reused
      // and the caller must not close it. The false return tells the caller this.
      if (_conn != null && _conn.State != ConnectionState.Closed)
        return false;

      // A cancelled request is stopped before a new connection is taken from the pool.
      WorkContext.Current.RequestAborted.ThrowIfCancellationRequested();

      try
      {
        // An impersonated connection always goes to the read-write database, because SetUserIsn
        // has to run there.
        CreateAndOpenConnection(useRO && !needImpersonation);
        if (needImpersonation)
        {
          ImpersonateConnection();
        }
      }
      catch (Exception e)
      {
        CloseConnection();
        AppTrace.Err("Ошибка при подготовке нового соединения с БД для команды:\r\n{0}", e);
        throw;
      }
      return true;
    }

    /// <summary>
    /// Имперсонализация соединения
    /// </summary>
    void ImpersonateConnection()
    {
      // With no bound user, -1 is sent. This runs through Execute on the already open _conn, so it
      // must be called only after _conn is open.
      Execute("SetUserIsn", _lastUse.UserID ?? -1);
    }

    /// <summary>
    /// Закрывает ресурсы
    /// </summary>
    public void Close()
    {
      try
      {
        if (_conn != null && _conn.State != ConnectionState.Closed)
        {
          if (_currTran != null)
          {
            AppTrace.Warn("Отмена не закрытой транзакции при закрытии Head.");
            // An unfinished transaction is rolled back and not committed. Any errors here are only
            // logged, so Close never throws.
            _currTran.Rollback();
          }
          CloseConnection();
        }
      }
      catch (Exception e)
      {
        AppTrace.Err("Закрытие соединения выполнено с ошибкой: {0}", e);
        CloseConnection();
      }
    }

    public void Dispose() => Close();

    /// <summary>
    /// Начинает транзакцию в пределах головы
    /// </summary>
    public void BeginDbTran()
    {
      if (_currTran != null)
        throw AppTrace.Err("Transaction already started.");

      OpenConnectionPerTransaction();
      // The transaction connection is impersonated once, when it opens. This is why SetUserIsn is
      // refused after this point.
      _currTran = _conn.BeginTransaction(IsolationLevel.ReadCommitted);
      AppTrace.Info("Транзакция начата.");
    }

    public bool InDbTran
    {
      get { return _currTran != null; }
    }

    public void Commit()
    {
      try
      {
        if (InDbTran)
        {
          _currTran.Commit();
          // Handlers run only after a successful database commit, outside the finished transaction,
          // so their commands run on the still open connection. The finally block still closes the
          // connection even if a handler throws.
          _currTran = null;
          OnCommit?.Invoke(this, null);
          AppTrace.Info("Транзакция подтверждена.");
        }
      }
      finally
      {
        _currTran = null;
        CloseConnection();
      }
    }

    public void Rollback()
    {
      try
      {
        if (InDbTran)
        {
          _currTran.Rollback();
          OnRollback?.Invoke(this, null);
          AppTrace.Info("Транзакция отменена.");
        }
      }
      finally
      {
        _currTran = null;
        CloseConnection();
      }
    }

    public event EventHandler OnCommit;

    public event EventHandler OnRollback;

    /// <summary>
    /// Выполнить SELECT к базе данных (для получения списка сущностей, либо когда надо много параметров возвращать)
    /// </summary>
    /// <param name="cmdID">Идентификатор команды</param>
    /// <param name="collector">Обработчик результатов запроса</param>
    /// <param name="args">Параметры запроса</param>
    public void Fill(string cmdID, TakeResult collector, params object[] args)
    {
      Fill(cmdID, collector, CmdArguments.WrapArguments(args));
    }

    /// <summary>
    /// Выполнить SELECT к базе данных (для получения списка сущностей, либо когда надо много параметров возвращать)
    /// </summary>
    /// <param name="cmdID">Идентификатор команды</param>
    /// <param name="collector">Обработчик результатов запроса</param>
    /// <param name="namedArguments">Именованые параметры запроса</param>
    public void Fill(string cmdID, TakeResult collector, IDictionary<string, object> namedArguments)
    {
      Fill(cmdID, Alias.DescribeCmd(cmdID), collector, namedArguments);
    }

    private bool UseReadOnlyDB(IDictionary<string, object> namedArguments)
    {
      //коллекция аргументов для чтения размещется только когда точно все загружаем
      if (!(namedArguments is CmdArguments cmdArg))
        return false;

      //соединение должно быть настроено
      if (string.IsNullOrEmpty(Alias.ConnectionStringRO))
        return false;

      //некоторые тяжелые, простые вызовы просят использовать r/o соединение
      var opt = cmdArg.LoadOptions ?? LoadOptions.Default;
      if (!opt.UseReadOnlyDB)
        return false;

      //дополнительное условие включения
      if (_useROByLicense != null && !_useROByLicense())
        return false;

      //основание включения r/o
      return true;
    }

    /// <summary>
    /// Выполнить SELECT к базе данных (для получения списка сущностей, либо когда надо много параметров возвращать)
    /// </summary>
    /// <param name="cmdID">Идентификатор команды</param>
    /// <param name="desc">дескриптор команды</param>
    /// <param name="collector">Обработчик результатов запроса</param>
    /// <param name="namedArguments">Именованые параметры запроса</param>
    internal void Fill(string cmdID, CmdDesc desc, TakeResult collector, IDictionary<string, object> namedArguments)
    {
      _lastUse.CmdId = cmdID;

      // Commands that need impersonation never use the read-only replica.
      bool useRO = !desc.NeedImpersonation && UseReadOnlyDB(namedArguments);

      bool newConn = OpenConnectionPerOperation(desc.NeedImpersonation, useRO);

      var ct = CmdTracer.Create(cmdID, namedArguments, useRO ? "RO" : "RW");

      string[] resultNames;
      try
      {
        using (var cmd = new Cmd(_conn, desc))
        {
          PushArguments(cmd, namedArguments);

          ct.BeginExecute(cmd, _currTran != null);
          // The collector must finish reading inside this callback, because the reader is disposed
          // and, for a new connection, the connection is closed right after it.
          using (var dr = cmd.ExecuteReader(_currTran))
          {
            resultNames = cmd.Desc.ResultNameList.Names;
            ct.StartFetch();
            collector(dr, resultNames);
          }
          // Output parameters become available only after the reader is closed, so they are taken
          // after the using block.
          cmd.TakeOutParams();
          PopArguments(cmd, namedArguments);
          ct.Finish();
        }
      }
      catch (Exception ex)
      {
        ct.Error(ex);
        throw;
      }
      finally
      {
        if (newConn)
        {
          CloseConnection();
        }
      }
    }

    internal Stream GetDbDataStream(string cmdID, CmdDesc desc, IDictionary<string, object> namedArguments, out string[] resultDesc)
    {
      // Streams always use the read-write database.
      bool newConn = OpenConnectionPerOperation(desc.NeedImpersonation, false);

      var ct = CmdTracer.Create(cmdID, namedArguments, "RW");

      DbDataReader reader;
      try
      {
        using (var cmd = new Cmd(_conn, desc))
        {
          PushArguments(cmd, namedArguments);

          ct.BeginExecute(cmd, _currTran != null);

          // The reader is not disposed here. It and the connection are handed to DbDataStream,
          // which also gets the newConn flag. If execution fails, a newly opened connection is
          // closed in the catch block below.
          reader = cmd.ExecuteReader(_currTran);
          resultDesc = cmd.Desc.ResultNameList.Names;

          ct.StartFetch();
          // Output parameters are read while the reader is still open, unlike in Fill.
          cmd.TakeOutParams();
          PopArguments(cmd, namedArguments);
          ct.Finish();
        }
      }
      catch (Exception ex)
      {
        ct.Error(ex);
        if (newConn)
        {
          CloseConnection();
        }
        throw;
      }

      return new DbDataStream(reader, _conn, newConn);
    }

    /// <summary>
    /// Сделать полнотекстовый поиск документов
    /// </summary>
    /// <param name="collector">Обработчик результатов запроса</param>
    /// <param name="searchArguments">Параметры запроса</param>
    public void Search(TakeResult collector, SearchArguments searchArguments)
    {
      new SearchHelper(this, searchArguments).Process(collector);
    }

    /// <summary>
    /// Выполнить INSERT, UPDATE и DELETE в базе данных.
    /// </summary>
    /// <param name="cmdID">Идентификатор команды.</param>
    /// <param name="args">Аргументы запроса.</param>
    /// <returns>Количество модифицированных строк.</returns>
    public int Execute(string cmdID, params object[] args)
    {
      return Execute(cmdID, CmdArguments.WrapArguments(args));
    }

    /// <summary>
    /// Выполнить INSERT, UPDATE и DELETE в базе данных.
    /// </summary>
    /// <param name="cmdID">Идентификатор команды.</param>
    /// <param name="namedArguments">Именованые параметры запроса.</param>
    /// <returns>Количество модифицированных строк.</returns>
    public int Execute(string cmdID, IDictionary<string, object> namedArguments)
    {
      _lastUse.CmdId = cmdID;

      var desc = Alias.DescribeCmd(cmdID);

      // CLR commands run .NET code instead of SQL and open no connection here.
      if (desc.CmdType == CmdType.Clr)
        return ExecuteClr(cmdID, desc, namedArguments);

      bool newConn = OpenConnectionPerOperation(desc.NeedImpersonation);

      int execResult = -1;
      int attempt = 0;
      try
      {
        // Retry applies only to a connection this call opened itself, never to one inside a
        // transaction, and allows at most two attempts. The second retriable error is traced and
        // thrown like any other.
        while (attempt != 2)
        {
          // On a retry the connection is impersonated again before the command is repeated.
          if (desc.NeedImpersonation && attempt != 0)
          {
            ImpersonateConnection();
          }
          var ct = CmdTracer.Create(cmdID, namedArguments, "RW");

          try
          {
            using (var cmd = new Cmd(_conn, desc))
            {
              PushArguments(cmd, namedArguments);
              ct.BeginExecute(cmd, _currTran != null);
              execResult = cmd.ExecuteNonQuery(_currTran);
              ct.Result = execResult;
              PopArguments(cmd, namedArguments);
              ct.Finish();
              break;
            }
          }
          catch (Exception ex)
          {
            DBExceptionInfo exInfo = DBExceptionInfo.GetCommonDbException(ex);
            if (exInfo != null && exInfo.IsRetriable && newConn && attempt == 0)
            {
              attempt++;
              AppTrace.Warn("Возникла ошибка при выполнении команды. Будет сделана повторная попытка ее выполнения. CmdID = '{CmdId}'. {Exception}", cmdID, ex);
              continue;
            }
            ct.Error(ex);
            throw;
          }
        }
      }
      finally
      {
        if (newConn)
        {
          CloseConnection();
        }
      }

      return execResult;
    }

    [Obsolete]
    int ExecuteClr(string cmdID, CmdDesc desc, IDictionary<string, object> namedArguments)
    {
      var typeName = desc.CmdText;
      // Type.GetType returns null for an unknown name instead of throwing, so the null check below
      // reports a missing implementation.
      var type = Type.GetType(typeName);
      if (type == null)
      {
        throw AppTrace.Err("Не найден тип реализующий команду. CmdID = '{CmdId}'. Тип = '{ClrType}'", cmdID, typeName);
      }
      // Positional arguments get their names before being handed to the CLR command, which reads
      // them by name.
      if (namedArguments is PositionedArguments positioned)
      {
        positioned.LoadNames(desc.ParamDescList);
      }

      var clrCmd = (IClrCmd)Activator.CreateInstance(type);
      return clrCmd.Execute(this, namedArguments);
    }

    /// <summary>
    /// Выполнить SELECT к базе данных, когда ожидается одно скалярное значение.
    /// </summary>
    /// <param name="cmdID">Идентификатор команды</param>
    /// <param name="args">Параметры запроса</param>
    /// <returns>Возвращаемое значение. Оно может быть равно <see langword="null"/></returns>
    public object FetchScalar(string cmdID, params object[] args)
    {
      return FetchScalar(cmdID, CmdArguments.WrapArguments(args));
    }

    /// <summary>
    /// Выполнить SELECT к базе данных, когда ожидается одно скалярное значение.
    /// </summary>
    /// <param name="cmdID">Идентификатор команды</param>
    /// <param name="namedArguments">Именованые параметры запроса</param>
    /// <returns>Результат в виде объекта. Возвращаемое значение может быть равно <see langword="null"/>.</returns>
    public object FetchScalar(string cmdID, IDictionary<string, object> namedArguments)
    {
      _lastUse.CmdId = cmdID;

      object result = null;
      var desc = Alias.DescribeCmd(cmdID);
      bool useRO = !desc.NeedImpersonation && UseReadOnlyDB(namedArguments);
      bool newConn = OpenConnectionPerOperation(desc.NeedImpersonation, useRO);
      var ct = CmdTracer.Create(cmdID, namedArguments, useRO ? "RO" : "RW");
      try
      {
        using (var cmd = new Cmd(_conn, desc))
        {
          PushArguments(cmd, namedArguments);
          ct.BeginExecute(cmd, _currTran != null);
          // Output parameters are not copied back here, unlike in Fill and Execute.
          result = cmd.ExecuteScalar(_currTran);
          ct.Finish();
        }
      }
      catch (Exception ex)
      {
        ct.Error(ex);
        throw;
      }
      finally
      {
        if (newConn)
        {
          CloseConnection();
        }
      }
      return result;
    }

    /// <summary>
    /// Добавляет в команду входные параметры
    /// </summary>
    /// <param name="cmd">Команда БД</param>
    /// <param name="namedArguments">Именованные параметры запроса</param>
    private void PushArguments(Cmd cmd, IDictionary<string, object> namedArguments)
    {
      if (namedArguments is PositionedArguments positioned)
      {
        positioned.LoadNames(cmd.Desc.ParamDescList);
      }
      else if (namedArguments == null)
      {
        namedArguments = PositionedArguments.Empty;
      }
      foreach (ParamDesc p in cmd.Desc.ParamDescList)
      {
        object val;
        switch (p.ParamType)
        {
          case ParamType.In:
          case ParamType.Out:
          case ParamType.InOut:
          case ParamType.ReturnValue:
          case ParamType.Inc:
          case ParamType.Sort:
            // The ApiAlias key takes precedence over the parameter name. When neither key is
            // present, the parameter's default value is used.
            if (p.ApiAlias != null && namedArguments.ContainsKey(p.ApiAlias))
            {
              val = namedArguments[p.ApiAlias];
            }
            else if (namedArguments.ContainsKey(p.Name))
            {
              val = namedArguments[p.Name];
            }
            else
            {
              AppTrace.Verbose("При вызове команды использовано значение параметра по умолчанию. ParamName='{0}'",
                               p.Name);
              val = p.GetDefaultValue();
            }
            break;
          case ParamType.Context:
            // Context parameters can only carry the bound user ("uisn"). Any other name fails the
            // command.
            if (p.Name != "uisn" && p.ApiAlias != "uisn")
            {
              throw AppTrace.Err("Контекстный параметр имеет значение отличное от uisn: {0}", p.Name);
            }
            else
            {
              val = _lastUse.UserID;
            }
            break;
          default:
            throw AppTrace.Err("Unknown parameter type '{0}'.", p.ParamType);
        }

        cmd[p.Name] = val;
      }
      // insert extra parameters
      if (namedArguments is CmdArguments cmdArg && cmdArg.LoadOptions != null)
      {
        if (cmdArg.LoadOptions.Timeout.HasValue)
        {
          cmd.SetTimeout(cmdArg.LoadOptions.Timeout.Value);
        }
      }
    }

    /// <summary>
    /// Вынимает выходные параметры запроса из команды
    /// </summary>
    /// <param name="cmd">Команда БД</param>
    /// <param name="namedArguments">Именованые параметры запроса</param>
    private void PopArguments(Cmd cmd, IDictionary<string, object> namedArguments)
    {
      if (namedArguments == null)
      {
        return;
      }

      if (namedArguments is PositionedArguments positioned)
      {
        positioned.LoadNames(cmd.Desc.ParamDescList);
      }
      foreach (ParamDesc p in cmd.Desc.ParamDescList)
      {
        if (p.ParamType != ParamType.Out)
          continue;

        object val = cmd[p.Name];
        if (namedArguments.ContainsKey(p.Name))
        {
          // If the caller supplied a long, the output is converted to long so its type stays the
          // same. Otherwise the provider value is stored as it is.
          if (namedArguments[p.Name] is long)
          {
            val = Convert.ToInt64(val);
          }
          namedArguments[p.Name] = val;
        }
        // Both keys, the name and the ApiAlias, can receive the value when both are present.
        if (p.ApiAlias != null && namedArguments.ContainsKey(p.ApiAlias))
        {
          if (namedArguments[p.ApiAlias] is long)
          {
            val = Convert.ToInt64(val);
          }
          namedArguments[p.ApiAlias] = val;
        }
        AppTrace.Verbose("Получен параметр: {0} = {1}", p.Name, val);
      }
    }

    /// <summary>
    /// Получает эксклюзивную блокировку в БД по идентификатору
    /// </summary>
    public void GetDBLock(string lockId)
    {
      var args = new CmdArguments();
      args.Add("id", lockId);
      args.Add("lockmode", "Exclusive");
      Execute("getdblock", args);
    }

    public bool AliasHasCmd(string cmdID)
    {
      return Alias.TryDescribeCmd(cmdID) != null;
    }

    public string GetAliasDbId() => Alias.DbId();

    public Stream GetDbDataStream(string cmdID, IDictionary<string, object> namedArguments, out string[] resultDesc)
    {
      return GetDbDataStream(cmdID, Alias.DescribeCmd(cmdID), namedArguments, out resultDesc);
    }
  }
}

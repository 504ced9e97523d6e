namespace Briraria.Delo.Common
{
    using System;
    using System.IO;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Common;

    /// <summary>
    /// Интерфейс головы
    /// </summary>
    public interface IHead : IDisposable
    {
        /// <summary>
        /// Opens a database transaction on this head; it must be ended by Commit or Rollback.
        /// </summary>
        void BeginDbTran();

        /// <summary>
        /// True between BeginDbTran and the matching Commit or Rollback.
        /// </summary>
        bool InDbTran { get; }

        void Commit();

        void Rollback();

        /// <summary>
        /// Runs the command and passes the open reader to the collector, which must read everything
        /// it needs before returning.
        /// </summary>
        void Fill(string cmdID, TakeResult collector, params object[] args);

        void Fill(string cmdID, TakeResult collector, IDictionary<string, object> namedArguments);

        /// <summary>
        /// Выполнить команду
        /// </summary>
        /// <param name="cmdID"></param>
        /// <param name="args"></param>
        /// <returns>Кол-во обработанных записей</returns>
        int Execute(string cmdID, params object[] args);

        /// <summary>
        /// Named-argument form of Execute; keys are parameter names.
        /// </summary>
        int Execute(string cmdID, IDictionary<string, object> namedArguments);

        /// <summary>
        /// Returns the first column of the first row of the command result.
        /// </summary>
        object FetchScalar(string cmdID, params object[] args);

        object FetchScalar(string cmdID, IDictionary<string, object> namedArguments);

        void Search(TakeResult collector, SearchArguments searchArguments);

        /// <summary>
        /// Takes a named database lock, so concurrent callers using the same lockId are serialized.
        /// </summary>
        void GetDBLock(string lockId);

        /// <summary>
        /// Returns the next value of the named sequence, and each call advances it.
        /// </summary>
        long GetSeq(string SeqName);

        /// <summary>
        /// Идентификатор используемой в текущий момент БД
        /// </summary>
        /// <returns></returns>
        string GetAliasDbId();

        /// <summary>
        /// Получить поток с результатом выполнения команды
        /// </summary>
        /// <param name="cmdID"></param>
        /// <param name="namedArguments"></param>
        /// <param name="resultDesc">ключи для тегов xml наименования полей в выходном потоке</param>
        /// <returns></returns>
        Stream GetDbDataStream(string cmdID, IDictionary<string, object> namedArguments, out string[] resultDesc);
    }

    /// <summary>
    /// Клиент в транзакции
    /// </summary>
    public interface IHeadTransacted
    {
        /// <summary>
        /// Raised after the transaction on this client commits.
        /// </summary>
        event EventHandler OnCommit;

        event EventHandler OnRollback;
    }

    public interface IMemCache
    {
        /// <summary>
        /// Expiration is a span after which the entry is dropped.
        /// </summary>
        void Remember(object cacheKey, object val, TimeSpan absoluteExpiration);

        object GetValue(object cacheKey);

        void Remove(object cacheKey);

        void ClearAll();
    }

    /// <summary>
    /// Кэш значений по строковому ключу
    /// </summary>
    public interface ICache
    {
        /// <summary>
        /// Indexer reads or stores a value under a string key.
        /// </summary>
        object this[string key] { get; set; }

        void Insert(string key, object value, TimeSpan expiration);
    }
}

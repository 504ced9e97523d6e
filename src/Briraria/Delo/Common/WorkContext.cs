/*
 * Gives each thread its own lazily created work context, which holds the database head, the
 * caches, the user id and per-context singletons. DropCurrent disposes the context and clears it,
 * so the next access to Current builds a fresh one. Entity changes reported through
 * RegisterChanged run their post-change actions at once outside a transaction. Inside one, they
 * are held until the head commits and discarded on rollback.
 */
namespace Briraria.Delo.Common
{
    using Briraria.Delo.App;
    using Briraria.Delo.Entities;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;


    /// <summary> Предоставляет доступ к некоторым общим ресурсам текущей работы. К редко применяемым ресурсам обеспечивает отложенное создание. </summary>
    public class WorkContext : RequestContextBase, IDisposable
    {
        /// <summary>
        /// Thread-static, so contexts are not shared across threads, and code that continues on
        /// another thread sees a different or new context.
        /// </summary>
        [ThreadStatic]
        static WorkContext _Current;
        /// <summary> Текущий контекст. </summary>
        [DebuggerNonUserCode]
        public static WorkContext Current
        {
            get
            {
                if (_Current == null)
                {
                    _Current = FacadeSpecificBase.WorkContextCreator();
                    _Current.Cache = MemCache.Current;
                    _Current.EntitiesCache = new EntitiesCache();
                }
                return _Current;
            }
        }
        public ICache Cache { get; private set; }

        internal EntitiesCache EntitiesCache { get; private set; }

        public CancellationToken RequestAborted { get; set; } = CancellationToken.None;

        public void Dispose()
        {
            RequestAborted = CancellationToken.None;
            if (Head != null)
                Head.Dispose();
        }

        public static void DropCurrent()
        {
            if (_Current != null)
            {
                _Current.Dispose();
                _Current = null;
            }
        }

        // Текущее соединение с БД
        private IHead _head;
        public IHead Head
        {
            get { return _head; }
            // Assigning over an existing head logs a warning, rolls back its work and disposes it
            // before the new value is kept. Assigning null this way also closes the old head.
            internal set
            {
                if (_head != null)
                {
                    var head = _head as App.Head;
                    AppTrace.Warn("Соединение с БД в текущем контексте уже открыто. {0}", head?._lastUse);
                    _head.Rollback();
                    _head.Dispose();
                }
                _head = value;
            }
        }
        public string UserID { get; internal set; }  // Идентификатор пользователя, разместивший запрошенную работу

        // Создаваемые при необходимости объекты, доступные из любой команды в контексте.
        // Перечисляемые классы должны иметь публичный конструктор без параметров !!! Получение нового экземпляра через Get<T>.
        List<Object> _singletones = new List<object>(5);
        [DebuggerNonUserCode]
        public T Get<T>() where T : class, new()
        {
            return Get<T>(() => new T());
        }
        /// <summary>
        /// Returns the first stored object assignable to T, so a stored subclass instance also
        /// satisfies a request for its base type. Otherwise it calls create once and keeps the
        /// result for the life of the context.
        /// </summary>
        public T Get<T>(CreateSingleton create)
        {
            object obj = _singletones.OfType<T>().FirstOrDefault();
            if (obj == null)
            {
                obj = create();
                _singletones.Add(obj);
            }
            return (T)obj;
        }
        [Obsolete("Очень неправильное использование")]
        public T GetCached<T>(string key, Func<T> getFunc)
        {
            T obj = default(T);
            if (Cache != null)
                obj = (T)Cache[key];
            if (obj == null)
            {
                obj = getFunc();
                if (Cache != null)
                {
                    Cache.Insert(key, obj, TimeSpan.FromMinutes(1));
                }
            }
            return obj;
        }
        [Obsolete]
        public void ClearCache()
        {
            if (Cache != null)
                Cache["$ALL"] = null;
        }

        protected List<EntityBaseRef> _changedWaitTransaction;

        /// <summary>
        /// Inside a database transaction the reference is queued. The first queued reference also
        /// subscribes the commit and rollback handlers. The list is later cleared but not
        /// discarded, so that subscription happens once per context.
        /// </summary>
        internal void RegisterChanged(EntityBaseRef refa)
        {
            if (Head != null && Head.InDbTran)
            {
                if (_changedWaitTransaction == null)
                {
                    _changedWaitTransaction = new List<EntityBaseRef>();
                    if (Head is IHeadTransacted head)
                    {
                        head.OnCommit += OnCommit;
                        head.OnRollback += OnRollback;
                    }
                }
                _changedWaitTransaction.Add(refa);
                return;
            }
            PostChangeActions.Start(this, refa);
            RemoveFromHelpersMapByRef(refa);
        }
        /// <summary>
        /// On commit, the helper-map entries are removed first and the post-change actions then run
        /// on the whole batch. Outside a transaction the order is reversed, for a single reference.
        /// </summary>
        private void OnCommit(object sender, EventArgs e)
        {
            _changedWaitTransaction.ForEach(refa =>
            {
                RemoveFromHelpersMapByRef(refa);
            });
            PostChangeActions.Start(this, _changedWaitTransaction);
            _changedWaitTransaction.Clear();
        }
        private void OnRollback(object sender, EventArgs e)
        {
            _changedWaitTransaction.Clear();
        }
    }
}

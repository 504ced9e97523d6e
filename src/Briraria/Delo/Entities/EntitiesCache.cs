/*
 * Keeps two cache layers keyed by EntityBaseRef: a per-instance dictionary of entities already
 * loaded, and the shared MemCache. A MemCache entry holds either a whole entity or an object[] of
 * per-step results, indexed by the offset CacheCmdMap gives for a command id. Get reads the loaded
 * layer first and then the shared one, and AppendToCache fills both after a load. RegisterChanged
 * removes a ref from both layers and locks it in the static EntitiesCachePrevent. Inside a DB
 * transaction it also records the ref, so that OnCommit or OnRollback can clear it when the
 * transaction ends.
 */
using Briraria.Delo.App;
using Briraria.Delo.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Delo.Entities
{
    /// <summary>
    /// <para>Представляет закешированную информацию для одного метода (или всех методов) объекта. Разработан для множества параллельных запросов от разных пользователей.</para>
    /// </summary>
    internal class EntitiesCache
    {
        /// <summary>
        /// Refs changed inside the current DB transaction. While a ref is in this set, Get skips
        /// the shared cache and RememberInStatic refuses to write it. The field stays null until
        /// the first change made inside a transaction.
        /// </summary>
        private HashSet<EntityBaseRef> _waitTransaction;

        public T Get<T>(EntityBaseRef entityRef, string specCmdId) where T : EntityBase
        {
            EntityBase entity;
            if (_loaded.TryGetValue(entityRef, out entity))
                return (T)entity;

            if (_waitTransaction == null || !_waitTransaction.Contains(entityRef))
            {
                // A step result found in the object[] is returned directly and is not added to
                // _loaded. Only a whole entity is added.
                var valueInMemCache = _cache.GetValue(entityRef);
                entity = valueInMemCache as T;
                if (entity == null && !String.IsNullOrEmpty(specCmdId))
                {
                    // ищем по пошаговой кодогенерации
                    var valueSteps = valueInMemCache as object[];
                    if (valueSteps == null)
                        return default(T);
                    // An offset of -1 means the command has no slot. An offset past the end of the
                    // array means that step was never stored. Both cases fall through and return
                    // null.
                    int offset = CacheCmdMap.Offset(entityRef.GetType(), specCmdId);
                    if (offset != -1 && offset < valueSteps.Length)
                        return valueSteps[offset] as T;
                }
            }
            if (entity != null)
            {
                _loaded[entityRef] = entity;
            }
            return (T)entity;
        }


        private void RememberInStatic(EntityBaseRef entityRef, EntityBase entity, string specCmdId, TimeSpan expiration)
        {
            if (_waitTransaction != null && _waitTransaction.Contains(entityRef)) return; // между чтением и попыткой записи разные параллельные события могли изменить объект
            // Stored instances are read by other requests, so they are marked immutable before
            // they go into the shared cache.
            entity._Mutable = false;
            if (String.IsNullOrEmpty(specCmdId))
            {
                _cache.Remember(entityRef, entity, expiration);
                return;
            }
            // запись по пошаговой кодогенерации
            var valueInMemCache = _cache.GetValue(entityRef);
            if (valueInMemCache is EntityBase)
                // в кеше уже хранится объект целиком
                return;
            var valueSteps = valueInMemCache as object[];
            int offset = CacheCmdMap.Offset(entityRef.GetType(), specCmdId);
            if (offset == -1) return;
            // Example: a stored array of length 2 and offset 4 gives a new array of length 5, with
            // slots 0 and 1 copied and slot 4 filled. If the array is already long enough, it is
            // changed in place and stored again.
            if (valueSteps == null || offset >= valueSteps.Length)
            {
                valueSteps = new object[offset + 1];
                if (valueInMemCache != null)
                    ((object[])valueInMemCache).CopyTo(valueSteps, 0);
            }
            valueSteps[offset] = entity;
            _cache.Remember(entityRef, valueSteps, expiration);
        }

        /// <summary>
        /// Shared by all instances. AppendToCache skips the shared cache for a read whose
        /// consistentAt is not after ConsistentAfter. It also skips any ref that Locked reports for
        /// that read time.
        /// </summary>
        internal static OperationLockTimeout<EntityBaseRef> EntitiesCachePrevent = new OperationLockTimeout<EntityBaseRef>();

        public void RegisterChanged(EntityBaseRef entityRef)
        {
            _loaded.Remove(entityRef);
            if (EntitiesFactory.Cachable(entityRef.GetType()))
            {
                EntitiesCachePrevent.Lock(entityRef);
            }
            var head = WorkContext.Current.Head;
            if (head != null && head.InDbTran)
            {
                if (_waitTransaction == null)
                {
                    _waitTransaction = new HashSet<EntityBaseRef>();
                    // Handlers are attached only when the set is first created. Later transactions
                    // reuse the cleared set and do not subscribe again.
                    if (head is IHeadTransacted head2)
                    {
                        head2.OnCommit += this.OnCommit;
                        head2.OnRollback += this.OnRollback;
                    }
                }
                _waitTransaction.Add(entityRef);
            }
            // The shared entry is removed whether or not a transaction is open.
            _cache.Remove(entityRef);
        }

        public void OnCommit(object sender, EventArgs e)
        {
            //если были загружены неисправленные данные НЕОБХОДИМО очистить кеш этого объекта
            if (_waitTransaction == null) return;
            // Other instances may have written the entry again between the change and the commit,
            // so it is removed once more. Clearing the set then lets Get use the shared cache
            // again.
            foreach (var ent in _waitTransaction)
            {
                _cache.Remove(ent);
            }
            _waitTransaction.Clear();
        }

        public void OnRollback(object sender, EventArgs e)
        {
            if (_waitTransaction == null) return;
            // Changed instances held in _loaded are dropped, so the next Get reloads them.
            // RegisterChanged has already removed the shared entries.
            foreach (var ent in _waitTransaction)
            {
                _loaded.Remove(ent);
            }
            _waitTransaction.Clear();
        }

        internal void AppendToCache<T>(IEnumerable<T> resultList, LoadOptions loadOptions, long readedCount, DateTime consistentAt) where T : EntityBase
        {
            // Example: a load of 20000 rows or more, or one marked NonCachable, still goes to
            // _loaded when WriteToLoaded is set, but never to the shared cache.
            bool toCache = !loadOptions.NonCachable && readedCount < 20000L && consistentAt > EntitiesCachePrevent.ConsistentAfter;
            Type classType = null;
            TimeSpan? expiration = null;
            if (loadOptions.WriteToLoaded || toCache)
            {
                var entitiesCache = WorkContext.Current.EntitiesCache;
                foreach (var ent in resultList)
                {
                    var entRef = ent.Ref;
                    if (loadOptions.WriteToLoaded)
                    {
                        _loaded[entRef] = ent;
                    }
                    // The type and expiration come from the first entity only and apply to the
                    // whole list. A type with no expiration turns shared caching off for the rest
                    // of the loop.
                    if (classType == null)
                    {
                        // это проверить медленнее, чем загрузить, надо закешировать тип.
                        classType = entRef.GetType();
                        expiration = EntitiesFactory.GetCacheExpiration(classType);
                        toCache = toCache && expiration != null;
                    }
                    if (toCache)
                    {
                        // The write goes through the EntitiesCache of the current WorkContext, so
                        // that instance's transaction set decides whether it is skipped.
                        if (!EntitiesCachePrevent.Locked(entRef, consistentAt))
                            entitiesCache.RememberInStatic(entRef, ent, loadOptions.CmdID, expiration.Value);
                    }
                }
            }
        }

        internal void RememberInLoaded(EntityBase entity)
        {
            _loaded[entity.Ref] = entity;
        }

        private MemCache _cache = MemCache.Current;
        /// <summary>
        /// Кеш для объектов, загруженных в текущем запросе для доменной модели
        /// </summary>
        private Dictionary<EntityBaseRef, EntityBase> _loaded = new Dictionary<EntityBaseRef, EntityBase>();

        /// <summary>
        /// Empties only the per-instance layer. Entries in the shared MemCache stay.
        /// </summary>
        public void ClearLoaded()
        {
            _loaded.Clear();
        }
    }
}

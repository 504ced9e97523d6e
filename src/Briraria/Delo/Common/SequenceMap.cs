using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Model;
using Briraria.Delo.Utils;

namespace Briraria.Delo.Common
{
    /// <summary>
    /// Карта Last-нутых последовательностей
    /// </summary>
    [Serializable]
    public class SequenceMap
    {
        /// <summary>
        /// Значение соотвествующее временной метке определяемое по Identity
        /// transient свойство
        /// </summary>
        [NonSerialized]
        internal object TempValueWaitingIdentity;
        /// <summary>
        /// Получить последовательность
        /// </summary>
        /// <returns></returns>
        internal long GetSequence()
        {
            // Temp keys count down from -10000 by map size: with three entries the next one is
            // -10003, or the next lower key not yet registered. A null value marks a key that is
            // reserved but not yet fixed.
            long seq = -10000 - _map.Count;
            while (_map.ContainsKey(seq))
                seq--;
            _map[seq] = null;
            return seq;
        }

        /// <summary>
        /// Временная метка?
        /// </summary>
        /// <param name="tempId">временная</param>
        /// <returns>да/нет</returns>
        public bool IsTemp(Object tempId)      
        {
            if(tempId == null)
                return false;
            // A boxed int and a boxed long never compare equal, so int keys are widened to match
            // the long keys stored.
            if(tempId is int)
                tempId = Convert.ToInt64(tempId);
            return _map.ContainsKey(tempId);
        }

        /// <summary>
        /// Есть ссылки на последовательности
        /// </summary>
        public bool HasTempValues => _map.Count != 0;

        /// <summary>
        /// Фиксация получения последовательностей
        /// </summary>
        /// <param name="tempId">временный идентификатор</param>
        /// <param name="fixedId">фиксируемый идентификатор</param>
        public object Fix(Object tempId, Object fixedId)
        {
            if (tempId == null)
                throw AppTrace.Err("Sequence.Fix:Фиксация не указанного ключа");
            if (tempId is int)
                tempId = Convert.ToInt64(tempId);
            Object key;
            if (!_map.TryGetValue(tempId, out key))
                throw AppTrace.Err("Sequence.Fix:Получение не заказанного первичого ключа");
            // A temp key can be fixed only once.
            if (key != null)
                throw AppTrace.Err("Sequence.Fix:Повторное получение первиного ключа");
            // Long temp keys get long fixed values, so the unboxing casts in the typed GetFixed
            // overloads succeed.
            if (tempId is long && fixedId != null)
                fixedId = Convert.ToInt64(fixedId);
            _map[tempId] = fixedId;
            return fixedId;
        }

        public object GetOrFix(Object tempId, Func<Object> getSeq)
        {
            if (tempId is int)
                tempId = Convert.ToInt64(tempId);
            Object key;
            // getSeq runs unless the key already has a fixed value. An unregistered key still
            // calls getSeq and then throws in Fix.
            if (_map.TryGetValue(tempId, out key) && key != null)
                return key;
            return Fix(tempId, getSeq() );
        }

        /// <summary>
        /// Fixes the pending key with the given value, overwriting any earlier one, then clears the
        /// pending key.
        /// </summary>
        public void FixIdentity(Object value)
        {
            if (TempValueWaitingIdentity == null)
                throw AppTrace.Err("Sequence.FixIdentity:Фиксация не указанного ключа");
            Object tempId = TempValueWaitingIdentity;
            if (tempId is int)
                tempId = Convert.ToInt64(tempId);
            if (value is long || tempId is long)
                value = Convert.ToInt64(value);
            _map[tempId] = value;
            TempValueWaitingIdentity = null;
        }

        /// <summary>
        /// Получить зафиксированное значение
        /// </summary>
        /// <param name="tempId">временный идентификатор</param>
        /// <returns>зафиксированный идентификатор</returns>
        public object GetFixed(Object tempId)
        {
            if (tempId is int)
                tempId = Convert.ToInt64(tempId);
            // The pending identity key resolves to itself. The check is by reference, so it needs
            // the same boxed object.
            if (TempValueWaitingIdentity == tempId)
                return tempId;
            Object key;
            if (!_map.TryGetValue(tempId, out key))
                throw AppTrace.Err("Sequence.GetFixed:Получение не заказанного первичого ключа");
            // Registered but unfixed keys are an error here, unlike in TryGetFixed.
            if (key == null)
                throw AppTrace.Err("Sequence.GetFixed:Запрос не полученного значения");
            return key;
        }

        /// <summary>
        /// Получить зафиксированное значение
        /// </summary>
        /// <param name="tempId">временный идентификатор</param>
        /// <returns>зафиксированный идентификатор</returns>
        public long GetFixed(Int32 tempId)
        {
            // These casts unbox, so the stored value must be exactly long. A key fixed with
            // another type throws InvalidCastException.
            return (long)GetFixed((Object)tempId);
        }

        /// <summary>
        /// Получить зафиксированное значение
        /// </summary>
        /// <param name="tempId">временный идентификатор</param>
        /// <returns>зафиксированный идентификатор</returns>
        public Int64? GetFixed(Int32? tempId)
        {
            return (Int64?)GetFixed((Object)tempId);
        }

        /// <summary>
        /// Получить зафиксированное значение
        /// </summary>
        /// <param name="tempId">временный идентификатор</param>
        /// <returns>зафиксированный идентификатор</returns>
        public long GetFixed(Int64 tempId)
        {
            return (long)GetFixed((Object)tempId);
        }

        /// <summary>
        /// Получить зафиксированное значение
        /// </summary>
        /// <param name="tempId">временный идентификатор</param>
        /// <returns>зафиксированный идентификатор</returns>
        public Int64? GetFixed(Int64? tempId)
        {
            return (Int64?)GetFixed((Object)tempId);
        }

        /// <summary>
        /// Получить зафиксированное значение
        /// </summary>
        /// <param name="tempId">временный идентификатор</param>
        /// <returns>зафиксированный идентификатор</returns>
        public String GetFixed(string tempId)
        {
            return (string)GetFixed((Object)tempId);
        }

        /// <summary>
        /// Получить зафиксированное значение
        /// </summary>
        /// <param name="tempId">временный идентификатор</param>
        /// <returns>зафиксированный идентификатор</returns>
        public Tout GetFixed<Tin, Tout>(Tin tempId)
        {
            Object fixedId = GetFixed((Object)tempId);
            return (Tout)fixedId;
        }

        /// <summary>
        /// Проверка ссылки на отсутствие временных ключей
        /// </summary>
        /// <param name="refa">ссылка на объект</param>
        /// <returns>Да/нет</returns>
        public bool IsTempRef(EntityBaseRef refa)
        {
            return refa.Keys.Any(key => IsTemp(refa[key]));
        }

        /// <summary>
        /// Получить ссылку на зафиксированные елемента
        /// </summary>
        /// <param name="refa">исходная ссылка</param>
        /// <returns>ссылка на зафиксированные ссылки</returns>
        /// <exception cref="NotSupportedException">нет правила для создания ссылки</exception>
        public T GetFixedRef<T>(T refa) where T : EntityBaseRef
        {
            System.String[] keys = refa.Keys;
            // With no temp components the same instance is returned, not a copy.
            if (keys.All(key => !IsTemp(refa[key])))
                return refa;
            Object[] pks = keys.Select(key => IsTemp(refa[key]) ? GetFixed(refa[key]) : refa[key]).ToArray();
            return (T)EntityHelper.RefFromPK(refa.GetType(), pks);
        }

        /// <summary>
        /// Получить ссылку на зафиксированные елемента
        /// </summary>
        /// <param name="refa">исходная ссылка</param>
        /// <returns>ссылка на зафиксированные ссылки</returns>
        /// <exception cref="NotSupportedException">нет правила для создания ссылки</exception>
        public bool TryGetFixedRef<T>(T refa, out T fixedRef) where T : EntityBaseRef
        {
            string[] keys = refa.Keys;
            Object[] pks = keys.Select(k => refa[k]).ToArray();
            int count = pks.Length;
            fixedRef = default(T);
            for (var i = 0; i < count; i++)
                if (IsTemp(pks[i]))
                {
                    Object fixedId;
                    // A key that is registered but unfixed comes back as true with null, so null
                    // is checked too; fixedRef then stays default.
                    if (!TryGetFixed(pks[i], out fixedId) || fixedId == null)
                        return false;
                    pks[i] = fixedId;
                }

            fixedRef = (T)EntityHelper.RefFromPK(refa.GetType(), pks);
            return true;
        }

        /// <summary>
        /// получить зафиксированное значение
        /// </summary>
        /// <param name="tempId">временный идентификатор</param>
        /// <param name="fixedId">зафиксированный идентификатор</param>
        /// <returns></returns>
        public bool TryGetFixed(Object tempId, out Object fixedId)
        {
            if (tempId is int)
                tempId = Convert.ToInt64(tempId);
            // A pending identity key reports false but still hands itself back as fixedId.
            if (TempValueWaitingIdentity == tempId)
            {
                fixedId = tempId;
                return false;
            }
            fixedId = null;
            return _map.TryGetValue(tempId, out fixedId);
        }
        /// <summary>
        /// Зарегистрировать временный ключ
        /// </summary>
        /// <param name="tempId">временный ключ</param>
        public void Register(Object tempId)
        {
            // Numeric keys must be at or below -10000, so -9999 is rejected. Other key types are
            // not range checked.
            if (tempId is int && (int)tempId > -10000 ||
                tempId is long && (long)tempId > -10000)
                throw AppTrace.Err("Нельзя зарегистрировать временный идентификатор больше -10000");
            if (tempId is int)
                tempId = Convert.ToInt64(tempId);
            _map[tempId] = null;
        }

        public Object GetMapItem(Object pkv)
        {
            var id = IsTemp(pkv) ? GetFixed(pkv) : pkv;
            // Numeric keys give a MapItemLong. Any other key is cast to string and throws if it is
            // not one.
            if (pkv.GetType() == typeof(long) || pkv.GetType() == typeof(int))
                return new MapItemLong { ID = Convert.ToInt64(id), TempID = Convert.ToInt64(pkv) };
            return new MapItemString { ID = (String)id, TempID = (String)pkv };
        }

        public Object FindTempId(Object fixedValue)
        {
            if (fixedValue is int)
                fixedValue = Convert.ToInt64(fixedValue);
            if (IsTemp(fixedValue))
                return fixedValue;
            // Scans the whole map and returns null when no temp key was fixed to this value.
            return _map.Where(pair => Equals(pair.Value, fixedValue)).Select(pair => pair.Key).FirstOrDefault();
        }

        public bool EqualsAsTempOrFixed(Object objA, Object objB)
        {
            if (objA is int)
                objA = Convert.ToInt64(objA);
            if (objB is int)
                objB = Convert.ToInt64(objB);
            if (Equals(objA, objB))
                return true;
            if (objA == null || objB == null)
                return false;

            Object fixedA;
            bool hasFixedA = TryGetFixed(objA, out fixedA);
            Object fixedB;
            bool hasFixedB = TryGetFixed(objB, out fixedB);
            // Two values match when each side, replaced by its fixed value if it has one, is
            // equal: -10001 fixed to 57 equals 57.
            if (!hasFixedA && !hasFixedB)
                return false;
            return Equals(hasFixedA ? fixedA : objA, hasFixedB ? fixedB : objB);
        }

        /// <summary>
        /// Maps temp key to fixed key; int keys are always stored as long.
        /// </summary>
        private Dictionary<object, object> _map = new Dictionary<object, object>();
    }
}

/*
 * Wraps one entity with its loaded original and decides whether anything in its tree changed. It
 * offers validation and defaulting helpers that throw on bad field values, and saves the entity
 * and its children through named commands. Originals, rules, answers and the sequence map all live
 * on the shared TIL, so TIL must be set before Context, GetOriginal, GetSeq, GetRule or Save are
 * used. Save walks the tree depth-first, swaps temporary keys for real ones through that map, runs
 * one command per entity and registers each saved reference as changed. The extender class at the
 * end yields list items from last to first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.App;
using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Delo.Common
{
    /// <summary>
    /// Базовый тип для транзакционного элемента, изменяющего прикладные объекты.
    /// </summary>
    public class EntityTRIT : IEntityTRIT
    {
        public static readonly long MinInt32AsLong = Convert.ToInt64(Int32.MinValue);
        public static readonly long MaxInt32AsLong = Convert.ToInt64(Int32.MaxValue);
        public static readonly decimal MinInt32AsDec = Convert.ToDecimal(Int32.MinValue);
        public static readonly decimal MaxInt32AsDec = Convert.ToDecimal(Int32.MaxValue);

        /// <summary>
        /// Null until HasChanges is first read, then fixed, so later edits to the entity are not
        /// reflected in HasChanges.
        /// </summary>
        bool? _hasChanges;

        public bool HasChanges
        {
            get { return _hasChanges ?? (_hasChanges = HasChanged(Entity)).Value; }
        }

        /// <summary>
        /// An entity counts as changed when its own state is not Unchanged, or when it is Unchanged
        /// but any entity returned by Children is in another state.
        /// </summary>
        public bool HasChanged(EntityBase entity)
        {
            if (entity._State == EntityStateEnum.Unchanged)
                return entity.Children<EntityBase>(true, true).Any(ch => ch._State != EntityStateEnum.Unchanged);
            return true;
        }

        public bool HasChanged<T>(IEnumerable<T> list) where T : EntityBase
        {
            // An IList is scanned by index from the end without an enumerator; for three items the
            // order is indexes 2, 1, 0, stopping at the first changed one.
            if (list is System.Collections.IList l)
            {
                int i = l.Count;
                while (i > 0)
                    if (HasChanged((EntityBase)l[--i]))
                        return true;
            }
            else
                foreach (T entity in list)
                    if (HasChanged(entity))
                        return true;
            return false;
        }

        public EntityBase Entity { get; private set; }

        public EntityBase Original { get; private set; }

        protected internal TransactionItemList TIL { get; set; }

        protected RequestContextBase Context => TIL.Context;

        /// <summary>
        /// TIL.Originals is shared by every item in the list, so a reloaded original is fetched
        /// from storage once and then reused by later lookups for the same reference.
        /// </summary>
        protected T GetOriginal<T>(EntityBaseRef refa) where T : EntityBase
        {
            EntityBase original = null;
            original = TIL.Originals.FirstOrDefault(c => refa.SameAs(c));
            if (original == null)
            {
                original = EntityHelper.Load<T>(refa, LoadOptions.Reload);
                TIL.Originals.Add(original);
            }
            return (T)original;
        }

        public EntityTRIT(EntityBase entity, EntityBase original)
        {
            Original = original;
            Entity = entity;
        }

        static bool IsAddedOrUnchanged(EntityBase entity) => entity._State == EntityStateEnum.Added ||
            entity._State == EntityStateEnum.Unchanged;

        /// <summary>
        /// A null entity yields null instead of throwing.
        /// </summary>
        protected static EntityBase FindInChildren(EntityBase entity, EntityBaseRef refa) =>
            entity?.Children<EntityBase>(true).FirstOrDefault(e => refa.SameAs(e));

        protected static void ValidateDateHasNoTimeInfo(DateTime? value, string valueName)
        {
            // Null passes, a value exactly at midnight passes, and any non-zero time of day
            // throws.
            if (value.HasValue && value.Value.TimeOfDay != TimeSpan.Zero)
                throw AppTrace.Err("Поле \"" + valueName + "\" не должно содержать информации о времени.");
        }

        protected static void ValidateValueRequired(object value, string valueName, string childName,
            params object[] emptyValues)
        {
            // Empty means null, the empty string, or Equals to any of emptyValues; for example,
            // passing 0 as an empty value makes an int 0 fail the check.
            if (value == null || value.Equals(string.Empty) || emptyValues.FirstOrDefault(e => value.Equals(e)) !=
                null)
                throw AppTrace.Err("Не заполнено поле \"" + valueName + "\"" + VRekvizite(childName) + ".");
        }

        protected static void ValidateValueIsEmpty(object value, string valueName, string childName,
            params object[] emptyValues)
        {
            // The exact mirror of ValidateValueRequired: the same three emptiness tests, but a
            // filled value throws.
            if (value != null && !value.Equals(string.Empty) && emptyValues.FirstOrDefault(e => value.Equals(e)) ==
                null)
                throw AppTrace.Err("Поле \"" + valueName + "\"" + VRekvizite(childName) + " не должно быть заполнено.");
        }

        protected static string VRekvizite(string childName)
        {
            // Builds the optional "in requisite" suffix of the error text; a null childName adds
            // nothing.
            return childName == null ? string.Empty : " в реквизите \"" + childName + "\"";
        }

        protected void ValidateValueNotChanged(EntityBase entity, string fieldName, string valueName,
            string childName)
        {
            // Only Modified entities are checked, so an Added entity may set the field freely.
            if (entity.IsState(EntityStateEnum.Modified) && IsFieldModified(entity, fieldName))
                throw AppTrace.Err("Нельзя изменять поле \"" + valueName + "\"" + VRekvizite(childName) + ".");
        }

        protected void ValidateValueNotChanged(EntityBase entity, EntityBase origEntity, string fieldName,
            string valueName,
            string childName)
        {
            if (entity.IsState(EntityStateEnum.Modified) && IsFieldModified(entity, origEntity, fieldName))
                throw AppTrace.Err("Нельзя изменять поле \"" + valueName + "\"" + VRekvizite(childName) + ".");
        }

        protected static void ValidateValue(object value, string valueName, string childName,
            Func<object, bool> testFunc)
        {
            // Null skips the test, so a required field needs its own ValidateValueRequired call.
            if (value == null)
                return;
            if (!testFunc(value))
                throw AppTrace.Err("Неверное значение поля \"" + valueName + "\"" + VRekvizite(childName) + ".");
        }

        protected static void ValidateValueEnum(object value, string valueName, string childName,
            object[] allowed)
        {
            if (value == null)
                return;
            // Matching uses Equals on boxed values, so the types must agree: an int 1 does not
            // match a long 1L in allowed.
            int i = allowed.Count();
            for (int j = 0; j < i; j++)
                if (value.Equals(allowed[j]))
                    return;
            throw AppTrace.Err("Неверное значение поля \"" + valueName + "\"" + VRekvizite(childName) + ".");
        }

        protected static void ValidateValueRequiredAndExistsByKind(object value, string valueName, string childName,
            bool isRequired,
            bool zeroIsValue,
            object kind, object[] allowedKinds)
        {
            // Zero of int, long or decimal counts as empty unless zeroIsValue. An empty value
            // throws only when it is required and kind is in allowedKinds. A filled value throws
            // when kind is not allowed; for example, with allowedKinds {1, 2}, kind 3 and value 5
            // it throws "must not be filled".
            if (value == null || value.Equals(string.Empty) || !zeroIsValue &&
                (value.Equals(0) || value.Equals(0L) || value.Equals(0m)))
            {
                if (!isRequired)
                    return;
                if (allowedKinds.FirstOrDefault(k => Equals(kind, k)) != null)
                    throw AppTrace.Err("Не заполнено поле \"" + valueName + "\"" + VRekvizite(childName) + ".");
            }
            else
            {
                if (allowedKinds.FirstOrDefault(k => Equals(kind, k)) == null)
                    throw AppTrace.Err("Поле \"" + valueName + "\"" + VRekvizite(childName) + " не должно быть заполнено.");
            }
        }

        protected void ValidateChildRequiredAndExistsByKind<TChild>(IEnumerable<TChild> children, string childName,
            bool isRequired,
            object kind, object[] allowedKinds) where TChild : EntityBase
        {
            // Applies the same kind rules to a child list, where children in Deleted state do not
            // count as filling it.
            if (children.FirstOrDefault(ch => ch._State != EntityStateEnum.Deleted) == null)
            {
                if (!isRequired)
                    return;
                if (allowedKinds.FirstOrDefault(k => Equals(kind, k)) != null)
                    throw AppTrace.Err("Не заполнен реквизит \"" + childName + "\".");
            }
            else
            {
                if (allowedKinds.FirstOrDefault(k => Equals(kind, k)) == null)
                    throw AppTrace.Err("Реквизит \"" + childName + "\" не должен быть заполнен.");
            }
        }

        protected void ValidateChildKeys<TChild>(EntityBase owner, TChild child, string childName,
            string pKeyName,
            params string[] ownerRefNames) where TChild : EntityBase
        {
            // A zero or null key gets a fresh sequence value on an Added child. A changed
            // non-Added child whose key field is dirty throws, and any other child is left as it
            // is.
            if (pKeyName != null && Convert.ToInt64(child[pKeyName]) == 0)
            {
                if (child._State == EntityStateEnum.Added)
                    child.SetVal(pKeyName, GetSeq());
                else
                if (child._State != EntityStateEnum.Unchanged && child.IsDirty(pKeyName))
                    throw AppTrace.Err("Не заполнено поле \"Внутренний код\" в реквизите \"" + childName + "\".");
            }

            if (owner != null)
            {
                var ownerRef = owner.Ref;
                // A reference with at most one key uses its own key names, while a composite
                // reference takes its names from the primary key info of its type.
                var ownerPKeyNames =
                    ownerRef.Keys.Length <= 1 ? ownerRef.Keys : 
                        EntitiesFactory.GetPrimaryKeyInfo(ownerRef.GetType()).Select(i => i.Name).ToArray();
                // The counts must match because child fields are paired with owner key fields by
                // position.
                if (ownerRefNames.Length != ownerPKeyNames.Length)
                    throw AppTrace.Err(
                        "Количества проверяемых колонок ссылки на родительский объект в реквизите \"" + childName +
                        "\" и колонок первичного ключа родительского объекта не совпадают.");
                for (int index = 0; index < ownerRefNames.Length; index++)
                {
                    string fieldName = ownerRefNames[index];
                    var value = child[fieldName];
                    // A reference field is empty when it is null, an empty string, or a non-string
                    // that converts to 0. Added children inherit the owner's key value, and any
                    // other child throws.
                    if (value == null || value is string stringValue && string.IsNullOrEmpty(stringValue) ||
                        !(value is string) && Convert.ToInt64(value) == 0)
                    {
                        if (child._State == EntityStateEnum.Added)
                            child.SetVal(fieldName, ownerRef[ownerPKeyNames[index]]);
                        else
                            throw AppTrace.Err(
                                "Не заполнено поле ссылки на родительский объект в реквизите \"" + childName + "\".");
                    }
                }

                // Once the fields are filled, the child's owner reference must point to this
                // owner.
                if (!child.OwnerRef.SameAs(owner))
                    throw AppTrace.Err("Запись в реквизите \"" + childName + "\" ссылается на чужой родительский объект.");
            }
        }

        protected static void SetDefaultVal<T>(T entity, string fieldName,
            Action<T> getDefaultValue, bool isModifiedToo = false)
            where T : EntityBase
        {
            // Defaults apply to Added entities, and to Modified ones only when isModifiedToo is
            // set, and in both cases only when the field is not yet dirty. The non-short-circuit &
            // gives the same result as && here.
            if (entity.IsState(EntityStateEnum.Added) || entity.IsState(EntityStateEnum.Modified) & isModifiedToo)
                if (!entity.IsDirty(fieldName))
                    getDefaultValue(entity);
        }

        protected static void SetDefaultVal<T>(T entity, string fieldName,
            object value, bool isModifiedToo = false) where T : EntityBase
        {
            SetDefaultVal(entity, fieldName, e => e.SetVal(fieldName, value), isModifiedToo);
        }

        protected void SetDefaultVal<T>(T entity, T original, string fieldName,
            Action<T> getDefaultValue, bool isModifiedToo = false) where T : EntityBase
        {
            // Unlike the overloads without an original, a Modified entity gets the default when
            // its field differs from the given original rather than when it is not dirty.
            if (entity.IsState(EntityStateEnum.Added) && !entity.IsDirty(fieldName) ||
                entity.IsState(EntityStateEnum.Modified) & isModifiedToo &&
                IsFieldModified(entity, original, fieldName))
                getDefaultValue(entity);
        }

        protected void SetDefaultVal<T>(T entity, T original, string fieldName,
            object value, bool isModifiedToo = false) where T : EntityBase
        {
            SetDefaultVal(entity, original, fieldName, e => e.SetVal(fieldName, value),
                isModifiedToo);
        }

        /// <summary>
        /// Draws the next value from the sequence map shared through TIL.
        /// </summary>
        protected long GetSeq() => GetSequenceMap().GetSequence();
        
        static bool IsLongProperty<TChild>(string propName)
        {
            // Looks up a public property by name, and a missing property throws rather than being
            // treated as non-long.
            var prop = typeof(TChild).GetProperty(propName);
            if (prop == null)
                throw AppTrace.Err("Не найдено свойство \"{0}\" в типе {1}", propName, typeof(TChild).Name);
            return prop.PropertyType == typeof(long) || prop.PropertyType == typeof(long?);
        }

        protected static void AdjustOrdernumNull<TChild>(IEnumerable<TChild> children,
            string propName)
            where TChild : EntityBase
        {
            if (!children.Any()) return;
            // Deleted children are ignored, and a null or zero number counts as unnumbered. For
            // example, numbers 3, 0, 5, 0 give a max of 5, so the zeros become 6 and 7 in list
            // order.
            var unnumbered =
                children.Where(ch => !ch.IsState(EntityStateEnum.Deleted) &&
                                     Convert.ToInt64(ch[propName]).Equals(0L)).ToArray();
            if (!unnumbered.Any()) return;
            long max = children.Where(ch => !ch.IsState(EntityStateEnum.Deleted)).Select(ch => Convert.ToInt64(ch[propName])).DefaultIfEmpty().Max();
            for (int i = 0; i < unnumbered.Length; i++)
                unnumbered[i].SetVal(propName, IsLongProperty<TChild>(propName) ? (object)(max + i + 1) : Convert.ToInt32(max) + i + 1);
        }

        protected static void AdjustOrdernum1<TChild>(IEnumerable<TChild> children,
            string propName)
            where TChild : EntityBase
        {
            // With no child numbered 1, the lowest-numbered non-deleted child gets 1. With several
            // children numbered 1, all but the first are set to 2.
            var ch = children.Where(ch => !ch.IsState(EntityStateEnum.Deleted) &&
                                          Convert.ToInt64(ch[propName]).Equals(1L)).ToArray();
            if (ch.Length == 0)
            {
                var firstCh = children.Where(ch =>
                        !ch.IsState(EntityStateEnum.Deleted))
                    .OrderBy(ch => Convert.ToInt64(ch[propName])).FirstOrDefault();
                if (firstCh != null)
                    firstCh.SetVal(propName, IsLongProperty<TChild>(propName) ? (object)1L : 1);
            }
            else
            {
                if (ch.Length > 1)
                    for (int i = 1; i < ch.Length; i++)
                        ch[i].SetVal(propName, IsLongProperty<TChild>(propName) ? (object)2L : 2);
            }
        }
        
        protected bool IsModifiedExceptFields(EntityBase entity, params string[] exceptFields)
        {
            // Tests every attribute except child lists ending in "_List", underscore-prefixed keys
            // and the given exceptions.
            var fieldsToTest = entity.GetAttributesDictKeys(false)
                .Where(s => !s.EndsWith("_List", StringComparison.Ordinal) &&
                            !s.StartsWith("_", StringComparison.Ordinal)).Except(exceptFields).ToArray();
            return IsFieldModified(entity, fieldsToTest);
        }
        
        protected bool IsFieldModified(EntityBase entity, params string[] testChange)
        {
            EntityBase original = null;
            // The original is Original itself when the references match, otherwise a matching
            // descendant of Original. Without Original, every listed field counts as modified on a
            // non-Added entity.
            if (Original != null)
            {
                var refa = entity.Ref;
                if (refa.SameAs(Original))
                    original = Original;
                else
                    original = FindInChildren(Original, refa);
            }

            // An Added entity has no stored original, so its dirty flags are tested instead.
            bool added = entity._State == EntityStateEnum.Added;
            foreach (string testFld in testChange)
            {
                if (added)
                {
                    if (entity.IsDirty(testFld))
                        return true;
                }
                else
                {
                    var value = entity[testFld];
                    // A field missing from the original, or an entity without one, counts as modified.
                    if (original == null || !original.TryGetValue(testFld, out var originalValue) || !Equals(value, originalValue))
                        return true;
                }
            }

            return false;
        }

        protected bool IsFieldModified(EntityBase entity, EntityBase origEntity, params string[] testChange)
        {
            bool added = entity._State == EntityStateEnum.Added;
            foreach (string testFld in testChange)
            {
                if (added)
                {
                    if (entity.IsDirty(testFld))
                        return true;
                }
                else
                {
                    var value = entity[testFld];
                    // origEntity must be non-null for non-Added entities, since it is dereferenced
                    // directly.
                    if (!origEntity.TryGetValue(testFld, out var originalValue) || !Equals(value, originalValue))
                        return true;
                }
            }

            return false;
        }

        protected bool IsModifiedExceptFields(EntityBase entity, EntityBase origEntity, params string[] exceptFields)
        {
            var fieldsToTest = entity.GetAttributesDictKeys(false)
                .Where(s => !s.EndsWith("_List", StringComparison.Ordinal) &&
                            !s.StartsWith("_", StringComparison.Ordinal)).Except(exceptFields).ToArray();
            return IsFieldModified(entity, origEntity, fieldsToTest);
        }

        /// <summary>
        /// Both seconds and milliseconds are dropped, so 10:15:42.500 becomes 10:15:00, and the
        /// result has Unspecified kind.
        /// </summary>
        protected static DateTime? TruncateTimeToSeconds(DateTime? origDt)
        {
            if (!origDt.HasValue)
                return null;
            else
            {
                DateTime val = origDt.Value;

                return (new DateTime(val.Year, val.Month, val.Day, val.Hour, val.Minute, 0, 0));
            }
        }

        protected T GetRule<T>(EntityBase ent) where T : SaveRule, new()
        {
            var allRules = TIL.OfType<T>();

            // A null entity matches only the list-wide rule with no ObjectRef. Otherwise the
            // rule's reference is compared with the entity.
            var rules = ent == null
                ? allRules.Where(r => r.ObjectRef == null)
                : allRules.Where(r => r.ObjectRef != null && r.ObjectRef.SameAs(ent));
            var result = rules.FirstOrDefault();

            // Во второй попытке сделанной по правилу ObjectRef, выдавая список заменим
            // ссылку на временного
            if (result == null && ent != null) result = allRules.FirstOrDefault(r =>
                    r.ObjectRef != null && TIL.SequenceMap.GetFixedRef(r.ObjectRef).SameAs(ent));

            if (result == null)
            {
                // The fallback rule is returned without being added to TIL.
                result = new T() { ObjectRef = ent?.Ref };
            }
            return result;
        }

        public virtual string OrderKey => "S" + Entity.Ref;

        public virtual void BeforeSave()
        {
        }

        /// <summary>
        /// Walks the tree in pre-order, so a parent comes before its children. Unchanged entities
        /// are skipped but their children are still visited, and a Deleted entity is yielded
        /// without its children.
        /// </summary>
        protected virtual IEnumerable<EntityBase> EntitiesForSave(EntityBase entity)
        {
            if (entity._State != EntityStateEnum.Unchanged)
                yield return entity;
            if (entity._State == EntityStateEnum.Deleted)
                yield break;
            var listProps = entity.GetAttributesDictKeys(false)
                .Where(key => key.EndsWith("_List", StringComparison.Ordinal));
            foreach (var listName in listProps)
            {
                var propValue = (IList)entity[listName];
                foreach (EntityBase child in propValue)
                    foreach (var ent in EntitiesForSave(child))
                        yield return ent;
            }
        }

        protected IDictionary<string, object> CommandArgsFromEntity(EntityBase ent) =>
            new UpdateArguments(ent);

        public virtual void Save()
        {
            var map = GetSequenceMap();
            
            // Because parents come first, a parent's temporary primary key is fixed before its
            // children's foreign keys are translated through the map.
            foreach (EntityBase entToSave in EntitiesForSave(Entity))
            {
                // Read for each entity, since fixing keys can change it during the loop.
                bool hasTempValues = map.HasTempValues;
                if (hasTempValues && entToSave._State == EntityStateEnum.Added)
                {
                    FixPrimaryKey(entToSave, map);
                }
                if (hasTempValues)
                    FixForeignKeys(entToSave, map);
                ExecuteSaveCommand(entToSave);

                // Runs after the command so that a key generated by the database on insert is read
                // back and recorded in the map.
                if (hasTempValues)
                    FixOutput(entToSave, map); //Для SQLServer

                // Each saved child is registered, and the root is registered once more after the
                // loop even when it was Unchanged.
                EntityHelper.RegisterChanged(entToSave.Ref);
            }

            EntityHelper.RegisterChanged(Entity.Ref);
        }

        /// <summary>
        /// Метод формирует имя команды, собирает аттрибуты, вызывает Head.Execute.
        /// Пример идентификатора : "DocDirection$Added"
        /// </summary>
        /// <param name="ent">Сохраняемая сущность</param>
        protected virtual void ExecuteSaveCommand(EntityBase ent)
        {
            var head = WorkContext.Current.Head;
            string commandId = ent.GetType().Name + "$" + ent._State.ToString();
            var args = CommandArgsFromEntity(ent);
            head.Execute(commandId, args);
        }

        public SequenceMap GetSequenceMap()
        {
            return this.TIL.SequenceMap;
        }

        public virtual void FixPrimaryKey(EntityBase entity, SequenceMap map)
        {
            var pk = EntitiesFactory.GetSequenceInfo(entity);
            // Entities without sequence info keep their key. Identity keys are recorded as waiting
            // for the database value, while other temporary keys are resolved through the named
            // sequence.
            if (pk != null)
            {
                if (pk.UseIdentity)
                {
                    map.TempValueWaitingIdentity = entity[pk.FieldName];
                }
                else
                {
                    if (map.IsTemp(entity[pk.FieldName]))
                        if (pk.SequenceName != null)
                            entity[pk.FieldName] =
                                map.GetOrFix(entity[pk.FieldName],
                                    () => WorkContext.Current.Head.GetSeq(pk.SequenceName));
                        else entity[pk.FieldName] =
                            map.GetOrFix(entity[pk.FieldName],
                                () => { throw AppTrace.Err("Неуказан Sequence для {0}", EntitiesFactory.GetEntityName(entity)); });
                }
            }
        }

        public virtual void FixForeignKeys(EntityBase entity, SequenceMap map)
        {
            var refNames = EntitiesFactory.GetForeignKeys(entity);
            foreach (var refName in refNames)
            {
                // Only foreign key fields that are present and hold a registered temporary value
                // are rewritten.
                if (entity.TryGetValue(refName, out object val) && map.IsTemp(val))
                    entity[refName] = map.GetFixed(val);
            }
        }


        public virtual void FixOutput(EntityBase entity, SequenceMap map)
        {
            // Only acts when FixPrimaryKey marked an identity key as waiting.
            if (map.TempValueWaitingIdentity != null)
            {
                var pkName = EntitiesFactory.GetSequenceInfo(entity).FieldName;
                map.FixIdentity(entity[pkName]);
            }
        }

        public virtual void AfterSave()
        {
        }

        public virtual EventHandler AfterCommit => null;

        protected void RegisterTempId(object tempId)
        {
            GetSequenceMap().Register(tempId);
        }

        /// <summary>
        /// Сохранить ответ в общем хранилище вопросов.
        /// </summary>
        /// <param name="key">Вопрос.</param>
        /// <param name="value">Ответ.</param>
        protected virtual bool RegisterAnswer(string key, bool value)
        {
            return this.TIL.RegisterAnswer(key, value);
        }

        /// <summary>
        /// Получить прежний ответ, если таковой существует, из общего хранилища вопросов.
        /// </summary>
        /// <param name="key">Вопрос.</param>
        /// <param name="result">Ответ.</param>
        /// <returns>Существует ли в общем хранилище вопросов ответ на заданный вопрос.</returns>
        protected virtual bool Known(string key, out bool result)
        {
            return this.TIL.Known(key, out result);
        }

        protected static void DiscardFromList<T>(List<T> list, Func<T, bool> func)
            where T : EntityBase
        {
            // Only the first non-deleted match is handled. An Added entry is removed outright,
            // since it was never stored, while others are marked Deleted so Save emits a delete
            // command for them.
            var entry = list.FirstOrDefault(e =>
                        e._State != EntityStateEnum.Deleted && func(e));
            if (entry != null)
            {
                if (entry._State == EntityStateEnum.Added)
                    list.Remove(entry);
                else
                    entry._State = EntityStateEnum.Deleted;
            }
        }
    }

    public static class ReverseListForeachExtender
    {
        /// <summary>
        /// Аналог функции IList.Where, выполняемый в обратном порядке
        /// </summary>
        public static IEnumerable<T> ReverseWhere<T>(this IList<T> list, Func<T, bool> func)
            where T : EntityBase
        {
            // Iterates lazily by index from the end, so callers can remove the yielded item from
            // the list without disturbing the items still to come.
            var i = list.Count;
            while (i > 0)
            {
                var x = list[--i];
                if (func(x))
                    yield return x;
            }
        }

        /// <summary>
        /// Аналог функции IList.Where, выполняемый в обратном порядке
        /// </summary>
        public static IEnumerable<T> ReverseWhere<T>(this IList<T> list) where T : EntityBase
        {
            var i = list.Count;
            while (i > 0)
                yield return list[--i];
        }
    }
}

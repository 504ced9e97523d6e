using System;
using System.Linq;
using System.Collections.Generic;
using Briraria.Delo.App;
using System.Data;
using System.Linq.Expressions;

namespace Briraria.Delo.Common
{
    /// <summary>
    /// Вспомогательный класс с полезными функциями для изменения состояния сущностей.
    /// </summary>
    public class EntityUpdateHelper
    {
        /// <summary>
        /// Создать пустую сущность указанного типа АИС Дело.
        /// </summary>
        /// <typeparam name="T">Тип создаваемой сущности АИС Дело.</typeparam>
        /// <returns>Созданная сущность</returns>
        public static T CreateEmpty<T>() where T : EntityBase
        {
            return (T)CreateEmpty(typeof(T));
        }

        /// <summary>
        /// Создать пустую сущность указанного типа АИС Дело.
        /// </summary>
        /// <param name="entityType">Тип создаваемой сущности АИС Дело.</param>
        /// <returns>Созданная сущность</returns>
        public static EntityBase CreateEmpty(Type entityType)
        {
            if (!entityType.IsSubclassOf(typeof(EntityBase)))
                throw new ArgumentException("Недопустимый тип.", "entityType");
            // Instance is made through CtorFactory; its state and defaults come from the entity
            // type.
            return CtorFactory.Create<EntityBase>(entityType);
        }

        /// <summary>
        /// Создать пустую сущность указанного типа и добавить её в список
        /// дочерних сущностей в свойстве <paramref name="owner"/> с именем T + "_List".
        /// </summary>
        /// <typeparam name="T">Тип создаваемой сущности АИС Дело.</typeparam>
        /// <param name="owner">Родительский объект.</param>
        /// <returns>Созданная сущность.</returns>
        public static T AppendChild<T>(EntityBase owner) 
            where T : EntityBase
        {
            return (T)AppendChild(owner, typeof(T));
        }

        /// <summary>
        /// Создает пустую сущность указанного типа и добавить её в список
        /// дочерних сущностей в свойстве <paramref name="owner"/>, имя которого определяется по типу сущности.
        /// </summary>
        /// <param name="owner">Родительский объект.</param>
        /// <param name="entityType">Тип создаваемой сущности АИС Дело.</param>
        /// <returns>Созданная сущность.</returns>
        public static EntityBase AppendChild(EntityBase owner, Type entityType)
        {
            if (!entityType.IsSubclassOf(typeof(EntityBase)))
                throw new ArgumentException("Недопустимый тип.", "entityType");
            var entity = CreateEmpty(entityType);
            // The child list property name comes from the entity type, e.g. the type name plus
            // "_List".
            var list = (System.Collections.IList)owner[EntitiesFactory.GetEntityListPropName(entityType)];
            list.Add(entity);
            return entity;
        }

        /// <summary>
        /// Удалить подчиненные объекты по ссылкам.
        /// </summary>
        /// <typeparam name="T">Тип подчиненных</typeparam>
        /// <param name="owner">Владелец подчиненных, в списке которого будет выполняться поиск.</param>
        /// <param name="refs">Ссылки на удаляемые подчиненные объекты.</param>
        public static void DeleteChildren<T>(EntityBase owner, IEnumerable<T> refs)
            where T : EntityBaseRef
        {
            // refs is copied first so a lazy sequence is not re-enumerated while lists are
            // modified.
            foreach (T refa in refs.ToArray())
            {
                var list = (System.Collections.IList)owner[EntitiesFactory.GetEntityListPropName(refa.GetType())];
                foreach (EntityBase child in list)
                {
                    if (refa.SameAs(child))
                    {
                        // Only the first matching child is handled; a new one is removed from the
                        // list, so the loop must break right away to avoid enumerating a changed
                        // list.
                        if (child._State == EntityStateEnum.Added)
                            list.Remove(child);
                        else
                            child._State = EntityStateEnum.Deleted;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Удалить подчиненные объекты по ссылкам.
        /// </summary>
        /// <typeparam name="T">Тип подчиненных</typeparam>
        /// <param name="owner">Владелец подчиненных, в списке которого будет выполняться поиск.</param>
        /// <param name="refs">Ссылки на удаляемые подчиненные объекты.</param>
        public static void DeleteChildren<T>(EntityBase owner, params T[] refs)
            where T : EntityBaseRef
        {
            DeleteChildren(owner, (IEnumerable<T>)refs);
        }

        /// <summary>
        /// Изменить порядок следования сущностей, указанных ссылками.
        /// </summary>
        /// <typeparam name="T">Тип сущностей.</typeparam>
        /// <typeparam name="TRef">Тип ссылок.</typeparam>
        /// <param name="entityList">Список сущностей.</param>
        /// <param name="selRefs">Ссылки на перемещаемые сущности.</param>
        /// <param name="afterNum">Сущность с каким порядковым номером будет перед первой из перемещаемых.
        /// </param>
        /// <param name="getOrder">Делегат, возвращающий поле порядка.</param>
        public static void MoveChildren<T, TRef, TOrder>(IEnumerable<T> entityList,
            IEnumerable<TRef> selRefs, int afterNum, Expression<Func<T, TOrder>> getOrder)
            where T : EntityBase
            where TRef : EntityBaseRef
        {
            // afterNum is a zero-based index into live entities sorted by order, -1 means insert
            // at the start; lower values are ignored.
            if (afterNum < -1)
                return;
            var selEntities = entityList.Join(selRefs, entity => entity.Ref, refa => refa,
                (entity, refa) => entity);
            if (getOrder.Body.NodeType != System.Linq.Expressions.ExpressionType.MemberAccess)
                throw AppTrace.Err(
                    "Параметр-делегат getOrder должен быть простым доступом к полю или свойству сущности.");
            string OrderFieldName = ((MemberExpression)getOrder.Body).Member.Name;
            int selCount = selEntities.Count();
            T[] restEntities = 
                entityList.Where(entity => entity._State != EntityStateEnum.Deleted)
                          .OrderBy(entity => Convert.ToInt32(entity[OrderFieldName])).ToArray();
            //Расталкиваем сущности после, начиная с afterNum+1 на размер вырезанного
            for (int i = afterNum + 1; i < restEntities.Count(); i++)
            {
                T entity = restEntities.ElementAt(i);
                entity.SetVal(OrderFieldName, Convert.ToInt32(entity[OrderFieldName]) + selCount);
            }
            //после вырезания и до вставки индексы сущностей не меняются
            int start =
                afterNum < 0 ? 0 : Convert.ToInt32(restEntities.ElementAt(afterNum)[OrderFieldName]);

            var selEntes =
                selEntities.OrderBy(entity => Convert.ToInt32(entity[OrderFieldName])).ToArray();
            //Вставляем порядки сущностей до размещенных сущностей
            //начиная с start + 1
            for (int i = 0; i < selCount; i++)
            {
                T entity = selEntes.ElementAt(i);
                entity.SetVal(OrderFieldName, start + i + 1);
            }
        }

        /// <summary>
        /// Вычислить порядковый номер для новой сущности, добавляемой в конец.
        /// </summary>
        /// <typeparam name="T">Тип сущности.</typeparam>
        /// <typeparam name="TOrder">Тип вычисляемого порядкового номера.</typeparam>
        /// <param name="entityList">Набор сущностей.</param>
        /// <param name="getOrder">Делегат, возвращающий поле порядка.</param>
        /// <returns>Вычисленный порядковый номер.</returns>
        public static int GetOrdernum<T, TOrder>(IEnumerable<T> entityList, Expression<Func<T, TOrder>> getOrder)
            where T : EntityBase
        {
            if (getOrder.Body.NodeType != System.Linq.Expressions.ExpressionType.MemberAccess)
                throw AppTrace.Err(
                    "Параметр-делегат getOrder должен быть простым доступом к полю или свойству сущности.");
            string OrderFieldName = ((MemberExpression)getOrder.Body).Member.Name;
            // An empty list gives 0, so the first number is 1; numbers from deleted entities are
            // counted too.
            int ordernum = entityList.Select(entity => Convert.ToInt32(entity[OrderFieldName])).DefaultIfEmpty().Max();
            return ordernum + 1;
        }

    }


}

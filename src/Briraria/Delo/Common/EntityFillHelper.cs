/*
 * Fills a list of entities from a data reader that returns one or more result sets. The first set
 * becomes root entities of the configured type. Each later set becomes child entities, attached to
 * their owners inside nested lists. Result set i is described by names[i], a path of list names
 * joined by "__" whose last segment selects the entity type. Each row is mapped column by column
 * into the entity's indexer with a few type conversions, and after loading every root entity's
 * AfterLoad runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;

namespace Briraria.Delo.Common
{
    public class EntityFillHelper
    {
        /// <summary>
        /// Separates nesting levels in a result-set path; "A__B" means B lists inside each item of
        /// the A lists of the roots.
        /// </summary>
        private const string PATH_SEPARATOR = "__";

        private AssemblyName _entitiesAssemblyName;
        private Type _entityType;
        private IList _buffer;

        public static EntityFillHelper Create<T>(List<T> buffer)
        {
            return new EntityFillHelper(buffer, typeof(T));
        }

        public EntityFillHelper(IList buffer, Type entityType)
        {
            _buffer = buffer;
            _entityType = entityType;
            _entitiesAssemblyName = new AssemblyName(_entityType.Assembly.FullName);
        }

        /// <summary>
        /// Replaces the type used for rows of the first result set, so it has effect only when
        /// called before TakeResult.
        /// </summary>
        internal void SetEntityType(Type entityType)
        {
            _entityType = entityType;
        }

        public void TakeResult(DbDataReader reader, string[] names)
        {
            // The buffer must start empty, because every buffered item is searched as a possible
            // owner when children are attached.
            if (_buffer.Count > 0)
                throw AppTrace.Err("Попытка загрузить сущности в не пустой буфер.");
            Load(reader, names);
            // AfterLoad runs only on root entities, and only after all result sets, including
            // children, are attached.
            foreach (EntityBase item in _buffer)
                item.AfterLoad();
            AppTrace.Verbose("Загружены данные: {0}", this);
        }

        /// <summary>
        /// Renders every buffered entity under a single &lt;buffer&gt; element; the verbose trace
        /// after loading receives this object as its argument.
        /// </summary>
        public override string ToString()
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml("<buffer></buffer>");
            foreach (EntityBase item in _buffer)
                item.AppendToXmlElement(doc.DocumentElement);
            return doc.OuterXml;
        }

        private void Load(DbDataReader reader, string[] names)
        {
            // names[0] stands for the first result set and only its position counts; later names
            // are upper-cased before use as paths.
            string[] paths = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
                paths[i] = names[i].ToUpper();
            while (reader.Read())
            {
                EntityBase entity = CreateEntity(reader, _entityType);
                _buffer.Add(entity);
            }
            // resultIndex counts result sets after the first, so three names need exactly three
            // sets. A fourth set gives index 3 and throws; only two sets leave it at 1 and fail
            // the check after the loop.
            int resultIndex = 0;
            while (reader.NextResult())
            {
                resultIndex++;
                if (resultIndex >= paths.Length)
                    throw AppTrace.Err("Команда вернула больше наборов данных, чем ожидалось.");
                string entityName;
                // The entity type comes from the last segment: "A__B" gives B, and a plain "B"
                // also gives B.
                int pathPos = paths[resultIndex].LastIndexOf(PATH_SEPARATOR);
                if (pathPos == -1)
                    entityName = paths[resultIndex];
                else
                    entityName = paths[resultIndex].Substring(pathPos + 2);
                Type entityType = EntitiesFactory.GetEntityType(entityName);
                // Lists are created on all owners before any row is added, so owners without child
                // rows still get an empty list. A nested path expects the lists of its prefix to
                // have been created by an earlier result set.
                CreateCollections(_buffer, paths[resultIndex]);
                while (reader.Read())
                {
                    EntityBase entity = CreateEntity(reader, entityType);
                    // The row goes to the first owner its OwnerRef matches; if no owner matches,
                    // the row is not added anywhere.
                    AddEntity(_buffer, paths[resultIndex], entity);
                }
            }
            if (resultIndex < paths.Length - 1)
                throw AppTrace.Err("Команда вернула меньше наборов данных, чем ожидалось.");
        }

        /// <summary>
        /// Creates an instance of entityType with its parameterless constructor and stores every
        /// column under its upper-cased name, with null for database nulls.
        /// </summary>
        private static EntityBase CreateEntity(DbDataReader rdr, Type entityType)
        {
            EntityBase entity = (EntityBase)Activator.CreateInstance(entityType);
            for (int i = 0; i < rdr.FieldCount; i++)
            {
                string fieldName = rdr.GetName(i).ToUpper();
                if (string.IsNullOrEmpty(fieldName))
                    throw AppTrace.Err("Имя колонки в результате не может быть пустой строкой.");
                Type fieldType = rdr.GetFieldType(i);
                if (!rdr.IsDBNull(i))
                {
                    object val;
                    // string, DateTime, int and byte[] values are kept as read. long becomes
                    // decimal and Int16 becomes int. decimal becomes int when the factory reports
                    // the column as an integer for this entity type. Any other column type throws.
                    if (fieldType == typeof(string)
                        || fieldType == typeof(DateTime)
                        || fieldType == typeof(int)
                        || fieldType == typeof(byte[]))
                        val = rdr.GetValue(i);
                    else if (fieldType == typeof(long))
                        val = Convert.ToDecimal(rdr.GetValue(i));
                    else if (fieldType == typeof(decimal))
                    {
                        if (EntitiesFactory.DecimalIsInt(entityType.FullName, rdr, i))
                            val = Convert.ToInt32(rdr.GetValue(i));
                        else
                            val = Convert.ToDecimal(rdr.GetValue(i));
                    }
                    else if (fieldType == typeof(System.Int16))
                        val = Convert.ToInt32(rdr.GetInt16(i));
                    else
                        throw AppTrace.Err("Не поддерживаемый в системе тип данных. {0}, ({1})", fieldType.FullName, entity.GetType().FullName);
                    entity[fieldName] = val;
                }
                else
                {
                    entity[fieldName] = null;
                }
            }
            return entity;
        }

        /// <summary>
        /// Walks the path one segment at a time. With "A__B", the first call goes into each
        /// entity's A list, and the recursive call creates a B list, of the type the factory gives
        /// for B, on every item in it.
        /// </summary>
        private void CreateCollections(IList collection, string entityPath)
        {
            string[] paths = entityPath.Split(new string[] { PATH_SEPARATOR }, 2, StringSplitOptions.RemoveEmptyEntries);
            string entityPropName = EntitiesFactory.GetEntityListPropName(paths[0]);
            if (paths.Length == 1)
            {
                Type type = EntitiesFactory.GetListType(paths[0]);
                foreach (EntityBase entity in collection)
                    entity[entityPropName] = Activator.CreateInstance(type);
            }
            else
                foreach (EntityBase entity in collection)
                    CreateCollections((IList)entity[entityPropName], paths[1]);
        }

        /// <summary>
        /// Searches depth-first along the path and returns true as soon as the entity is added, so
        /// a row goes to at most one owner; false means no owner in this branch matched.
        /// </summary>
        private bool AddEntity(IList collection, string entityPath, EntityBase entity)
        {
            string[] paths = entityPath.Split(new string[] { PATH_SEPARATOR }, 2, StringSplitOptions.RemoveEmptyEntries);
            string entityPropName = EntitiesFactory.GetEntityListPropName(paths[0]);
            if (paths.Length == 1)
            {
                EntityBaseRef ownerRef = entity.OwnerRef;
                foreach (EntityBase currEntity in collection)
                    if (ownerRef.SameAs(currEntity))
                    {
                        ((IList)currEntity[entityPropName]).Add(entity);
                        return true;
                    }
            }
            else
                foreach (EntityBase currEntity in collection)
                {
                    bool searchResult = AddEntity((IList)currEntity[entityPropName], paths[1], entity);
                    if (searchResult)
                        return true;
                }
            return false;
        }
    }
}

/*
 * Keeps a static registry of entity classes and their database metadata, which can be looked up by
 * entity name or by CLR type. RegisterAll scans an assembly and records each concrete EntityBase
 * subclass together with its matching _Ref and List types. RegisterColums then reads an XML search
 * dictionary and fills in sequences, foreign keys, primary keys and default sort order for
 * entities already registered by name. RegisterCacheRules marks entities as cacheable. Lookups go
 * through GetRecord, so an unregistered name or type throws instead of yielding null, and the
 * registration calls must run in that order.
 */
using Briraria.Delo.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Search.Dictionary;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Reflection;

namespace Briraria.Delo.Common;

public static class EntitiesFactory
{
    /// <summary>
    /// Uses the default case-sensitive string comparer. A later registration under the same name
    /// overwrites the earlier record.
    /// </summary>
    static Dictionary<string, EntityRegistryRecord> _byName = new Dictionary<string, EntityRegistryRecord>();
    /// <summary>
    /// Each record appears here under three keys: the entity type, its _Ref type and its List type,
    /// so any of them resolves to the same record.
    /// </summary>
    static Dictionary<Type, EntityRegistryRecord> _byType = new Dictionary<Type, EntityRegistryRecord>();
    /// <summary>
    /// Keyed by result key plus column name, ignoring case, and the value says whether a numeric
    /// column is read as an integer. Entries are only added, never replaced, so the first answer
    /// stored for a key sticks.
    /// </summary>
    static ConcurrentDictionary<string, bool> _IntFields = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled by RegisterColums under its dicLock and read by Relation to resolve join columns.
    /// </summary>
    static global::Search.Dictionary.Dictionary StaticSearchDictionary = new global::Search.Dictionary.Dictionary();
    static App.CfgValue<int> _EntityCacheMinutes = new App.CfgValue<int>(
        "Briraria:Cache:EntityCacheMinutes", 7200);

    /// <summary>
    /// Shared by both maps. Register sets the names and types, RegisterColums sets the
    /// database-derived fields and RegisterCacheRules sets the expiration.
    /// </summary>
    class EntityRegistryRecord
    {
        /// <summary>
        /// Stays null until RegisterColums finds a sequence column or a single-column primary key.
        /// </summary>
        public SequenceInfo SequenceUse;
        public List<string> ForeignKeyFields = new List<string>();
        public string EntityName { get; set; }
        public string ListName { get; set; }
        public Type EntityType { get; set; }
        public Type RefType { get; set; }
        public Type ListType { get; set; }
        public string DefaultOrderBy { get; set; }
        internal EntityColumn[] PrimaryKey;
        /// <summary>
        /// A non-null value marks the entity as cacheable. GetCacheExpiration decides the lifetime
        /// that is actually used.
        /// </summary>
        public TimeSpan? CacheExpiration { get; set; }
    }
    /// <summary>
    /// Инфо о порядковых номерах
    /// </summary>
    internal class SequenceInfo
    {
        public string FieldName { get; set; }
        public string SequenceName { get; set; }
        public bool UseIdentity
        {
            get
            {
                // This is an exact, case-sensitive match, so any other spelling counts as an
                // ordinary sequence name, and a null name gives false.
                return SequenceName == "identity";
            }
        }
    }
    static bool TryGetRecord(string name, out EntityRegistryRecord record)
    {
        if (!_byName.TryGetValue(name, out record))
        {
            return false;
        }
        else return true;
    }

    static EntityRegistryRecord GetRecord(string name)
    {
        EntityRegistryRecord rec;
        if (!_byName.TryGetValue(name, out rec))
        {
            // AppTrace.Err builds the exception that is thrown, so callers get an error rather
            // than a null record.
            throw AppTrace.Err("Не зарегистрирован тип сущности {0}", name);
        }
        return rec;
    }
    static EntityRegistryRecord GetRecord(Type type)
    {
        EntityRegistryRecord rec;
        if (!_byType.TryGetValue(type, out rec))
        {
            throw AppTrace.Err("Не зарегистрирован тип сущности для типа {0}", type.FullName);
        }
        return rec;
    }
    public static void RegisterDefaultOrderBy(Type type, string orderby)
    {
        var rec = GetRecord(type);
        // RegisterColums overwrites this value, so this call only sticks if it runs after columns
        // are loaded.
        rec.DefaultOrderBy = orderby;
    }
    public static Type GetEntityType(string name)
    {
        return GetRecord(name).EntityType;
    }
    public static bool TryGetEntityType(string name, out Type type)
    {
        // Non-throwing counterpart of GetEntityType(string), backed by the same name map.
        if (!TryGetRecord(name, out var rec))
        {
            type = null;
            return false;
        }
        {
            type = rec.EntityType;
            return true;
        }
    }
    internal static bool HasRecord(string name)
    {
        return _byName.ContainsKey(name);
    }
    public static Type GetRefType(string name)
    {
        return GetRecord(name).RefType;
    }
    public static Type GetListType(string name)
    {
        return GetRecord(name).ListType;
    }
    internal static Type GetEntityType(Type type)
    {
        return GetRecord(type).EntityType;
    }
    public static Type GetRefType(Type type)
    {
        return GetRecord(type).RefType;
    }
    internal static Type GetListType(Type type)
    {
        return GetRecord(type).ListType;
    }
    public static string GetEntityName(Type type)
    {
        return GetRecord(type).EntityName;
    }
    public static string GetEntityName(EntityBase entity)
    {
        return GetEntityName(entity.GetType());
    }
    internal static string GetEntityName(EntityBaseRef refa)
    {
        return GetEntityName(refa.GetType());
    }
    internal static string GetEntityListPropName(string name)
    {
        return GetRecord(name).ListName;
    }
    internal static string GetEntityListPropName(Type type)
    {
        return GetRecord(type).ListName;
    }
    internal static string GetEntityListPropName(EntityBase entity)
    {
        return GetEntityListPropName(entity.GetType());
    }
    static void Register(Type entityType)
    {
        var entRecord = new EntityRegistryRecord();
        // Every "_Entity" occurrence is removed, so Order_Entity becomes Order, its list property
        // becomes Order_List, and its ref class is expected as Order_Ref in the same namespace and
        // assembly.
        entRecord.EntityName = entityType.Name.Replace("_Entity", "");
        entRecord.ListName = entRecord.EntityName + "_List";
        entRecord.EntityType = entityType;
        CtorFactory.RegCtorOnStartup(entityType);
        // важно нейминг при котором классы ссылок лежат совместно с классами сущностей
        string refClassName = entityType.Namespace + "." + entRecord.EntityName + "_Ref, " + entityType.Assembly.FullName;
        entRecord.RefType = Type.GetType(refClassName);
        CtorFactory.RegCtorOnStartup(entRecord.RefType);
        // Builds the assembly-qualified name of the closed generic List of the entity type, for
        // example List<Order_Entity>, so that Type.GetType can resolve it.
        entRecord.ListType = Type.GetType($"System.Collections.Generic.List`1[[{entityType.Namespace}.{entityType.Name}, {entityType.Assembly.FullName}]], {typeof(List<>).Assembly.FullName}");
        CtorFactory.RegCtorOnStartup(entRecord.ListType);
        EAD.Register(entRecord.EntityType);
        //регистрация в лекической базе
        _byName[entRecord.EntityName] = entRecord;
        _byType[entRecord.EntityType] = entRecord;
        _byType[entRecord.RefType] = entRecord;
        _byType[entRecord.ListType] = entRecord;
    }
    public static void RegisterAll(Assembly asmb)
    {
        // Only public, non-abstract types that derive from EntityBase, directly or indirectly, are
        // registered.
        foreach (var entityType in asmb.GetExportedTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(EntityBase))))
        {
            Register(entityType);
        }
    }
    [Obsolete("Переход на long")]
    internal static bool DecimalIsInt(string resultKey, DbDataReader rdr, int ordinal)
    {
        var columnName = rdr.GetName(ordinal);
        var key = resultKey + columnName;
        // The cache is read only when a result key is given. With an empty key the schema is
        // queried every time, although the result is still stored under the bare column name.
        if (!string.IsNullOrEmpty(resultKey))
        {
            bool val;
            if (_IntFields.TryGetValue(key, out val))
            {
                return val;
            }
        }
        //строка для одного из полей свойств
        var dataRows = rdr.GetSchemaTable().Select($"ColumnName = '{columnName.Replace("'", "''")}'");
        if (dataRows.Length == 0)
        {
            throw AppTrace.Err($"Не найдено описание типа данных для колонки '{columnName}'");
        }
        var typeRow = dataRows[0];
        var scale = typeRow["NumericScale"];
        var precision = typeRow["NumericPrecision"];
        // Scale 0 with precision up to 10 counts as an integer, so NUMBER(10,0) gives true while
        // NUMBER(12,0) or NUMBER(10,2) give false. Missing or DBNull metadata gives false.
        var isInt = scale != null && precision != null
            && scale != DBNull.Value
            && precision != DBNull.Value
            && ((Convert.ToInt32(scale) == 0 && Convert.ToInt32(precision) <= 10)
            || ((Convert.ToInt32(scale) == 127 && Convert.ToInt32(precision) == 38)));//oracle numbers without scale
        // TryAdd keeps any earlier value, including one set by RegisterIntField or
        // RegisterDecimalField.
        _IntFields.TryAdd(key, isInt);
        return isInt;
    }
    /// <summary>
    /// Костыль под переход NUMBER -> long
    /// </summary>
    public static void RegisterIntField(string resultKey, string fieldName)
    {
        // Pre-seeds the DecimalIsInt cache. It only takes effect if it runs before that key is
        // first stored, because existing entries are never replaced.
        _IntFields.TryAdd(resultKey + fieldName, true);
    }
    /// <summary>
    /// Костыль под переход NUMBER -> long
    /// </summary>
    public static void RegisterDecimalField(string resultKey, string fieldName)
    {
        // Forces the decimal answer. Whichever of this method and RegisterIntField runs first for
        // a key wins.
        _IntFields.TryAdd(resultKey + fieldName, false);
    }
    internal static SequenceInfo GetSequenceInfo(EntityBase entity)
    {
        return GetSequenceInfo(entity.GetType());
    }
    internal static SequenceInfo GetSequenceInfo(Type type)
    {
        return GetRecord(type).SequenceUse;
    }
    internal static IEnumerable<string> GetForeignKeys(EntityBase entity)
    {
        // This is an iterator, so the error for an unknown type is raised on the first
        // enumeration, not when the method is called.
        foreach (var fk in GetRecord(entity.GetType()).ForeignKeyFields)
        {
            yield return fk;
        }
    }

    internal static EntityColumn[] GetPrimaryKeyInfo(Type type)
    {
        return GetRecord(type).PrimaryKey;
    }

    internal static string GetDefaultOrderBy(Type type)
    {
        return GetRecord(type).DefaultOrderBy;
    }
    public static void RegisterColums(Assembly fromAssembly, string resourceName = "")
    {
        var executingAssemblyName = fromAssembly.GetName().Name;

        // The resource name is the assembly name followed by the given name, so assembly Foo with
        // resource Dict.xml gives Foo.Dict.xml.
        var fullResourceName = $"{executingAssemblyName}.{resourceName}";

        using (Stream stream = fromAssembly.GetManifestResourceStream(fullResourceName))
        {
            if (stream == null)
                throw AppTrace.Err($"Не найден ресурс '{fullResourceName}'.");

            RegisterColums(stream);
        }
    }
    public static void RegisterColums(System.IO.Stream stm)
    {
        // Holding the lock for the load and the pass over entities serializes concurrent calls to
        // this method.
        lock (StaticSearchDictionary.dicLock)
        {
            StaticSearchDictionary.LoadAll(new[] { Briraria.Delo.Utils.Xml.XmlSerializationHelper
                .DeserializeFromStream<Briraria.Delo.SearchEngine.Dictionary.Xml.DictionaryElem>(stm) });
            // Walks every entity the dictionary holds after loading. Names that Register never
            // recorded are skipped, so RegisterAll must run first.
            foreach (var sen in StaticSearchDictionary.Entities.Values)
            {
                if (!_byName.TryGetValue(sen.Name, out var ecr))
                {
                    continue;
                }
                foreach (var col in sen.EntityColumns.Values)
                {
                    // When several columns declare a sequence, the last one enumerated wins.
                    if (col.Sequence != null)
                    {
                        ecr.SequenceUse = new SequenceInfo { FieldName = col.Name, SequenceName = col.Sequence };
                    }
                }
                // For a single-column key the fallback has no sequence name, so UseIdentity is
                // false. A composite key leaves SequenceUse null.
                if (ecr.SequenceUse == null && sen.PrimaryKey.Count == 1)
                {
                    ecr.SequenceUse = new SequenceInfo { FieldName = sen.PrimaryKey[0].Name };
                }
                foreach (var rel in sen.Relations.Values)
                {
                    // Only the first join condition's source column is recorded. Names already in
                    // the list are not added again, so repeated loads do not duplicate them.
                    var fk = rel.JoinConditions[0].SourceColumn;
                    if (!ecr.ForeignKeyFields.Contains(fk.Name))
                    {
                        ecr.ForeignKeyFields.Add(fk.Name);
                    }
                }
                ecr.PrimaryKey = new EntityColumn[sen.PrimaryKey.Count];
                sen.PrimaryKey.CopyTo(ecr.PrimaryKey, 0);
                // The sort order prefers ORDERNUM, then WEIGHT, and otherwise joins the primary
                // key columns with |. For example, key (DOC_ID, VER) gives DOC_ID|VER, and an
                // empty key gives an empty string.
                if (sen.EntityColumns.ContainsKey("ORDERNUM"))
                {
                    ecr.DefaultOrderBy = "ORDERNUM";
                }
                else if (sen.EntityColumns.ContainsKey("WEIGHT"))
                {
                    ecr.DefaultOrderBy = "WEIGHT";
                }
                else
                {
                    ecr.DefaultOrderBy = "";
                    foreach (var pk in ecr.PrimaryKey)
                    {
                        if (!string.IsNullOrEmpty(ecr.DefaultOrderBy))
                        {
                            ecr.DefaultOrderBy += "|";
                        }
                        ecr.DefaultOrderBy += pk.Name;
                    }
                }
            }
        }
    }

    public static void RegisterCacheRules(string rules)
    {
        // A value configured under Briraria:EntityCache takes precedence, and the argument is only
        // the fallback.
        rules = Abstractions.DI.StaticServiceProvider.GetService<IConfiguration>().GetSection("Briraria").GetValue("EntityCache", rules);
        if (string.IsNullOrEmpty(rules))
            return;
        // Rules are separated by semicolons and each has the form seconds:Name1,Name2, after line
        // breaks and $ signs are dropped. For example, "60:A,B;300:C" gives A and B 60 seconds and
        // C 300 seconds.
        rules = rules.Replace("\r\n", "").Replace("$", "").Trim();
        foreach (var rule in rules.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = rule.Split(':');
            // A non-numeric seconds value makes int.Parse throw, a rule without a colon fails on
            // parts[1], and an unregistered name throws in GetRecord.
            var ttl = TimeSpan.FromSeconds(int.Parse(parts[0]));
            var types = parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var type in types)
            {
                GetRecord(type).CacheExpiration = ttl;
            }
        }
    }

    public static string GetCacheRules()
    {
        // Emits one rule per cacheable entity in _byName order, so the example input above comes
        // back as 60:A;60:B;300:C.
        return string.Join(";", _byName.Values.Where(r => r.CacheExpiration != null)
            .Select(r => $"{r.CacheExpiration.Value.TotalSeconds}:{r.EntityName}"));
    }

    internal static TimeSpan? GetCacheExpiration(Type type)
    {
        var rec = GetRecord(type);
        if (rec.CacheExpiration == null)
            return null;
        // A per-entity value only enables caching. The returned lifetime always comes from
        // Briraria:Cache:EntityCacheMinutes, which defaults to 7200 minutes.
        return TimeSpan.FromMinutes(_EntityCacheMinutes.GetValue());
    }
    internal static bool Cachable(Type et)
    {
        // Returns true whenever a cache rule named the entity, whatever its seconds value.
        return GetRecord(et).CacheExpiration.HasValue;
    }
    internal static bool Cachable(string tableName)
    {
        return GetRecord(tableName).CacheExpiration.HasValue;
    }
    internal static Relation Relation(string entname, string relname)
    {
        Entity ent;
        Relation rel = null;
        // Returns null when the entity is not in the search dictionary, which happens when
        // RegisterColums has not loaded it.
        if (!StaticSearchDictionary.Entities.TryGetValue(entname, out ent))
            return null;
        if (ent.Relations.TryGetValue(relname, out rel))
            return rel;
        // A list property name such as Doc_List falls back to the relation Doc. Replace removes
        // every "_List" occurrence, not only a trailing one.
        relname = relname.Replace("_List", "");
        if (ent.Relations.TryGetValue(relname, out rel))
            return rel;

        return null;
    }
    public static string FKfield(string entname, string relname)
    {
        var rel = Relation(entname, relname);
        if (rel == null)
        {
            // With no known relation the column parts stay empty, as in A.=B.; otherwise the
            // result looks like A.B_ID=B.ID, taken from the first join condition.
            return $"{entname}.={relname}.";
        }
        else
        {
            return $"{entname}.{rel.JoinConditions[0].SourceColumn.Name}={relname}.{rel.JoinConditions[0].TargetColumn.Name}";
        }
    }
    /// <summary>
    /// Существует ли тип насхледника от EntityBase с таким же именем.
    /// </summary>
    /// <param name="entityType">Тип сущности.</param>
    public static bool IsChildEntity(Type entityType)
    {
        var tritType = TRITFactory.GetTritType(entityType);
        // Returns true exactly when TRITFactory returns no type for the entity.
        return tritType == null;
    }
    /// <summary>
    /// Выдает полный список имен колонок. Обычный GetTabColumn не работает через шлюз DAF
    /// </summary>
    /// <param name="et"></param>
    public static IEnumerable<string> DfaColumns(Type et)
    {
        // Reads the "default" dictionary from CriteriesManager rather than this registry's own
        // search dictionary. The entity is looked up by its registered name, so an unregistered
        // type throws in GetRecord first.
        var d = SearchEngine.Dictionary.CriteriesManager.GetDictionary("default");
        var e = d.Entities[GetEntityName(et)];
        return e.EntityColumns.Keys;
    }
}

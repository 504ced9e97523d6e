/*
 * Collects entity metadata by reflection. A registrator scans an assembly for entity types,
 * chooses each entity's primary-key, primitive and relation properties, and pairs helper methods
 * with the types they serve. Subclasses can override any of these steps, and can also supply
 * service-operation stubs and extra JSON fill callbacks. Registrators are kept in one static list,
 * at most one per runtime class. Primitive-property selection calls the primary-key logic first,
 * so overriding that logic also changes which properties count as primitive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Briraria.Delo.Common;

namespace Briraria.Delo.Model
{
  public class MetadataRegistrator
  {
    /// <summary>
    /// Matching is by exact type, so only the nullable forms listed here are accepted, while
    /// nullable enums are handled separately.
    /// </summary>
    static Type[] primitives = new Type[] { typeof(string), typeof(long), typeof(long?), typeof(int), typeof(int?), typeof(DateTime), typeof(DateTime?), typeof(decimal), typeof(decimal?), typeof(byte[]), typeof(bool) };

    /// <summary>
    /// GetType returns the runtime type, so by default a subclass scans its own assembly rather
    /// than this one.
    /// </summary>
    public virtual Assembly ByAssembly => GetType().Assembly;

    /// <summary>
    /// /// Перечень типов сущностей для создания метаданных. Вернуть пустой перечень чтобы получить метаданные только C# кода
    /// </summary> 
    public virtual IEnumerable<Type> EntitiesForRegistration()
    {
      // A type must both end in "_Entity" and derive from EntityBase; a name match alone is not
      // enough.
      return ByAssembly.GetTypes().Where(t => t.Name.EndsWith("_Entity") && typeof(EntityBase).IsAssignableFrom(t));
    }

    /// <summary>
    /// Интеллектуальное определение первичного ключа сущности
    /// </summary>
    public virtual PropertyInfo[] PrimaryKeyProperties(Type entytyTYpe)
    {
      // Candidates come from the type returned by EntitiesFactory.GetRefType, which may differ
      // from the entity type itself.
      var pkps = EntitiesFactory.GetRefType(entytyTYpe).GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.PropertyType == typeof(long) || p.PropertyType == typeof(int) || p.PropertyType == typeof(string) || p.PropertyType == typeof(DateTime)).ToArray();

      // If there are no candidates, the first long, int or string property of the entity itself is
      // used, and DateTime is not accepted here.
      if (pkps.Length == 0)
        pkps = entytyTYpe.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.PropertyType == typeof(long) || p.PropertyType == typeof(int) || p.PropertyType == typeof(string)).Take(1).ToArray();

      // When there are several candidates, the entity's own CompositePrimaryKey property wins if
      // exactly one exists. For example, candidates Id and Code plus a CompositePrimaryKey
      // property yield just CompositePrimaryKey; without it, both Id and Code are returned.
      if (pkps.Length > 1)
      {
        var pKey = entytyTYpe.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.Name == "CompositePrimaryKey").ToArray();

        if (pKey.Length == 1)
          return pKey;
      }

      return pkps;
    }

    /// <summary>
    /// Выбификация 8пп свойств для создания метаданных, фильтрация пп свойств
    /// </summary>
    public virtual IEnumerable<PropertyInfo> PrimitiveProperties(Type entityType)
    {
      var pkProps = PrimaryKeyProperties(entityType);

      // Key properties are excluded by name, not by PropertyInfo identity, so a key found on the
      // reference type also removes the same-named property here.
      return entityType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(pd => !pkProps.Any(pkp => pkp.Name == pd.Name)).Where(pd => pd.PropertyType != typeof(EntityStateEnum)).Where(pd => IsPrimitivePropertiType(pd.PropertyType));
    }

    /// <summary>
    /// Наполнение хелпера, когда нужно в метаданных указать что пп свойство пииностное
    /// </summary>
    /// <param name="propertyType"></param>
    public virtual bool IsPrimitivePropertiType(Type propertyType)
    {
      // For example, int? is found in the list and DayOfWeek? passes through IsNullableEnum, while
      // bool? fails all three tests.
      return primitives.Contains(propertyType) || propertyType.IsEnum || IsNullableEnum(propertyType);
    }

    /// <summary>
    /// Нужно ли при сборке метаданных указывать что связное свойство пажно (при построении рест запросов)
    /// </summary>
    public static bool IsNullableEnum(Type type)
    {
      // Nullable<DayOfWeek> yields true, and int? yields false because its type argument is not an
      // enum.
      return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>) && type.GetGenericArguments().Count() == 1 && type.GetGenericArguments()[0].IsEnum;
    }

    /// <summary>
    /// Интеллектуальный анализ свойств на предмет того что бы информировать платформу о связных типах, при построении строки запроса
    /// </summary>
    public virtual IEnumerable<PropertyInfo> RelationProperties(Type entityType)
    {
      // Relations are recognised only by the "_List" name suffix, whatever the property's type.
      return entityType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(pd => pd.Name.EndsWith("_List"));
    }

    public virtual IEnumerable<KeyValuePair<Type, MethodInfo>> GetEntityTypeMethods()
    {
      // The entity name is the helper name with "_Helper" removed, so Order_Helper maps to the
      // entity Order.
      foreach (var th in ByAssembly.GetTypes().Where(t => t.Name.EndsWith("_Helper")))
      {
        foreach (var m in th.GetMethods())
        {
          switch (m.Name)
          {
            case "CreateHelper":
            case "AppendUserCanViewCritery":
            case "CanView":
              // An unregistered entity is skipped with a warning instead of failing the
              // enumeration.
              if (EntitiesFactory.HasRecord(th.Name.Replace("_Helper", "")))
                yield return new KeyValuePair<Type, MethodInfo>(EntitiesFactory.GetEntityType(th.Name.Replace("_Helper", "")), m);
              else
                AppTrace.Warn("Не зарегистрирована сущность для хелпера {0}", th.Name);
              break;
            case "AddChild":
              // AddChild is keyed by the type of its first parameter, not by the helper's name, so
              // no registration check applies.
              yield return new KeyValuePair<Type, MethodInfo>(m.GetParameters()[0].ParameterType, m);
              break;

            default:
              break;
          }
        }
      }
    }

    /// <summary>
    /// Для реализации WCF сервисов можно уже полностью метаданные представить заглушками. Это поможет избежать необходимых генераций. После холодного запуска приложения метод GetServiceOperations вернет пустой перечень 
    /// </summary>
    public virtual IEnumerable<ServiceOperationStub> GetServiceOperations()
    {
      // Empty by default; subclasses override this to supply stubs.
      yield break;
    }

    public virtual IEnumerable<MoreJsonImplementor> GetMoreJsonFills()
    {
      yield break;
    }
  }

  public static class MetaDataRegistrators
  {
    static internal List<MetadataRegistrator> _registrators = new List<MetadataRegistrator>();

    public static void AddMetadataRegistrator(MetadataRegistrator registrator)
    {
      // Duplicates are judged by runtime class, so a second instance of the same class is silently
      // ignored.
      if (!_registrators.Any(r => r.GetType() == registrator.GetType()))
        _registrators.Add(registrator);
    }

    public static MetadataRegistrator[] Registrators()
    {
      // Returns a copy, so callers cannot change the shared list.
      return _registrators.ToArray();
    }
  }

  public class MoreJsonImplementor
  {
    public string Name { get; private set; }

    public Type ExtendedType { get; private set; }

    public Action<RequestContextBase, EntityBase, object> Fill { get; protected set; }

    public MoreJsonImplementor(string name, Action<RequestContextBase, EntityBase, object> fill, Type entType = null)
    {
      Name = name;
      // A null type means the filler applies to every entity.
      ExtendedType = entType ?? typeof(EntityBase);
      Fill = fill;
    }

  }

  public class MoreJsonImlementor<T> : MoreJsonImplementor where T : EntityBase
  {
    /// <summary>
    /// The typed callback is wrapped in a cast, so an entity that is not a T raises
    /// InvalidCastException when Fill runs.
    /// </summary>
    public MoreJsonImlementor(string name, Action<RequestContextBase, T, object> fill) : base(name, (c, ent, data) =>
    {
      fill(c, (T)ent, data);
    }, typeof(T))
    {
    }
  }

  public class ServiceOperationStub
  {
    public Func<RequestContextBase, object[], object> Fire { get; private set; }

    public string Name { get; private set; }

    public string Method { get; set; }

    public bool DirectValue { get; set; }

    public Type ReturnType { get; private set; }

    public KeyValuePair<string, Type>[] Parameters { get; private set; }

    public ServiceOperationStub(string name, Type returnType, Func<RequestContextBase, object[], object> fire, params KeyValuePair<string, Type>[] parameters)
    {
      Name = name;
      ReturnType = returnType;
      Parameters = parameters;
      Fire = fire;

      // String results are flagged as direct values, and every stub starts as a GET operation.
      DirectValue = returnType == typeof(string);
      Method = "GET";
    }

  }
}

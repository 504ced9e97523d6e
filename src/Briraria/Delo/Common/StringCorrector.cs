using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Briraria.Delo.Common
{
  /// <summary>
  /// Deep-copies object graphs by reflection, stripping control characters from every string so the
  /// copy can be serialized.
  /// </summary>
  static class StringCorrector
  {
    /// <summary>
    /// The copies made so far in the outer call, so an object reached again, e.g. through a back
    /// reference to its parent, gets its existing copy.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<object, object> _clones;

    public static object Clone4Serializing(object source, int indent = 0)
    {
      if (_clones != null) return CloneAny(source);
      _clones = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
      try
      {
        return CloneAny(source);
      }
      finally
      {
        _clones = null;
      }
    }

    /// <summary>
    /// Creates the same list type through its parameterless constructor, so the list type must have
    /// one (an array is created with the same length); each item is cloned in turn.
    /// </summary>
    private static IList CloneList(IList sourceList, int indent = 0)
    {
      var t = sourceList.GetType();

      var target = t.IsArray ? Array.CreateInstance(t.GetElementType(), sourceList.Count) : (IList) Activator.CreateInstance(t);
      _clones[sourceList] = target;
      int i = 0;
      foreach (var source in sourceList)
      {
        var item = Clone4Serializing(source, indent);
        if (t.IsArray) target[i++] = item;
        else target.Add(item);
      }

      return target;
    }

    private static object CloneAny(object source)
    {
      if (source == null) return source;
      if (_clones.TryGetValue(source, out var copy)) return copy;
      var t = source.GetType();
      if (t == typeof(string)) return CorrectString(source as string);
      // Value types are returned as they are, since assigning them already copies them.
      if (!t.IsClass) return source;
      if (t.IsClass)
      {
        var sourceAsList = source as IList;
        if (sourceAsList != null)
          return CloneList(sourceAsList);
        var sourceAsDictionary = source as IDictionary;
        if (sourceAsDictionary != null)
          return CloneDictionary(sourceAsDictionary);
        // Other collections have no common way to be filled, so they are kept as they are.
        if (source is IEnumerable) return source;
      }

      if (t.IsClass) return CloneObject(source);

      return source;
    }

    /// <summary>
    /// Like CloneList; the values are cloned, the keys are kept as they are.
    /// </summary>
    private static IDictionary CloneDictionary(IDictionary sourceDictionary)
    {
      var target = (IDictionary) Activator.CreateInstance(sourceDictionary.GetType());
      _clones[sourceDictionary] = target;
      foreach (DictionaryEntry entry in sourceDictionary)
        target.Add(entry.Key, CloneAny(entry.Value));

      return target;
    }

    private static object CloneObject(object source)
    {
      var t = source.GetType();
      // The type needs a public parameterless constructor, otherwise this throws.
      var target = Activator.CreateInstance(t);
      _clones[source] = target;

      var props = t.GetProperties(BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.Public)
          .Where(x => x.CanRead && x.CanWrite)
          .ToList();
      foreach (var propInfo in props)
      {
        // A getter that throws leaves the value null, so that property is simply not copied.
        object value = null;
        try
        {
          value = propInfo.GetValue(source);
        }
        catch
        {
        }

        if (value != null)
        {
          // Array elements are cloned into a copy of the source's array, which the target receives.
          if (propInfo.PropertyType.IsArray)
          {
            var array = (Array) ((Array) value).Clone();
            for (int i = 0; i < array.Length; i++) array.SetValue(CloneAny(array.GetValue(i)), i);
            propInfo.SetValue(target, array);
          }
          else
          {
            value = CloneAny(value);
            propInfo.SetValue(target, value);
          }
        }
      }

      var fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public);
      foreach (var field in fields)
      {
        object value = null;
        try
        {
          value = field.GetValue(source);
        }
        catch
        {
        }

        if (value != null)
        {
          value = CloneAny(value);
          field.SetValue(target, value);
        }
      }

      return target;
    }

    private static string CorrectString(string source)
    {
      if (string.IsNullOrEmpty(source)) return source;

      var allowed = source.Where(x => CheckChar(x)).ToArray();

      var result = new string(allowed);
      result = result.Trim();


      return result;
    }

    private static bool CheckChar(char c)
    {
      var value = (int) c;
      return value > 31 || value == 13 || value == 10;
    }
  }
}

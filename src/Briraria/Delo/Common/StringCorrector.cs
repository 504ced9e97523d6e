using System;
using System.Collections;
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
    public static object Clone4Serializing(object source, int indent = 0)
    {
      return CloneAny(source);
    }

    /// <summary>
    /// Creates the same list type through its parameterless constructor, so the list type must have
    /// one; each item is cloned in turn.
    /// </summary>
    private static IList CloneList(IList sourceList, int indent = 0)
    {
      var t = sourceList.GetType();

      var target = (IList) Activator.CreateInstance(t);
      foreach (var source in sourceList)
      {
        var item = Clone4Serializing(source, indent);
        target.Add(item);
      }

      return target;
    }

    private static object CloneAny(object source)
    {
      if (source == null) return source;
      var t = source.GetType();
      if (t == typeof(string)) return CorrectString(source as string);
      // Value types are returned as they are, since assigning them already copies them.
      if (!t.IsClass) return source;
      if (t.IsClass)
      {
        var sourceAsList = source as IList;
        if (sourceAsList != null)
          return CloneList(sourceAsList);
      }

      if (t.IsClass) return CloneObject(source);

      return source;
    }

    private static object CloneObject(object source)
    {
      var t = source.GetType();
      // The type needs a public parameterless constructor, otherwise this throws.
      var target = Activator.CreateInstance(t);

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
          // Array elements are cloned in place inside the source's own array, and the target
          // receives that same array instance.
          if (propInfo.PropertyType.IsArray)
          {
            var array = (object[]) value;
            for (int i = 0; i < array.Length; i++) array[i] = CloneAny(array[i]);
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

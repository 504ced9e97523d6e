using System;

namespace System.Web.Script.Serialization
{
  /// <summary>
  /// Специальный атрибут для игнорирования атрибутов дата контракта в сериализуемых классах
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
#if !UNITTEST
    public
#endif
    sealed class ScriptIgnoreAttribute : Attribute { }
}

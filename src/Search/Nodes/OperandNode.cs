/*
 * Base class for leaf nodes that carry one value. It includes a factory that builds any subclass
 * by reflection through that subclass's single-object constructor.
 */
using Search.Intf;
using System.Reflection;
using System;

namespace Search.Nodes
{
  /// <summary>
  /// Данный класс описывает операнд
  /// </summary>
  internal abstract class OperandNode : Node
  {
    protected object _value;

    /// <summary>
    /// Инициализация
    /// </summary>
    public OperandNode()
      : base(NodeType.Operand)
    { }

    /// <summary>
    /// Инициализация
    /// </summary>
    public OperandNode(object value)
      : this()
    {
      _value = value;
    }

    /// <summary>
    /// Выбор или задание значения
    /// </summary>
    public object Value
    {
      get { return _value; }
      set { _value = value; }
    }

    /// <summary>
    /// Создание экземпляра
    /// </summary>
    public static OperandNode CreateInstance(Type instanceType, object value)
    {
      if (instanceType == null)
      {
        throw new ArgumentNullException("instanceType");
      }
      // IsSubclassOf is false for OperandNode itself, so the abstract base is refused along with
      // unrelated types.
      if (!instanceType.IsSubclassOf(typeof(OperandNode)))
      {
        throw new ArgumentException(string.Format("Cannot create OperandNode. Parameter {0} is invalid", instanceType.Name), "instanceType");
      }

      // The lookup wants a constructor, public or not, that takes exactly one object parameter.
      // ColumnNode and PseudoColumnNode declare no such constructor, so for them the method
      // returns null instead of throwing.
      ConstructorInfo ci = instanceType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(object) }, null);
      if (ci == null) { return null; }

      return ci.Invoke(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { value }, System.Globalization.CultureInfo.InvariantCulture) as OperandNode;
    }
  }
}

using System;
using Search.Intf;

namespace Search.Nodes
{
  /// <summary>
  /// Данный класс описывает литерал
  /// </summary>
  internal class ValueNode : OperandNode
  {
    /// <summary>
    /// Инициализация
    /// </summary>
    public ValueNode()
    { }

    /// <summary>
    /// Инициализация
    /// </summary>
    public ValueNode(object value)
      : base(value)
    { }

    /// <summary>
    /// Клониролвание
    /// </summary>
    public override Node CloneNode(string branch, bool deepCopy)
    {
      var xn = base.CloneNode(branch, deepCopy) as ValueNode;
      // The value is copied by reference, so a mutable value is shared between the original and
      // the clone.
      xn._value = _value;
      return xn;
    }

    /// <summary>
    /// Декорирование
    /// </summary>
    public override string Decorate(IDecorator decorator)
    {
      if (decorator == null)
      {
        throw new ArgumentNullException("decorator");
      }
      return decorator.DecoreValue(_value);
    }
  }

  /// <summary>
  /// Данный класс описывает текст
  /// </summary>
  internal class ValueTextNode : ValueNode
  {
    /// <summary>
    /// Инициализация
    /// </summary>
    public ValueTextNode()
    { }

    /// <summary>
    /// Инициализация
    /// </summary>
    public ValueTextNode(object value)
      : base(value)
    { }

    /// <summary>
    /// Декорирование
    /// </summary>
    public override string Decorate(IDecorator decorator)
    {
      if (decorator == null)
      {
        throw new ArgumentNullException("decorator");
      }
      return decorator.DecoreTextValue(_value);
    }
  }

  /// <summary>
  /// Данный класс описывает параметр
  /// </summary>
  internal class ParameterNode : ValueNode
  {
    /// <summary>
    /// Инициализация
    /// </summary>
    public ParameterNode()
    { }

    /// <summary>
    /// Инициализация
    /// </summary>
    public ParameterNode(object value)
      : base(value)
    { }

    /// <summary>
    /// Декорирование
    /// </summary>
    public override string Decorate(IDecorator decorator)
    {
      if (decorator == null)
      {
        throw new ArgumentNullException("decorator");
      }
      return decorator.DecoreParameter(_value);
    }
  }

  /// <summary>
  /// Данный класс описывает колонку
  /// </summary>
  internal class ColumnNode : ValueNode
  {
    private bool _quoted;
    private int _columnPosition;

    /// <summary>
    /// Инициализация
    /// </summary>
    public ColumnNode()
    { }

    /// <summary>
    /// Инициализация
    /// </summary>
    public ColumnNode(bool quoted)
    {
      _quoted = quoted;
    }

    /// <summary>
    /// Инициализация
    /// </summary>
    public ColumnNode(bool quoted, params string[] value)
        : base(value)
    {
      _quoted = quoted;
    }

    /// <summary>
    /// Декорирование
    /// </summary>
    public override string Decorate(IDecorator decorator)
    {
      if (decorator == null)
      {
        throw new ArgumentNullException("decorator");
      }

      // The value must be a string array of name parts; any other value fails this cast.
      return decorator.DecoreColumn(_quoted, (string[])_value);
    }

    /// <summary>
    /// Выбор или задание позиции колонки в таблице
    /// </summary>
    public int ColumnPosition
    {
      get { return _columnPosition; }
      set { _columnPosition = value; }
    }
  }

  /// <summary>
  /// Данный класс описывает псевдоколонку
  /// </summary>
  internal class PseudoColumnNode : ColumnNode
  {
    /// <summary>
    /// Инициализация
    /// </summary>
    public PseudoColumnNode()
    { }

    /// <summary>
    /// Инициализация
    /// </summary>
    public PseudoColumnNode(string value)
      : base(false, value)
    { }
  }

  /// <summary>
  /// Данный класс описывает подзапрос
  /// </summary>
  internal class SubQueryNode : OperandNode
  {
    /// <summary>
    /// Инициализация
    /// </summary>
    public SubQueryNode()
    { }

    /// <summary>
    /// Инициализация
    /// </summary>
    public SubQueryNode(object value)
      : base(value)
    {
      // The subquery must be a Node subclass, because Decorate and CloneNode cast the value to
      // Node.
      if (value == null)
      {
        throw new ArgumentNullException("value");
      }
      if (!value.GetType().IsSubclassOf(typeof(Node)))
      {
        throw new ArgumentException("Type '" + value.GetType().Name + "' is not subclass of type 'Node'");
      }

      _value = value;
    }

    /// <summary>
    /// Клонирование
    /// </summary>
    public override Node CloneNode(string branch, bool deepCopy)
    {
      var xn = base.CloneNode(branch, deepCopy) as SubQueryNode;
      // The subquery is cloned together with the node, so the clone does not share the inner tree.
      xn._value = (_value as Node).Clone(branch, deepCopy);
      return xn;
    }

    /// <summary>
    /// Декорирование
    /// </summary>
    public override string Decorate(IDecorator decorator)
    {
      // Always parenthesised, e.g. "(SELECT ...)".
      return "(" + (_value as Node).Decorate(decorator) + ")";
    }
  }
}

using System;
using Search.Intf;
using System.Runtime.InteropServices;

namespace Search.Nodes
{
  /// <summary>
  /// Данный класс описывает функцию
  /// </summary>
  [ComVisible(false)]
  internal sealed class FunctionNode : Node
  {
    private FunctionType _ft;

    /// <summary>
    /// Инициализация
    /// </summary>
    public FunctionNode()
      : base(NodeType.Operator)
    { }

    /// <summary>
    /// Инициализация
    /// </summary>
    public FunctionNode(FunctionType ft)
      : this()
    {
      _ft = ft;
    }

    /// <summary>
    /// Выбор или задание типа функции
    /// </summary>
    public FunctionType FunctionType
    {
      get { return _ft; }
      set { _ft = value; }
    }

    /// <summary>
    /// Копирование
    /// </summary>
    public override Node CloneNode(string branch, bool deepCopy)
    {
      // Copies the function type, which the base clone does not carry over.
      var xn = base.CloneNode(branch, deepCopy) as FunctionNode;
      if (xn != null)
      {
        xn._ft = _ft;
      }

      return xn;
    }

    /// <summary>
    /// Декорирование
    /// </summary>
    public override string Decorate(IDecorator decorator)
    {
      // All rendering is left to the decorator. Passing no decorator is rejected up front.
      if (decorator == null)
      {
        throw new ArgumentNullException("decorator");
      }
      return decorator.DecoreFunction(this);
    }
  }
}

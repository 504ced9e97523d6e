using System.Collections.Generic;
using Search.Intf;

namespace Search.Nodes
{
  /// <summary>
  /// Данный класс описывает условие ограничения выборки условием (having)
  /// </summary>
  internal class HavingClauseNode : Node
  {
    /// <summary>
    /// Conditions are added as children of this AND node, so several HAVING conditions are joined
    /// by AND.
    /// </summary>
    private OperatorNode _conditionNode = new OperatorNode(OperatorType.And);

    /// <summary>
    /// Инициализация
    /// </summary>
    public HavingClauseNode()
      : base(NodeType.Having)
    { }

    /// <summary>
    /// Выбор условия
    /// </summary>
    public OperatorNode ConditionNode
    {
      get { return _conditionNode; }
    }

    /// <summary>
    /// Декорирование
    /// </summary>
    public override string Decorate(IDecorator decorator)
    {
      if (decorator == null) { throw new System.ArgumentNullException("decorator"); }
      List<string> list = new List<string>();
      string s = _conditionNode.Decorate(decorator);
      // An empty condition yields an empty string, so QueryNode leaves out the HAVING keyword.
      if (s != null && s.Length != 0)
      {
        list.Add(s);
      }
      // The list holds at most one item, so the join only returns that item or an empty string.
      return string.Join(" " + decorator.GetKeyword(OperatorType.And) + " ", list.ToArray());
    }
  }
}

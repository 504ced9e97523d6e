using System;
using System.Collections.Generic;
using Search.Intf;
using Search.Nodes;

namespace Search.Nodes {

  /// <summary>
  /// Represent Where clause.
  /// </summary>
  internal sealed class WhereClauseNode : Node {

    #region Construction

    public WhereClauseNode() : base(NodeType.Where) {
    }
    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets Join Conditions node.
    /// </summary>
    public OperatorNode JoinNode {
      get { return _joinNode; }
      // A null assignment resets to an empty AND node, so Decorate never sees a null join node.
      set {
        if(value == null) {
          _joinNode = new OperatorNode(OperatorType.And);
          return;
        }
        _joinNode = value;
      }
    }

    /// <summary>
    /// Gets Criterion Conditions node.
    /// </summary>
    public OperatorNode ConditionNode {
      get { return _conditionNode; }
    }
    #endregion

    #region Implementation overrides of INode

    /// <summary>
    /// Decorates SQL source code of where clause.
    /// </summary>
    /// <returns>SQL source code of where clause.</returns>
    /// <exception cref="ArgumentNullException">If <paramref name="decorator"/> is null.</exception>
    public override string Decorate(IDecorator decorator) {
      if(decorator == null) {
        throw new ArgumentNullException("decorator");
      }
      // Fill the Where clause
      List<string> list = new List<string>();
      // Empty or null parts are dropped so no dangling AND appears; with both empty the result is
      // an empty string.
      string s = _joinNode.Decorate(decorator);
      if(s != null && s.Length != 0) {
        list.Add(s);
      }
      s = _conditionNode.Decorate(decorator);
      if(s != null && s.Length != 0) {
        list.Add(s);
      }
      // Join both Join and Condition parts by coordination operator.
      return string.Join(" " + decorator.GetKeyword(OperatorType.And) + " ", list.ToArray());
    }
    #endregion

    #region Support

    private OperatorNode _joinNode = new OperatorNode(OperatorType.And);

    private OperatorNode _conditionNode = new OperatorNode(OperatorType.And);
    #endregion
  }
}

/*
 * Renders one operator over its child nodes into query text, asking the decorator for keywords and
 * for each child's text. When IsNegative is set, Helper.RevertCode swaps in the negated operator
 * before rendering, so the tree stores a flag and not a rewritten operator. Each operator kind
 * reads its children by position and expects a fixed shape.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Search.Intf;

namespace Search.Nodes
{
  /// <summary>
  /// Данный класс описывает оператор
  /// </summary>
  internal sealed class OperatorNode : Node
  {
    private OperatorType _ot;
    private bool _isNegative;

    /// <summary>
    /// Инициализация
    /// </summary>
    public OperatorNode(OperatorType ot)
      : this(ot, false)
    { }

    /// <summary>
    /// Инициализация
    /// </summary>
    public OperatorNode(OperatorType ot, bool isNegative)
      : base(NodeType.Operator)
    {
      this.OperatorType = ot;
      this.IsNegative = isNegative;
    }

    /// <summary>
    /// Выбор или задание типа операции
    /// </summary>
    public OperatorType OperatorType
    {
      get { return _ot; }
      set { _ot = value; }
    }

    /// <summary>
    /// Выбор или задание признака операции отрицания
    /// </summary>
    public bool IsNegative
    {
      get { return _isNegative; }
      set { _isNegative = value; }
    }

    /// <summary>
    /// Клонирование
    /// </summary>
    public override Node CloneNode(string branch, bool deepCopy)
    {
      var xn = base.CloneNode(branch, deepCopy) as OperatorNode;
      xn._ot = _ot;
      xn._isNegative = _isNegative;

      return xn;
    }

    /// <summary>
    /// Декорирование
    /// </summary>
    public override string Decorate(IDecorator decorator)
    {
      if (decorator == null) { throw new ArgumentNullException("decorator"); }
      var sb = new System.Text.StringBuilder();
      // Example: with IsNegative set, Equal is rendered as NoEqual.
      var ot = !_isNegative ? _ot : Helper.RevertCode(_ot);

      switch (ot)
      {
        case OperatorType.And:
        case OperatorType.Or:
        case OperatorType.Union:
        case OperatorType.UnionAll:
          {
            List<string> ls = new List<string>();
            var en = this.GetEnumerator();
            while (en.MoveNext())
              ls.Add(en.Current.Decorate(decorator));

            string s = string.Join(" " + decorator.GetKeyword(ot) + " ", ls.ToArray());
            // Two children a and b under Or give "(a OR b)", using the decorator's keyword; a
            // single child, and any Union, is written without parentheses.
            if (ls.Count > 1 && (ot == OperatorType.And || ot == OperatorType.Or))
              sb.AppendFormat("({0})", s);
            else
              sb.AppendFormat("{0}", s);
            break;
          }
        case OperatorType.Equal:
        case OperatorType.Between:
        case OperatorType.Less:
        case OperatorType.LessEqual:
        case OperatorType.Great:
        case OperatorType.GreatEqual:
        case OperatorType.Range:
        case OperatorType.NotBetween:
        case OperatorType.NoEqual:
        case OperatorType.NotLike:
          // Binary form: the first child is the left side and the second child is the right side.
          sb.AppendFormat("{0} {1} {2}", ChildNodes[0].Decorate(decorator), decorator.GetKeyword(ot), ChildNodes[1].Decorate(decorator));
          break;
        case OperatorType.Like:
  
          var useCollate = false;
          // If the last part of a column name contains "_SEARCH", both sides pass through
          // decorator.Collate; the pattern side is escaped by MakeEscape first.
          if (ChildNodes[0] is ColumnNode)
          {
            var values = (ChildNodes[0] as ColumnNode).Value as string[];
            useCollate = values[values.Length-1].Contains("_SEARCH");
          }
          sb.AppendFormat("{0} {1} {2}", 
              CollateResult(ChildNodes[0].Decorate(decorator), useCollate, decorator), 
              decorator.GetKeyword(ot), 
              CollateResult(decorator.MakeEscape(ChildNodes[1].Decorate(decorator)), useCollate, decorator)
          );
          break;
        case OperatorType.List:
        case OperatorType.NotList:
          sb.Append('(');
          List<string> lst = new List<string>();
          int defaultMaxItems = 100000;
          // The check is for this exact type, so a subclass of OracleDecorator keeps the 100000
          // limit.
          if (decorator.GetType() == typeof(Search.Decorator.OracleDecorator))
            defaultMaxItems = 254;
          int count = defaultMaxItems;
          var children = this.GetEnumerator();
          // The first child is the tested expression and is skipped here; every remaining child is
          // a list item.
          children.MoveNext();

          while (children.MoveNext())
          {
            count--;
            lst.Add(children.Current.Decorate(decorator));
            // Items are written in groups of defaultMaxItems. With the Oracle decorator and 300
            // items, the first 254 fill one group when count reaches 0 and the other 46 form a
            // second, giving "(x IN (...) or x IN (...))".
            if (count == 0)
            {
              count = defaultMaxItems;
              // A length of 1 means only the opening parenthesis has been written, so " or "
              // appears only between groups.
              sb.AppendFormat("{3}{0} {1} ({2})", ChildNodes[0].Decorate(decorator), decorator.GetKeyword(ot), string.Join(",", lst.ToArray()), sb.Length != 1 ? " or " : "");
              lst.Clear();
            }
          }
          if (lst.Count != 0)
            sb.AppendFormat("{3}{0} {1} ({2})", ChildNodes[0].Decorate(decorator), decorator.GetKeyword(ot), string.Join(",", lst.ToArray()), sb.Length != 1 ? " or " : "");

          sb.Append(')');
          break;
        case OperatorType.InSubQuery:
        case OperatorType.NotInSubQuery:
          sb.AppendFormat("{0} {1} ({2})", ChildNodes[0].Decorate(decorator), decorator.GetKeyword(ot), ChildNodes[1].Decorate(decorator));
          break;
        case OperatorType.Exists:
        case OperatorType.NotExists:
          {
            // The single child is placed in parentheses directly after the keyword.
            sb.AppendFormat("{0}({1})", decorator.GetKeyword(ot), ChildNodes[0].Decorate(decorator));
            break;
          }
        case OperatorType.IsNull:
        case OperatorType.IsNotNull:
          // Postfix form: the child's text comes first, then the keyword.
          sb.AppendFormat("{0} {1}", ChildNodes[0].Decorate(decorator), decorator.GetKeyword(ot));
          break;
        case OperatorType.EmbeddedExpr:
          var expr = ChildNodes[0].Decorate(decorator);
          // Operand i replaces every "$i" in the first child's text, so "$1" stands for the second
          // child. The highest number goes first, so "$1" does not rewrite the start of "$10".
          for (int i = ChildNodes.Count - 1; i >= 1; i--)
          {
            expr = expr.Replace(string.Format("${0}", i), ChildNodes[i].Decorate(decorator));
          }
          sb.Append(decorator.DecoreSpecific(expr));

          break;
      }

      return sb.ToString();
    }

    /// <summary>
    /// Applies decorator.Collate only when the Like case found a "_SEARCH" column; otherwise the
    /// text is returned unchanged.
    /// </summary>
    private string CollateResult(string Result, bool useCollate, IDecorator decorator)
    {
      if (!useCollate) return Result;
      return decorator.Collate(Result);
    }
  }
}

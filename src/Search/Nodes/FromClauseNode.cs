/*
 * Renders the FROM list by a breadth-first walk: the top-level sources first, then the children of
 * each source, all joined with commas. Each entry is the node's decorated text followed by its
 * Alias, and a query node is wrapped in parentheses.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using Search.Intf;

namespace Search.Nodes
{
  /// <summary>
  /// Данный класс описывает условие выборки
  /// </summary>
  [ComVisible(false)]
  internal class FromClauseNode : Node
  {
    /// <summary>
    /// Инициализация
    /// </summary>
    public FromClauseNode()
      : base(NodeType.From)
    { }

    /// <summary>
    /// Декорирование
    /// </summary>
    public override string Decorate(IDecorator decorator)
    {
      // The queue gives level order: for sources A, with child C, and B, the output order is A, B,
      // C.
      Queue q = new Queue();
      IEnumerator en = this.GetEnumerator();
      while (en.MoveNext())
        q.Enqueue(en.Current);

      var sb = new StringBuilder();

      int index = 0;
      while (q.Count != 0)
      {
        var node = q.Dequeue() as Node;
        if (index != 0)
        {
          sb.Append(", ");
        }

        var format = "{0} {1}";
        if (node is QueryNode)
        {
          format = "({0}) {1}";
        }
        sb.AppendFormat(format, node.Decorate(decorator), node.Alias);

        en = node.GetEnumerator();
        while (en.MoveNext())
          q.Enqueue(en.Current);

        index++;
      }

      return sb.ToString();
    }
  }
}

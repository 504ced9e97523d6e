/*
 * Renders the ORDER BY list as each child followed by ASC or DESC, separated by commas.
 */
using System.Text;
using System.Collections.Generic;
using Search.Intf;

namespace Search.Nodes
{
  /// <summary>
  /// Данный класс описывает условие ограничения выборки условием (order by)
  /// </summary>
  internal class OrderByClauseNode : ColumnsClauseNode
  {
    public List<bool> Descs = new List<bool>();

    /// <summary>
    /// Декорирование
    /// </summary>
    public override string Decorate(IDecorator decorator)
    {
      var sb = new StringBuilder();

      int index = 0;
      foreach (object obj in this)
      {
        if (index != 0)
        {
          sb.Append(", ");
        }

        Node pn = obj as Node;
        // Descs is matched to the children by position: child i uses Descs[i], so Descs needs at
        // least as many entries as there are children.
        string desc = this.Descs[index] ? "DESC" : "ASC";
        if (pn != null)
        {
          sb.AppendFormat("{0} {1}", pn.Decorate(decorator), desc);
        }

        index++;
      }

      return sb.ToString();
    }
  }
}

/*
 * Renders its child nodes as a comma-separated list, with a DISTINCT prefix when GetDistinctData
 * is set; each child renders itself through the same decorator.
 */
using System.Text;
using Search.Intf;

namespace Search.Nodes
{
  /// <summary>
  /// Данный класс описывает список выборки
  /// </summary>
  internal class ColumnsClauseNode : Node
  {
    private bool _getDistinctData;

    /// <summary>
    /// Инициализация
    /// </summary>
    public ColumnsClauseNode()
      : base(NodeType.Select)
    { }

    /// <summary>
    /// Декорирование
    /// </summary>
    public override string Decorate(IDecorator decorator)
    {
      var sb = new StringBuilder();

      if (_getDistinctData)
      {
        // The keyword is padded with spaces on both sides, so it stays separated from the text
        // written before and after it.
        sb.Append(" DISTINCT ");
      }

      int index = 0;
      foreach (object obj in this)
      {
        // The separator goes before every item but the first, so children a, b, c give "a, b, c".
        if (index != 0)
        {
          sb.Append(", ");
        }

        var pn = obj as Node;
        if (pn != null)
        {
          sb.AppendFormat("{0}", pn.Decorate(decorator));
        }

        index++;
      }

      return sb.ToString();
    }

    /// <summary>
    /// Выбор или задание признака уникальности
    /// </summary>
    public bool GetDistinctData
    {
      get { return _getDistinctData; }
      set { _getDistinctData = value; }
    }
  }
}

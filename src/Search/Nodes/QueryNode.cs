/*
 * Holds the clauses of one SELECT query as separate nodes and puts them together into query text
 * in clause order. Decorate reads decorator.BuildAllSQL to choose between a full statement and the
 * WHERE condition alone. It then sets the flag to true, so any nested query rendered during the
 * call produces a full statement. The FROM sources are walked breadth-first and joined either with
 * commas or with JOIN ... ON, depending on JoinMode.
 */
using System;
using System.Collections;
using System.Text;
using Search.Intf;
using System.Runtime.InteropServices;

namespace Search.Nodes
{
  /// <summary>
  /// Данный класс описывает запрос
  /// </summary>
  [ComVisible(false)]
  internal sealed class QueryNode : Node
  {
    private JoinMode _joinMode;
    private FromClauseNode _fromClause = new FromClauseNode();
    private ColumnsClauseNode _selectList = new ColumnsClauseNode();
    private GroupByClauseNode _groupByClause = new GroupByClauseNode();
    private WhereClauseNode _whereClause = new WhereClauseNode();
    private HavingClauseNode _havingClause = new HavingClauseNode();
    internal OrderByClauseNode OrderByList = new OrderByClauseNode();

    /// <summary>
    /// Инициализация
    /// </summary>
    public QueryNode()
      : base(NodeType.Query)
    { }

    /// <summary>
    /// Выбор списка описателей для выборки
    /// </summary>
    public FromClauseNode FromClause
    {
      get { return _fromClause; }
    }

    /// <summary>
    /// Выбор списка описателей для выборки
    /// </summary>
    public ColumnsClauseNode SelectList
    {
      get { return _selectList; }
    }

    /// <summary>
    /// Выбор или задание типа соединения
    /// </summary>
    public JoinMode JoinMode
    {
      get { return _joinMode; }
      set { _joinMode = value; }
    }

    /// <summary>
    /// Выбор списка ограничений для группировки данных
    /// </summary>
    public GroupByClauseNode GroupByClause
    {
      get { return this._groupByClause; }
    }

    /// <summary>
    /// Выбор списка ограничения выборки
    /// </summary>
    public WhereClauseNode WhereClause
    {
      get { return this._whereClause; }
    }

    /// <summary>
    /// Выбор списка ограничений для группировки данных
    /// </summary>
    public HavingClauseNode HavingClause
    {
      get { return this._havingClause; }
    }

    /// <summary>
    /// Выбор или задание псевдонима
    /// </summary>
    public override string Alias
    {
      get
      {
        // The alias comes from the node Id, so Id 7 gives "Q7", and it cannot be assigned; the
        // FROM builders write it after the subquery's parenthesized text.
        return string.Format("Q{0}", Id);
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    /// <summary>
    /// Декорирование
    /// </summary>
    public override string Decorate(IDecorator decorator)
    {
      if (decorator == null) { throw new ArgumentNullException("decorator"); }
      // The caller's value is read first. Setting the flag to true makes every nested query below
      // build a full SELECT, and the flag is still true when this method returns.
      var buildAllSQL = decorator.BuildAllSQL;
      decorator.BuildAllSQL = true;
      var s = string.Empty;
      var sb = new StringBuilder();

      if (buildAllSQL)
      {
        sb.AppendFormat("SELECT {0} ", _selectList.Decorate(decorator));

        // A JoinMode other than Specific or AnsiSQL writes no FROM part.
        if (_joinMode == JoinMode.Specific)
        {
          sb.Append("FROM ");
          DecorateFromClauseAsSpecific(sb, decorator);
        }
        else if (_joinMode == JoinMode.AnsiSQL)
        {
          sb.Append("FROM ");
          DecorateFromClauseAsAnsiSQL(sb, decorator);
        }
      }

      s = _whereClause.Decorate(decorator);
      if (s != null && s.Length != 0)
      {
        // With the flag off, the output is only the WHERE condition with a leading space, and the
        // GROUP BY, HAVING and ORDER BY parts below are skipped.
        if (buildAllSQL)
          sb.AppendFormat(" WHERE {0}", s);
        else
          sb.AppendFormat(" {0}", s);
      }

      if (buildAllSQL)
      {
        // GROUP BY is written only when the group list has children; HAVING and ORDER BY are
        // written only when their rendered text is not empty.
        if (!_groupByClause.IsLeaf)
          sb.AppendFormat(" GROUP BY {0}", _groupByClause.Decorate(decorator));
        s = _havingClause.Decorate(decorator);
        if (s != null && s.Length != 0)
        {
          sb.AppendFormat(" HAVING {0}", s);
        }

        s = OrderByList.Decorate(decorator);
        if (!string.IsNullOrEmpty(s))
          sb.AppendFormat(" ORDER BY {0}", s);
      }

      return sb.ToString();
    }

    /// <summary>
    /// Uses the same breadth-first walk as the comma form but joins the entries with " JOIN ". For
    /// sources A, with child C, and B, the result is "A JOIN B JOIN C".
    /// </summary>
    private void DecorateFromClauseAsAnsiSQL(StringBuilder sb, IDecorator decorator)
    {
      Queue q = new Queue();
      IEnumerator en = this._fromClause.GetEnumerator();
      while (en.MoveNext())
        q.Enqueue(en.Current);

      int index = 0;
      while (q.Count != 0)
      {
        var node = q.Dequeue() as Node;
        if (index != 0)
        {
          sb.Append(" JOIN ");
        }

        var format = "{0} {1}";
        if (node is QueryNode)
        {
          format = "({0}) {1}";
        }
        sb.AppendFormat(format, node.Decorate(decorator), node.Alias);
        // When Tag is set, it is treated as the join condition node and rendered after ON with the
        // same decorator.
        if (node.Tag != null)
        {
          sb.AppendFormat(" ON {0}", ((Node)node.Tag).Decorate(decorator));
        }

        en = node.GetEnumerator();
        while (en.MoveNext())
          q.Enqueue(en.Current);

        index++;
      }
    }

    /// <summary>
    /// Uses the same breadth-first walk as FromClauseNode.Decorate but writes into the caller's
    /// builder instead of returning a string.
    /// </summary>
    private void DecorateFromClauseAsSpecific(StringBuilder sb, IDecorator decorator)
    {
      Queue q = new Queue();
      IEnumerator en = _fromClause.GetEnumerator();
      while (en.MoveNext())
        q.Enqueue(en.Current);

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
    }
  }
}

namespace Search.Nodes
{
  /// <summary>
  /// Данный класс описывает список группировки (group by)
  /// </summary>
  internal sealed class GroupByClauseNode : ColumnsClauseNode
  {
    /// <summary>
    /// Инициализация
    /// </summary>
    public GroupByClauseNode()
    { }
  }
}

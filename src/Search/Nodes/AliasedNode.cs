using System.Text;
using Search.Intf;

namespace Search.Nodes
{
  /// <summary>
  /// Данный класс описывает псевдоним для объекта
  /// </summary>
  internal sealed class AliasedNode : Node
  {
    /// <summary>
    /// The wrapped node that is rendered before the optional AS alias.
    /// </summary>
    private Node _valueNode;

    /// <summary>
    /// Инициализация
    /// </summary>
    public AliasedNode()
      : base(NodeType.Undefine)
    { }

    /// <summary>
    /// Инициализация
    /// </summary>
    public AliasedNode(Node valueNode)
      : this(valueNode, string.Empty)
    { }

    /// <summary>
    /// Инициализация
    /// </summary>
    public AliasedNode(Node valueNode, string alias)
      : this()
    {
      _valueNode = valueNode;
      // An empty alias means Decorate emits the value with no AS part.
      this.Alias = alias;
    }

    /// <summary>
    /// Выбор или задание объекта, для которого задается псевдоним
    /// </summary>
    public Node ValueNode
    {
      get { return _valueNode; }
      set { _valueNode = value; }
    }

    /// <summary>
    /// Клонирование
    /// </summary>
    public override Node CloneNode(string branch, bool deepCopy)
    {
      // The wrapped node is cloned with this node; the base clone copies the alias.
      var xn = base.CloneNode(branch, deepCopy) as AliasedNode;
      if (_valueNode != null)
        xn._valueNode = _valueNode.Clone(branch, deepCopy);
      return xn;
    }

    /// <summary>
    /// Декорирование
    /// </summary>
    public override string Decorate(IDecorator decorator)
    {
      var sb = new StringBuilder();
      sb.Append(this.ValueNode.Decorate(decorator));
      // Alias is never null here: the override below turns a missing alias into an empty string.
      if (Alias.Length != 0)
      {
        sb.AppendFormat(" AS {0}", Alias);
      }

      return sb.ToString();
    }

    /// <summary>
    /// Выбор или задание псевдонима
    /// </summary>
    public override string Alias
    {
      // Returns empty rather than the base "T{id}" default, so an unnamed AliasedNode never gets
      // an alias.
      get { return _alias ?? string.Empty; }
      set { base.Alias = value; }
    }
  }
}

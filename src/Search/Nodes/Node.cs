using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Search.Intf;

namespace Search.Nodes
{
  /// <summary>
  /// Данный класс является базовым классом вершины
  /// </summary>
  [ComVisible(false)]
  internal abstract class Node : IEnumerable
  {
    private string _branch = string.Empty;
    /// <summary>
    /// Ids come from a per-thread counter, so they are unique only among nodes made on the same
    /// thread. They also produce the default T/Q aliases.
    /// </summary>
    [ThreadStatic]
    internal static int _nextID;
    private int _id;
    private NodeType _nodeType;
    private Node _parentNode;
    protected string _alias;
    private object _tag;
    private List<Node> _childNodes = new List<Node>();

    public abstract string Decorate(IDecorator decorator);

    /// <summary>
    /// Инициализация
    /// </summary>
    public Node()
    {
      // Reads the current value and then increments it, so the first node on a thread gets id 0.
      _id = _nextID;
      System.Threading.Interlocked.Increment(ref _nextID);
    }

    /// <summary>
    /// Инициализация
    /// </summary>
    public Node(NodeType nodeType)
      : this()
    {
      _nodeType = nodeType;
    }

    /// <summary>
    /// Выбор или задание идентификатора вершины
    /// </summary>
    public virtual int Id
    {
      get { return _id; }
      set { _id = value; }
    }

    /// <summary>
    /// Выбор или задание типа вершины
    /// </summary>
    public virtual NodeType NodeType
    {
      get { return _nodeType; }
      set { _nodeType = value; }
    }

    /// <summary>
    /// Признак того, что это лист
    /// </summary>
    public virtual bool IsLeaf
    {
      // A leaf is a node with no children. QueryNode uses this to skip an empty GROUP BY.
      get { return _childNodes.Count == 0; }
    }

    /// <summary>
    /// Признак того, что это корень
    /// </summary>
    public virtual bool IsRoot
    {
      get { return _parentNode == null; }
    }

    /// <summary>
    /// Выбор или задание ветви
    /// </summary>
    public virtual string Branch
    {
      get { return _branch; }
      set { _branch = value; }
    }

    /// <summary>
    /// Выбор или задание родителя
    /// </summary>
    public virtual Node ParentNode
    {
      get { return _parentNode; }
      set { _parentNode = value; }
    }

    /// <summary>
    /// Выбор списка детей
    /// </summary>
    public IList<Node> ChildNodes
    {
      get { return _childNodes; }
    }

    /// <summary>
    /// Добавление потомка в конец
    /// </summary>
    public virtual Node AppendChild(Node node)
    {
      if (node != null)
      {
        // Sets the parent link directly, so a node added to a second parent stays in the first
        // parent's list as well.
        node._parentNode = this;
        _childNodes.Add(node);
      }

      return node;
    }

    /// <summary>
    /// Добавление потомка в начало
    /// </summary>
    public virtual Node PrependChild(Node node)
    {
      if (node != null)
      {
        node.ParentNode = this;
        _childNodes.Insert(0, node);
      }

      return node;
    }

    /// <summary>
    /// Поиск потомка
    /// </summary>
    public virtual Node FindChild(Node node, string branch)
    {
      var ien = GetEnumerator();
      while (ien.MoveNext())
      {
        var child = ien.Current;

        // Matches by Equals, which is reference equality unless a subclass overrides it, and also
        // by branch.
        if (child.Equals(node) && object.Equals(child._branch, branch))
        {
          return child;
        }
      }

      return null;
    }

    /// <summary>
    /// Выбор или задание тега
    /// </summary>
    public object Tag
    {
      get { return _tag; }
      set { _tag = value; }
    }

    /// <summary>
    /// Клонирование
    /// </summary>
    public Node Clone()
    {
      return Clone(_branch, true);
    }

    /// <summary>
    /// Клонирование
    /// </summary>
    public Node Clone(string branch)
    {
      return Clone(branch, true);
    }

    /// <summary>
    /// Клонирование
    /// </summary>
    public Node Clone(string branch, bool deepCopy)
    {
      Node root = CloneNode(branch, deepCopy);
      // Children are cloned only for a deep copy. A shallow copy returns the node alone, without
      // children.
      if (root != null & deepCopy)
      {
        foreach (Node pn in this)
          root.AppendChild(pn.Clone(branch, deepCopy));
      }

      return root;
    }

    /// <summary>
    /// Клонирование
    /// </summary>
    public virtual Node CloneNode(string branch, bool deepCopy)
    {
      // Cloning needs a parameterless constructor, public or not. A type without one clones to
      // null.
      ConstructorInfo ci = this.GetType().GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null);
      if (ci == null) { return null; }

      Node node = ci.Invoke(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[0], System.Globalization.CultureInfo.InvariantCulture) as Node;
      // Only the node type, branch and explicit alias are copied here. Subclasses copy their own
      // fields in their overrides.
      node._nodeType = this.NodeType;
      node._branch = branch;
      node._alias = this._alias;

      return node;
    }

    /// <summary>
    /// Получение списка потомков
    /// </summary>
    System.Collections.IEnumerator System
      .Collections.IEnumerable.GetEnumerator()
    {
      return _childNodes.GetEnumerator();
    }

    /// <summary>
    /// Получение списка потомков
    /// </summary>
    public virtual IEnumerator<Node> GetEnumerator()
    {
      return _childNodes.GetEnumerator();
    }

    /// <summary>
    /// Выбор или задание псевдонима
    /// </summary>
    public virtual string Alias
    {
      // Without an explicit alias a node is named from its id, e.g. id 7 gives "T7".
      get { return _alias ?? string.Format("T{0}", _id); }
      set { _alias = value; }
    }
  }
}

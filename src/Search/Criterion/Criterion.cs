/*
 * Holds one parsed search criterion: the descriptor it was built from, its own copy of the
 * descriptor's parsed route, the branch names, optional function settings that override the
 * descriptor's value and data types, and the raw input that Value turns into query form. Column
 * nodes and operator nodes are registered on it while a condition tree is built. CheckNode counts
 * how many operator nodes are negative, and Negative reports whether all of them are.
 * DischargeNegatives clears the flag across the whole tree under ConditionNode, so ConditionNode
 * must be set before it is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Search.Dictionary;
using Search.Nodes;

namespace Search.Criterion
{
  /// <summary>
  /// In this descriptor, a default ValueType or a null ResultType means "no override", as the
  /// three-argument Criterion constructor reads them.
  /// </summary>
  [ComVisible(false)]
  internal class FunctionDescriptor
  {
    public readonly FunctionType FunctionType;
    public readonly ValueType ValueType;
    public readonly Type ResultType;

    internal FunctionDescriptor(FunctionType ft, ValueType valueType, Type type)
    {
      FunctionType = ft;
      ValueType = valueType;
      ResultType = type;
    }
  }

  internal class Criterion
  {
    private static RegexOptions _RegexOptions =
      RegexOptions.IgnoreCase |
      RegexOptions.Multiline |
      RegexOptions.ExplicitCapture |
      RegexOptions.Compiled |
      RegexOptions.IgnorePatternWhitespace |
      RegexOptions.CultureInvariant;

    /// <summary>
    /// Matches a backslash before ';', '(' or ')' and keeps the symbol in group sym, so replacing
    /// with ${sym} drops the escape: a\;b becomes a;b.
    /// </summary>
    private static Regex regex = new Regex(@"\\(?<sym>[;\)(])",
      _RegexOptions);

    private CriterionDescriptor _cd;
    private ValueType _valueType;
    private FunctionType _ft;
    private Search.Dictionary.Relation _source;
    private Knot _knot;
    private Node _conditionNode;
    private string _input;
    /// <summary>
    /// These count the operator nodes passed to CheckNode, all of them and the negative ones. They
    /// are bytes, so in unchecked arithmetic the 256th increment wraps to zero.
    /// </summary>
    private byte _negativeNodes;
    private byte _allNodes;
    private Type _dataType = typeof (string);
    private List<ColumnNode> _columnNodes = new List<ColumnNode>();
    private List<Search.Dictionary.Relation> _parsedRoute = new List<Search.Dictionary.Relation>();
    private List<string> _branches = new List<string>();

    public Criterion(CriterionDescriptor criterionDescriptor)
    {
      if (criterionDescriptor == null)
      {
        throw new ArgumentNullException("criterionDescriptor");
      }

      this._cd = criterionDescriptor;

      // Copies the descriptor's relations into this criterion's own list. A later Route set on the
      // descriptor clears and refills the descriptor's list but leaves this one unchanged.
      for (int i = 0; i < criterionDescriptor.ParsedRoute.Count; i++)
      {
        this._parsedRoute.Add(criterionDescriptor.ParsedRoute[i]);
      }

      this._branches.Clear();

      this._valueType = this.CriterionDescriptor.ValueType;
      // The descriptor's data type is used only when its route ended in a column; otherwise the
      // data type stays string.
      if (this.CriterionDescriptor.EntityColumns.Count > 0 && this.CriterionDescriptor.EntityColumns[0] != null)
      {
        this._dataType = this.CriterionDescriptor.DataType;
      }

    }

    public Criterion(CriterionDescriptor criterionDescriptor,
      string[] branches)
      : this(criterionDescriptor)
    {
      this._branches.Clear();
      this._branches.AddRange(branches);
    }

    public Criterion(CriterionDescriptor criterionDescriptor,
      string[] branches, FunctionDescriptor fd)
      : this(criterionDescriptor, branches)
    {
      if (fd != null)
      {
        this._ft = fd.FunctionType;
        // A default value type or a null result type leaves the value set from the descriptor
        // above in place.
        if (fd.ValueType != default(ValueType))
        {
          this._valueType = fd.ValueType;
        }

        if (fd.ResultType != null)
        {
          this._dataType = fd.ResultType;
        }
      }
    }

    public CriterionDescriptor CriterionDescriptor
    {
      [DebuggerStepThrough]
      get { return this._cd; }
    }

    public Node ConditionNode
    {
      [DebuggerStepThrough]
      get { return this._conditionNode; }
      [DebuggerStepThrough]
      set { this._conditionNode = value; }
    }

    public string Input
    {
      [DebuggerStepThrough]
      get { return this._input; }
      [DebuggerStepThrough]
      set { this._input = value; }
    }

    /// <summary>
    /// The input as it goes into the query, by the criterion's value type (a function's one, where it
    /// overrides the descriptor's). Enum values are mapped to their stored value, embedded
    /// expressions pass unchanged, and strings get the case rule before escapes are removed.
    /// </summary>
    public string Value
    {
      get
      {
        string value;
        // Escapes are removed and a leading ^ is set aside. The rest is looked up, ignoring case,
        // in the descriptor's enum map, and the ^ is put back on the mapped value. For example,
        // with the map Open:1, the input ^open gives ^1. A member not in the map throws
        // InvalidOperationException.
        if ((this._valueType & ValueType.Enum) == ValueType.Enum)
        {
          string tmp = regex.Replace(this._input, "${sym}");
          bool withNegative = tmp.StartsWith("^");
          if (withNegative)
          {
            tmp = tmp.Substring(1);
          }

          if (!this._cd.Enum.ContainsKey(tmp))
          {
            throw new InvalidOperationException(
              string.Format("Value '{0}' has not contain in enum '{1}'", tmp,
                this._cd.EnumValue));
          }

          tmp = Convert.ToString(this._cd.Enum[tmp],
            CultureInfo.InvariantCulture);
          if (!withNegative)
          {
            return tmp;
          }
          else
          {
            return "^" + tmp;
          }
        }
        else
        {
          // Embedded expressions are passed out with their backslash escapes still in them.
          if ((this._valueType & ValueType.EmbeddedExpr) == ValueType.EmbeddedExpr)
          {
            return this._input;
          }
          else
          {
            value = this._input;
            // The case rules apply only when the data type is string. The first flag that matches
            // wins, in the order UpperCase, UpperCaseData, LowerCase, LowerCaseData, so when both
            // an upper and a lower flag are set the text is upper-cased.
            if (this._dataType == typeof (string))
            {
              if ((this._valueType & ValueType.UpperCase) ==
                  ValueType.UpperCase)
              {
                value = this._input.ToUpper(CultureInfo.InvariantCulture);
              }
              else if ((this._valueType & ValueType.UpperCaseData) ==
                       ValueType.UpperCaseData)
              {
                value = this._input.ToUpper(CultureInfo.InvariantCulture);
              }
              else if ((this._valueType & ValueType.LowerCase) ==
                       ValueType.LowerCase)
              {
                value = this._input.ToLower(CultureInfo.InvariantCulture);
              }
              else if ((this._valueType & ValueType.LowerCaseData) ==
                       ValueType.LowerCaseData)
              {
                value = this._input.ToLower(CultureInfo.InvariantCulture);
              }
            }


            return regex.Replace(value, "${sym}");
          }
        }
      }
    }

    public ValueType ValueType
    {
      [DebuggerStepThrough]
      get { return this._valueType; }
    }

    public Search.Dictionary.Relation Source
    {
      [DebuggerStepThrough]
      get { return this._source; }
      [DebuggerStepThrough]
      set { this._source = value; }
    }

    public Knot Knot
    {
      [DebuggerStepThrough]
      get { return this._knot; }
      [DebuggerStepThrough]
      set { this._knot = value; }
    }

    public FunctionType FunctionType
    {
      [DebuggerStepThrough]
      get { return this._ft; }
      [DebuggerStepThrough]
      set { this._ft = value; }
    }

    public Type DataType
    {
      [DebuggerStepThrough]
      get { return this._dataType; }
      [DebuggerStepThrough]
      set { this._dataType = value; }
    }

    public IList<ColumnNode> ColumnNodes
    {
      [DebuggerStepThrough]
      get { return this._columnNodes; }
    }

    /// <summary>
    /// Only ColumnNode instances are recorded. The argument is always returned unchanged, so the
    /// call can wrap a node inline.
    /// </summary>
    public Node AddColumnNode(Node columnNode)
    {
      if (columnNode is ColumnNode)
      {
        this._columnNodes.Add((ColumnNode) columnNode);
      }

      return columnNode;
    }

    public void CheckNode(OperatorNode node)
    {
      if (node == null)
      {
        throw new ArgumentNullException("node");
      }

      if (node.IsNegative)
      {
        this._negativeNodes++;
      }

      this._allNodes++;
    }

    public bool Negative
    {
      get
      {
        // True only when at least one node was checked and every checked node was negative: 3 of 3
        // gives true, while 2 of 3 or 0 of 0 gives false.
        return this._allNodes != 0 && this._negativeNodes == this._allNodes;
      }
    }

    public IList<Search.Dictionary.Relation> ParsedRoute
    {
      get { return _parsedRoute; }
    }

    public void DischargeNegatives()
    {
      // Walks the tree breadth-first from ConditionNode, clearing IsNegative on each operator
      // node; 1000 is only the queue's initial capacity. Children are queued without a visited
      // check. The counts kept by CheckNode are not reset, so Negative keeps its earlier answer.
      Queue q = new Queue(1000);
      q.Enqueue(this.ConditionNode);
      while (q.Count != 0)
      {
        Node node = q.Dequeue() as Node;
        OperatorNode operatorNode = node as OperatorNode;
        if (operatorNode != null)
        {
          operatorNode.IsNegative = false;
        }

        IEnumerator ie = node.GetEnumerator();
        while (ie.MoveNext())
        {
          q.Enqueue(ie.Current);
        }
      }
    }

    /// <summary>
    /// An index outside the branches given to the constructor throws ArgumentOutOfRangeException.
    /// </summary>
    public string GetBranch(int index)
    {
      return this._branches[index];
    }
  }
}

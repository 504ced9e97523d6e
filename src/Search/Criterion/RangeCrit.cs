/*
 * Models a value range for a criterion. BoundWrapper holds one bound and orders bounds with a null
 * value below any non-null one, otherwise using the value's own IComparable; its operators also
 * accept null wrappers. RangeCrit classifies a left and a right value into a range type and stores
 * them in two wrappers. Each bound whose OperandNodeType is ValueNode goes through a
 * PrepareHandler, whose flag says whether it is the right bound. RangeCrit instances order by
 * operator type, then left bound, then right bound.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Search.Nodes;

namespace Search.Criterion
{
  [ComVisible(false), DebuggerStepThrough]
  internal sealed class BoundWrapper : IComparable
  {
    private object _value;
    /// <summary>
    /// Defaults to ValueNode, so bounds set by the constructors always go through the handler.
    /// Setting another node type keeps the bound out of later PrepareBounds calls.
    /// </summary>
    private Type _operandNodeType = typeof (ValueNode);

    internal BoundWrapper()
    {
    }

    internal BoundWrapper(object value)
    {
      this._value = value;
    }

    public object Value
    {
      get { return this._value; }
      set { this._value = value; }
    }

    public Type OperandNodeType
    {
      get { return this._operandNodeType; }
      set { this._operandNodeType = value; }
    }

    public static bool operator ==(BoundWrapper x, BoundWrapper y)
    {
      // The null checks use object.Equals because writing x == null here would call this operator
      // again and recurse.
      if (object.Equals(x, null) && object.Equals(y, null))
      {
        return true;
      }

      if (object.Equals(x, null) || object.Equals(y, null))
      {
        return false;
      }

      return x.CompareTo(y) == 0;
    }

    public static bool operator !=(BoundWrapper x, BoundWrapper y)
    {
      if (object.Equals(x, null) && object.Equals(y, null))
      {
        return false;
      }

      if (object.Equals(x, null) || object.Equals(y, null))
      {
        return true;
      }

      return x.CompareTo(y) != 0;
    }

    public static bool operator <(BoundWrapper x, BoundWrapper y)
    {
      if (object.Equals(x, null) && object.Equals(y, null))
      {
        return false;
      }

      // A null wrapper sorts below any non-null one, matching the rule CompareTo applies to null
      // values.
      if (object.Equals(x, null))
      {
        return true;
      }

      if (object.Equals(y, null))
      {
        return false;
      }

      return x.CompareTo(y) < 0;
    }

    public static bool operator >(BoundWrapper x, BoundWrapper y)
    {
      if (object.Equals(x, null) && object.Equals(y, null))
      {
        return false;
      }

      if (object.Equals(x, null))
      {
        return false;
      }

      if (object.Equals(y, null))
      {
        return true;
      }

      return x.CompareTo(y) > 0;
    }

    public static bool operator >=(BoundWrapper x, BoundWrapper y)
    {
      if (object.Equals(x, null) && object.Equals(y, null))
      {
        return false;
      }

      if (object.Equals(x, null))
      {
        return false;
      }

      if (object.Equals(y, null))
      {
        return true;
      }

      return x.CompareTo(y) >= 0;
    }

    public static bool operator <=(BoundWrapper x, BoundWrapper y)
    {
      if (object.Equals(x, null) && object.Equals(y, null))
      {
        return false;
      }

      if (object.Equals(x, null))
      {
        return true;
      }

      if (object.Equals(y, null))
      {
        return false;
      }

      return x.CompareTo(y) <= 0;
    }

    /// <summary>
    /// Equality uses CompareTo, and GetHashCode follows the value, so equal wrappers hash alike.
    /// </summary>
    public override bool Equals(object obj)
    {
      return this.CompareTo(obj) == 0;
    }

    public override int GetHashCode()
    {
      return this._value == null ? 0 : this._value.GetHashCode();
    }

    /// <summary>
    /// Returns 1 for anything that is not a BoundWrapper, and treats a null value as lower than any
    /// value. For IComparable values the raw values are compared, so they must be of compatible
    /// types: an int compared against a string throws ArgumentException. Other values give 0 when
    /// Object.Equals holds and -1 otherwise.
    /// </summary>
    public int CompareTo(object obj)
    {
      BoundWrapper other = obj as BoundWrapper;
      if (other == null)
      {
        return 1;
      }

      if (this._value == null && other.Value == null)
      {
        return 0;
      }

      if (this.Value == null)
      {
        return -1;
      }

      if (other.Value == null)
      {
        return 1;
      }

      IComparable icomp = this._value as IComparable;
      if (icomp != null)
      {
        return icomp.CompareTo(other.Value);
      }
      else
      {
        return Object.Equals(this._value, other.Value) ? 0 : -1;
      }
    }
  }

  [ComVisible(false)]
  internal class RangeCrit : IComparable
  {
    private OperatorType _ot;
    private PrepareHandler _handler;
    private bool _negative;
    /// <summary>
    /// A new RangeCrit has range type Null and two wrappers holding null values.
    /// </summary>
    private RangeType _rangeType = RangeType.Null;
    private BoundWrapper _lbound = new BoundWrapper();
    private BoundWrapper _rbound = new BoundWrapper();

    public RangeCrit()
    {
      this._handler = new PrepareHandler(this.NullHandler);
    }

    public RangeCrit(RangeType rangeType)
      : this()
    {
      this._rangeType = rangeType;
    }

    public RangeCrit(object left, object right)
      : this(left, right, null)
    {
    }

    public RangeCrit(object left, object right, PrepareHandler handler)
      : this()
    {
      // A null handler keeps the default, which returns each value unchanged.
      if (handler != null)
      {
        this._handler = handler;
      }

      // Which arguments are null picks the range type. Both null gives NotNull with no bounds;
      // only right null gives GreatOrEqual on the left; only left null gives LessOrEqual on the
      // right; neither gives Range. For example, (5, null) stores the result of handler(5, false)
      // as the left bound.
      if (left == null && right == null)
      {
        this._rangeType = RangeType.NotNull;
        return;
      }

      if (right == null)
      {
        this._rangeType = RangeType.GreatOrEqual;
        this._lbound.Value = left;
        this.PrepareBounds();
        return;
      }

      if (left == null)
      {
        this._rangeType = RangeType.LessOrEqual;
        this._rbound.Value = right;
        this.PrepareBounds();
        return;
      }

      this._rangeType = RangeType.Range;
      this._lbound.Value = left;
      this._rbound.Value = right;
      this.PrepareBounds();
    }

    /// <summary>
    /// Each call passes the current bound values through the handler again, so a second call
    /// applies it twice. Null, NotNull and any range type not handled below leave the bounds as
    /// they are.
    /// </summary>
    public void PrepareBounds()
    {
      // Bounds of different RangeType prepare into this method (invoked from Constructors)
      if (this._rangeType == RangeType.Null)
      {
        return;
      }

      if (this._rangeType == RangeType.NotNull)
      {
        return;
      }

      if (this._rangeType == RangeType.LessOrEqual)
      {
        if (this._rbound.OperandNodeType == typeof(ValueNode))
        {
          this._rbound.Value = this._handler(this._rbound.Value, true);
        }

        return;
      }

      if (this._rangeType == RangeType.GreatOrEqual)
      {
        if (this._lbound.OperandNodeType == typeof(ValueNode))
        {
          this._lbound.Value = this._handler(this._lbound.Value, false);
        }

        return;
      }

      if (this._rangeType == RangeType.Range)
      {
        // In a Range, each bound is prepared only if its own OperandNodeType is ValueNode; a bound
        // of another node type is kept as stored.
        if (this._lbound.OperandNodeType == typeof(ValueNode) &&
            this._rbound.OperandNodeType == typeof(ValueNode))
        {
          this._lbound.Value = this._handler(this._lbound.Value, false);
          this._rbound.Value = this._handler(this._rbound.Value, true);
          return;
        }
        if (this._lbound.OperandNodeType == typeof(ValueNode))
        {
          this._lbound.Value = this._handler(this._lbound.Value, false);
          return;
        }
        if (this._rbound.OperandNodeType == typeof(ValueNode))
        {
          this._rbound.Value = this._handler(this._rbound.Value, true);
          return;
        }

        return;
      }
    }

    public bool IsNull
    {
      [DebuggerStepThrough]
      get { return this._rangeType == RangeType.Null; }
    }

    public bool IsNotNull
    {
      [DebuggerStepThrough]
      get { return this._rangeType == RangeType.NotNull; }
    }

    public bool IsNothing
    {
      [DebuggerStepThrough]
      get { return this._rangeType == RangeType.Nothing; }
    }

    /// <summary>
    /// True for a Range whose bounds compare equal after preparation, such as RangeCrit(3, 3) with
    /// the default handler. One-sided ranges and null ranges always give false.
    /// </summary>
    public bool IsEqualBounds
    {
      [DebuggerStepThrough]
      get
      {
        return this._rangeType == RangeType.Range &&
               this._lbound == this._rbound;
      }
    }

    public object NullHandler(object value, bool rbound)
    {
      return value;
    }

    public RangeType RangeType
    {
      [DebuggerStepThrough]
      get { return this._rangeType; }
    }

    public BoundWrapper LBound
    {
      [DebuggerStepThrough]
      get { return this._lbound; }
    }

    public BoundWrapper RBound
    {
      [DebuggerStepThrough]
      get { return this._rbound; }
    }

    public OperatorType OperatorType
    {
      [DebuggerStepThrough]
      get { return this._ot; }
      [DebuggerStepThrough]
      set { this._ot = value; }
    }

    /// <summary>
    /// Replacing the handler does not change bounds already prepared; call PrepareBounds afterwards
    /// to apply the new one.
    /// </summary>
    protected internal PrepareHandler Handler
    {
      [DebuggerStepThrough]
      get { return this._handler; }
      [DebuggerStepThrough]
      set { this._handler = value; }
    }

    public bool Negative
    {
      [DebuggerStepThrough]
      get { return this._negative; }
      [DebuggerStepThrough]
      set { this._negative = value; }
    }

    #region IComparable Members

    /// <summary>
    /// Range type and Negative take no part in the order, so two ranges with the same operator type
    /// and bounds compare equal even if only one is negated. Anything that is not a RangeCrit sorts
    /// below this one.
    /// </summary>
    public int CompareTo(object obj)
    {
      RangeCrit crit = obj as RangeCrit;
      if (crit == null)
      {
        return 1;
      }

      int result = this._ot.CompareTo(crit.OperatorType);
      if (result != 0)
      {
        return result;
      }

      result = this._lbound.CompareTo(crit.LBound);
      if (result != 0)
      {
        return result;
      }

      return this._rbound.CompareTo(crit.RBound);
    }

    #endregion
  }
}

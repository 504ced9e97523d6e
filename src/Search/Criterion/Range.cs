/*
 * Describes a search criterion range: a range type, left and right bounds held in BoundWrapper
 * objects, an operator type and a negation flag. The two-bound constructors derive the range type
 * from which bounds are null. They then pass every bound whose operand is a plain value through a
 * prepare handler, which by default returns the value unchanged. Ranges order by operator type,
 * then left bound, then right bound.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Search.Nodes;

namespace Search.Criterion
{
	[ComVisible( false )]
	internal class Range : System.IComparable
	{
		public Range()
		{
            _handler = new PrepareHandler( NullHandler );
		}

        /// <summary>
        /// Sets only the range type; the bounds stay empty and no handler is applied.
        /// </summary>
        public Range(RangeType rangeType)
            : this()
        {
            _rangeType = rangeType;
        }

        public Range(object left, object right)
            : this(left, right, null)
        {
        }

        public Range(object left, object right, PrepareHandler handler)
            : this()
        {
            if (handler != null)
                _handler = handler;
            // Example: (5, null) gives GreatOrEqual with only the left bound, (null, 9) gives
            // LessOrEqual, (5, 9) gives Range, and (null, null) gives NotNull with no bounds and
            // no preparation.
            if (left == null && right == null)
            {
                _rangeType = RangeType.NotNull;
            }
            else if (right == null)
            {
                _rangeType = RangeType.GreatOrEqual;
                _lbound.Value = left;
                PrepareBounds();
            }
            else if (left == null)
            {
                _rangeType = RangeType.LessOrEqual;
                _rbound.Value = right;
                PrepareBounds();
            }
            else
            {
                _rangeType = RangeType.Range;
                _lbound.Value = left;
                _rbound.Value = right;
                PrepareBounds();
            }
        }

        /// <summary>
        /// The handler gets true for the right bound and false for the left, and is applied only to
        /// bounds whose OperandNodeType is ValueNode. Each call applies it again to the current
        /// values, so a second call prepares already prepared bounds. Null, NotNull and any other
        /// range type leave the bounds untouched.
        /// </summary>
        public void PrepareBounds()
        {
            if (_rangeType == RangeType.Null)
                return;
            if (_rangeType == RangeType.NotNull)
                return;
            if (_rangeType == RangeType.LessOrEqual)
            {
                if (_rbound.OperandNodeType == typeof(ValueNode))
                {
                    _rbound.Value = _handler(_rbound.Value, true);
                }
            }
            else if (_rangeType == RangeType.GreatOrEqual)
            {
                if (_lbound.OperandNodeType == typeof(ValueNode))
                {
                    _lbound.Value = _handler(_lbound.Value, false);
                }
            }
            else if (_rangeType == RangeType.Range)
            {
                if (_lbound.OperandNodeType == typeof(ValueNode) &&
                    _rbound.OperandNodeType == typeof(ValueNode))
                {
                    _lbound.Value = _handler(_lbound.Value, false);
                    _rbound.Value = _handler(_rbound.Value, true);
                }
                else if (_lbound.OperandNodeType == typeof(ValueNode))
                    _lbound.Value = _handler(_lbound.Value, false);
                else if (_rbound.OperandNodeType == typeof(ValueNode))
                    _rbound.Value = _handler(_rbound.Value, true);
            }
        }

        public bool IsNull
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _rangeType == RangeType.Null; }
        }

        public bool IsNotNull
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _rangeType == RangeType.NotNull; }
        }

        public bool IsNothing
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _rangeType == RangeType.Nothing; }
        }

        public bool IsEqualBounds
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _rangeType == RangeType.Range && _lbound == _rbound; }
        }

        /// <summary>
        /// Default prepare handler: returns the value as given, whichever bound it is for.
        /// </summary>
        public object NullHandler(object value, bool rbound)
        {
            return value;
        }

        private PrepareHandler _handler;
        private bool _negative;
        /// <summary>
        /// The parameterless constructor leaves the type as Null, and no member of this class
        /// changes it after construction.
        /// </summary>
        private RangeType _rangeType = RangeType.Null;
        private BoundWrapper _lbound = new BoundWrapper();

        public RangeType RangeType
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _rangeType; }
        }

        public BoundWrapper LBound
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _lbound; }
        }

        private BoundWrapper _rbound = new BoundWrapper();
        public BoundWrapper RBound
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _rbound; }
        }

        private OperatorType _ot = OperatorType.Undefine;
        public OperatorType OperatorType
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _ot; }
            [System.Diagnostics.DebuggerStepThrough]
            set { _ot = value; }
        }

        protected internal PrepareHandler Handler
        {
            [System.Diagnostics.DebuggerStepThrough]
            set { _handler = value; }
            [System.Diagnostics.DebuggerStepThrough]
            get { return _handler; }
        }

        public bool Negative
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _negative; }
            [System.Diagnostics.DebuggerStepThrough]
            set { _negative = value; }
        }

        #region IComparable Members

        /// <summary>
        /// A null or non-Range argument makes this range compare as greater (returns 1). Negative
        /// and the range type take no part in the order, so ranges that differ only in those
        /// compare as equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            Range other = obj as Range;
            if (other == null)
                return 1;
            int res = _ot.CompareTo(other.OperatorType);
            if (res != 0)
                return res;
            res = _lbound.CompareTo(other.LBound);
            if (res != 0)
                return res;
            return _rbound.CompareTo(other.RBound);
        }

        #endregion
    }
}

using System;
using System.Diagnostics;
using Search.Nodes;

namespace Search.Dictionary
{
    /// <summary>
    /// Represents the join condition for two EntityColumns
    /// </summary>
    /// <remarks>
    /// JoinCondition will be build by the following rule: Source(or left) EntityColumn, logical Operator, Target(or right) EntityColumn.
    /// </remarks>
    [DebuggerStepThrough]
    internal class JoinCondition
    {
        /// <summary>
        /// Instantiate the JoinCondition
        /// </summary>
        /// <param name="sourceColumn">Source (left) column reference.</param>
        /// <param name="destColumn">Destination (right) column reference.</param>
        public JoinCondition(EntityColumn sourceColumn, EntityColumn destColumn) : this(sourceColumn, destColumn, OperatorType.Equal)
        {
        }

        /// <summary>
        /// Set only in the constructor, which rejects null, so it is never null after construction.
        /// </summary>
        private EntityColumn _sourceColumn;
        /// <summary>
        /// Source (left) column reference.
        /// </summary>
        public EntityColumn SourceColumn
        {
            get { return _sourceColumn; }
        }

        private EntityColumn _targetColumn;
        /// <summary>
        /// Destination (right) column reference.
        /// </summary>
        public EntityColumn TargetColumn
        {
            get { return _targetColumn; }
        }

        private OperatorType _op = OperatorType.Equal;
        public OperatorType Operator
        {
            get { return _op; }
        }

        /// <summary>
        /// Instantiates the JoinCondition.
        /// </summary>
        /// <param name="sourceColumn">Source (left) column reference.</param>
        /// <param name="targetColumn">Destination (right) column reference.</param>
        public JoinCondition(EntityColumn sourceColumn, EntityColumn targetColumn, OperatorType op)
        {
            if (sourceColumn == null)
                throw new ArgumentNullException("sourceColumn");

            if (targetColumn == null)
                throw new ArgumentNullException("targetColumn");

            // Only comparison and LIKE operators are accepted; And, Or, Between, lists, subqueries
            // and null tests throw ArgumentException.
            switch (op)
            {
                case OperatorType.Equal:
                case OperatorType.NoEqual:
                case OperatorType.Great:
                case OperatorType.GreatEqual:
                case OperatorType.Less:
                case OperatorType.LessEqual:
                case OperatorType.Like:
                case OperatorType.NotLike:
                    break;
                default:
                    throw new ArgumentException("Trying to set forbidden value", "op");
            }

            _sourceColumn = sourceColumn;
            _targetColumn = targetColumn;
            _op = op;
        }

        public override bool Equals(object obj)
        {
            JoinCondition jc = obj as JoinCondition;
            if (jc == null)
                return false;

            // Equality compares only the two columns and ignores Operator, so conditions that
            // differ only in operator compare equal.
            return ((Object.Equals(this.SourceColumn, jc.SourceColumn)) &&
                (Object.Equals(this.TargetColumn, jc.TargetColumn)));
        }

        public override int GetHashCode()
        {
            // Keeps the hash from object, so two conditions that are Equal can still hash
            // differently in a hashed collection.
            return base.GetHashCode();
        }
    }
}

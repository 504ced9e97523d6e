/*
 * Models one joined entity of a search tree as a Node, holding the target entity, its join
 * conditions, a target filter, and lists of simple and aggregate criteria. ParseRestrictions turns
 * the filter's column/value pairs into simple criteria. Each criterion passed to CheckCriterion
 * updates two counters that drive Negative and Traversable, while IsParticular and IsTransition
 * classify the relation from root status, Capacity and the criteria lists. Decorate renders only
 * the target entity name through an IDecorator. Equality compares join conditions and the filter,
 * while the hash uses only the join columns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Search.Criterion;
using Search.Intf;
using Search.Nodes;

namespace Search.Dictionary
{
    /// <summary>
    /// Search criteria container.
    /// </summary>
    internal class Relation : Node
    {
        /// <summary>
        /// This dictionary context is handed to every CriterionDescriptor built in
        /// ParseRestrictions.
        /// </summary>
        private Dictionary _dictionary;

        /// <summary>
        /// The parameterless constructor leaves the dictionary and the name null.
        /// </summary>
        internal Relation(){}

        internal Relation(Dictionary dictionary)
            : this()
        {
            _dictionary = dictionary;
        }

        /// <summary>
        /// Initializes the Relation.
        /// </summary>
        /// <param name="dictionary">Dictionary context.</param>
        /// <param name="name">Relation name.</param>
        internal Relation(Dictionary dictionary, string name)
            : this(dictionary)
        {
            _name = name;
        }

        private string _name;
        /// <summary>
        /// Gets or sets the relation name.
        /// </summary>
        public string Name
        {
            [DebuggerStepThrough]
            get { return _name; }
            [DebuggerStepThrough]
            set { _name = value; }
        }

        /// <summary>
        /// ParseRestrictions appends its criteria here, and this list must be empty for
        /// IsTransition to be true.
        /// </summary>
        private List<Criterion.Criterion> _simpleCriteria = new List<Criterion.Criterion>();
        /// <summary>
        /// Simple criteria collection
        /// </summary>
        public IList<Criterion.Criterion> SimpleCriteria
        {
            [DebuggerStepThrough]
            get { return _simpleCriteria; }
        }

        /// <summary>
        /// Any entry here makes IsParticular false for a relation that is not the root, and it also
        /// blocks IsTransition.
        /// </summary>
        private List<Criterion.Criterion> _aggregateCriteria = new List<Criterion.Criterion>();
        /// <summary>
        /// Aggregate criteria collection
        /// </summary>
        public IList<Criterion.Criterion> AggregateCriteria
        {
            [DebuggerStepThrough]
            get { return _aggregateCriteria; }
        }

        /// <summary>
        /// Order matters here, because Equals compares entries position by position and GetHashCode
        /// folds them in sequence.
        /// </summary>
        private List<JoinCondition> _joinConditions = new List<JoinCondition>();
        /// <summary>
        /// Gets the join condition collection.
        /// </summary>
        public IList<JoinCondition> JoinConditions
        {
            [DebuggerStepThrough]
            get { return _joinConditions; }
        }

        private Filter _targetFilter;
        /// <summary>
        /// Gets or sets the target entity filter condition.
        /// </summary>
        public Filter TargetFilter
        {
            [DebuggerStepThrough]
            get { return _targetFilter; }
            [DebuggerStepThrough]
            set { _targetFilter = value; }
        }

        /// <summary>
        /// Create new Relation.
        /// </summary>
        /// <param name="dictionary">Dictionary context.</param>
        public static Relation MakeRelation(Dictionary dictionary)
        {
            return new Relation(dictionary);
        }

        /// <summary>
        /// Create new Relation with Name parameter.
        /// </summary>
        /// <param name="dictionary">Dictionary context.</param>
        /// <param name="name">Relation name.</param>
        public static Relation MakeRelation(Dictionary dictionary, string name)
        {
            return new Relation(dictionary, name);
        }

        /// <summary>
        /// The default of 1 is below the greater-than-1 threshold that IsParticular uses.
        /// </summary>
        private int _capacity = 1;
        /// <summary>
        /// Gets or sets the request record count.
        /// </summary>
        public int Capacity
        {
            [DebuggerStepThrough]
            get { return _capacity; }
            [DebuggerStepThrough]
            set { _capacity = value; }
        }

        public override Node CloneNode(string branch, bool deepCopy)
        {
	        // The base clone is cast with as, so it must be a Relation, or the next line throws
	        // NullReferenceException.
	        Relation relClone = base.CloneNode(branch, deepCopy) as Relation;

            relClone.Capacity = this.Capacity;
            // Join conditions are added to the clone by reference, so both relations hold the same
            // JoinCondition objects. Target and TargetFilter are assigned the same way.
            for (var i = 0; i < this.JoinConditions.Count;i++ )
            {
                relClone.JoinConditions.Add(JoinConditions[i]);
            }
            relClone.Name = this.Name;
            relClone.Target = this.Target;
            relClone.TargetFilter = this.TargetFilter;

	        return relClone;
        }        

        private Entity _target;        
        /// <summary>
        /// Gets or sets target entity reference.
        /// </summary>
        public Entity Target
        {
            get{return _target;}
            set{_target = value;}            
        }

        public override string Decorate(IDecorator decorator)
        {
            if (decorator == null)
                throw new ArgumentNullException("decorator");

            // The decorator resolves the name, for example #t for a local temporary table on SQL
            // Server. A Quoted entity then has the result wrapped in double quotes, giving "#t",
            // and a relation with no target yields <Unknown>.
            if (this.Target != null)
            {
                Entity e = this.Target;
                var s = decorator.DecorateEntity(e);
                return e.Quoted ? "\"" + s + "\"" : s;
            }
            else
                return "<Unknown>";
        }

        private JoinType _joinType;
        public JoinType JoinType
        {
            get { return _joinType; }
            set { _joinType = value; }
        }

        public override bool Equals(object obj)
        {
            Relation rel = obj as Relation;

            if (rel == null)
                return false;

            // Two relations are equal when they have the same count of join conditions, pairwise
            // equal in order, and equal filters. JoinCondition.Equals compares only the two
            // columns, so conditions that differ only by operator still match. Name, Target,
            // Capacity and criteria are not compared.
            if (this.JoinConditions.Count != rel.JoinConditions.Count)
                return false;

            for (int i = 0; i < this.JoinConditions.Count; i++)
            {
                if (!Object.Equals(this.JoinConditions[i], rel.JoinConditions[i]))
                    return false;
            }

            return ((Object.Equals(this.TargetFilter, rel.TargetFilter)));
        }

        public override int GetHashCode()
        {
            // Built from the join columns, which Equals compares, so equal relations hash alike.
            int hash = 0;
            // For conditions whose column-hash XORs are x1 and then x2, the hash is x1*31 + x2. No
            // conditions gives 0, reordering changes the result, and overflow wraps unless
            // arithmetic is checked.
            foreach (JoinCondition jc in _joinConditions)
                hash = hash * 31 + (jc.SourceColumn.GetHashCode() ^ jc.TargetColumn.GetHashCode());
            return hash;
        }

        public bool IsParticular
        {
            // Because && binds tighter than ||, a root relation is always particular. Otherwise,
            // Capacity 5 with no aggregate criteria is particular, while Capacity 1 or any
            // aggregate criterion is not.
            get { return IsRoot || _capacity > 1 && _aggregateCriteria.Count == 0; }
        }

        private bool _negativeJoin;
        public bool NegativeJoin
        {
            [DebuggerStepThrough]
            get { return _negativeJoin; }
            [DebuggerStepThrough]
            set { _negativeJoin = value; }
        }

        /// <summary>
        /// These byte counters are changed only by CheckCriterion, and past 255 an increment wraps
        /// to 0 unless arithmetic is checked.
        /// </summary>
        byte _negativeCriteria;
        byte _allCriteria;

        public void CheckCriterion(Criterion.Criterion criterion)
        {
            if (criterion == null)
                throw new ArgumentNullException("criterion");

            // A negative criterion raises both counters, while any other criterion raises only the
            // total.
            if (criterion.Negative)
                _negativeCriteria++;
            
            _allCriteria++;
        }

        public bool Negative
        {
            // This is true only when at least one criterion was checked and all of them were
            // negative. Two of two gives true, while one of two or none gives false.
            get { return (_allCriteria != 0 && _negativeCriteria == _allCriteria); }
        }

        public bool Traversable
        {
            // When _allCriteria is 0, the second test reduces to 0 == 0, so this is true only
            // before any criterion has been checked.
            get { return (_allCriteria == 0 && _negativeCriteria == _allCriteria); }
        }

        public bool IsTransition
        {
            // This marks a pass-through relation: it is not the root, not particular, and has no
            // criteria of either kind.
            get { return (!IsRoot && !IsParticular && _aggregateCriteria.Count == 0 && _simpleCriteria.Count == 0); }
        }

        public Dictionary Dictionary
        {
            [DebuggerStepThrough]
            get { return _dictionary; }
            [DebuggerStepThrough]
            set { _dictionary = value; }
        }

        /// <summary>
        /// Analyze, if there are negative criteria, then copy them as real.
        /// </summary>
        public void DischargeNegatives()
        {
            // Only simple criteria are visited, and aggregate criteria are left as they are.
            foreach (Criterion.Criterion c in SimpleCriteria)
            {
                c.DischargeNegatives();
            }
        }

        /// <summary>
        /// The separator splits on a semicolon that is not preceded by a backslash and consumes the
        /// whitespace around it. _Pattern with _Replacement then unescapes \; to ;, so "a\;b ; c"
        /// splits into "a\;b" and "c", and the first part becomes "a;b".
        /// </summary>
        internal static readonly string _Separator = @"\s*(?<!\\);\s*";
        internal static readonly string _Pattern = @"\\(?<sym>;)";
        internal static readonly string _Replacement = "${sym}";

        /// <summary>
        /// Convert value to valid criterion.
        /// </summary>
        public void ParseRestrictions()
        {
            Filter filter = this.TargetFilter;

            // When there is no filter, or the filter has no columns, the criteria are left
            // untouched.
            if (filter == null)
                return;

            if (filter.Columns.Count == 0)
                return;


            for (int i = 0; i < filter.Columns.Count; i++)
            {
                EntityColumn eColumn = filter.Columns[i];

                // Columns and values are paired by index, and the method stops at the first column
                // without a value. With 3 columns and 2 values, only the first 2 columns become
                // criteria.
                if (i >= filter.Values.Count)
                    return;

                // The descriptor is named after the column, allows many, like, null and range
                // value forms, and carries the column with its data type.
                CriterionDescriptor cd = new CriterionDescriptor(Dictionary, eColumn.Name, Criterion.ValueType.Many | Criterion.ValueType.Like | Criterion.ValueType.Null | Criterion.ValueType.Range);
                cd.EntityColumns.Add(eColumn);
                cd.DataType = eColumn.DataType;

                Criterion.Criterion c = new Criterion.Criterion(cd, new string[] { });
                c.Input = filter.Values[i];

                // DateTime and string columns get their matching handler, while every other type
                // is parsed with a null handler.
                PrepareHandler ph = null;
                if (c.DataType == typeof(DateTime))
                    ph = new PrepareHandler(Criteria.DateTimeHandler);
                else
                    if (c.DataType == typeof(string))
                    ph = new PrepareHandler(Criteria.StringHandler);

                // An Or node is the root, so each chunk's operator node appended below it is one
                // alternative.
                c.ConditionNode = new OperatorNode(OperatorType.Or);

                IList<RangeCrit> rangeCriteria = Parser.Parse(c, c.Value, ph);
                IList<RangeCrit> chunk;
                int index = 0;
                // GetChunk is called with index by reference until it returns false. Each chunk it
                // hands out is built into an operator node, appended under the Or root, and
                // checked by the criterion.
                while (Criterion.Criteria.GetChunk(ref index, rangeCriteria, out chunk))
                {
                    OperatorNode on = Criteria.BuildOperatorNode(c, chunk, 0);

                    var node = (OperatorNode)c.ConditionNode.AppendChild(on);
                    c.CheckNode(node);
                }

                // The criterion points back to this relation before it is added and counted, so
                // filter-derived criteria affect Negative and Traversable like any other
                // criterion.
                c.Source = this;

                SimpleCriteria.Add(c);

                this.CheckCriterion(c);

                Criteria.SetColumnQualifiedName(c);
            }
        }

        public override string Alias
        {
            get
            {
                if (_alias != null)
                    return _alias;

                // Without an explicit alias, the target name and Id are joined, so a target named
                // Orders with Id 3 gives Orders3. In that case Target must be set.
                return string.Format("{0}{1}", _target.Name, Id);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Search.Intf;
using Search.Nodes;

namespace Search.Decorator
{
    /// <summary>
    /// Decorator from node to text.
    /// </summary>
    internal abstract class Decorator
    {
        private bool _buildAll = true;
        /// <summary>
        /// Gets or sets the flag at which substituted value of all parameters to SQL or  
        /// just top parameter.
        /// </summary>
        public bool BuildAllSQL
        {
            [DebuggerStepThrough]
            get { return _buildAll; }
            [DebuggerStepThrough]
            set { _buildAll = value; }
        }

        private bool _convertValueToParameter;
        /// <summary>
        /// Gets or sets the flag at which convert value node to parameter node.
        /// </summary>
        public bool ConvertValueToParameter
        {
            [DebuggerStepThrough]
            get { return _convertValueToParameter; }
            [DebuggerStepThrough]
            set { _convertValueToParameter = value; }
        }

        private List<Type> _convertedTypes = new List<Type>();

        private Dictionary<string, ValueNode> _parameters = new Dictionary<string, ValueNode>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Store parameter nodes.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, ValueNode> Parameters
        {
            [DebuggerStepThrough]
            get { return new Dictionary<string, ValueNode>(_parameters, StringComparer.InvariantCultureIgnoreCase); }
            [DebuggerStepThrough]
            set {
                // A null value is ignored and keeps the current parameters; duplicate keys that
                // differ only in case throw on Add.
                if (value != null) {
                    _parameters.Clear();
                    foreach(System.Collections.Generic.KeyValuePair<string, ValueNode> pair in value) {
                        _parameters.Add(pair.Key, pair.Value);
                    }
                }
            }
        }

        private int _counter;
        public void ResetCounter()
        {
            _counter = 0;
        }

        public int GetNextCounterValue()
        {
            // Returns the value before incrementing, so after ResetCounter the first generated
            // name is p0.
            return _counter++;
        }

        public virtual string ParameterPrefix
        {
            get { return "@"; }
        }

        protected List<ParameterDescription> _pdesc = new List<ParameterDescription>();

        public ParameterDescription[] ParameterDescriptions
        {
            get { return _pdesc.ToArray(); }
        }

        private static Dictionary<OperatorType, string> _keywords = InitializeKeywords();

        /// <summary>
        /// Initialize keywords with common for all DBMS values.
        /// </summary>
        /// <returns>Returns stored dictionary with associations.</returns>
        private static Dictionary<OperatorType, string> InitializeKeywords()
        {
            Dictionary<OperatorType, string> keywords = new Dictionary<OperatorType, string>();

            keywords.Add(OperatorType.Undefine, "");
            keywords.Add(OperatorType.And, "AND");
            // Range is written as AND, the word between the two bounds of a range.
            keywords.Add(OperatorType.Range, "AND");
            keywords.Add(OperatorType.Or, "OR");
            keywords.Add(OperatorType.Union, "UNION");
            keywords.Add(OperatorType.UnionAll, "UNION ALL");
            keywords.Add(OperatorType.Equal, "=");
            keywords.Add(OperatorType.NoEqual, "<>");
            keywords.Add(OperatorType.Like, "LIKE");
            keywords.Add(OperatorType.NotLike, "NOT LIKE");
            keywords.Add(OperatorType.Less, "<");
            keywords.Add(OperatorType.LessEqual, "<=");
            keywords.Add(OperatorType.Great, ">");
            keywords.Add(OperatorType.GreatEqual, ">=");
            keywords.Add(OperatorType.Between, "BETWEEN");
            keywords.Add(OperatorType.NotBetween, "NOT BETWEEN");
            keywords.Add(OperatorType.List, "IN");
            keywords.Add(OperatorType.NotList, "NOT IN");
            keywords.Add(OperatorType.InSubQuery, "IN");
            keywords.Add(OperatorType.NotInSubQuery, "NOT IN");
            keywords.Add(OperatorType.Exists, "EXISTS");
            keywords.Add(OperatorType.NotExists, "NOT EXISTS");
            keywords.Add(OperatorType.IsNull, "IS NULL");
            keywords.Add(OperatorType.IsNotNull, "IS NOT NULL");

            return keywords;
        }

        /// <summary>
        /// Gets keyword for speciifed operator type
        /// </summary>
        /// <param name="ot">Operator type.</param>
        /// <returns>Keyword as string.</returns>
        public virtual string GetKeyword(OperatorType ot)
        {
            // An operator type missing from the table throws KeyNotFoundException.
            return _keywords[ot];
        }

        /// <summary>
        /// Initializes the Decorator class.
        /// </summary>
        protected Decorator() { }

        /// <summary>
        /// Initializes the Decorator class.
        /// </summary>
        /// <param name="buildAll">Tell as how build SQL: for all parameters whether only top parameter</param>
        protected Decorator(bool buildAll) : this(buildAll, false, new Type[0]) { }

        /// <summary>
        /// Initializes the Decorator class.
        /// </summary>
        /// <param name="buildAll">Tell as how build SQL: for all parameters whether only top parameter</param>
        /// <param name="convertValueToParameter">Convert value to parameter</param>
        protected Decorator(bool buildAll, bool convertValueToParameter) : this(buildAll, convertValueToParameter, new Type[0]) { }

        /// <summary>
        /// Initializes the Decorator class.
        /// </summary>
        /// <param name="buildAll">Tell as how build SQL: for all parameters whether only top parameter</param>
        /// <param name="convertValueToParameter">Convert value to parameter</param>
        /// <param name="types">Convert value to parameter</param>
        protected Decorator(bool buildAll, bool convertValueToParameter, Type[] types)
        {
            _convertedTypes.Clear();
            if (types != null)
                _convertedTypes.AddRange(types);
            _convertValueToParameter = convertValueToParameter;
            _buildAll = buildAll;
        }

        /// <summary>
        /// Checks node value type to stay in collection of types to convert.
        /// </summary>
        /// <param name="value">Value to ckeck.</param>
        /// <returns>True if value is convertable and false if not.</returns>
        protected virtual bool CanConvertValue(object value)
        {
            // Null and DBNull are rejected here, so callers must test for them before asking
            // whether a value converts.
            if (value == null || value == System.DBNull.Value)
                throw new ArgumentNullException("value");

            foreach (Type type in _convertedTypes)
            {
                // Only an exact type match counts; a subclass of a listed type is not converted.
                if (type.Equals(value.GetType()))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

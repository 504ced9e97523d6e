using Search.Decorator;
using Search.Intf;
using Search.Nodes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
namespace Search.Criterion
{
    /// <summary>
    /// Class represents options for SQL building.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    internal class BuildSqlOptions
    {
        /// <summary>
        /// Descriptions of parameters that used during building SQL string.
        /// </summary>
        private List<ParameterDescription> _pdesc = new List<ParameterDescription>();

        /// <summary>
        /// Types that can be converted to parameters.
        /// </summary>
        private List<Type> _convertedTypes = new List<Type>();

        /// <summary>
        /// Gets DBMS choosed for SQL building.
        /// </summary>
        public DbmsType Dbms;

        /// <summary>
        /// Значение определяет, будут ли отображаться только видимые (visible!) колонки во время построения запроса.
        /// </summary>
        public string VisibleColumns;

        /// <summary>
        /// Gets or sets value that determines whether constants inside node statements must be
        ///  converted to paramters (if true) or literals (if false).
        /// </summary>
        public bool ConvertVariableToParameter;

        /// <summary>
        /// Значение определяет, что возвращаемые данные по запросу будут отфильтрованы от дублирующихся.
        /// </summary>
        public bool GetDistinctData;

        /// <summary>
        /// Значение определяет, будет ли искаться в неактивных (логически удаленных) данных.
        /// </summary>
        public bool BuildAllSql = true;

        /// <summary>
        /// The decorator chosen here depends on Dbms, and every decorator gets the same options and
        /// a copy of the convertible types.
        /// </summary>
        [DebuggerStepThrough]
        internal IDecorator GetDecorator()
        {
            if (Dbms == DbmsType.Oracle)
            {
                return new OracleDecorator(BuildAllSql, ConvertVariableToParameter, ConvertedTypes);
            }
            if (Dbms == DbmsType.MSSql)
            {
                return new MSSDecorator(BuildAllSql, ConvertVariableToParameter, ConvertedTypes);
            }
            if (Dbms == DbmsType.PgSql)
            {
                return new PgsDecorator(BuildAllSql, ConvertVariableToParameter, ConvertedTypes);
            }

            // For a Dbms value other than these three, the caller receives null and must check for
            // it.
            return null;
        }

        internal JoinMode JoinMode
        {
            [DebuggerStepThrough]
            get
            {
                if (Dbms == DbmsType.Oracle)
                {
                    // Oracle uses its own join syntax; every other database gets ANSI joins.
                    return JoinMode.Specific;
                }
                return JoinMode.AnsiSQL;
            }
        }

        internal ParameterDescription[] ParameterDescriptions
        {
            [DebuggerStepThrough]
            get { return _pdesc.ToArray(); }
            [DebuggerStepThrough]
            set
            {
                // Assigning null keeps the current descriptions; any other array replaces them
                // completely.
                if (value != null)
                {
                    _pdesc.Clear();
                    _pdesc.AddRange(value);
                }
            }
        }

        private Type[] ConvertedTypes
        {
            [DebuggerStepThrough]
            get { return _convertedTypes.ToArray(); }
            [DebuggerStepThrough]
            set
            {
                // As with the descriptions, null leaves the list unchanged, and reads always
                // return a fresh copy.
                if (value != null)
                {
                    _convertedTypes.Clear();
                    _convertedTypes.AddRange(value);
                }
            }
        }
    }
}

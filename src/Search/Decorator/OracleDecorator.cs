/*
 * Renders search-tree nodes as Oracle SQL text, sharing the Decorator base state with the SQL
 * Server renderer but using : as the parameter prefix. Values become bind parameters only when
 * ConvertValueToParameter is on and the value's exact runtime type is in the constructor's type
 * list. Otherwise they are inlined as Oracle literals, such as to_date or HEXTORAW calls.
 * DecoreParameter reads the inherited Parameters map and shares the name counter with DecoreValue,
 * while the remaining methods map functions, tokens, collation and LIKE escapes to Oracle syntax.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Search.Dictionary;
using Search.Intf;
using Search.Nodes;

namespace Search.Decorator
{
    internal class OracleDecorator : Decorator, IDecorator
    {
        /// <summary>
        /// These three patterns match the literal tokens {concat}, {isnull} and {length}, with the
        /// braces escaped. The static compiled instances are shared by all instances.
        /// </summary>
        private static Regex reConcat = new Regex(@"\{concat\}", RegexOptions.Compiled);
        private static Regex reIsNull = new Regex(@"\{isnull\}", RegexOptions.Compiled);
        private static Regex reLength = new Regex(@"\{length\}", RegexOptions.Compiled);

        /// <summary>
        /// With no arguments the base keeps BuildAllSQL true, ConvertValueToParameter false and an
        /// empty type list.
        /// </summary>
        public OracleDecorator() : base() { }
        public OracleDecorator(bool buildAll) : base(buildAll) { }
        public OracleDecorator(bool buildAll, bool convertValueToParameter) : base(buildAll, convertValueToParameter) { }
        public OracleDecorator(bool buildAll, bool convertValueToParameter, Type[] types) : base(buildAll, convertValueToParameter, types) { }

        /// <summary>
        /// Decore value node
        /// </summary>
        /// <param name="value">value</param>
        /// <returns></returns>
        public string DecoreValue(object value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            // CanConvertValue is reached only when conversion is on and matches the runtime type
            // exactly, so with the default empty type list nothing is converted. A DBNull value
            // throws ArgumentNullException there. Converted values are named p0, p1 and returned
            // as :p0, :p1 through the overridden prefix.
            if (ConvertValueToParameter && CanConvertValue(value))
            {
                ParameterDescription parameter = new ParameterDescription();

                parameter.Value = value;
                parameter.Name = "p" + GetNextCounterValue();

                _pdesc.Add(parameter);

                return ParameterPrefix + parameter.Name;
            }
            else {
                if (value.GetType() == typeof(string)) {
                    // Single quotes are doubled so the literal stays closed, so it's becomes
                    // 'it''s'.
                    return string.Format("'{0}'", ((string)value).Replace("'", "''"));
                }
                else if (value.GetType() == typeof(DateTime)) {
                    // The .NET pattern and the Oracle mask line up field for field. In .NET, MM is
                    // month and mm is minutes, while Oracle uses mm for month and mi for minutes,
                    // and hh24 matches HH for a 24-hour clock. The fixed en-GB culture keeps the
                    // output independent of the thread culture.
                    return string.Format("to_date('{0}','dd/mm/yyyy hh24 mi ss')", ((DateTime)value).ToString("dd/MM/yyyy HH mm ss", new CultureInfo("en-GB", false)));
                }
                else if (value.GetType() == typeof(float) || value.GetType() == typeof(double)) {
                    // "G" keeps full round-trip precision, so 1.23456 stays 1.23456.
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("G", new CultureInfo("en-GB", false));
                }
                else if (value.GetType() == typeof(Guid))
                {
                    // Each Guid byte gives two hex digits, high nibble first, so byte 0x0A becomes
                    // 0A and the full literal has 32 digits. The bytes follow ToByteArray order,
                    // in which the first three groups of the Guid's text form appear
                    // byte-reversed.
                    System.Text.StringBuilder sb = new System.Text.StringBuilder("HEXTORAW('");
                    foreach (byte item in ((Guid)value).ToByteArray())
                    {
                        sb.AppendFormat("{0:X}{1:X}", (item >> 4 & 0xF), (item & 0xF));
                    }
                    sb.Append("')");
                    return sb.ToString();
                }
                else if (value.GetType() == typeof(byte[])) {
                    // Dash-free hex from BitConverter goes inside HEXTORAW, so bytes 0A FF give
                    // HEXTORAW('0AFF'), and an empty array gives HEXTORAW('').
                    return string.Format("HEXTORAW('{0}')", BitConverter.ToString((byte[])value).Replace("-", ""));
                }
                else {
                    // All other types use the invariant culture, so decimal separators are always
                    // a dot.
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Decore column node
        /// </summary>
        /// <param name="quoted">is quoted?</param>
        /// <param name="value">values</param>
        /// <returns></returns>
        public string DecoreColumn(bool quoted, string[] value)
        {
            if (quoted)
            {
                // Only the last segment is quoted, and it is written back into the caller's array.
                // For example, {"t","name"} gives t."name", and an empty array throws when quoted
                // is true.
                value[value.Length - 1] = "\"" + value[value.Length - 1] + "\"";
            }

            return String.Join(".", value);
        }

        /// <summary>
        /// Decore parameter node
        /// </summary>
        /// <param name="parameter">parameter name</param>
        /// <returns></returns>
        public string DecoreParameter(object parameter)
        {
            string strParam = Convert.ToString(parameter, CultureInfo.InvariantCulture);

            // Input must still start with @ even though the output uses the : prefix. Both "@"
            // alone and "x" throw ArgumentException.
            if (strParam.Length <= 1 || strParam[0] != '@')
                throw new ArgumentException("Parameter is invalid", strParam);

            // A leading % after @ marks a name whose stored value must be sent as a new generated
            // parameter. Both "@%id" and "@id" yield the name id.
            var paramName = strParam[1] == '%' ? strParam.Substring(2) : strParam.Substring(1);

            // Parameters is a fresh case-insensitive copy on each read, so lookups ignore case.
            if (ConvertValueToParameter || !Parameters.ContainsKey(paramName))
            {
                // простые подстановки параметра
                // convert parameter to value and return it
                if (strParam[1] == '%')
                {
                    // If this branch is reached without ConvertValueToParameter, the name was not
                    // found, so the indexer throws KeyNotFoundException. Otherwise the stored
                    // value goes into a new description from the shared counter, so "@%id" becomes
                    // something like :p3.
                    ValueNode valueNode = Parameters[paramName];
                    ParameterDescription parameterDesc = new ParameterDescription();

                    parameterDesc.Value = valueNode.Value;
                    parameterDesc.Name = "p" + GetNextCounterValue();


                    _pdesc.Add(parameterDesc);

                    strParam = ParameterPrefix + parameterDesc.Name;
                }
                else
                {
                    // The leading @ is swapped for Oracle's prefix, so "@id" becomes :id.
                    strParam = ParameterPrefix + paramName;
                }
            }
            else
            {
                // convert parameter to value and build Value
                ValueNode valueNode = Parameters[paramName];

                // With conversion off and the name present, the stored node renders itself with
                // this decorator, so the value is inlined. A null entry throws
                // InvalidOperationException.
                if (valueNode == null)
                    throw new System.InvalidOperationException();

                strParam = valueNode.Decorate(this);
            }
            return strParam;
        }

        /// <summary>
        /// Decore function node
        /// </summary>
        /// <param name="function">Functions node</param>
        /// <returns></returns>
        public string DecoreFunction(FunctionNode function)
        {
            if (function == null) {
                throw new ArgumentNullException("function");
            }

            System.Text.StringBuilder resultBuilder = new System.Text.StringBuilder();
            // Only the first child is rendered and any further children are ignored. A function
            // type not handled below appends nothing, leaving an empty string.
            if (function.FunctionType == FunctionType.Upper)
            {
                resultBuilder.AppendFormat("UPPER({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Lower)
            {
                resultBuilder.AppendFormat("LOWER({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Day)
            {
                // Day, month and year are taken by formatting the date with TO_CHAR and turning
                // the text back into a number. The DD part therefore yields a number from 1 to 31
                // rather than a two-character string.
                resultBuilder.AppendFormat("TO_NUMBER(TO_CHAR({0},'DD'))", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Month)
            {
                resultBuilder.AppendFormat("TO_NUMBER(TO_CHAR({0},'MM'))", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Year)
            {
                resultBuilder.AppendFormat("TO_NUMBER(TO_CHAR({0},'YYYY'))", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Count)
            {
                resultBuilder.AppendFormat("COUNT({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Sum)
            {
                resultBuilder.AppendFormat("SUM({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Avg)
            {
                resultBuilder.AppendFormat("AVG({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Min)
            {
                resultBuilder.AppendFormat("MIN({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Max)
            {
                resultBuilder.AppendFormat("MAX({0})", function.ChildNodes[0].Decorate(this));
            }

            return resultBuilder.ToString();
        } // DecoreFunction

        /// <summary>
        /// Decore text value node
        /// </summary>
        /// <param name="value">text value</param>
        /// <returns></returns>
        public string DecoreTextValue(object value)
        {
            // No quoting or escaping is added, and a null value gives an empty string.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Decore Entity
        /// </summary>
        /// <param name="entity">entity</param>
        /// <returns></returns>
        public string DecorateEntity(Entity entity)
        {
            if (entity == null)
                throw new ArgumentNullException("entity");

            // Entity type is ignored here, so no temporary-table prefix is added and the name is
            // returned as is.
            return entity.Name;
        }

        /// <summary>
        /// This colon replaces the base @, and both generated names from DecoreValue and
        /// passed-through names from DecoreParameter use it.
        /// </summary>
        public override string ParameterPrefix
        {
            get { return ":"; }
        }

        /// <summary>
        /// Decore specific operation
        /// </summary>
        /// <param name="text">string to decore</param>
        /// <returns></returns>
        public string DecoreSpecific(string text) {
            // Each token is replaced wherever it occurs, so "{isnull}(a,'') {concat} b" becomes
            // "nvl(a,'') || b".
            text = reConcat.Replace(text, "||");
            text = reIsNull.Replace(text, "nvl");
            text = reLength.Replace(text, "length");

            return text;
        }

        /// <summary>
        /// добавка в условия для БД с константной контекстностью
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public string Collate(string text)
        {
            // The text is returned unchanged, because no collation clause is added for Oracle.
            return text;
        }

        /// <summary>
        /// нормализация эскейпов
        /// </summary>
        /// <param name="value">строка со специальными символами</param>
        /// <returns>экранированная строка</returns>
        public string MakeEscape(string value)
        {
            // Only these two exact quoted patterns are rewritten. The ! becomes the declared
            // escape character, so the middle _ or % is matched literally, and any other string is
            // returned unchanged.
            if (value == "'%_%'") {
                return "'%!_%' escape '!'";
            }
            else if (value == "'%%%'") {            
                return "'%!%%' escape '!'";
            }
            return value;
        }
    }
}

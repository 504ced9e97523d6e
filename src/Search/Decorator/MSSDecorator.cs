/*
 * Renders search-tree nodes as SQL Server text, as one implementation of IDecorator built on the
 * shared Decorator state. Values are either inlined as literals or, when ConvertValueToParameter
 * is on, recorded in the inherited parameter list under generated names p0, p1 and so on and
 * referenced as @p0, @p1. DecoreParameter reads the inherited Parameters map and may hand a stored
 * ValueNode this decorator to render itself, and it draws names from the same counter as
 * DecoreValue. The remaining methods map entities, functions, placeholder tokens, collation and
 * LIKE escapes to SQL Server syntax.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Search.Dictionary;
using Search.Intf;
using Search.Nodes;

namespace Search.Decorator
{
    internal class MSSDecorator : Decorator, IDecorator
    {
        /// <summary>
        /// These three patterns match the literal tokens {concat}, {isnull} and {length}. The
        /// braces are escaped so they are not read as regex quantifiers, and the static compiled
        /// instances are shared by every decorator of this type.
        /// </summary>
        private static Regex reConcat = new Regex(@"\{concat\}", RegexOptions.Compiled);
        private static Regex reIsNull = new Regex(@"\{isnull\}", RegexOptions.Compiled);
        private static Regex reLength = new Regex(@"\{length\}", RegexOptions.Compiled);

        /// <summary>
        /// With no arguments the base keeps BuildAllSQL true, ConvertValueToParameter false and an
        /// empty type list.
        /// </summary>
        public MSSDecorator() : base() { }
        public MSSDecorator(bool buildAll) : base(buildAll) { }
        public MSSDecorator(bool buildAll, bool convertValueToParameter) : base(buildAll, convertValueToParameter) { }
        public MSSDecorator(bool buildAll, bool convertValueToParameter, Type[] types) : base(buildAll, convertValueToParameter, types) { }

        /// <summary>
        /// Decore value node
        /// </summary>
        /// <param name="value">value</param>
        /// <returns></returns>
        public string DecoreValue(object value)
        {
            if (value == null) {
                throw new ArgumentNullException("value");
            }

            // When conversion is on, every non-null value becomes a parameter whatever its type,
            // because the inherited type list is not consulted here. The first value after
            // ResetCounter is named p0 and returned as @p0, the next as @p1, and each one is
            // appended to ParameterDescriptions.
            if (ConvertValueToParameter)
            {
                ParameterDescription parameter = new ParameterDescription();

                parameter.Value = value;
                parameter.Name = "p" + GetNextCounterValue();

                _pdesc.Add(parameter);

                return ParameterPrefix + parameter.Name;
            }
            else
            {
                if (value.GetType() == typeof(string))
                {
                    // Single quotes are doubled so the literal stays closed, so it's becomes
                    // 'it''s'.
                    return string.Format("'{0}'", ((string)value).Replace("'", "''"));
                }
                else if (value.GetType() == typeof(DateTime))
                {
                    // The en-US pattern puts the month first with a 24-hour clock, matching the
                    // month/day/year order that CONVERT style 101 names. The fixed culture keeps
                    // the thread culture from changing the separators or digits.
                    return string.Format(@"CONVERT(DATETIME,'{0}',101)", ((DateTime)value).ToString("MM/dd/yyyy HH:mm:ss", new CultureInfo("en-US", false)));
                }
                else if (value.GetType() == typeof(float) || value.GetType() == typeof(double))
                {
                    // "G" keeps full round-trip precision, so 1.23456 stays 1.23456.
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("G", new CultureInfo("en-US", false));
                }
                else if (value.GetType() == typeof(Guid)) {
                    // The Guid's text form is uppercased with the invariant culture and quoted as
                    // a string literal.
                    return string.Format("'{0}'", value.ToString().ToUpper(System.Globalization.CultureInfo.InvariantCulture));
                }
                else if (value.GetType() == typeof(byte[])) {
                    // BitConverter.ToString gives dash-separated hex pairs such as 0A-FF. Removing
                    // the dashes and prefixing 0x yields the binary literal 0x0AFF, and an empty
                    // array gives just 0x.
                    return string.Format("0x{0}", BitConverter.ToString((byte[])value).Replace("-", ""));
                }
                else
                {
                    // All other types go through the invariant culture, so 1.5m becomes 1.5 with a
                    // dot separator regardless of the thread culture.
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
            // Only the last segment is quoted, and it is written back into the caller's array, so
            // the input is changed. For example, {"t","name"} gives t."name", and an empty array
            // throws when quoted is true.
            if (quoted)
            {
                value[value.Length - 1] = "\"" + value[value.Length - 1] + "\"";
            }

            // Unquoted segments are joined as they are, so {"dbo","t","c"} gives dbo.t.c.
            return string.Join(".", value);
        }

        /// <summary>
        /// Decore parameter node
        /// </summary>
        /// <param name="parameter">parameter name</param>
        /// <returns></returns>
        public string DecoreParameter(object parameter)
        {
            string strParam = Convert.ToString(parameter, CultureInfo.InvariantCulture);

            // The text must start with @ and have at least one more character. Both "@" alone and
            // "x" throw ArgumentException.
            if (strParam.Length <= 1 || strParam[0] != '@') {
                throw new ArgumentException("Parameter is invalid", strParam);
            }

            // A % after the @ marks a name whose stored value must be sent as a new generated
            // parameter. Both "@%id" and "@id" yield the name id.
            var paramName = strParam[1] == '%' ? strParam.Substring(2) : strParam.Substring(1);

            // Parameters returns a fresh case-insensitive copy on each read, so lookups ignore
            // case and cannot change the stored map.
            if (ConvertValueToParameter || !Parameters.ContainsKey(paramName))
            {
                // простые подстановки параметра
                // convert parameter to value and return it
                if (strParam[1] == '%')
                {
                    // If this branch is reached without ConvertValueToParameter, the name was not
                    // found, so the indexer throws KeyNotFoundException. Otherwise the stored
                    // value is copied into a new description named from the shared counter, so
                    // "@%id" becomes something like @p2.
                    ValueNode valueNode = Parameters[paramName];
                    if (valueNode == null)
                        throw new System.InvalidOperationException();

                    ParameterDescription parameterDesc = new ParameterDescription();

                    parameterDesc.Value = valueNode.Value;
                    parameterDesc.Name = "p" + GetNextCounterValue();

                    _pdesc.Add(parameterDesc);

                    strParam = ParameterPrefix + parameterDesc.Name;
                }
                else
                {
                    // Without %, the name is passed through under this decorator's prefix, so
                    // "@id" stays @id.
                    strParam = ParameterPrefix + paramName;
                }

            }
            else
            {
                // convert parameter to value and build Value
                ValueNode valueNode = Parameters[paramName];
                // With conversion off and the name present, the stored node renders itself with
                // this decorator and replaces the parameter, so the value is inlined. A null entry
                // throws InvalidOperationException.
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
            // type not handled below appends nothing, so the result is an empty string.
            if (function.FunctionType == FunctionType.Upper)
            {
                resultBuilder.AppendFormat("({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Lower)
            {
                resultBuilder.AppendFormat("LOWER({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Day)
            {
                resultBuilder.AppendFormat("DAY({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Month)
            {
                resultBuilder.AppendFormat("MONTH({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Year)
            {
                resultBuilder.AppendFormat("YEAR({0})", function.ChildNodes[0].Decorate(this));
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
            // No quoting or escaping is added, so the text is emitted as is, and a null value
            // gives an empty string.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Decore Entity
        /// </summary>
        /// <param name="entity">entity</param>
        /// <returns></returns>
        public string DecorateEntity(Entity entity)
        {
            if (entity == null) {
                throw new ArgumentNullException("entity");
            }

            // Temporary tables get SQL Server's name prefixes: a local one named t becomes #t and
            // a global one becomes ##t. Every other entity keeps its bare name.
            if (entity.EntityType == EntityType.LocalTemporaryTable) {
                return "#" + entity.Name;
            }
            else if (entity.EntityType == EntityType.GlobalTemporaryTable) {
                return "##" + entity.Name;
            }
            else {
                return entity.Name;
            }
        }

        /// <summary>
        /// Decore specific operation
        /// </summary>
        /// <param name="text">string to decore</param>
        /// <returns></returns>
        public string DecoreSpecific(string text) {
            // Each token is replaced wherever it occurs, so "{isnull}(a,'') {concat} b" becomes
            // "isnull(a,'') + b". Text without tokens comes back unchanged.
            text = reConcat.Replace(text, "+");
            text = reIsNull.Replace(text, "isnull");
            text = reLength.Replace(text, "len");

            return text;
        }

        /// <summary>
        /// добавка в условия для БД с константной контекстностью
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public string Collate(string text)
        {
            // A binary collation clause is appended with spaces on both sides so more SQL can
            // follow directly. For example, "a" becomes "a collate Cyrillic_General_BIN ".
            return text + " collate Cyrillic_General_BIN ";
        }

        /// <summary>
        /// нормализация эскейпов
        /// </summary>
        /// <param name="value">строка со специальными символами</param>
        /// <returns>экранированная строка</returns>
        public string MakeEscape(string value)
        {
            // Only these two exact quoted patterns are rewritten. The bracket class makes the
            // middle _ or % a literal character instead of a wildcard, and any other string, such
            // as '%a_b%', is returned unchanged.
            if (value == "'%_%'") {
                return "'%[_]%'";
            }
            else if (value == "'%%%'") {
                return "'%[%]%'";
            }
            return value;
        }
    }
}

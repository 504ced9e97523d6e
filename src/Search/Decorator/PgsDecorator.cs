using Search.Intf;
using Search.Nodes;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Search.Decorator
{
    /// <summary>
    /// Represents decorator for searches for PostgreSQL.
    /// </summary>
    internal class PgsDecorator : Decorator, IDecorator
    {
        /// <summary>
        /// Создает новый экземпляр класса (без конвертации переменных в параметры).
        /// </summary>
        public PgsDecorator()
            : base()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса (без конвертации переменных в параметры).
        /// </summary>
        /// <param name="buildAll">Значение определяет, используются ли сброшенные (удаленные) объекты в SQL запросе.</param>
        public PgsDecorator(bool buildAll)
            : base(buildAll)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса.
        /// </summary>
        /// <param name="buildAll">Значение определяет, используются ли сброшенные (удаленные) объекты в SQL запросе.</param>
        /// <param name="convertValueToParameter">Значение определяет, будут ли все переменные внутри SQL запроса конвертированы в параметры запроса (будут ли в SQL запросе использованы значения констант или параметры).</param>
        public PgsDecorator(bool buildAll, bool convertValueToParameter)
            : base(buildAll, convertValueToParameter)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса.
        /// </summary>
        /// <param name="buildAll">Значение определяет, используются ли сброшенные (удаленные) объекты в SQL запросе.</param>
        /// <param name="convertValueToParameter">Значение определяет, будут ли все переменные внутри SQL запроса конвертированы в параметры запроса (будут ли в SQL запросе использованы значения констант или параметры).</param>
        /// <param name="types">Список типов данных, которые будут (могут) быть конвертированы в параметры (если <paramref name="convertValueToParameter"/> установлено в true).</param>
        public PgsDecorator(bool buildAll, bool convertValueToParameter, Type[] types)
            : base(buildAll, convertValueToParameter, types)
        {
        }

        /// <summary>
        /// Decores value to specific string representation.
        /// </summary>
        /// <param name="value">Value.</param>
        /// <returns>String a representation for a value.</returns>
        public string DecoreValue(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // Values go out as named parameters only when conversion is on and the base class
            // accepts the value's type; everything else falls through to the inline literal forms
            // below.
            if (ConvertValueToParameter && CanConvertValue(value))
            {
                // for now standart parameter type
                ParameterDescription pd = new ParameterDescription();
                pd.Value = value;
                // Names come from the shared counter, so each converted value gets its own
                // parameter, for example p1, p2, p3, even when the same value repeats.
                pd.Name = "p" + GetNextCounterValue();
                _pdesc.Add(pd);
                return ParameterPrefix + pd.Name;
            }

            if (value.GetType() == typeof(string))
            {
                // Single quotes are doubled so a value like O'Brien becomes 'O''Brien' and cannot
                // end the literal early.
                return string.Format("'{0}'", ((string)value).Replace("'", "''"));
            }

            if (value.GetType() == typeof(DateTime))
            {
                // Fractions of a second are dropped and the invariant culture keeps the separators
                // fixed, so 5 March 2024 14:07:09.750 becomes TIMESTAMP '2024-03-05 14:07:09'.
                return $"(TIMESTAMP '{((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}')";
            }

            // support for standard float data types
            if (value.GetType() == typeof(float) || value.GetType() == typeof(double))
            {
                // A culture with a dot as decimal separator keeps 1.5 from being written as 1,5,
                // which SQL would read as two values.
                return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("G", new CultureInfo("en-GB"));
            }

            // support for standard guids (16-byte)
            if (value.GetType() == typeof(Guid))
            {
                // The "D" format gives the hyphenated 36-character form inside quotes, which
                // PostgreSQL can read as a uuid.
                return string.Format("'{0}'", ((Guid)value).ToString("D"));
            }
            
            // поддержка работы с бинарными данными      
            if (value.GetType() == typeof(byte[]))
            {
                // BitConverter writes bytes as "0A-FF"; removing the dashes gives the hex bytea
                // form, so {0x0A, 0xFF} becomes (bytea '\x0AFF').
                return $"(bytea '\\x{BitConverter.ToString((byte[])value).Replace("-", "")}')";
            }

            // Any other type, such as integers and decimals, is written with the invariant culture
            // and no quoting.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Decores column name to specific string representation.
        /// </summary>
        /// <param name="quoted">Value that determines whether quote is necessary.</param>
        /// <param name="value">String segments for a column name.</param>
        /// <returns>String a representation for a column.</returns>
        public string DecoreColumn(bool quoted, string[] value)
        {
            // if quoted then set quotation to last segment of a column
            if (quoted)
            {
                // Only the last segment is quoted, so {"t", "Name"} becomes t."Name"; the caller's
                // array is changed in place and must not be empty.
                value[value.Length - 1] = "\"" + value[value.Length - 1] + "\"";
            }
            return string.Join(".", value);
        }

        /// <summary>
        /// Decores parameter to specific string representation.
        /// </summary>
        /// <param name="parameter">Parameter.</param>
        /// <returns>String a representation for a parameter.</returns>
        public string DecoreParameter(object parameter)
        {
            string name = Convert.ToString(parameter, CultureInfo.InvariantCulture);

            // some verification for a parameter
            if (name.Length <= 1 || name[0] != '@')
            {
                throw new ArgumentException(@"Parameter is invalid", name);
            }

            // removing first char
            bool force = name[1] == '%';
            name = name[1] == '%' ? name.Substring(2) : name.Substring(1);

            // if variables are supposed to be converted to parameters or
            // there is no such parameter just concat parameter string for SQL engine
            if (ConvertValueToParameter || !Parameters.ContainsKey(name))
            {
                // This branch is also reached when the name is missing from Parameters, and the
                // forced lookup below then needs that name to be present.
                if (force)
                {
                    ValueNode vn = Parameters[name];

                    ParameterDescription pd = new ParameterDescription();
                    pd.Value = vn.Value;
                    pd.Name = "p" + GetNextCounterValue();
                    _pdesc.Add(pd);
                    name = ParameterPrefix + pd.Name;
                }
                else
                {
                    // Without forcing, the name is passed through unchanged with the ':' prefix,
                    // so "@id" becomes :id.
                    name = ParameterPrefix + name;
                }
            }
            // otherwise we need to replace variable with object
            else
            {
                ValueNode vn = Parameters[name];
                if (vn == null)
                {
                    throw new InvalidOperationException();
                }
                // The stored value node is rendered through this same decorator, so it follows the
                // literal and parameter rules of DecoreValue.
                name = vn.Decorate(this);
            }

            return name;
        }

        /// <summary>
        /// Decores function to specific string representation.
        /// </summary>
        /// <param name="function">Function.</param>
        /// <returns>String a representation for a function.</returns>
        public string DecoreFunction(FunctionNode function)
        {
            if (function == null)
            {
                throw new ArgumentNullException(nameof(function));
            }

            StringBuilder sb = new StringBuilder();
            // Every branch reads only the first child; a function type not listed here yields an
            // empty string.
            if (function.FunctionType == FunctionType.Upper)
            {
                sb.AppendFormat("UPPER({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Lower)
            {
                sb.AppendFormat("LOWER({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Day)
            {
                // Day, month and year are taken as text with TO_CHAR and turned back into numbers,
                // so a date in March gives 3 for the month.
                sb.AppendFormat("TO_NUMBER(TO_CHAR({0},'DD'))", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Month)
            {
                sb.AppendFormat("TO_NUMBER(TO_CHAR({0},'MM'))", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Year)
            {
                sb.AppendFormat("TO_NUMBER(TO_CHAR({0},'YYYY'))", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Count)
            {
                sb.AppendFormat("COUNT({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Sum)
            {
                sb.AppendFormat("SUM({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Avg)
            {
                sb.AppendFormat("AVG({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Min)
            {
                sb.AppendFormat("MIN({0})", function.ChildNodes[0].Decorate(this));
            }
            else if (function.FunctionType == FunctionType.Max)
            {
                sb.AppendFormat("MAX({0})", function.ChildNodes[0].Decorate(this));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Decores text value to specific text representation.
        /// </summary>
        /// <param name="value">Value.</param>
        /// <returns>Text a representation for a value.</returns>
        public string DecoreTextValue(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Decores entity.
        /// </summary>
        /// <param name="entity">Entity to decore.</param>
        /// <returns>String a representation for a entity.</returns>
        public string DecorateEntity(Dictionary.Entity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            return entity.Name;
        }

        /// <summary>
        /// Gets a string representation of a parameter prefix for an SQL engine (like @ for MSSql or : for Oracle and so on).
        /// </summary>
        public override string ParameterPrefix
        {
            get
            {
                // PostgreSQL parameters are written with ':' in front, so DecoreValue and
                // DecoreParameter produce names like :p1.
                return ":";
            }
        }

        /// <summary>
        /// Decores SQL text with SQL specific string replacements.
        /// </summary>
        /// <param name="text">Text to decore.</param>
        /// <returns>Decored text.</returns>
        public string DecoreSpecific(string text)
        {
            // Placeholders written once for every database are swapped here for PostgreSQL text,
            // such as {concat} becoming ||.
            text = reConcat.Replace(text, "||");
            text = reIsNull.Replace(text, "nvl");
            text = reLength.Replace(text, "length");
            return text;
        }

        /// <summary>
        /// Modify text replacing collate to specific representation.
        /// </summary>
        /// <param name="text">Text fragment to replace collate.</param>
        /// <returns>Decored text.</returns>
        public string Collate(string text)
        {
            // No collation is added for PostgreSQL; the text is returned unchanged.
            return text;
        }

        /// <summary>
        /// Модификация строки для корректного экранирования.
        /// </summary>
        /// <param name="value">Строка со значением.</param>
        /// <returns>Строка with escape symbols.</returns>
        public string MakeEscape(string value)
        {
            // Only these two exact quoted patterns are changed: the middle '_' or '%' is escaped
            // so it matches that literal character and not any character. Every other pattern is
            // returned as it is.
            if (value == "'%_%'")
            {
                return "'%\\_%'";
            }
            else if (value == "'%%%'")
            {
                return "'%\\%%'";
            }
            return value;
        }

        /// <summary>
        /// {concat} regexp.
        /// </summary>
        private static Regex reConcat = new Regex(@"\{concat\}", RegexOptions.Compiled);

        /// <summary>
        /// {isnull} regexp.
        /// </summary>
        private static Regex reIsNull = new Regex(@"\{isnull\}", RegexOptions.Compiled);

        /// <summary>
        /// {length} regexp.
        /// </summary>
        private static Regex reLength = new Regex(@"\{length\}", RegexOptions.Compiled);
    }
}

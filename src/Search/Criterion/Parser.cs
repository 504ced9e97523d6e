/*
 * Turns a criterion's value string into a sorted list of RangeCrit items. Parse splits the value
 * into options at an unescaped "|" and each option into operands at an unescaped ":". It expands
 * "&now", converts operands through ConvertType, and picks an operator from keywords, "%" or the
 * bounds. The criterion's ValueType flags decide which forms are allowed, and a forbidden form
 * throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Text.RegularExpressions;
using Search.Nodes;

namespace Search.Criterion
{
	/// <summary>
	/// Класс, предоставляющий функции для разбора значений параметризованных критериев.
	/// </summary>
	internal class Parser
	{
		/// <summary>
		/// Преобразует значение к типу.
		/// </summary>
		/// <param name="conversionType">Type to convert to.</param>
		/// <param name="value">Value to convert.</param>
		public static object ConvertType(object value, Type conversionType)
		{
			// A Guid can come from a 16-byte array, a string or a Guid; any other source type
			// falls through to Convert.ChangeType below.
			if (conversionType == typeof(Guid))
			{
				if (value.GetType() == typeof(byte[]))
				{
					return new Guid((byte[])value);
				}
				else if (value.GetType() == typeof(string))
				{
					return new Guid(value.ToString());
				}
				else if (value.GetType() == typeof(Guid))
				{
					return value;
				}
			}
			else if (conversionType == typeof(byte[]) && value.GetType() == typeof(string))
			{
				// Dashes are removed, then each pair of hex digits makes one byte: "0A-FF" becomes
				// "0AFF" and then 0x0A, 0xFF. An odd last digit is dropped by the integer
				// division.
				string s = ((string)value).Replace("-", "");
				byte[] result = new byte[s.Length / 2];

				for (int i = 0; i < result.Length; i++)
				{
					result[i] = byte.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber);
				}

				return result;
			}
			else if (conversionType == typeof(int) || conversionType == typeof(long))
			{
				// A string that parses as a whole number comes back as a long, even when int is
				// asked for. "true" and "false", in any case, become 1 and 0. Other strings and
				// all non-strings go to Convert.ChangeType.
				var strValue = value as string;

				if (strValue != null)
				{
					long _value;

					if (long.TryParse(strValue, out _value))
					{
						return _value;
					}
					else if (String.Compare("true", strValue, StringComparison.OrdinalIgnoreCase) == 0)
					{
						return 1;
					}
					else if (String.Compare("false", strValue, StringComparison.OrdinalIgnoreCase) == 0)
					{
						return 0;
					}
				}
			} 

			// The en-GB culture reads dates day first, the same format ExpandMacro writes for
			// "&now".
			return Convert.ChangeType(value, conversionType, new CultureInfo("en-GB", false));
		}

		/// <summary>
		/// Раскрывает макросы в указанном значении.
		/// </summary>
		public static string ExpandMacro(string macro, Type type)
		{
			// Only "&now", in any case and for a DateTime criterion, is expanded, to the current
			// local time; any other text is returned unchanged.
			if (type == typeof(DateTime) && String.Compare(macro, "&now", true) == 0)
			{
				return DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-GB", false));
			}
			else
			{
				return macro;
			}
		}

		/// <summary>
		/// Синтаксический разбор условия для критерия.
		/// </summary>
		public static IList<RangeCrit> Parse(Criterion c, string value, PrepareHandler handler)
		{
			// Example with the Many and Range flags set: "1:5 | ^7" gives the options "1:5" and
			// "^7". The first becomes a range from 1 to 5, and the second the value 7 with
			// Negative set.
			List<RangeCrit> result = new List<RangeCrit>();
			// Options are separated by an unescaped "|"; "\|" stays inside an option and is
			// unescaped by reEscapedBar below.
			string[] options = reOptionSplit.Split(value);

			if (options.Length > 1 && (c.ValueType & ValueType.Many) != ValueType.Many)
			{
				//Если в качестве значения передан набор вариантов, а поиск не допускает эту опцию, то все варианты считаются равнозначными.
				options = new [] {value};
			}

			foreach (string option in options)
			{
				string rangeStr = reEscapedBar.Replace(option, "${sym}");

                // An empty option, as in "a||b" or after a trailing "|", adds no item.
                if (rangeStr.Length == 0)
                    continue;

				RangeCrit item = null;
				bool negative = false;

				// An embedded expression keeps the whole option text as its left bound, emitted as
				// a ValueTextNode. It skips operand splitting, negation, type conversion and the
				// other mode checks.
				if ((c.ValueType & ValueType.EmbeddedExpr) == ValueType.EmbeddedExpr)
				{
					item = new RangeCrit(rangeStr, null);
					item.OperatorType = OperatorType.EmbeddedExpr;
					item.LBound.OperandNodeType = typeof(ValueTextNode);
				}
				else
				{
					// Text criteria keep the option whole, so a colon stays part of the text.
					// Other types are split at each unescaped ":", but only the first two parts
					// are used.
					string[] data;

					//Примечание: Text-based диапазон ни с чем сравнить нельзя. Они понимают только =, &neq

					if ((c.ValueType & ValueType.Text) == ValueType.Text) 
						data = new[] { rangeStr };
					else
						data = reOperandSplit.Split(rangeStr);

					// A leading "^" negates the option. Only the left operand is checked for it,
					// and it is removed, with any whitespace before it, before the macro is expanded.
					negative = data[0].Trim().StartsWith("^");
					
					if (negative)
					{
						data[0] = data[0].TrimStart().Substring(1);
					}

					// "\:" becomes ":" only after the split, so "10\:30" stays one operand.
					string leftStr = reEscapedColon.Replace(ExpandMacro(data[0], c.CriterionDescriptor.DataType), "${sym}");
					string rightStr = String.Empty;

					if (data.Length != 1)
					{
						rightStr = reEscapedColon.Replace(ExpandMacro(data[1], c.CriterionDescriptor.DataType), "${sym}");
					}

					// A non-empty right operand makes the option a range, which the Range flag
					// must allow.
					if (rightStr.Length > 0 && (c.ValueType & ValueType.Range) != ValueType.Range)
					{
						throw new InvalidOperationException(String.Format("Mode 'Range' is forbidden! Criterion: {0}", c.CriterionDescriptor.Name));
					}

					Type dataType = c.DataType;
					bool hasParser = !String.IsNullOrEmpty(c.CriterionDescriptor.ParseFunctionName);

					Type ltype;
					// A left operand written "\@name" becomes the parameter "@name" unless the
					// descriptor names a parse function; a right operand needs only a leading "@".
					if (leftStr.StartsWith(@"\@") && !hasParser)
					{
						ltype = typeof(ParameterNode);
						leftStr = "@" + leftStr.Remove(0, @"\@".Length);
					}
					else
					{
						ltype = typeof(ValueNode);
					}

					Type rtype;

					if (rightStr.StartsWith("@"))
						rtype = typeof(ParameterNode);
					else
						rtype = typeof(ValueNode);

					if (rightStr.Length == 0) //Условия без правого операнда.
					{
						// With no right operand, the left text may be one of the keywords
						// "nothing", "isnull" or "isnotnull", in any case. The two null keywords
						// require the Null flag.
						if (String.Compare(leftStr, "nothing", true) == 0)
						{
							item = new RangeCrit(RangeType.Nothing);
						}
						else
						{
							bool isNull = (String.Compare(leftStr, "isnull", true) == 0);
							bool isNotNull = (String.Compare(leftStr, "isnotnull", true) == 0);

							if ((isNull || isNotNull) && (c.ValueType & ValueType.Null) != ValueType.Null)
							{
								throw new InvalidOperationException(String.Format("Mode 'Null' is forbidden! Criterion: {0}", c.CriterionDescriptor.Name));
							}
							
							if (isNull)
							{
								item = new RangeCrit();
								item.OperatorType = OperatorType.IsNull;
							}
							else if (isNotNull)
							{
								item = new RangeCrit(null, null, handler);
								item.OperatorType = OperatorType.IsNotNull;
							}
							else
							{
								// Parameter names stay strings, and other values are converted to
								// the data type before the "%" check, so a like pattern must
								// survive conversion too.
								object _left = (ltype == typeof(ParameterNode)) ? leftStr : ConvertType(leftStr, dataType);
								bool like = leftStr.Contains("%");

								//Проверяем поддерживает ли критерий Like
								if (like && (c.ValueType & ValueType.Like) != ValueType.Like)
								{
									throw new InvalidOperationException(String.Format("Mode 'Like' is forbidden! Criterion: {0}", c.CriterionDescriptor.Name));
								}

								// Any "%" makes the option a Like match, which is allowed only
								// with the Like flag and a string data type.
								if (like)
								{
									if (dataType != typeof(string))
									{
										throw new InvalidOperationException(String.Format("Symbol '%' cannot be applied to criterion of type {0}", dataType.Name));
									}

									item = new RangeCrit(_left, null, handler);
									item.LBound.OperandNodeType = ltype;
									item.OperatorType = OperatorType.Like;
								}
								else
								{
									// A single value is stored as both bounds, and IsEqualBounds
									// then chooses Equal or Between.
									item = new RangeCrit(_left, _left, handler);
									item.OperatorType = item.IsEqualBounds ? OperatorType.Equal : OperatorType.Between;
									item.LBound.OperandNodeType = ltype;
									item.RBound.OperandNodeType = ltype;
								}
							}
						}
					}
					else //Условия с двумя операндами.
					{
						// The word "null" on one side leaves that side open: "null:5" gives
						// LessEqual 5, and "5:null" gives GreatEqual 5.
						bool nullLeft = String.Compare(leftStr, "null", true) == 0;
						bool nullRight = String.Compare(rightStr, "null", true) == 0;

						if (nullLeft && nullRight)
						{
							throw new InvalidOperationException("Range cannot be {null:null}");
						}
						else if (nullLeft)
						{
							object _right = (rtype == typeof(ParameterNode)) ? rightStr : ConvertType(rightStr, dataType);

							item = new RangeCrit(null, _right, handler);
							item.OperatorType = OperatorType.LessEqual;
							item.RBound.OperandNodeType = rtype;
						}
						else if (nullRight)
						{
							object _left = (ltype == typeof(ParameterNode)) ? leftStr : ConvertType(leftStr, dataType);

							item = new RangeCrit(_left, null, handler);
							item.OperatorType = OperatorType.GreatEqual;
							item.LBound.OperandNodeType = ltype;
						}
						else
						{
							object _left = (ltype == typeof(ParameterNode)) ? leftStr : ConvertType(leftStr, dataType);
							object _right = (rtype == typeof(ParameterNode)) ? rightStr : ConvertType(rightStr, dataType);

							item = new RangeCrit(_left, _right, handler);
							item.OperatorType = item.IsEqualBounds ? OperatorType.Equal : OperatorType.Between;
							item.LBound.OperandNodeType = ltype;
							item.RBound.OperandNodeType = rtype;
						}
					}
				}

				item.Negative = negative;
				result.Add(item);
			}

			// Items are ordered by RangeCrit's own comparison.
			result.Sort();

			return result;
		}

		#region Fields

		/// <summary>
		/// IgnorePatternWhitespace makes the spaces inside the patterns below insignificant.
		/// </summary>
		private static RegexOptions ro = RegexOptions.IgnoreCase
									   | RegexOptions.Multiline
									   | RegexOptions.ExplicitCapture
									   | RegexOptions.Compiled
									   | RegexOptions.IgnorePatternWhitespace
									   | RegexOptions.CultureInvariant;

		/// <summary>
		/// Splits at a "|" that has no backslash before it, taking the whitespace around it too.
		/// </summary>
		private static Regex reOptionSplit = new Regex(@"\s* (?<!\\)\|\s*", ro); //option delimiter
		private static Regex reEscapedBar = new Regex(@"\\(?<sym>\|)", ro);

		/// <summary>
		/// The same rule for the ":" between the left and right operands.
		/// </summary>
		private static Regex reOperandSplit = new Regex(@"\s* (?<!\\)\: \s*", ro); //left and rignt operand delimiter
		private static Regex reEscapedColon = new Regex(@"\\(?<sym>\:)", ro);

		#endregion
	}
}

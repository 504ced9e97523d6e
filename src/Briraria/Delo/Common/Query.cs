/*
 * Builds search criteria for an entity type ET and stores them as strings in a SearchArguments
 * instance. The constructors set the load mode and a result name derived from the type name.
 * SetCriterion turns a member-access lambda into a dotted field path and stores a condition string
 * under that path. The Text helpers build those condition strings from user text by quoting,
 * uppercasing or inserting operators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;


namespace Briraria.Delo.Common
{
    [Serializable]
    public class Query<ET>
    {
        public SearchArguments SA;

        public Query() : this(LoadMode.Full) { }
        public Query(LoadMode loadMode)
        {
            // The result name is the type name with "_Entity" removed, so a type named
            // Person_Entity gives "Person"; it also prefixes every field path.
            SA = new SearchArguments() { LoadMode = loadMode, Result = typeof(ET).Name.Replace("_Entity", "") };
        }

        public void SetCriterion<FT>(Expression<Func<ET, FT>> getField, object condition)
        {
            // For x => x.Name the body text is "x.Name"; everything from the first dot onward is
            // kept, giving "Person.Name".
            string fieldName = getField.Body.ToString();
            fieldName = SA.Result + fieldName.Substring(fieldName.IndexOf('.'));
            // List indexers and reference wrappers in the lambda are removed from the path, so the
            // stored path names the fields directly.
            fieldName = fieldName.Replace("_List.get_Item(0)", "");
            fieldName = fieldName.Replace("_Ref.Entity", "");
            string fieldValue = condition == null ? "null" : condition.ToString();
            // Writing to the indexer replaces any earlier condition for the same path, so each
            // field keeps only its last criterion; a null condition is stored as the text "null".
            SA.Criteria[fieldName] = fieldValue;
        }

        /// <summary>
        /// Null and empty text get fixed criteria strings; any other text is quoted by TextQuery.
        /// </summary>
        public void TextCriterion<FT>(Expression<Func<ET, FT>> getField, string value, bool equal)
        {
            if (value == null)
            {
                SetCriterion(getField, "~");
            }
            else if (value == "")
            {
                SetCriterion(getField, "^=\"_%\" ! ~");
            }
            else
            {
                SetCriterion(getField, TextQuery(value, equal));
            }
        }


        public void TextCriterionWithLogic<FT>(Expression<Func<ET, FT>> getField, string value, List<char> logicCharList = null)
        {
            if (value == null)
            {
                SetCriterion(getField, "~");
            }
            else if (value == "")
            {
                SetCriterion(getField, "^=\"_%\" ! ~");
            }
            else
            {
                // Unlike TextCriterion, non-empty text goes through operator splitting instead of
                // plain quoting.
                SetCriterion(getField, TextWithLogicQuery(value, logicCharList));
            }
        }


        public static string TextQuery(string s, bool equal)
        {
            if (!string.IsNullOrEmpty(s))
            {
                // Text is uppercased and inner quotes doubled, so TextQuery("a\"b", true) gives
                // =\"A\"\"B\"; null or empty input gives null.
                return (equal ? "=" : string.Empty) + "\"" + s.ToUpper().Replace("\"", "\"\"") + "\"";
            }
            return null;
        }

        public static string TextPlusQuery(string s, bool equal)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            s = s.Trim();
            string noPlusS = s.Trim('+');
            // A leading or trailing '+' sends the whole trimmed text to TextQuery as one term
            // instead of splitting it.
            if (noPlusS != s)
            {
                return TextQuery(s, equal);
            }
            else
            {
                List<string> list = new List<string>();
                string current = "";
                bool quoteFlag = false;
                // A '+' splits terms only outside double quotes; quote characters stay in the term
                // and are doubled later by TextQuery.
                foreach (char c in s)
                {
                    if (c == '"')
                    {
                        quoteFlag = !quoteFlag;
                        current += c;
                    }
                    else if (c != '+')
                    {
                        current += c;
                    }
                    else if (!quoteFlag)
                    {
                        list.Add(TextQuery(current.Trim(), false));
                        current = "";
                    }
                    else
                    {
                        current += c;
                    }
                }

                list.Add(TextQuery(current.Trim(), false));
                // "a+b" becomes \"A\" !\"B\"; an empty term becomes null and joins as nothing.
                return (equal ? "=" : string.Empty) + string.Join(" !", list.ToArray());
            }
        }

        public static string TextWithLogicQuery(string str, List<char> logicCharList = null)
        {
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            // % and * to & supporting logic with any count characters in the string
            str = str.Replace("%", "&").Replace(@"*", "&");

            logicCharList = logicCharList ?? new List<char>() { '=', '!', '^', '&', '<', '>' };
            // The characters form a regex character class, so any one of them in the text triggers
            // operator handling.
            Regex regex = new Regex(@"[" + string.Join("", logicCharList.ToArray()) + "]");

            if (regex.Matches(str).Count > 0)
            {
                // Double quotes become a control character so they are not confused with the quotes
                // inserted around operators, and they are restored as doubled quotes after the
                // split; apostrophes in the text stay as they are.
                str = str.Trim().Replace(@"""", "\u0001");
                logicCharList.ForEach(s =>
                {
                    string[] arrStr = str.Split(s);
                    // Each operator gets a closing quote before it and an opening quote after it:
                    // "a=b" becomes a\" =\"b.
                    str = string.Join("\" " + s + "\"", arrStr.Select(e => e.Trim()).ToArray());
                });
                // Quote pairs left empty by splitting at the edges are removed before the stored
                // quotes are restored as doubled quotes.
                str = str.Replace(@"""""", "").Replace("\u0001", @"""""");
                // If the text began with an operator, its leading quote is dropped and a closing
                // quote is added; otherwise the whole string is wrapped, so a\" =\"b gives \"a\"
                // =\"b\".
                return str.Substring(0, 2) == "\" " ? str.Substring(1, str.Length - 1) + "\"" : "\"" + str + "\"";
            }

            // Without operators the text is quoted and uppercased like TextQuery; the operator
            // path does not uppercase.
            return TextQuery(str, false);
        }
    }
}

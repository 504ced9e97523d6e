/*
 * Turns textual search criteria, given as name/value string pairs, into SQL text for the DBMS
 * chosen in BuildOption. SetValue resolves each name against the dictionary into a descriptor with
 * a route of relations and per-step branch labels, preprocesses the value and stores one or more
 * Criterion objects under that name. The "result" criterion, which names the target entity, has to
 * be set before the others, because route resolution starts from the entity it names. GetSql then
 * parses every stored value into condition nodes and joins each criterion into a relation tree (a
 * knot) per root entity. It pushes negations up those trees, and the builder and decorator render
 * the query. Parameters, knots and the working set stay on the instance until Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq ;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using  Search.Builder;
using Search.Dictionary;
using  Search.Intf;
using Search.Nodes;
using  Search.Utils;

namespace Search.Criterion
{
	[ClassInterface(ClassInterfaceType.None)]
	[SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Operator")]
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Criteria have to standby.")]
	[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Criteria have to standby.")]
	internal class Criteria
	{
		/// <summary>
		/// Read by the DBMS-specific lookups (FindCrit, SqlCrit) and by EscapeLikeValue, so it is
		/// in use while SetValue and PrepareTextValue run, not only in GetSql.
		/// </summary>
		public BuildSqlOptions BuildOption;
		Dictionary.Dictionary _dictionary = null;

		/// <summary>
		/// Maps a function name, matched case-insensitively, to its function type, the value kinds
		/// it accepts and its result type; Avg, Min and Max carry no result type, and Min and Max
		/// accept no value kind.
		/// </summary>
		private static Dictionary<string, FunctionDescriptor> InitializeFunctions()
		{
			Dictionary<string, FunctionDescriptor> functions = new Dictionary<string, FunctionDescriptor>(StringComparer.InvariantCultureIgnoreCase);
			functions.Add("Day", new FunctionDescriptor(FunctionType.Day, ValueType.Many | ValueType.Range, typeof(int)));
			functions.Add("Month", new FunctionDescriptor(FunctionType.Month, ValueType.Many | ValueType.Range, typeof(int)));
			functions.Add("Year", new FunctionDescriptor(FunctionType.Year, ValueType.Many | ValueType.Range, typeof(int)));
			functions.Add("Now", new FunctionDescriptor(FunctionType.Now, ValueType.Many | ValueType.Range, typeof(DateTime)));
			functions.Add("Count", new FunctionDescriptor(FunctionType.Count, ValueType.Many | ValueType.Range, typeof(int)));
			functions.Add("Sum", new FunctionDescriptor(FunctionType.Sum, ValueType.Many | ValueType.Range, typeof(int)));
			functions.Add("Avg", new FunctionDescriptor(FunctionType.Avg, ValueType.Many | ValueType.Range, null));
			functions.Add("Min", new FunctionDescriptor(FunctionType.Min, ValueType.None, null));
			functions.Add("Max", new FunctionDescriptor(FunctionType.Max, ValueType.None, null));
			return functions;
		}

		/// <summary>
		/// Working set, keyed by the criterion name as the caller wrote it (case-insensitive); each
		/// entry holds one Criterion, or one per bracketed set in the value.
		/// </summary>
		private Dictionary<string, List<Criterion>> _workCriteriaSet = new Dictionary<string, List<Criterion>>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Named values handed to the decorator in GetSql; keys compare case-insensitively.
		/// </summary>
		private Dictionary<string, ValueNode> _parameters = new Dictionary<string, Search.Nodes.ValueNode>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// One relation tree per root entity name; emptied and refilled by each Parse, so it only
		/// reflects the criteria parsed last.
		/// </summary>
		private Dictionary<string, Knot> _knots = new Dictionary<string, Knot>(StringComparer.InvariantCultureIgnoreCase);
		private static Dictionary<string, FunctionDescriptor> _Functions = InitializeFunctions();

		/// <summary>
		/// IgnorePatternWhitespace makes the blanks inside the patterns below layout only; literal
		/// spaces must be written as \s.
		/// </summary>
		static RegexOptions _RegexOpt = RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture
			| RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant;
		/// <summary>
		/// Matches the first "Func(arg)" in a name, e.g. "Year(Created)" gives func "Year" and arg
		/// "Created".
		/// </summary>
		static Regex reFunc = new Regex(@"(?<func>\w+)\((?<arg>[^)]+)\)", _RegexOpt);
		/// <summary>
		/// Splits a path segment into its name and an optional branch label after a colon, e.g.
		/// "Author : b1" gives cname "Author" and branch "b1".
		/// </summary>
		static Regex reCriterionName = new Regex(@"(?<cname>[^\s:]+) (?: (?: \s*[:]\s* ) (?<branch>\S+) )?", _RegexOpt);
		/// <summary>
		/// Finds bracketed sets that are not escaped with a backslash; a set may contain escaped
		/// closing brackets, and the lazy quantifier stops at the first unescaped one.
		/// </summary>
		static Regex reSet = new Regex(@"(?<!\\) \( (?<set> ([^\)]|\\\))+?) (?<!\\) \)", _RegexOpt);
		static Regex reEmbedded = new Regex(@"^embed:[^\S]*(?<emb>.+)$", _RegexOpt);
		/// <summary>
		/// Turns "\;" into a plain ";" in names and values.
		/// </summary>
		static Regex reSym = new Regex(@"\\(?<sym>;)", _RegexOpt);
		static Regex reEscapedHash = new Regex(@"\\(?<sym>\#)", _RegexOpt);
		/// <summary>
		/// Splits a name into path segments at every "#" that is not escaped, dropping the blanks
		/// around it.
		/// </summary>
		static Regex reHashSplit = new Regex(@"\s* (?<!\\)\# \s*", _RegexOpt);
		static Regex reSlashSplit = new Regex(@"\s* \/ \s*", _RegexOpt);

		/// <summary>
		/// Matches "Table" or "Table(column)"; used for the value of the result criterion.
		/// </summary>
		static Regex reTable = new Regex(@"(?<table>\w+)(?:\s*\(\s*(?<column>[^)]+)\s*\))?", _RegexOpt);

		static RegexOptions _regexOpts = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace;
		static Regex reDigits = new Regex(@"^\d+$", _regexOpts);
		/// <summary>
		/// Matches the "$0" placeholder in a substitution template.
		/// </summary>
		static Regex reSub = new Regex(@"\B\$0\b", _RegexOpt);

		internal Criteria(Dictionary.Dictionary d)
		{
			_dictionary = d;
		}

		/// <summary>
		/// Overwrites any value already stored under the same name.
		/// </summary>
		public void SetParameterValue(string pname, object value)
		{
			_parameters[pname] = new Search.Nodes.ValueNode(value);
		}

		/// <summary>
		/// Returns null both for an unknown name and for a parameter stored with a null value.
		/// </summary>
		public object GetParameterValue(string pname)
		{
			if (_parameters.ContainsKey(pname)) return _parameters[pname].Value;
			return null;
		}

		public void ClearParameters() { _parameters.Clear(); }

		/// <summary>
		/// Builds a new dictionary on each call, so adding or removing keys in it leaves the stored
		/// parameters untouched.
		/// </summary>
		public IDictionary<string, object> GetParameters()
		{
			Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
			foreach (KeyValuePair<string, ValueNode> kvp in _parameters)
			{
				parameters.Add(kvp.Key, kvp.Value.Value);
			}
			return parameters;
		}

		/// <summary>
		/// Looks for a DBMS-specific variant first (suffix ".Sql", ".Pgs" or ".Ora" for the current
		/// Dbms) and falls back to the plain name; null when neither exists.
		/// </summary>
		private CriterionDescriptor FindCrit(string name)
		{
			CriterionDescriptor cd;
			if ((BuildOption.Dbms == DbmsType.MSSql) && _dictionary.Criteria.TryGetValue(name + ".Sql", out cd))
				return cd;

			if ((BuildOption.Dbms == DbmsType.PgSql) && _dictionary.Criteria.TryGetValue(name + ".Pgs", out cd))
				return cd;


			if ((BuildOption.Dbms == DbmsType.Oracle) && _dictionary.Criteria.TryGetValue(name + ".Ora", out cd))
				return cd;
			if (_dictionary.Criteria.TryGetValue(name, out cd)) return cd;
			return null;
		}

		/// <summary>
		/// Resolves a dotted or slashed criterion name relative to an entity, following relations
		/// segment by segment. The name is upper-cased and, unless it already starts with
		/// "Entity.", prefixed with "Entity/". Each pass tries the whole remaining name, or the
		/// name qualified by the current relation, and accepts it only if the descriptor's route
		/// starts at the right entity. Otherwise it cuts off the leading segment; a segment that is
		/// not the entity itself must be a relation of the current entity and extends route.
		/// </summary>
		private CriterionDescriptor AdjustCrit(string name, Entity entity)
		{
			CriterionDescriptor cd;
			string route = entity.Name + "/", uname = name.ToUpper();
			if (!uname.StartsWith(entity.Name + "."))
				uname = route + uname;
			Relation relation = null;
			// Short-circuiting keeps cd.Route from being read when the lookups fail: a failed
			// lookup with no relation yet enters the body directly, and a successful one only
			// checks the route prefix.
			while (!_dictionary.Criteria.TryGetValue(uname, out cd) &&
				((relation == null) || !_dictionary.Criteria.TryGetValue(relation.Name + "." + uname, out cd)) ||
				!cd.Route.StartsWith(relation != null ? (relation.Target.Name + "/") : route))
			{
				// No separator left: a last try with the current entity's name as prefix,
				// otherwise the name is unknown.
				int i = uname.IndexOfAny(new char[] { '/', '.' });
				if (i == -1)
				{
					if (_dictionary.Criteria.TryGetValue((relation != null ? relation.Target.Name :
						entity.Name) + "." + uname, out cd))
					{
						break;
					}
					throw new Exception("неизвестный критерий " + name);
				}
				string en = uname.Substring(0, i);
				uname = uname.Substring(i + 1);
				if (entity.Name != en)
				{
					// Relations chain: after the first hop, the next segment is looked up on the
					// previous relation's target entity.
					Entity fromEntity = relation != null ? relation.Target : entity;
					if (!fromEntity.Relations.TryGetValue(en, out relation))
						throw new Exception("неизвестная ссылка" + en);
					route = route + en + "/";
				}
			}
			if (relation != null)
			{
				if (!cd.Route.StartsWith(relation.Target.Name))
					throw new Exception("неопредлена связь критериев");
			}
			else if (!cd.Route.StartsWith(route))
			{
				return AdjustCrit(route + name, entity);
			}
			cd = SqlCrit(cd);
			// Appends the descriptor's route without its first step to the route walked so far,
			// e.g. walked "Doc/AUTHOR/" plus "Person/Name" gives "Doc/AUTHOR/Name".
			route = route + cd.Route.Substring(cd.Route.IndexOf('/') + 1);
			// A new descriptor is returned so that later route and substitution changes in
			// SetValue do not alter the shared dictionary entry.
			CriterionDescriptor result = new CriterionDescriptor(_dictionary, name, cd.ValueType)
			{
				EnumValue = cd.EnumValue,
				DataType = cd.DataType,
				Substitution = cd.Substitution,
				ParseFunctionName = cd.ParseFunctionName,
				Route = route
			};
			return result;
		}

		/// <summary>
		/// Swaps a descriptor for its DBMS-specific variant if the dictionary has one, else keeps
		/// it.
		/// </summary>
		private CriterionDescriptor SqlCrit(CriterionDescriptor cdAux)
		{
			CriterionDescriptor cd = null;
			if (BuildOption.Dbms == DbmsType.MSSql) _dictionary.Criteria.TryGetValue(cdAux.Name + ".Sql", out cd);
			if (BuildOption.Dbms == DbmsType.PgSql) _dictionary.Criteria.TryGetValue(cdAux.Name + ".Pgs", out cd);
			if (BuildOption.Dbms == DbmsType.Oracle) _dictionary.Criteria.TryGetValue(cdAux.Name + ".Ora", out cd);
		   return cd ?? cdAux;
		}

		[SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
		public void SetValue(string cnames, string cvalues)
		{
			if (cnames == null) throw new ArgumentNullException("cnames");
			if (cvalues == null) throw new ArgumentNullException("cvalues");
			if (_dictionary == null) throw new InvalidOperationException("Dictionary has not set!");

			Match m = null;
			// Both inputs are treated as one atom each, so the loop below runs once.
			string[] cnameArray = new string[] { cnames };
			string[] cvalueArray = new string[] { cvalues };

			for (int atom = 0; atom < cnameArray.Length; ++atom)
			{
				if (atom >= cvalueArray.Length) continue;  // На случай оптимизации в коде выше, а не исключения.

				string cname = reSym.Replace(cnameArray[atom].Trim(), "${sym}");
				string cvalue = reSym.Replace(cvalueArray[atom].Trim(), "${sym}");
				if (_workCriteriaSet.ContainsKey(cname)) _workCriteriaSet.Remove(cname);

				string function = String.Empty, critName = String.Empty;
				FunctionDescriptor fd = null;
				m = reFunc.Match(cname);

				if (!m.Success)
				{
					critName = cname;
				}
				else
				{
					function = m.Groups["func"].Value;
					if (!_Functions.ContainsKey(function))
						throw new InvalidOperationException(
							String.Format("Unknown function definition {0}", function));
					fd = _Functions[function];
					critName = m.Groups["arg"].Value;
				}

				// The result criterion is only recorded; it is not resolved through routes.
				if (0 == String.Compare("result", critName, true))
				{
					ParseResult(cvalue);
				}
				else
				{
					CriterionDescriptor cd = null;
					List<string> routeList = new List<string>();
					List<string> branchList = new List<string>();

					// Each segment's descriptor is resolved from the result entity, so
					// GetValue("result") must already name an entity the dictionary knows.
					String[] path = reHashSplit.Split(critName);
					bool noBranchYet = true;
					int position = 0;
					for (int n = 0; n < path.Length; ++n)
					{
						string pathPart = reEscapedHash.Replace(path[n], "${sym}");
						m = reCriterionName.Match(pathPart);
						string segmentName = m.Groups["cname"].Value,
							branch = m.Groups["branch"].Value;
						if (segmentName.ToLower() == "orderby")
						{
							cd = new CriterionDescriptor(_dictionary.Criteria["orderby"], "orderby");
						}
						else
						{
							// The descriptor of the last segment is the one used for the value
							// below.
							cd = AdjustCrit(segmentName, _dictionary.Entities[GetValue("result")]);
						}
						// The first label met in the path is copied back over the entries gathered
						// so far, so unlabelled leading steps share it.
						if (noBranchYet && branch != null && branch.Length > 0)
						{
							noBranchYet = false;
							for (int i = 0; i < branchList.Count; ++i) branchList[i] = branch;
						}

						if (String.IsNullOrEmpty(cd.Route))
						{
							branchList.Add(branch);
						}
						else
						{
							// Segments overlap at their ends: the first contributes route parts
							// 0..len-2 (all of them if it is alone), middle segments 1..len-2, and
							// the last 1..len-1. With "A/B/C" then "C/D/E" the joined route is
							// "A/B/D/E".
							String[] route = reSlashSplit.Split(cd.Route);
							int l, h;
							if (n == 0)
							{
								l = 0;
								h = path.Length == 1 ? route.Length : route.Length - 1;
							}
							else if (n == path.Length - 1)
							{
								l = 1;
								h = route.Length;
							}
							else
							{
								l = 1;
								h = route.Length - 1;
							}
							for (int r = l; r < h; ++r)
							{
								routeList.Add(route[r]);
								branchList.Add(branch);
							}
							if (!noBranchYet && branch.Length > 0)
							{
								// Records where the labelled segment's route ends in the branch
								// list; bracketed sets with more than one entry overwrite the
								// branch ids from this index on.
								position = branchList.Count;
							}
							route = new string[routeList.Count];
							routeList.CopyTo(route, 0);
							if (n == path.Length - 1)
							{
								cd.Route = String.Join("/", route);
							}
						}
					}

					// Text criteria have their search syntax rewritten into LIKE patterns before
					// the set split below.
					if ((cd.ValueType & ValueType.Text) == ValueType.Text)
					{
						cvalue = PrepareTextValue(cvalue);
					}

					MatchCollection mc = null;
					List<Criterion> criterionSet = new List<Criterion>();

					if ((cd.ValueType & ValueType.EmbeddedExpr) == ValueType.EmbeddedExpr)
					{
						cvalue = PrepareEmbeddedExpr(cvalue, cd);
					}
					else if (String.IsNullOrEmpty(cd.ParseFunctionName))
					{
						// Only values without a custom parse function are split into bracketed
						// sets.
						mc = reSet.Matches(cvalue);
					}

					if (mc == null || mc.Count == 0)
					{
						string[] b = new string[branchList.Count];
						branchList.CopyTo(b, 0);
						Criterion criterion = new Criterion(cd, b, fd) { Input = cvalue };
						criterionSet.Add(criterion);
					}
					else if (mc.Count == 1)
					{
						string[] b = new string[branchList.Count];
						branchList.CopyTo(b, 0);
						Criterion criterion = new Criterion(cd, b, fd) { Input = mc[0].Groups["set"].Value };
						criterionSet.Add(criterion);
					}
					else
					{
						// Several sets: each copy of the branch list gets a fresh GUID from
						// position on, so each set carries branch ids of its own for that part of
						// the route.
						for (int n = 0; n < mc.Count; ++n)
						{
							string[] b = new string[branchList.Count];
							branchList.CopyTo(b, 0);
							string guid = System.Guid.NewGuid().ToString("N");
							for (int i = position; i < b.Length; ++i) b[i] = guid;
							Criterion criterion = new Criterion(cd, b, fd) { Input = mc[n].Groups["set"].Value };
							criterionSet.Add(criterion);
						}
					}
					_workCriteriaSet.Add(cname, criterionSet);
				}
			}
		}

		/// <summary>
		/// Removes every entry that holds a criterion with this descriptor name (case-insensitive).
		/// The scan restarts after each removal, because the dictionary cannot change during its
		/// enumeration; it ends once a full scan finds nothing.
		/// </summary>
		public void RemoveCriterion(string cname)
		{
			string key = String.Empty;
			while (key != null)
			{
				key = null;
				foreach (KeyValuePair<string, List<Criterion>> cvc in _workCriteriaSet)
				{
					List<Criterion> lc = cvc.Value;
					foreach (Criterion criterion in lc)
					{
						if (0 == String.Compare(criterion.CriterionDescriptor.Name, cname, true))
						{
							key = cvc.Key;
							break;
						}
					}
					if (key != null) break;
				}
				if (key != null) _workCriteriaSet.Remove(key);
			}
		}

		/// <summary>
		/// Concatenates the values of the entry; with several sets each is wrapped in brackets,
		/// e.g. sets 1 and 2 give "(1)(2)". An unknown name gives an empty string.
		/// </summary>
		public string GetValue(string cname)
		{
			StringBuilder sb = new StringBuilder();
			if (_workCriteriaSet.ContainsKey(cname))
			{
				List<Criterion> l = _workCriteriaSet[cname];
				string format = (l.Count > 1) ? "({0})" : "{0}";
				foreach (Criterion criterion in l) sb.AppendFormat(format, criterion.Value);
			}
			return sb.ToString();
		}

		internal Dictionary.Dictionary Dictionary { [DebuggerStepThrough] get { return _dictionary; } [DebuggerStepThrough] set { _dictionary = value; } }

		/// <summary>
		/// Parses the working set, joins the criteria into knots and renders SQL. Throws when no
		/// result criterion is set. The decorator's parameter descriptions are written back into
		/// options.
		/// </summary>
		public string GetSql(BuildSqlOptions options)
		{
			Parse();
			if (!HasResult())
			{
				throw new InvalidOperationException("Criterion 'Result' has not defined!");
			}
			if (_workCriteriaSet.Count < 1) return String.Empty;
			string entity = GetValue("result");
			Match m = reTable.Match(entity);
			entity = m.Groups["table"].Value;
			string keyColumn = m.Groups["column"].Value;
			Knot knot;
			// No criterion joined onto the result entity: a bare root relation targeting it is
			// created so the query still has a FROM source.
			if (!_knots.TryGetValue(entity, out knot))
			{
				knot = new Knot() { Root = Relation.MakeRelation(_dictionary) };
				knot.Root.Target = _dictionary.Entities[entity];
				_knots.Add(entity, knot);
			}
			AdjustNegatives(RemoveTransitions(knot.Root));
			BuildContext bc = new BuildContext();
			QueryNode qn = new QueryNode();
			IDecorator df = options.GetDecorator();
			df.Parameters = _parameters;
			bc.GetDistinctData = options.GetDistinctData;
			qn.JoinMode = options.JoinMode;
			// Only the first orderby criterion is attached to the root relation.
			List<Criterion> orderBy = _workCriteriaSet.ContainsKey("orderby") ? _workCriteriaSet["orderby"] : null;
			if (orderBy != null)
				knot.Root.SimpleCriteria.Add(orderBy[0]);
			qn = Builder.Builder.BuildQuery(qn, knot.Root, bc);
			string result = qn.Decorate(df);

			options.ParameterDescriptions = df.ParameterDescriptions;
			return result;
		}

		/// <summary>
		/// Rebuilds all knots from scratch; criteria without a route are skipped.
		/// </summary>
		private void Parse()
		{
			_knots.Clear();
			foreach (List<Criterion> lc in _workCriteriaSet.Values)
			{
				foreach (Criterion criterion in lc)
				{
					if (criterion.CriterionDescriptor.Route == null) continue;
					// The nodes of an earlier call are dropped, so they are built once more, not appended again.
					criterion.ConditionNode = null;
					criterion.ColumnNodes.Clear();
					if (!string.IsNullOrEmpty(criterion.CriterionDescriptor.ParseFunctionName))
						ParseFreeNum(this, criterion);
					else
						ParseCriterion(criterion);
				}
			}
		}

		/// <summary>
		/// Handles values that mix text and numbers for one criterion. Separators ';' and ' '
		/// become '|', and '*' becomes '%'. Parsed ranges go to a LIKE list, a numeric list or
		/// both. Text alone is matched on column 1 and numbers alone on column 2. With both, the
		/// key column 0 is tested with IN over a UNION of two subqueries, one per list.
		/// </summary>
		private void ParseFreeNum(Criteria criteria, Criterion criterion)
		{
			string cvalue = criterion.Value;
			cvalue = cvalue.Replace(';', '|');// На случай опечатки- ошибки пользователя.
			cvalue = cvalue.Replace(' ', '|');// На случай опечатки- ошибки пользователя.
			cvalue = cvalue.Replace('*', '%');// На случай опечатки- ошибки пользователя.
			IList<RangeCrit> rc = Parser.Parse(criterion, cvalue, StringHandler);
			List<RangeCrit> rcNum = new List<RangeCrit>();
			List<RangeCrit> rcLike = new List<RangeCrit>();

			// Превращаем в числа то что имеет смысл.
			foreach (RangeCrit rcx in rc)
			{
				// Single values go to the LIKE list every time, as a new RangeCrit built from the
				// bound values, while the original may also go to the numeric list, whose bounds
				// are turned into ints below.
				if (rcx.IsEqualBounds)
				{
					if (reDigits.IsMatch(rcx.LBound.Value.ToString())
					    && criterion.CriterionDescriptor.ParseFunctionName != "ParseNotRcNumCriterion")
						rcNum.Add(rcx);
					// Отрицательный критерий (Not) складывается с исходным.
					rcLike.Add(new RangeCrit(rcx.LBound.Value, rcx.RBound.Value) { OperatorType = rcx.OperatorType });
				}
				else if (rcx.RangeType == RangeType.LessOrEqual || rcx.RangeType == RangeType.GreatOrEqual)
				{
					if (rcx.OperatorType == OperatorType.Like)
					{
						rcLike.Add(rcx);
					}
					else if (rcx.RangeType == RangeType.GreatOrEqual && reDigits.IsMatch(rcx.LBound.Value.ToString()))
					{
						rcNum.Add(rcx);
					}
					else if (rcx.RangeType == RangeType.LessOrEqual && reDigits.IsMatch(rcx.RBound.Value.ToString()))
					{
						rcNum.Add(rcx);
					}
				}
				else if (rcx.RangeType == RangeType.Range
					&& reDigits.IsMatch(rcx.LBound.Value.ToString()) && reDigits.IsMatch(rcx.RBound.Value.ToString()))
				{
					rcNum.Add(rcx);
				}
			}

			// Приводим числа к db integer типу.
			EntityColumn ec;
			ec = criterion.CriterionDescriptor.EntityColumns[2];

			// Вывод: integer для конкретных .ParseFreeNum - only
			foreach (RangeCrit rcx in rcNum)
			{
				int dummyInt;
				{
					if (rcx.LBound.Value != null)
						rcx.LBound.Value = int.TryParse(rcx.LBound.Value.ToString(), out dummyInt) ? dummyInt : -1;
					if (rcx.RBound.Value != null)
						rcx.RBound.Value = int.TryParse(rcx.RBound.Value.ToString(), out dummyInt) ? dummyInt : -1;
				}
			}

			// Все остальное превращается в условия с LIKE частям.
			if (rcLike.Count > 0)
			{
				if (rcNum.Count == 0)
				{
					criteria.BuildConditionNode(criterion, rcLike, 1);
				}
				else
				{
					OperatorNode opNode;
					EntityColumn keyColumn;
					keyColumn = criterion.CriterionDescriptor.EntityColumns[0];

					// Key column IN (subquery on LIKE conditions UNION subquery on numeric
					// conditions).
					opNode = new OperatorNode(OperatorType.List, false);
					criterion.AddColumnNode(BuildColumnNode(opNode, FunctionType.None, keyColumn.Quoted, 0));
					Node uni = opNode.AppendChild(new OperatorNode(OperatorType.Union));

					uni.AppendChild(BuildNode(criteria, criterion.CriterionDescriptor, rcLike, 1));
					uni.AppendChild(BuildNode(criteria, criterion.CriterionDescriptor, rcNum, 2));
					// Я его вставляю на 2-е место - в первого опций боле одного.
					if (criterion.ConditionNode == null)
						criterion.ConditionNode = new OperatorNode(OperatorType.Or);
					criterion.ConditionNode.AppendChild(opNode);
					criterion.CheckNode(opNode);
				}
				criteria.JoinCriterion(criterion);
				SetColumnQualifiedName(criterion);
			}
			else if (rcNum.Count > 0)
			{
				criteria.BuildConditionNode(criterion, rcNum, 2);
				criteria.JoinCriterion(criterion);
				SetColumnQualifiedName(criterion);
			}
		}

		/// <summary>
		/// Builds "SELECT key FROM entity WHERE condition" as a subquery. A relation with a GUID
		/// name gives it an alias of its own, and a throwaway Criterion carries the condition built
		/// on the given column position.
		/// </summary>
		private Node BuildNode(Criteria criteria, CriterionDescriptor descriptor, List<RangeCrit> rc, int columnPosition)
		{
			QueryNode master = new QueryNode(); //master
			Relation rl = Relation.MakeRelation(criteria.Dictionary, Guid.NewGuid().ToString());
			EntityColumn ec = descriptor.EntityColumns[0];
			rl.Target = ec.Entity;
			master.SelectList.AppendChild(new AliasedNode(new ColumnNode(ec.Quoted, rl.Alias, ec.Name)));
			master.FromClause.AppendChild(rl);
			Criterion k = new Criterion(descriptor, new string[0], null);
			ec = descriptor.EntityColumns[columnPosition];
			k.DataType = ec.DataType;
			k.Source = rl;
			rl.SimpleCriteria.Add(k);
			rl.CheckCriterion(k);
			master.WhereClause.ConditionNode.AppendChild(criteria.BuildConditionNode(k, rc, columnPosition));
			SetColumnQualifiedName(k);

			SubQueryNode result = new SubQueryNode(master);
			return result;
		}

		/// <summary>
		/// Chooses the value handler by data type (dates widened, strings kept) and builds the
		/// condition on column position 0.
		/// </summary>
		private void ParseCriterion(Criterion criterion)
		{
			PrepareHandler handler = null;
			if (criterion.DataType == typeof(DateTime))
				handler = DateTimeHandler;
			else if (criterion.DataType == typeof(string))
				handler = StringHandler;
			IList<RangeCrit> rc = Parser.Parse(criterion, criterion.Value, handler);
			BuildConditionNode(criterion, rc, 0);
			JoinCriterion(criterion);
			SetColumnQualifiedName(criterion);
		}

		/// <summary>
		/// Groups the ranges into chunks and ORs one operator node per chunk into the criterion's
		/// condition; chunks yielding no node, such as empty ranges, are skipped. Returns the
		/// accumulated condition, which stays null if nothing was added.
		/// </summary>
		internal Node BuildConditionNode(Criterion criterion, IList<RangeCrit> rc, int columnPosition)
		{
			IList<RangeCrit> chunk = null;

			int index = 0;
			while (GetChunk(ref index, rc, out chunk))
			{
				OperatorNode operatorNode = BuildOperatorNode(criterion, chunk, columnPosition);
				if (operatorNode == null) continue;
				if (criterion.ConditionNode == null)
					criterion.ConditionNode = new OperatorNode(OperatorType.Or);
				criterion.ConditionNode.AppendChild(operatorNode);
				criterion.CheckNode(operatorNode);
			}
			return criterion.ConditionNode;
		}

		/// <summary>
		/// Throws if the value has no word characters to match as a table name.
		/// </summary>
		private void ParseResult(string result)
		{
			Match m = reTable.Match(result);
			if (!m.Success)
				throw new ArgumentException(String.Format("Unknown criterion name '{0}'!", result));
			string entity = m.Groups["table"].Value;
			string keyColumn = m.Groups["column"].Value;
			CriterionDescriptor cd = _dictionary.Criteria["result"];
			List<Criterion> criterionSet = new List<Criterion>();
			Criterion criterion = new Criterion(cd, new string[0], null) { Input = result };
			criterionSet.Add(criterion);
			_workCriteriaSet.Add("result", criterionSet);
		}

		/// <summary>
		/// Fills each column node with the criterion's relation alias and the entity column at its
		/// position. A substitution template (outside embedded expressions) replaces that with one
		/// formatted string, {0} receiving the alias and {1} the column name. Pseudo columns such
		/// as "*" are left alone.
		/// </summary>
		internal static void SetColumnQualifiedName(Criterion criterion)
		{
			IList<EntityColumn> columns = criterion.CriterionDescriptor.EntityColumns;
			string aliasName = criterion.Source.Alias;
			foreach (ColumnNode columnNode in criterion.ColumnNodes)
			{
				if (columnNode is PseudoColumnNode) continue;
				columnNode.Value = new string[] { aliasName, columns[columnNode.ColumnPosition].Name };
				if (!String.IsNullOrEmpty(criterion.CriterionDescriptor.Substitution) && ((criterion.CriterionDescriptor.ValueType & ValueType.EmbeddedExpr) != ValueType.EmbeddedExpr))
				{
					columnNode.Value = new string[] { String.Format(criterion.CriterionDescriptor.Substitution, aliasName, columns[columnNode.ColumnPosition].Name) };
				}
			}
		}

		#region Handlers

		public static object StringHandler(object value, bool rbound)
		{
			// The value is kept as typed: the decorator doubles single quotes when it inlines the
			// value as an SQL string literal (DecoreValue).
			return value;
		}

		/// <summary>
		/// A date without a time is widened when it is an upper bound: midnight becomes the same
		/// day at 23:59:59.999, so a range ending on a day includes that whole day.
		/// </summary>
		public static object DateTimeHandler(object value, bool rbound)
		{
			if (value != null)
			{
				DateTime dt = System.Convert.ToDateTime(value, CultureInfo.InvariantCulture);
				if (dt == dt.Date)
				{
					value = (rbound) ? dt.AddDays(1).AddMilliseconds(-1) : dt;
				}
				else
				{
					value = dt;
				}
			}
			return value;
		}

		#endregion

		#region Build value

		/// <summary>
		/// Rewrites text search syntax into LIKE patterns with a small state machine: fsm is the
		/// set of token types allowed next, and any other token throws. A plain word becomes %w%,
		/// prefix "&lt;" gives w%, "&gt;" gives %w and "=" keeps the word exact. Or writes "|", Not
		/// writes "^", and And closes the group so the next term opens a new one. For example "a or
		/// b" gives "%a%|%b%" and "a and b" gives "(%a%)(%b%)".
		/// </summary>
		private string PrepareTextValue(string text)
		{
			if (text == null || text.Length == 0) throw new ArgumentNullException("text");
			if (text.Equals("^~")) text = "`";

			Tokenizer tokenizer = new Tokenizer();
			tokenizer.Initialize(text);

			StringBuilder sb = new StringBuilder();
			Stack stack = new Stack();

			TokenType fsm = TokenType.Known | TokenType.Unknown;
			bool beginState = true;
			bool notState = false;
			TokenType tokenType = TokenType.Undefined;
			string atom = string.Empty;

			while ((tokenType = tokenizer.NextToken(out atom)) != TokenType.Eot)
			{
				if ((tokenType & fsm) != tokenType) throw new
					InvalidOperationException(" Ошибка в значении: '" + text + "'");
				switch (tokenType)
				{
					case TokenType.And:
						sb.Append(")");
						beginState = true;
						notState = true;
						fsm = TokenType.Known | TokenType.Unknown;
						break;

					case TokenType.Or:
						sb.Append("|");
						fsm = TokenType.Known | TokenType.Unknown;
						break;

					case TokenType.Null:
						if (beginState)
						{
							sb.Append("(");
							beginState = false;
						}
						sb.Append("isnull");
						fsm = TokenType.And | TokenType.Or;
						break;
					case TokenType.NotNull:
						if (beginState)
						{
							sb.Append("(");
							beginState = false;
						}
						sb.Append("isnotnull");
						fsm = TokenType.And | TokenType.Or;
						break;

					case TokenType.Not:
						if (beginState)
						{
							sb.Append("(");
							beginState = false;
						}
						sb.Append("^");
						fsm = TokenType.Phrase | TokenType.Word | TokenType.Prefix | TokenType.Null;
						break;

					case TokenType.Prefix:
						stack.Push(atom);
						fsm = TokenType.Phrase | TokenType.Word;
						break;

					case TokenType.Phrase:
					case TokenType.Word:
						string tokenPrefix = string.Empty;
						// A prefix token was pushed just before; popping it ties it to this word
						// only.
						if (stack.Count > 0) tokenPrefix = (string)stack.Pop();
						if (beginState)
						{
							sb.Append("(");
							beginState = false;
						}
						string value = tokenPrefix == "=" ? atom : EscapeLikeValue(atom);
						if (tokenPrefix == string.Empty)
							sb.AppendFormat("%{0}%", value);
						else if (tokenPrefix == "<")
							sb.AppendFormat("{0}%", value);
						else if (tokenPrefix == ">")
							sb.AppendFormat("%{0}", value);
						else if (tokenPrefix == "=")
							sb.Append(value);
						fsm = TokenType.And | TokenType.Or;
						break;
				}
			}
			if (sb.Length > 0) sb.Append(")");
			string result = sb.ToString();
			// The outer brackets are dropped only when no And split the text into several groups.
			if (!notState && result.StartsWith("(") && result.EndsWith(")"))
				result = result.Substring(1, result.Length - 2);
			return result;
		}

		/// <summary>
		/// Prepares a value to be inlined into an embedded expression. Lists become comma-separated
		/// and single quotes are doubled. If a substitution template exists, the current user id
		/// replaces "$curruser" and the value replaces each "$0". The lambda inserts the value
		/// literally, so "$" sequences in user text are not read as replacement patterns.
		/// </summary>
		private string PrepareEmbeddedExpr(string text, CriterionDescriptor cd)
		{
			if ((cd.ValueType & ValueType.Many) == ValueType.Many)
				text = text.Replace("|", ",");
			text = text.Replace("'", "''");
			if ((cd.ValueType & ValueType.UpperCaseData) == ValueType.UpperCaseData)
				text = text.ToUpper();
			if (!string.IsNullOrEmpty(cd.Substitution))
			{
				cd.Substitution = cd.Substitution.Replace("$curruser", Briraria.Delo.Common.WorkContext.Current.UserID);
				return reSub.Replace(cd.Substitution, match => text);
			}
			else
				return text;
		}

		/// <summary>
		/// PostgreSQL treats a backslash as the default LIKE escape character, so backslashes are
		/// doubled there; other DBMS get the value unchanged.
		/// </summary>
		private string EscapeLikeValue(string value)
		{
			if (BuildOption.Dbms != DbmsType.PgSql)
				return value;

			return value.Replace(@"\", @"\\");
		}

		/// <summary>
		/// Cuts the next chunk from index and advances it. Runs of non-negated single values are
		/// grouped into one chunk (later an IN list), while negated values and real ranges always
		/// stand alone. For example =1, =2, 3..5, not 7, =8 give {1,2}, {3..5}, {not 7}, {8}.
		/// Returns false only when index is already past the end.
		/// </summary>
		internal static bool GetChunk(ref int index, IList<RangeCrit> rc, out IList<RangeCrit> chunk)
		{
			int chunkSize = Int32.MaxValue;
			chunk = new List<RangeCrit>();
			if (index >= rc.Count) return false;

			while (index < rc.Count && chunkSize > 0)
			{
				RangeCrit r = rc[index];
				if (r.IsEqualBounds)
				{
					if (chunk.Count > 0 && (r.Negative || chunk[0].Negative)) break;
					chunk.Add(r);
					++index;
				}
				else
				{
					if (chunk.Count > 0) break;
					chunk.Add(r);
					++index;
					break;
				}
				--chunkSize;
			}
			return true;
		}

		/// <summary>
		/// Builds the operator node for one chunk. Several values become an IN list and a single
		/// range is turned into a comparison by its shape. Upper or lower case flags on string
		/// criteria override the function applied to the column. Returns null for an empty chunk or
		/// an empty range.
		/// </summary>
		internal static OperatorNode BuildOperatorNode(Criterion criterion, IList<RangeCrit> rc, int columnPosition)
		{
			OperatorNode result = null;
			RangeCrit r = null;
			bool quoted = criterion.CriterionDescriptor.EntityColumns[columnPosition].Quoted;
			FunctionType ft = criterion.FunctionType;
			if (criterion.DataType == typeof(string))
			{
				if ((criterion.ValueType & ValueType.UpperCase) == ValueType.UpperCase)
				{
					ft = FunctionType.Upper;
				}
				else if ((criterion.ValueType & ValueType.LowerCase) == ValueType.LowerCase)
				{
					ft = FunctionType.Lower;
				}
			}
			if (rc.Count == 0) return result;
			if (rc.Count == 1)
			{
				r = rc[0];
				if (r.OperatorType == OperatorType.List)
				{
					result = new OperatorNode(OperatorType.List, r.Negative);
					criterion.AddColumnNode(BuildColumnNode(result, ft, quoted, columnPosition));
					result.AppendChild(OperandNode.CreateInstance(r.LBound.OperandNodeType, r.LBound.Value));
				}
				else if (r.OperatorType == OperatorType.Exists)
				{
					result = new OperatorNode(OperatorType.Exists, r.Negative);
					result.AppendChild(OperandNode.CreateInstance(r.LBound.OperandNodeType, r.LBound.Value));
					criterion.AddColumnNode(BuildColumnNode(result, ft, quoted, columnPosition));
				}
				else if (r.OperatorType == OperatorType.EmbeddedExpr)
				{
					result = new OperatorNode(OperatorType.EmbeddedExpr, r.Negative);
					result.AppendChild(OperandNode.CreateInstance(r.LBound.OperandNodeType, r.LBound.Value));
					// An embedded expression gets one column node per entity column of the
					// descriptor, so its template can refer to all of them.
					for (int i = 0; i < criterion.CriterionDescriptor.EntityColumns.Count; ++i)
					{
						criterion.AddColumnNode(BuildColumnNode(result, ft, criterion.CriterionDescriptor.EntityColumns[i].Quoted, i));
					}
				}
				else
				{
					result = new OperatorNode(r.OperatorType, r.Negative);
					if (r.IsNothing)
					{
						result = null; // nothing to do...
					}
					else if (r.IsNull || r.IsNotNull)
					{
						criterion.AddColumnNode(result.AppendChild(new ColumnNode(quoted)));
					}
					else if (r.IsEqualBounds)
					{
						criterion.AddColumnNode(BuildColumnNode(result, ft, quoted, columnPosition));
						result.AppendChild(OperandNode.CreateInstance(r.LBound.OperandNodeType, r.LBound.Value));
					}
					else if (r.LBound.Value == null)
					{
						criterion.AddColumnNode(BuildColumnNode(result, ft, quoted, columnPosition));
						result.AppendChild(OperandNode.CreateInstance(r.RBound.OperandNodeType, r.RBound.Value));
					}
					else if (r.RBound.Value == null)
					{
						criterion.AddColumnNode(BuildColumnNode(result, ft, quoted, columnPosition));
						result.AppendChild(OperandNode.CreateInstance(r.LBound.OperandNodeType, r.LBound.Value));
					}
					else
					{
						criterion.AddColumnNode(BuildColumnNode(result, ft, quoted, columnPosition));
						OperatorNode range = new OperatorNode(OperatorType.Range, r.Negative);
						range.AppendChild(OperandNode.CreateInstance(r.LBound.OperandNodeType, r.LBound.Value));
						range.AppendChild(OperandNode.CreateInstance(r.RBound.OperandNodeType, r.RBound.Value));
						result.AppendChild(range);
					}
				}
			}
			else
			{
				r = rc[0];
				result = new OperatorNode(OperatorType.List, r.Negative);
				criterion.AddColumnNode(BuildColumnNode(result, ft, quoted, columnPosition));
				foreach (RangeCrit c in rc) result.AppendChild(OperandNode.CreateInstance(r.LBound.OperandNodeType, c.LBound.Value));
			}
			return result;
		}

		/// <summary>
		/// Appends the column operand to node, wrapped in the function if there is one. Count takes
		/// a "*" pseudo column instead of a real one, which SetColumnQualifiedName then skips.
		/// </summary>
		internal static Node BuildColumnNode(Node node, FunctionType ft, bool quoted, int columnPosition)
		{
			switch (ft)
			{
				case FunctionType.None:
					var column = new ColumnNode(quoted);
					column.ColumnPosition = columnPosition;
					return node.AppendChild(column);
				case FunctionType.Count:
					return node.AppendChild(new FunctionNode(ft))
									.AppendChild(new PseudoColumnNode("*"));
				default:
					var argColumn = new ColumnNode(quoted);
					argColumn.ColumnPosition = columnPosition;
					return node.AppendChild(new FunctionNode(ft)).AppendChild(argColumn);
			}
		}

		#endregion

		#region Build query

		/// <summary>
		/// Attaches a criterion to the relation tree of its route's first entity. A new knot gets a
		/// clone of the first relation as root. An existing knot is walked down while a child
		/// matches the next relation and branch, and clones are appended for the rest of the route.
		/// The criterion ends up at the deepest relation, as a simple or aggregate criterion
		/// depending on its function.
		/// </summary>
		internal void JoinCriterion(Criterion crt)
		{
			IList<Relation> route = crt.ParsedRoute;
			string knotName = route[0].Target.Name;
			Knot knot = null;
			int i = 0;
			if (!_knots.ContainsKey(knotName))
			{
				knot = new Knot();
				_knots.Add(knotName, knot);
			}
			else
			{
				i = 1;
				knot = _knots[knotName];
			}
			int n = route.Count;
			Relation source = null;
			if (i == 0)
			{
				source = knot.Root = route[i].Clone(crt.GetBranch(i), false) as Relation;
				if (source != null) source.ParseRestrictions();
				++i;
			}
			else
			{
				source = knot.Root;
				for (; i < n; ++i)
				{
					Relation next = source.FindChild(route[i], crt.GetBranch(i)) as Relation;
					if (next == null) break;
					source = next;
				}
			}
			if (source != null)
			{
				for (; i < n; ++i)
				{
					source = source.AppendChild(route[i].Clone(crt.GetBranch(i), false)) as Relation;
					if (source != null) source.ParseRestrictions();
				}
			}
			Relation criteriaSource = source;
			knot.Criteria.Add(crt);
			crt.Knot = knot;
			crt.Source = criteriaSource;
			if ((crt.FunctionType & FunctionType.AggregateClause) == 0)
			{
				criteriaSource.SimpleCriteria.Add(crt);
				criteriaSource.CheckCriterion(crt);
			}
			else
			{
				criteriaSource.AggregateCriteria.Add(crt);
			}
		}

		/// <summary>
		/// Visits every relation breadth-first; children are enqueued after each relation is
		/// handled, so negations found at leaves are moved up before their subtrees are visited.
		/// </summary>
		private void AdjustNegatives(Relation root)
		{
			Queue queue = new Queue();
			queue.Enqueue(root);
			while (queue.Count != 0)
			{
				Relation rl = queue.Dequeue() as Relation;
				if (rl == null) throw new InvalidOperationException("Internal error");
				if (rl.IsLeaf && rl.Negative)
				{
					Queue negativeLevel = new Queue();
					Relation relation = rl;
					// Walks up from a negative leaf through negative or traversable parents, up to
					// and including the first particular relation below the root, which is joined
					// negatively. Finding aggregates on the way, or no such relation, cancels the
					// whole discharge, so the criteria keep their own negation.
					while (relation != null && !relation.IsRoot && (relation.Negative || relation.Traversable))
					{
						if (relation.AggregateCriteria.Count != 0)
						{
							negativeLevel.Clear();
							break;
						}
						negativeLevel.Enqueue(relation);
						if (relation.IsParticular)
						{
							relation.NegativeJoin = true;
							break;
						}
						relation = relation.ParentNode as Relation;
					}
					// Negations are discharged only when the walk ended on a relation that was
					// actually marked as a negative join.
					if (relation == null || !relation.NegativeJoin) negativeLevel.Clear();
					while (negativeLevel.Count != 0)
					{
						(negativeLevel.Dequeue() as Relation).DischargeNegatives();
					}
				}
				IEnumerator en = rl.GetEnumerator();
				while (en.MoveNext()) queue.Enqueue(en.Current);
			}
		}

		private Relation RemoveTransitions(Relation root)
		{
			return root;
		}

		#endregion

		/// <summary>
		/// A result set to an empty string counts as missing.
		/// </summary>
		private bool HasResult()
		{
			string result = GetValue("result");
			return result != null && result.Length != 0;
		}

		public void Clear()
		{
			// The node id counter is static, so this resets numbering for every Criteria instance,
			// not just this one.
			Nodes.Node._nextID = 0;
			_workCriteriaSet.Clear();
			_knots.Clear();
			_parameters.Clear();
		}
	}
}

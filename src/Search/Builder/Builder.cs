using System;
using Search.Nodes;
using Search.Dictionary;
using System.Collections.Generic;
using Search.Criterion;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Search.Builder
{
	/// <summary>
	/// Построитель запросов.
	/// </summary>
	[ComVisible(false)]
	internal class Builder
	{
		#region Построение запросов

		/// <summary>
		/// Построит запрос поиска по семантической сети, на базе исходного пустого запроса.
		/// </summary>
		/// <param name="query">Исходный пустой запрос.</param>
		/// <param name="source">Поисковая семантическая сеть.</param>
		/// <param name="ctx">Конекст построения запроса.</param>
		public static QueryNode BuildQuery(QueryNode query, Relation source, BuildContext ctx)
		{
			return InternalBuildQuery(query, query.FromClause, source, 0, ctx);
		}

		/// <summary>
		/// Сконструировать запрос.
		/// </summary>
		private static QueryNode InternalBuildQuery(QueryNode query, Node from, Relation source, int level, BuildContext ctx)
		{
			QueryNode thisQuery = query;

			// Only the root query selects the primary key columns and applies the distinct flag
			// and the stored sort order.
			if (level == 0) //Root
			{
				foreach (EntityColumn kc in source.Target.PrimaryKey)
				{
					query.SelectList.AppendChild(
						new AliasedNode(new ColumnNode(kc.Quoted, source.Alias, kc.Name))
					);
				}

				query.SelectList.GetDistinctData = ctx.GetDistinctData;

				//Добавляем сохраненные опции сортировки к запросу.
				foreach (Criterion.Criterion crit in source.SimpleCriteria)
				{
					if (crit.CriterionDescriptor.Name == "orderby")
					{
						// The orderby value holds column and direction pairs separated by "|" or a
						// space, for example "Name|DESC|Date|ASC". A last column without a
						// direction sorts ascending.
						string[] values = crit.Value.Split(new[] { '|', ' ' });

						for (int i = 0; i < values.Length; i += 2)
						{
							// Sort columns must be unqualified, because they are bound to the root
							// alias.
							if (values[i].Contains("."))
							{
								throw new NotImplementedException("колонка сортировки не принадлежит результату");
							}
							query.OrderByList.AppendChild(
								new AliasedNode(new ColumnNode(false, source.Alias, values[i]))
							);
							query.OrderByList.Descs.Add(i + 1 < values.Length && values[i + 1] == "DESC");
						}
					}
				}
			}

			OperatorNode joinBranch = null;
			bool useExistingQuery = false;

			// A particular relation becomes a correlated EXISTS subquery selecting 1. Its negative
			// flag is passed to the Exists operator.
			if (!source.IsRoot && source.IsParticular)
			{
				//Создание отношения на базе предиката not exists(...)

				thisQuery = new QueryNode();
				thisQuery.JoinMode = query.JoinMode;
				from = thisQuery.FromClause;

				OperatorNode op = new OperatorNode(OperatorType.Exists, source.NegativeJoin);
				query.WhereClause.ConditionNode.AppendChild(op);
				op.AppendChild(thisQuery);

				thisQuery.SelectList.AppendChild(new ValueTextNode(1));

				joinBranch = BuildJoin(source);
				thisQuery.WhereClause.JoinNode.AppendChild(joinBranch);
				useExistingQuery = true;
			}
			else if (!source.IsRoot)
			{
				// Without aggregate criteria the relation joins on its keys. It is attached
				// directly only in Specific join mode; otherwise the join branch is kept on the
				// relation's Tag.
				if (source.AggregateCriteria.Count == 0) //Обычное соединение по ключам
				{
					joinBranch = BuildJoin(source);
					useExistingQuery = AttachJoinNode(query.JoinMode, thisQuery.WhereClause.JoinNode, joinBranch);
				}
				else
				{
					// With aggregate criteria the relation becomes a subquery grouped by its join
					// target columns. Its aggregates are compared in HAVING, and the outer query
					// joins on those columns through the subquery alias.
					thisQuery = new QueryNode();
					thisQuery.JoinMode = query.JoinMode;
					from = thisQuery.FromClause;

					joinBranch = new OperatorNode(OperatorType.And);
					Node target;

					//Соединение только по ключам промежуточной таблицы

					foreach (JoinCondition jc in source.JoinConditions)
					{
						thisQuery.SelectList.AppendChild(new ColumnNode(jc.TargetColumn.Quoted, source.Alias, jc.TargetColumn.Name));
						thisQuery.GroupByClause.AppendChild(new ColumnNode(jc.TargetColumn.Quoted, source.Alias, jc.TargetColumn.Name));

						target = joinBranch.AppendChild(new OperatorNode(jc.Operator));
						target.AppendChild(new ColumnNode(jc.SourceColumn.Quoted, source.ParentNode.Alias, jc.SourceColumn.Name));
						target.AppendChild(new ColumnNode(jc.TargetColumn.Quoted, thisQuery.Alias, jc.TargetColumn.Name));
					}

					if (!AttachJoinNode(query.JoinMode, query.WhereClause.JoinNode, joinBranch))
					{
						thisQuery.Tag = joinBranch;
					}
					// The join branch is on the outer query or on the subquery, never on the inner relation.
					useExistingQuery = true;

					foreach (Criterion.Criterion ac in source.AggregateCriteria)
					{
						FunctionNode func = new FunctionNode(ac.FunctionType);
						func.AppendChild(ac.ColumnNodes[0].Clone(ac.GetBranch(ac.ParsedRoute.Count - 1), false));
						// The alias is the function prefix plus the node Id, for example "CNT"
						// with Id 7 gives "CNT7", so it stays unique within a query.
						func.Alias = String.Format("{0}{1}", GetAlias(ac.FunctionType), func.Id);

						thisQuery.SelectList.AppendChild(
							new AliasedNode(func, func.Alias)
						);
						thisQuery.HavingClause.ConditionNode.AppendChild(ac.ConditionNode);
					}

					query.FromClause.AppendChild(thisQuery);
				}
			}

			//Предикаты

			if (source.SimpleCriteria.Count > 0)
			{
				foreach (Criterion.Criterion c in source.SimpleCriteria)
				{
					thisQuery.WhereClause.ConditionNode.AppendChild(c.ConditionNode);
				}
			}

			// The relation is cloned into the FROM branch under the original Id, so nodes that
			// refer to it by Id still match.
			Relation relation = source.Clone(from.Branch, false) as Relation;
			relation.Id = source.Id;

			// The join branch is stored on the relation only when it was not already attached to a
			// query's join or where clause.
			if (!useExistingQuery) relation.Tag = joinBranch;

			from.AppendChild(relation);

			foreach (Relation child in source)
			{
				// Child relations are built against thisQuery, so anything nested under an EXISTS
				// or aggregate subquery stays inside it.
				InternalBuildQuery(thisQuery, relation, child, level + 1, ctx);
			}

			return query;
		}

		/// <summary>
		/// Если возможно, присоединяет к существующему условию объединения подусловие для новой таблицы.
		/// </summary>
		/// <returns>true, если к существующему условию удалось добавить условие объединения.</returns>
		private static bool AttachJoinNode(JoinMode joinMode, Node joinNode, Node op)
		{
			// Only Specific mode puts join conditions into a shared join node; the other modes
			// leave the caller to keep the branch.
			if (joinMode == JoinMode.Specific)
			{
				joinNode.AppendChild(op);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Построит условие для выборки enitity-узла.
		/// </summary>
		/// <param name="source">Слой eneity.</param>
		private static OperatorNode BuildJoin(Relation source)
		{
			OperatorNode joinBranch = new OperatorNode(OperatorType.And);
			Node target;

			foreach (JoinCondition jc in source.JoinConditions)
			{
				target = joinBranch.AppendChild(new OperatorNode(jc.Operator));
				target.AppendChild(new ColumnNode(jc.TargetColumn.Quoted, source.Alias, jc.TargetColumn.Name));
				target.AppendChild(new ColumnNode(jc.SourceColumn.Quoted, source.ParentNode.Alias, jc.SourceColumn.Name));
			}

			return joinBranch;
		}

		#endregion Построение запросов

		#region Поддержка втроенных функций

		/// <summary>
		/// Словарь стандартных функций.
		/// </summary>
		private static Dictionary<FunctionType, string> _Aliases = InitializeAliases();

		/// <summary>
		/// Поместит встроенные функций в словарь.
		/// </summary>
		private static Dictionary<FunctionType, string> InitializeAliases()
		{
			Dictionary<FunctionType, string> d = new Dictionary<FunctionType, string>();
			
			d.Add(FunctionType.Avg, "AVG");
			d.Add(FunctionType.Count, "CNT");
			d.Add(FunctionType.Max, "MAX");
			d.Add(FunctionType.Min, "MIN");
			d.Add(FunctionType.Sum, "SUM");
			
			return d;
		}

		/// <summary>
		/// Получить псевдоним поля для функции.
		/// </summary>
		private static string GetAlias(FunctionType ft)
		{
			// Only the five aggregate types are in the map; any other FunctionType throws
			// KeyNotFoundException.
			return _Aliases[ft];
		}

		#endregion Поддержка встроенных функций
	}
}

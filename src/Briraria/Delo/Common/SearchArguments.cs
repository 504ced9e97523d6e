using System;
using System.Collections.Generic;
using System.Text;

using System.Data.Common;
using System.Runtime.Serialization;
using Briraria.Delo.DB;

namespace Briraria.Delo.Common
{
    /// <summary>
    /// Параметры запроса, обеспечивающие пейджинг, дополнительный фильтр и сортировку 
    /// </summary>
    [Serializable]
    public class SearchArguments : CmdArguments
    {
        protected SearchArguments(SerializationInfo info, StreamingContext context) : base(info, context)
        { }
        public SearchArguments(params object[] args) : base(args) { }
        
        /// <summary>
        /// Each setting is stored in the base arguments under a "$" key. An unset key gives null,
        /// 0, false or LoadMode.Full.
        /// </summary>
        public string ListCmdID
        {
            get { return ContainsKey("$ListCmdID") ? (string)this["$ListCmdID"] : null; }
            set { this["$ListCmdID"] = value; }
        } 
        
        public string PageCmdID
        {
            get { return ContainsKey("$PageCmdID") ? (string)this["$PageCmdID"] : null; }
            set { this["$PageCmdID"] = value; }
        }
        
        // ограничение, которое вычисляется только в контроллере
        // и предполагается к использованию в записи запроса
        // значение имеет тип string и предполагает фрагмент вида: "id = '5' and weight=2"
        public string Result
        {
            get { return ContainsKey("$Result") ? (string)this["$Result"] : null; }
            set { this["$Result"] = value; }
        }

        // при выполнении запроса подставлять значения критериев
        // в виде BindParams
        public bool UseBindParams
        {
            // The stored value is cast, not converted, so it must be a bool.
            get { return ContainsKey("$UseBindParams") ? (bool)this["$UseBindParams"] : false; }
            set { this["$UseBindParams"] = value; }
        }

        /// <summary>
        /// кол-во записей на страницу
        /// </summary>
        public int RecordsPerPage
        {
            // Convert.ToInt32 accepts any convertible stored value, such as a long or "20".
            get { return ContainsKey("$RecordsPerPage") ? Convert.ToInt32(this["$RecordsPerPage"]) : 0; }
            set { this["$RecordsPerPage"] = value; }
        }

        /// <summary>
        /// номер первой записи на странице
        /// </summary>
        public int StartRowIndex
        {
            get { return ContainsKey("$StartRowIndex") ? Convert.ToInt32(this["$StartRowIndex"]) : 0; }
            set { this["$StartRowIndex"] = value; }
        }
        /// <summary>
        /// тип загрузки: по умолчанию - Full
        /// При установке в режиме Exists загрузка останавливается при нахождении первой записи
        /// Это может быть использовано для оптимизации запросов для проверки наличия записей по умолчанию
        /// </summary>
        public LoadMode LoadMode
        {
            get { return ContainsKey("$LoadMode") ? (LoadMode)this["$LoadMode"] : LoadMode.Full; }
            set { this["$LoadMode"] = value; }
        } 
        /// <summary>
        /// словарь критериев запроса
        /// </summary>
        public Dictionary<string, string> Criteria
        {
            get
            {
                // Created and stored on first read, so even reading Criteria adds the "$Criteria"
                // key.
                if (!TryGetValue("$Criteria", out object result))
                {
                    result = new Dictionary<string, string>();
                    this["$Criteria"] = result;
                }
                return (Dictionary<string, string>)result;
            }
        }
        /// <summary>
        /// Joins Result and each key and value with no separators. For example, a null Result with
        /// {"a":"1"} gives "a1".
        /// </summary>
        public string CriteriaToString()
        {
            string result = Result;
            foreach (var item in Criteria)
            {
                result += item.Key + item.Value;
            }
            return result;
        }

        public void AppendCriterion(string name, string value)
        {
            // Dictionary.Add throws ArgumentException on a duplicate name. To overwrite, assign
            // through Criteria[name].
            Criteria.Add(name, value);
        }

        /// <summary>
        /// количество записей удовлеворяющих условиям запроса
        /// </summary>
        public int TotalRecords
        {
            // Kept under "$Count", not "$TotalRecords".
            get { return ContainsKey("$Count") ? Convert.ToInt32(this["$Count"]) : 0; }
            internal set { this["$Count"] = value; }
        }

        //количество записей найденных и отфильтрованных по Grant
        public int InaccessibleCount
        {
            get { return ContainsKey("$InaccessibleCount") ? Convert.ToInt32(this["$InaccessibleCount"]) : 0; }
            internal set { this["$InaccessibleCount"] = value; }
        }

        [Obsolete("Не использовать кеш!")]
        public string CacheKey
        {
            get
            {
                throw new Exception("Не использовать кеш!");
            }
        }
        public SearchArguments Compose(string partAlias, string partType, string partPath)
        {
            // The new part is added to this instance's Parts and returned, so the caller can fill
            // in its criteria.
            var sa = new SearchArguments() { PartAlias = partAlias, PartType = partType, PartPath = partPath };
            Parts.Add(sa);
            return sa;
        }


        /// <summary>
        /// строка с критериями для сортировки результатов 
        /// записей запроса
        /// пример формата строки: "name, weight desc, id"
        /// </summary>
        public string OrderBy
        {
            get
            {
                TryGetValue("$OrderBy", out var result);
                return (string)result;
            }
            set // setting a string property value
            {
                this["$OrderBy"] = value;
            }
        }


        /// <summary>
        /// контекстная подстановка для условия запроса
        /// </summary>
        public static Func<string, string, string> SetContextCriteria { get; set; } = (criteria, value) =>
        {
            return value;
        };


        public Dictionary<string, string> QueryItems
        {
            get
            {
                // Returns null, not an empty dictionary, when never set. PrepareQueryItems
                // therefore requires QueryItems to be assigned first.
                if (!TryGetValue("$QueryItems", out var result))
                    return null;
                return (Dictionary<string, string>)result;
            }
            set // setting a string property value
            {
                this["$QueryItems"] = value;

            }
        }
        /// <summary>
        /// The "orderby" key (exact case) sets OrderBy. Every other item overwrites the criterion
        /// of the same name after passing through SetContextCriteria.
        /// </summary>
        public void PrepareQueryItems()
        {
            foreach (var i in QueryItems)
            {
                if (i.Key == "orderby")
                {
                    OrderBy = i.Value;
                }else
                    Criteria[i.Key] = SetContextCriteria(i.Key, i.Value);
            }

        }
     
        /// <summary>
        /// Created and stored on first read, like Criteria.
        /// </summary>
        internal List<SearchArguments> Parts
        {
            get
            {
                if (!TryGetValue("$Parts", out var result))
                {
                    result = new List<SearchArguments>();
                    this["$Parts"] = result;
                }
                return (List<SearchArguments>)result;
            }
        }
        internal string PartType
        {
            get
            {
                TryGetValue("$PartType", out var result);
                return (string)result;
            }
            set // setting a string property value
            {
                this["$PartType"] = value;
            }
        }

        #region Part

        // уникальный идентификатор части условия запроса
        public string PartAlias
        {
            get
            {
                TryGetValue("$PartAlias", out var result);
                return (string)result;
            }
            set // setting a string property value
            {
                this["$PartAlias"] = value;
            }
        }


        internal string PartPath
        {
            get
            {
                TryGetValue("$PartPath", out var result);
                return (string)result;
            }
            set // setting a string property value
            {
                this["$PartPath"] = value;
            }
        }

        #endregion
        /// <summary>
        /// простая реализация выборки результата запроса
        /// пагинация в этом режиме производится программно, а не на уровне БД
        /// </summary>
        public bool SimplePaging
        {
            get { return ContainsKey("$SimplePaging") ? Convert.ToBoolean(this["$SimplePaging"]) : false; }
            set { this["$SimplePaging"] = value; }
        }

        /// <summary>
        /// Criteria with a null or empty value are left out. For example, {"a":"1","b":""} with
        /// OrderBy "name" appends "Criteries:a=1;orderby=name;".
        /// </summary>
        public void Trace(System.Text.StringBuilder sb)
        {
            sb.Append("Criteries:");
            foreach (var i in Criteria)
            {
                if (!string.IsNullOrEmpty(i.Value))
                    sb.Append(String.Format("{0}={1};", i.Key, i.Value));

            }
            if (!string.IsNullOrEmpty(OrderBy))
                sb.Append(String.Format("orderby={0};", OrderBy));
        }
    }
}

/*
 * Exposes an EntityDataSource's head entity, or one list attribute of it, as a data source view
 * for data-bound web controls. Reads go through ExecuteSelect, which filters and sorts the items,
 * and Select, which pages the result in memory. Updates and deletes find the target with Find by
 * matching key values, then record the whole head entity in the source's change tracker when one
 * is present. The view's settings, looked up by view name at construction, give the attribute,
 * filters and default sort key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;

namespace Briraria.Delo.WebControls
{
    public class DSV : DataSourceView
    {

        private EntityDataSource _Source;
        private ViewSettings _Settings;

        public DSV(EntityDataSource owner, string viewName)
            : base(owner, viewName)
        {
            _Source = owner;
            _Settings = owner.GetSettings(viewName);
        }

        public override bool CanPage
        {
            get { return true; }
        }

        public override bool CanRetrieveTotalRowCount
        {
            get { return true; }
        }

        public override bool CanSort
        {
            get { return true; }
        }

        public override void Select(DataSourceSelectArguments arguments, DataSourceViewSelectCallback callback)
        {
            // Paging runs in memory on the full result. With 25 items, StartRowIndex 10 and
            // MaximumRows 10, TotalRowCount is 25 and items 10 to 19 reach the callback.
            // MaximumRows 0 means no limit.
            List<Briraria.Delo.Common.EntityBase> res = ExecuteSelect(arguments).Cast<Briraria.Delo.Common.EntityBase>().ToList();
            arguments.TotalRowCount = res.Count;
            for (int i = arguments.StartRowIndex; i > 0; i--)
                res.RemoveAt(0);
            if (arguments.MaximumRows > 0)
                while (res.Count > arguments.MaximumRows)
                    res.RemoveAt(arguments.MaximumRows);

            callback(res);
        }

        protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
        {
            List<Briraria.Delo.Common.EntityBase> res = new List<Briraria.Delo.Common.EntityBase>();
            // Without an attribute the view holds only the head entity, and the filters are not
            // applied to it.
            if (string.IsNullOrEmpty(_Settings.AttributeName))
                res.Add(_Source.Head);
            else
                foreach (Briraria.Delo.Common.EntityBase item in (IList)_Source.Head[_Settings.AttributeName])
                    if (TestFilters(item))
                        res.Add(item);
            IEnumerable result = res;
            // A sort expression from the grid overrides the configured default sort key; the grid
            // appends " DESC" to the field name for a descending sort.
            if (!String.IsNullOrEmpty(arguments.SortExpression))
            {
                string[] sort = arguments.SortExpression.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (sort.Length > 1 && sort[1].Equals("DESC", StringComparison.OrdinalIgnoreCase))
                    result = res.OrderByDescending(it => EntityDataSource.SortKey(it, sort[0]));
                else
                    result = res.OrderBy(it => EntityDataSource.SortKey(it, sort[0]));
            }
            else if (_Settings.SortKey != null)
                result = res.OrderBy(it => _Settings.SortKey(it, null));

            return result;
        }

        private bool TestFilters(object item)
        {
            // An item is kept only if every filter accepts it; the view's arguments are fetched
            // again for each filter call.
            foreach (Filter it in _Settings.Filters)
                if (!it(item, _Source.GetArguments(Name)))
                    return false;
            return true;
        }

        public override bool CanUpdate
        {
            get
            {
                return true;
            }
        }

        protected override int ExecuteUpdate(IDictionary keys, IDictionary values, IDictionary oldValues)
        {
            Briraria.Delo.Common.EntityBase item = Find(keys);
            PropertyDescriptorCollection props = TypeDescriptor.GetProperties(item);
            // Each value is set on the property of the same name. If direct assignment throws, the
            // value's string form is converted with the property type's converter, so "42" works
            // for an int property.
            foreach (DictionaryEntry kvp in values)
            {
                PropertyDescriptor pd = props.Find((string)kvp.Key, false);
                if (kvp.Value == null)
                    pd.SetValue(item, null);
                else
                {
                    try
                    {
                        pd.SetValue(item, kvp.Value);
                    }
                    catch
                    {
                        TypeConverter tc = TypeDescriptor.GetConverter(pd.PropertyType);
                        pd.SetValue(item, tc.ConvertFromString(kvp.Value.ToString()));
                    }
                }
            }
            // The head entity, not the edited item, is recorded as changed, and the method always
            // reports one affected row.
            if (_Source.Changes != null)
                _Source.Changes.Put(_Source.Head);
            return 1;
        }
        
        public override bool CanDelete
        {
            get
            {
                return true;
            }
        }

        protected override int ExecuteDelete(IDictionary keys, IDictionary oldValues)
        {
            Briraria.Delo.Common.EntityBase item = Find(keys);
            // An item in the Added state is simply removed from the list; any other item stays in
            // the list with state Deleted.
            if (item._State == Briraria.Delo.Common.EntityStateEnum.Added)
            {
                IList l = (IList)_Source.Head[_Settings.AttributeName];
                l.Remove(item);
            }
            else
            {
                item._State = Briraria.Delo.Common.EntityStateEnum.Deleted;
                if (_Source.Changes != null)
                    _Source.Changes.Put(_Source.Head);
            }
            return 1;
        }

        /// <summary>
        /// Returns the first list item whose indexer values equal every key entry, compared with
        /// the key value's Equals. An empty key set matches the first item, and no match throws the
        /// exception from AppTrace.Err.
        /// </summary>
        private Briraria.Delo.Common.EntityBase Find(IDictionary keys)
        {
            if (String.IsNullOrEmpty(_Settings.AttributeName))
                return _Source.Head;

            IList vedList = (IList)_Source.Head[_Settings.AttributeName];
            foreach (Briraria.Delo.Common.EntityBase item in vedList)
            {
                bool found = true;
                foreach (DictionaryEntry kvp in keys)
                {
                    found = kvp.Value.Equals(item[(string)kvp.Key]);
                    if (!found)
                        break;
                }
                if (found)
                    return item;
            }
            throw Briraria.Delo.Common.AppTrace.Err("Объект отсутствует {0}", keys);
        }
    }
}

/*
 * Data source control that serves EntityBase data to bound controls through a new DSV for each
 * requested view. It keeps view settings and arguments per view name in memory. A head entity and
 * a pending Changes set survive postbacks: the head reference and the changes key live in view
 * state, and the Changes object lives in session under that key. With UseParent set, head, changes
 * and unknown view settings come from the source returned by FindParent. With ManageChanges set,
 * the head is loaded for edit and merged with pending changes, and SaveChanges persists them.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Briraria.Delo.Common;
using System.ComponentModel;

namespace Briraria.Delo.WebControls
{
    /// <summary>
    /// Method for finding parent EntityDataSource
    /// </summary>
    public delegate EntityDataSource FindParent();
    
    /// <summary>
    /// Data source for processing EntityBase objects
    /// </summary>
    public class EntityDataSource : DataSourceControl
    {
        // Список установок представлений
        private Dictionary<string, ViewSettings> _Settings = new Dictionary<string, ViewSettings>();

        public FindParent FindParent;

        /// <summary>
        /// Use parent settings, changes and head
        /// </summary>
        public bool UseParent { get; set; }

        /// <summary>
        /// Manage changes - read-write and error processing
        /// </summary>
        public bool ManageChanges { get; set; }

        private Dictionary<string, Arguments> ViewArguments = new Dictionary<string, Arguments>();

        public EntityDataSource()
        {
            // By default the parent is the control with this same ID found through the grandparent
            // control. Assign another delegate when the page layout differs.
            FindParent = () => Parent.Parent.FindControl(ID) as EntityDataSource;
        }

        private EntityBase _Head = null;
        /// <summary>
        /// ВременнАя база изменений. 
        /// </summary>
        public EntityBase Head
        {
            get
            {
                // The cache field lives only for the current request, so the head is rebuilt from
                // view state and session on each postback.
                if (_Head != null) return _Head;

                // The branches are exclusive: with UseParent set, a missing parent leaves the head
                // null and no loading is tried.
                if (UseParent)
                {
                    var Source = FindParent();
                    if (Source != null)
                        _Head = Source.Head;
                }
                else if (ManageChanges && Changes != null && HeadRef != null)
                {
                    // A merged copy already held in Changes wins. Only when Changes has nothing
                    // for HeadRef is the entity loaded for edit, and on a postback it is put into
                    // Changes so later requests see the same working copy.
                    _Head = Changes.GetMerged<EntityBase>(HeadRef);
                    if (_Head == null)
                    {
                        _Head = EntityHelper.Load<EntityBase>(HeadRef, LoadOptions.ForEdit);
                        if (_Head != null && Page.IsPostBack)
                            Changes.Put(_Head);
                    }
                }
                else if (HeadRef != null)
                    _Head = EntityHelper.Load<EntityBase>(HeadRef);

                return _Head;
            }
            set
            {
                _Head = value;
                // HeadRef is stored only under ManageChanges, so otherwise an assigned head is not
                // restored on the next request.
                if (ManageChanges)
                    HeadRef = _Head.Ref;
            }
        }

        /// <summary>
        /// Head ref
        /// </summary>
        public EntityBaseRef HeadRef
        {
            get
            {
                return ViewState["HeadRef"] as EntityBaseRef;
            }
            set
            {
                ViewState["HeadRef"] = value;
            }
        }

        /// <summary>
        /// Key for identifying the changes list in Page session
        /// </summary>
        public string ChangesKey
        {
            get
            {
                return (string)ViewState["ChangesKey"];
            }
            set
            {
                // Clearing the key also empties the session slot under the old key; for example,
                // setting null while the key is "k1" sets Session["k1"] to null.
                if (string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(ChangesKey))
                    Page.Session[ChangesKey] = null;

                ViewState["ChangesKey"] = value;
            }
        }

        private Changes _Changes = null;
        public Changes Changes
        {
            get
            {
                if (_Changes != null)
                    return _Changes;

                if (UseParent)
                {
                    var Source = FindParent();
                    if (Source != null)
                        _Changes = Source.Changes;
                }
                else if (ManageChanges && !string.IsNullOrEmpty(ChangesKey))
                {
                    // When the session has no object, a new Changes is assigned through the
                    // setter, which also puts it into the session.
                    _Changes = Page.Session[ChangesKey] as Changes;
                    if (_Changes == null)
                        Changes = new Changes();
                }
                return _Changes;
            }
            set
            {
                _Changes = value;

                // Without ManageChanges or a key, the object stays only in the field for this
                // request.
                if (ManageChanges && !string.IsNullOrEmpty(ChangesKey)) 
                    Page.Session[ChangesKey] = _Changes;
            }
        }

        public void SaveChanges(bool clear)
        {
            // Only a Changes object already obtained through the Changes property during this
            // request is saved; the getter is not called here.
            if (_Changes != null)
                _Changes.Save();
            if (clear)
                ClearChanges();
        }

        public void ClearChanges()
        {
            // The key is still set at this point, so the slot for it is emptied before the key
            // itself is dropped.
            Page.Session[ChangesKey] = null;
            ChangesKey = null;
        }

        /// <summary>
        /// Get settings for view
        /// </summary>
        public ViewSettings GetSettings(string viewName)
        {
            ViewSettings Settings;
            // Lookup order: this control's dictionary first, then the parent's when UseParent is
            // set. Settings found in the parent are returned without being copied here.
            if (!_Settings.TryGetValue(viewName, out Settings) && !(UseParent && FindParent()._Settings.TryGetValue(viewName, out Settings)))
            {
                // The attribute name is the first space-separated word of the view name; for
                // example, "Items desc" gives "Items" and "Items" stays "Items". Every new
                // settings object starts with the NonDeleted filter.
                Settings = new ViewSettings() { AttributeName = (viewName ?? "").IndexOf(' ') == -1 ? viewName : viewName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0] };
                Settings.Filters = new List<Filter>();
                Settings.Filters.Add(new Filter(NonDeleted));
                _Settings[viewName] = Settings;
            }
            return Settings;
        }

        public object SetArgument(string viewName, string argName, object argValue)
        {
            Arguments args = null;
            // Arguments are created lazily per view, and a second call with the same name
            // overwrites the first value. The method always returns null.
            if (!ViewArguments.TryGetValue(viewName, out args))
            {
                args = new Arguments();
                ViewArguments[viewName] = args;
            }
            args[argName] = argValue;
            return null;
        }

        public Arguments GetArguments(string viewName)
        {
            Arguments args = null;
            // Returns null for a view that never had an argument set.
            ViewArguments.TryGetValue(viewName, out args);
            return args;
        }

        protected override DataSourceView GetView(string viewName)
        {
            // Each call builds a fresh view object, and the state stays in this control's
            // dictionaries.
            return new DSV(this, viewName);
        }

        /// <summary>
        /// Фильтр, позволяющий отбросить логически удаленные данные
        /// </summary>
        public static bool NonDeleted(object entity, Arguments args)
        {
            // Reads the "_State" property and compares it with the boxed enum. Only the same enum
            // type with the Deleted value is filtered out; any other value, null included, passes.
            return !EntityStateEnum.Deleted.Equals(SortKey(entity, "_State"));
        }

        public static object SortKey(object entity, string expression)
        {
            // Uses the component's property descriptors with a case-sensitive name match, so
            // custom type descriptors are honoured.
            var pis = TypeDescriptor.GetProperties(entity);
            var pi = pis.Find(expression, false);
            var val = pi.GetValue(entity);
            return val;
        }
    }
}

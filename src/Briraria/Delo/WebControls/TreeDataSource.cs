/*
 * User control acting as a hierarchical data source for a child TreeView named "Result". Three
 * replaceable delegates decide the view, the enumeration and the per-item hierarchy data.
 * GetHierarchicalView yields an HDSV that enumerates items for a view path and wraps each in
 * HData. HData asks for the view of its own Path, so the tree is walked level by level. InitResult
 * runs the FillData and Bind hooks and can cache the resulting root nodes by search criteria.
 */
using System.Web.UI;
using System.Collections;
using Briraria.Delo.Common;
using System.Web.UI.WebControls;
using System;
namespace Briraria.Delo.WebControls
{
    public delegate IEnumerator GetEnumeratorDelegate(string viewPath);
    public delegate HierarchicalDataSourceView GetHierarchicalViewDelegate(string viewPath);
    public delegate IHierarchyData GetHierarchyDataDelegate(Object enumeratedItem);

    public class TreeDataSource : System.Web.UI.UserControl, IHierarchicalDataSource
    {
        private IList _Buffer;
        private SearchArguments _Args;
        private bool _CacheNodes = false;

        public IList Buffer
        {
            get { return _Buffer; }
            set { _Buffer = value; }
        }

        public SearchArguments Args
        {
            get { return _Args; }
            set { _Args = value; }
        }

        public bool CacheNodes
        {
            get { return _CacheNodes; }
            set { _CacheNodes = value; }
        }

        public void InitResult(SearchArguments args)
        {
            string cacheKey = null;
            TreeView tree = null;
            if (CacheNodes)
            {
                // Identical criteria share one cache entry. On a hit, Args is not updated and
                // FillData and Bind are skipped.
                cacheKey = args.CriteriaToString() + "TreeNodes";
                var tn = WorkContext.Current.Cache[cacheKey] as TreeNode[];
                tree = FindControl("Result") as TreeView;
                if (tree != null && tn != null)
                {
                    // Clearing first keeps restored roots from being appended to nodes already in
                    // the tree.
                    tree.Nodes.Clear();
                    foreach (TreeNode node in tn)
                        tree.Nodes.Add(node);
                    return;
                }
            }
            Args = args;
            FillData();
            Bind();
            // An empty tree is not cached, so it is rebuilt on the next call.
            if (cacheKey != null && tree != null && tree.Nodes.Count > 0)
            {
                TreeNode[] roots = new TreeNode[tree.Nodes.Count];
                tree.Nodes.CopyTo(roots, 0);
                WorkContext.Current.Cache[cacheKey] = roots;
            }
        }

        public virtual void FillData()
        {
        }
        
        public virtual void Bind()
        {
        }

        public TreeDataSource()
            :base()
        {
            // The defaults point at the virtual methods, so a caller can change behaviour by
            // assigning the properties instead of subclassing.
            __GetHierarchicalView = new GetHierarchicalViewDelegate(_GetHierarchicalView);
            __GetEnumeratorDelegate = new GetEnumeratorDelegate(_GetEnumeratorDelegate);
            __GetHierarchyDataDelegate = new GetHierarchyDataDelegate(_GetHierarchyData);
        }

        protected virtual HierarchicalDataSourceView _GetHierarchicalView(string viewPath)
        {
            // The view captures the delegates current at its creation.
            return new HDSV(viewPath, __GetEnumeratorDelegate, __GetHierarchyDataDelegate);
        }

        public event EventHandler DataSourceChanged;

        public HierarchicalDataSourceView GetHierarchicalView(string viewPath)
        {
            return __GetHierarchicalView(viewPath);
        }

        private void foo()
        {
            DataSourceChanged(null,null);
        }

        /// <summary>
        /// The default delegate points to this method, so it yields no nodes; override it or assign
        /// __GetEnumeratorDelegate to supply them.
        /// </summary>
        public virtual IEnumerator _GetEnumeratorDelegate(string viewPath)
        {
            return new object[0].GetEnumerator();
        }

        private IHierarchyData _GetHierarchyData(Object enumeratedItem)
        {
            return GetHierarchyData(enumeratedItem);
        }

        public virtual HData GetHierarchyData(Object enumeratedItem)
        {
            // Path is left unset here, so GetChildren asks for the view of a null path unless a
            // derived GetHierarchyData assigns it. Children always go through
            // _GetHierarchicalView, not the __GetHierarchicalView property.
            return new HData(enumeratedItem, new GetHierarchicalViewDelegate(_GetHierarchicalView));
        }

        public GetHierarchicalViewDelegate __GetHierarchicalView { get; set; }

        public GetEnumeratorDelegate __GetEnumeratorDelegate { get; set; }

        public GetHierarchyDataDelegate __GetHierarchyDataDelegate { get; set; }


        public TreeNode searchTreeNode(TreeNode t, string idSearch)
        {
            // Depth-first search: the node itself is checked first, then each child subtree in
            // order, and the first match is returned. CompareTo makes the comparison
            // culture-sensitive.
            if (t.Value.CompareTo(idSearch) == 0)
                return t;
            else
                if (t.ChildNodes.Count > 0)
                {
                    TreeNode retNode;
                    foreach (TreeNode tn in t.ChildNodes)
                    {
                        retNode = searchTreeNode(tn, idSearch);
                        if (retNode != null)
                            return retNode;
                    }
                }
            return null;

        }

        public string SelectedValue
        {
            get
            {
                // DataBinder reads SelectedValue from whatever control is named "Result" and
                // formats it with "{0}".
                return DataBinder.GetPropertyValue(FindControl("Result"), "SelectedValue", "{0}");
            }
            set
            {
                
                TreeView tree = ((TreeView)FindControl("Result"));
                TreeNode tn = null;
                String id = value;
                // The first matching node across the roots gets selected; when nothing matches,
                // the selection is left as it was.
                foreach (TreeNode t in tree.Nodes)
                {
                    tn = searchTreeNode(t, id);
                    if (tn == null)
                        continue;
                    tn.Select();
                    break;
                }
            }
        }
    }
    /// <summary>
    /// Select returns the view itself, and each enumeration calls the delegate again with the
    /// stored path, so the items are fetched fresh every time.
    /// </summary>
    public class HDSV : HierarchicalDataSourceView, IHierarchicalEnumerable, IEnumerable
    {
        private string _ViewPath;
        GetEnumeratorDelegate _GetEnumeratorDelegate;
        GetHierarchyDataDelegate _GetHierarchyDataDelegate;

        public HDSV(string viewPath, GetEnumeratorDelegate getEnumeratorDelegate, GetHierarchyDataDelegate getHierarchyDataDelegate)
        {
            _ViewPath = viewPath;
            _GetEnumeratorDelegate = getEnumeratorDelegate;
            _GetHierarchyDataDelegate = getHierarchyDataDelegate;
        }

        public override IHierarchicalEnumerable Select()
        {
            return this;
        }

        public IHierarchyData GetHierarchyData(Object enumeratedItem)
        {
            return _GetHierarchyDataDelegate(enumeratedItem);
        }
        public IEnumerator GetEnumerator()
        {
            return _GetEnumeratorDelegate(_ViewPath);
        }
    }

    public class HData : IHierarchyData
    {
        GetHierarchicalViewDelegate _getHierarchicalViewDelegate;
        private object _item;
        private string _path;
        private string _type;
        public HData(Object enumeratedItem, GetHierarchicalViewDelegate getHierarchicalViewDelegate)
        {
            Item = enumeratedItem;
            _getHierarchicalViewDelegate = getHierarchicalViewDelegate;
        }

        private bool? _HasChildren = null;

        public IHierarchicalEnumerable GetChildren()
        {
            return _getHierarchicalViewDelegate(Path).Select();
        }

        public IHierarchyData GetParent()
        {
            // There is no upward navigation: the parent is always null.
            return null;
        }

        public bool HasChildren
        {
            get
            {
                if (_HasChildren == null)
                {
                    // Stops at the first child and caches the answer for this instance, so later
                    // data changes do not update it.
                    foreach (var x in GetChildren())
                    {
                        _HasChildren = true;
                        return true;
                    }
                    _HasChildren = false;
                }
                return _HasChildren.Value;
            }
        }

        public object Item
        {
            get { return _item; }
            set { _item = value; }
        }

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }
    }
}

/*
 * Base user control for a paged search result. InitResult stores the search arguments and an
 * actions control path and turns the "page" query value into a start row. FillData then runs the
 * search, and Bind hands the result list to the child named "Result" and data-binds. Derived
 * controls can override FillData, Bind, MarkIfSingle and ResultControl.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Collections;
using System.Web.UI;
using Briraria.Delo.Common;
namespace Briraria.Delo.WebControls
{
  public class EntityResultControl : UserControl
  {

    private String _Selected;
    private IList _Buffer;
    private SearchArguments _Args;
    private string _ActionAscx;
    private int _page_no;

    public virtual String Selected
    {
        get { return _Selected; }
        set { _Selected = value; }
    }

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

    public string ActionAscx
    {
        get { return _ActionAscx; }
        set { _ActionAscx = value; }
    }

    public int page_no
    {
        get { return _page_no; }
        set { _page_no = value; }
    }
    

    public virtual void FillData()
    {
        Buffer = EntityHelper.SearchRef<EntityBaseRef>(Args);
    }


    public virtual BaseDataBoundControl ResultControl
    {
        get
        {
            return FindControl("Result") as BaseDataBoundControl;
        }
    }

    public virtual void Bind()
    {
        var ResCtl = ResultControl;
        if (ResCtl != null)
            ResCtl.DataSource = Buffer;
        object isSearchMode = null;
        // Only a non-null "InSearchMode" entry calls MarkIfSingle, which does nothing here, before
        // the whole control is data-bound.
        Args.TryGetValue("InSearchMode", out isSearchMode);
        if (isSearchMode != null)
            MarkIfSingle();
        DataBind();
    }

    public virtual void MarkIfSingle()
    {
    }

    protected void ForActions_DataBinding(object sender, EventArgs e)
    {
        // The sender must be a PlaceHolder; the actions control is loaded into it each time it
        // binds.
        if (!string.IsNullOrEmpty(ActionAscx))
            ((PlaceHolder)sender).Controls.Add(LoadControl(ActionAscx));
    }

    public virtual void InitResult(SearchArguments args, string actionAscx)
    {
        Args = args;
        ActionAscx = actionAscx;
        // Paging is derived only when no start row is set and a page size exists. For example, 20
        // records per page with page=3 gives StartRowIndex 40, and a missing page value or page=0
        // gives row 0.
        if (Args.StartRowIndex == 0 && Args.RecordsPerPage != 0)
        {
            page_no = 1;
            string requestPage = Request["page"];
            if (!String.IsNullOrEmpty(requestPage))
                page_no = Convert.ToInt32(requestPage);
            if (page_no == 0)
                page_no = 1;
            Args.StartRowIndex = Args.RecordsPerPage * (page_no - 1);
        }
        FillData();
        Bind();
    }

    protected int RecordCount
    {
        get
        {  
            return Args.TotalRecords;
        }
    }

    public int Sort
    {
        get 
        { 
            // Defaults to 1 when "sort" is absent; a stored value must be a boxed int for the
            // cast.
            return Args.ContainsKey("sort") ? (int)Args["sort"] : 1; 
        }

    }

    protected static string TrClassName(int curIndex)
    {
        // Even indexes give "bodyz" and odd ones give "body"; for example, 4 truncates 2 back to 4
        // and matches, while 5 gives 4 and does not.
        return Math.Truncate(Convert.ToDouble(curIndex) / 2) * 2 == curIndex ? "bodyz" : "body";
    }
}
}

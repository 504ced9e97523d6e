/*
 * Groups a view's attribute name, sort key and filter list, with no logic.
 */
using System.Collections.Generic;

namespace Briraria.Delo.WebControls
{
    public class ViewSettings
    {
        public string AttributeName { get; set; }
        public SortKey SortKey { get; set; }
        public List<Filter> Filters;
    }
}

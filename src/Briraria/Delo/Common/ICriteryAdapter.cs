/*
 * Contract for an adapter that places controls for one criterion description into a panel, loads a
 * stored value with its display text, and gives both back.
 */
using System.Collections.Generic;
using System.Web.UI;

namespace Briraria.Delo.Common
{
    public interface ICriteryAdapter
    {
        IEnumerable<Control> Controls { get; }

        void Init(ICriteryDesc criteryDesc, Control panel);

        void LoadValue(string value, string dispValue);

        ICriteryDesc Desc { get; }

        string Value { get; set; }

        string DispValue { get; }

        string DigestValue(string value, string dispValue);
    }
}

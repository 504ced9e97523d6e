/*
 * Runs the Action stored in args under "$script"; any other value there is ignored, and the result
 * is 0 either way.
 */
using System;
using System.Collections.Generic;
using Briraria.Delo.Common;

namespace Briraria.Delo.WF
{
    class ExecuteScript : IClrCmd
    {
        #region IClrCmd Members

        public int Execute(IHead head, IDictionary<string, object> args)
        {
            Action script = args["$script"] as Action;
            if (script != null)
            {
                script();
            }
            return 0;
        }

        #endregion
    }
}

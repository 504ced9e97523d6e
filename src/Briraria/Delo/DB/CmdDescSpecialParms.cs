/*
 * Read-only view over the special parameters given to a command description.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Briraria.Delo.DB {
	class CmdDescSpecialParms : ReadOnlyDictionary<string, object>
	{
		public CmdDescSpecialParms(IDictionary<string, object> dict)
			: base(dict)
		{
		}
	}
}

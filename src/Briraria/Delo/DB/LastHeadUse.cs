/*
 * Records the last command id and user id set, and with each assignment the operation of the
 * current log context; ToString prints all three.
 */
using System;
using Briraria.Platform.Logging;
using Microsoft.Extensions.Logging;

namespace Briraria.Delo.DB {
	struct LastHeadUse {
		public String Operation;
		private long? userID;
		private String cmdId;

		public String CmdId {
			get => cmdId;
			set {
				cmdId = value;
				Operation = LogContext.Current.Operation;
			}
		}

		public long? UserID {
			get => userID;
			set {
				userID = value;
				Operation = LogContext.Current.Operation;
			}
		}

		public override String ToString() => $"Использовался '{Operation}', user:{UserID}, cmd:{CmdId}";
	}
}

/*
 * Event data pairing a CommType with a string payload.
 */
using System;

namespace FENDANIA.Client.Core {
	public class CommEventArgs : EventArgs {
		public CommType commType;
		public string data;

		public CommEventArgs(CommType commType, string data) {
			this.commType = commType;
			this.data = data;
		}
	}
}

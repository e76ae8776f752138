/*
 * Pairs a parsed jump list with the last write time of its file, so the reader parses the file
 * again only when that time changes.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle {
	public class AutomaticDestinationWithTimestamp {
		readonly AutomaticDestination automaticDestination;
		readonly DateTime timestamp;
		public AutomaticDestination AutomaticDestination { get { return automaticDestination; } }
		public DateTime Timestamp { get { return timestamp; } }
		public AutomaticDestinationWithTimestamp (AutomaticDestination automaticDestination, DateTime timestamp)
		{
			this.automaticDestination = automaticDestination;
			this.timestamp = timestamp;
		}
	}
}

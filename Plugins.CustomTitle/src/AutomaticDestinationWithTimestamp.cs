/*
 * Pairs an AutomaticDestination with a DateTime in an immutable holder: the constructor sets both
 * values once, and the read-only properties expose them.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        private readonly AutomaticDestination automaticDestination;
        private readonly DateTime timestamp;

        public AutomaticDestination AutomaticDestination
        {
            get { return automaticDestination; }
        }

        public DateTime Timestamp
        {
            get { return timestamp; }
        }

        /// <summary>
        /// Neither argument is checked, so a null destination is stored as given.
        /// </summary>
        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            this.automaticDestination = automaticDestination;
            this.timestamp = timestamp;
        }
    }
}

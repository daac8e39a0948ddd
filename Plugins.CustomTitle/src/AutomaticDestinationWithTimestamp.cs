/*
 * Pairs a jump-list automatic destination with a timestamp in an immutable holder whose two fields
 * are set only by the constructor.
 */
using System;

using JumpList.Automatic;
using JumpList.Common;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        private readonly AutomaticDestination _automaticDestination;
        private readonly DateTime _timestamp;

        public AutomaticDestination AutomaticDestination { get { return _automaticDestination; } }
        public DateTime Timestamp { get { return _timestamp; } }

        /// <summary>
        /// No null check is made, so a null destination is stored as given.
        /// </summary>
        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            _automaticDestination = automaticDestination;
            _timestamp = timestamp;
        }
    }
}

/*
 * Plain settable pair of UTC timestamps with no logic of its own.
 */
using System;

namespace StreamBoost
{
    public sealed class EventLogCursor
    {
        public DateTime ApplicationUtc { get; set; }
        public DateTime SystemUtc { get; set; }
    }
}

/*
 * Record holding a list of correspondents, a list of calendar days and an integer letter count.
 */
using System;
using System.Collections.Generic;

namespace Pelnevik.Legacy.Sources
{
    public sealed record OutlookFacts(IReadOnlyList<Correspondent> People, IReadOnlyList<CalendarDays> Days, int Letters)
    {
        /// <summary>
        /// Shared empty instance where both lists have no items and Letters is zero.
        /// </summary>
        public static readonly OutlookFacts None = new(Array.Empty<Correspondent>(), Array.Empty<CalendarDays>(), 0);
    }
}

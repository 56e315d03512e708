using System;

namespace Pelnevik.Legacy.Sources;

/// <summary>
/// A calendar entry and the days it covers.
/// </summary>
public sealed record CalendarDays(
    string   Id,
    string   Subject,
    DateTime Start,
    DateTime End,
    bool     AllDay,
    string?  Location)
{
    /// <summary>
    /// The last day the entry falls on. An all-day entry ends at the midnight
    /// after its last day, so that day is the one before its end.
    /// </summary>
    public DateTime LastDay => AllDay && End > Start
        ? End.AddDays(-1).Date
        : End.Date;
}

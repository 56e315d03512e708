/*
 * Bundles a whole timeline into one positional record: a year range, drawing dimensions, a river
 * position, and read-only lists of its parts.
 */
using System.Collections.Generic;

namespace Pelnevik.Domain;

/// <summary>
/// History pairs each year and title with an X coordinate, while Dense groups several titles under
/// one year.
/// </summary>
public sealed record TimelineData(
    int First, int Last, double Width, double Height, double RiverY,
    IReadOnlyList<TimelineSegment> Segments,
    IReadOnlyList<TimelineRow> Rows,
    IReadOnlyList<TimelinePeriod> Periods,
    IReadOnlyList<(int Year, string Title, double X)> History,
    IReadOnlyList<TimelineEvent> Events,
    IReadOnlyList<(int Year, IReadOnlyList<string> Titles)> Dense);

using System.Collections.Generic;

namespace Pelnevik.Domain;

/// <summary>
/// The data about one place: the place row, the holder facts, the gathered rows,
/// the people in it, and the places before and after it.
/// </summary>
public sealed record PlaceView(
    PlaceRow Place,
    HolderFacts Facts,
    IReadOnlyList<GatheredRow> Gathered,
    IReadOnlyList<PersonRow> People,
    IReadOnlyList<PlaceRow> Before,
    IReadOnlyList<PlaceRow> After);

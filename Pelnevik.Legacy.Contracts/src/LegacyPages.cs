/*
 * Immutable records for a places page: a count plus lists of holder cards, named entries and
 * notes, where each card can caption its linked threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyPlacesPage(int Count, IReadOnlyList<LegacyHolderCard> Influential, IReadOnlyList<LegacyNamed> Map,
    IReadOnlyList<LegacyHolderNote> Hidden, IReadOnlyList<LegacyNamed> EmptyLot, IReadOnlyList<LegacyNamed> Forgotten,
    IReadOnlyList<LegacyNamed> Recent);

public sealed record LegacyHolderCard(Guid Id, string Name, string Detail, IReadOnlyList<LegacyThreadLink> Threads, bool Gone)
{
    /// <summary>
    /// No threads give an empty string, while threads named A and B give "Threads: A, B".
    /// </summary>
    public string ThreadsSaid => Threads.Count == 0 ? "" : "Threads: " + string.Join(", ", Threads.Select(t => t.Name));
}

public sealed record LegacyHolderNote(Guid Id, string Name, string Note);

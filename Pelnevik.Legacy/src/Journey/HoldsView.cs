using System;
using System.Collections.Generic;

namespace Pelnevik.Legacy.Journey;

// Rigor: the Holds section, shaped: the owner’s honest thin state — what’s recorded
// (threads, sources, a read) and what’s related (agents / works / systems), one
// disclosed level each. The expedition house is not special: presence puts the whole
// place in the ordinary holds, so the cockpit is the honest expedition home (no
// special-case microcosm).

/// <summary>
/// The Holds section, shaped: the owner's honest thin state — what's recorded (threads,
/// sources, a read) and what's related (agents / works / systems), one disclosed level
/// each. The expedition house is not special: presence puts the whole place in the
/// ordinary holds, so the cockpit is the honest expedition home (no special-case
/// microcosm). Both the deterministic text and the printed handout draw from this, so
/// they cannot drift.
/// </summary>
public sealed record HoldsView(
    bool Shown,
    string? Note,
    bool ThreadsPart,
    IReadOnlyList<string> Threads,
    string? SourcesLine,
    string? ReadLine,
    bool RelatedPart,
    IReadOnlyList<HoldsRelated> Related,
    bool Expedition,
    int Step,
    string? WorkHeading,
    string? Work,
    string? ReconstructedHeading,
    string? Overview,
    IReadOnlyList<HoldsSection>? Sections,
    int TimelineMore,
    // Rigor, the bounded read: provider-free relatedness, shown only when nonempty,
    // each aside the ordinary shared-topic line with its own shared-rule provenance.
    IReadOnlyList<HoldsThread>? Contributed = null,
    IReadOnlyList<HoldsThread>? Given = null,
    // Rigor, the player's trail in this subject: honest from a fresh profile (counts of 0,
    // not a guess). Shown beneath the relatedness asides.
    HoldsTrail? Trail = null,
    // An honest kept note, shown verbatim when one exists (the owner's or, failing that,
    // the player's), else an honest nothing; null only on a view not built from profiles.
    string? TrailKept = null)
{
    /// <summary>The subject cannot be shown.</summary>
    public static readonly HoldsView None = new(
        false, null, false, Array.Empty<string>(), null, null, false, Array.Empty<HoldsRelated>(),
        false, 0, null, null, null, null, Array.Empty<HoldsSection>(), 0);
}

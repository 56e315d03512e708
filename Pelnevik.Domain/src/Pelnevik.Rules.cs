using System;
using System.Collections.Generic;

namespace Pelnevik.Domain;

// Story shapes

/// <summary>
/// One step of how the work came to be — a step taken, a place, a person —
/// laid out for the dossier's journey scene. Said in the speaker's own
/// words; kind pinned so the page can read repeats as repeats.
///
/// <para>Quote is present only for other people's words — a reviewer's
/// comment, an editor's COI, a corrigendum — and is the exact stored text,
/// set off on the page in quotation marks.</para>
/// </summary>
public sealed record TrailStep(
    DateTimeOffset At,
    string Kind,
    string Says,
    string? Quote = null);

/// <summary>
/// The raw material the dossier is drawn from — a handful of reads over a
/// Work and the rows under it.
/// </summary>
public sealed record TrailFacts(
    string Title,
    DateTimeOffset ProposedAt,

    // charted
    string? ChartedBy,
    bool ChartedAnonymously,

    // a journey
    IReadOnlyList<TrailRole> Roles,

    // the threads the work was raised along
    IReadOnlyList<TrailThread> Threads,

    // given
    IReadOnlyList<TrailGiven> Given,

    // claims
    IReadOnlyList<TrailClaim> Claims,
    IReadOnlyList<TrailSource> Sources,
    IReadOnlyList<TrailSupport> Supports,
    IReadOnlyList<TrailRelation> Relations,

    // lighters
    IReadOnlyList<TrailLighter> Lighters,

    // its light
    TrailMoment? Direction,
    string? DirectionWords,

    // trust
    TrailMoment? Placed,
    string? PlacedAs,

    // commission / number / publish
    DateTimeOffset? Commissioned,
    int? Number,
    TrailMoment? Published);

/// <summary>A step taken, dated, and by whom.</summary>
/// <param name="By">"them" | "me" | "lighters"</param>
public sealed record TrailMoment(
    DateTimeOffset At,
    string By);

/// <summary>One role on the journey, with when it began and, if it did,
/// when it ended.</summary>
/// <param name="Role">"Author" | "Editor".</param>
public sealed record TrailRole(
    int Person,
    string Name,
    string Role,
    DateTimeOffset BeganAt,
    DateTimeOffset? EndedAt);

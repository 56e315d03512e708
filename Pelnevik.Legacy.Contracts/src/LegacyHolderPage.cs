namespace Pelnevik.Legacy.Contracts;

/// <summary>
/// One restored holder page for a person or organisation: its name, kicker and
/// status, the connected facts, freehand notes, open asks, the holder-kinds
/// picker, the gathered cards, the threads and questions it appears in, the
/// people cards, and the before / after sagas.
/// </summary>
/// <param name="Id">The node's version-object guid.</param>
/// <param name="Kind">The node kind (a person / organisation).</param>
/// <param name="Name">The card's name (the page title).</param>
/// <param name="Kicker">The kicker line (e.g. "History · source").</param>
/// <param name="Facts">The connected fact cards.</param>
/// <param name="Notes">The freehand notes (null ⇒ no panel).</param>
/// <param name="Gone">True when the card was ended.</param>
/// <param name="Ask">The first open ask (null ⇒ that panel is absent).</param>
/// <param name="Asks">All open asks, in order — empty ⇒ none yet.</param>
/// <param name="Kinds">The holder kinds to choose from.</param>
/// <param name="Gathered">What other worlds gathered around this person.</param>
/// <param name="Threads">The threads this person is in.</param>
/// <param name="MyThreads">The thread cards those threads hold.</param>
/// <param name="Questions">The questions that named this person.</param>
/// <param name="Lineage">The sagas lineage.</param>
/// <param name="FlowingThrough">The "flows via" lines.</param>
/// <param name="People">Other people/organisations.</param>
/// <param name="Before">The sagas before this card's state.</param>
/// <param name="After">The sagas after this card's state.</param>
/// <param name="Position">The card's position note.</param>
/// <param name="Href">This page's browser path.</param>
public sealed record LegacyHolderPage(
    Guid Id,
    string Kind,
    string Name,
    string Kicker,
    IReadOnlyList<LegacyFact> Facts,
    string? Notes,
    bool Gone,
    string? Ask,
    IReadOnlyList<string> Asks,
    IReadOnlyList<LegacyChoice> Kinds,
    IReadOnlyList<LegacyGathered> Gathered,
    IReadOnlyList<LegacyThreadLink> Threads,
    IReadOnlyList<LegacyChoice> MyThreads,
    IReadOnlyList<LegacyQuestion> Questions,
    IReadOnlyList<LegacyNamed> Lineage,
    IReadOnlyList<string> FlowingThrough,
    IReadOnlyList<LegacyNamed> People,
    IReadOnlyList<LegacyNamed> Before,
    IReadOnlyList<LegacyNamed> After,
    string Position,
    string Href);

/// <summary>
/// One restored world: its route key and its representative name.
/// </summary>
/// <param name="Key">The world route key (also the URL segment).</param>
/// <param name="Name">The representative name.</param>
public sealed record LegacyWorld(string Key, string Name);

/// <summary>
/// One restored saga — a thread card with its stated state, the state's
/// display name, the worlds it is stated in, and the from / to years.
/// </summary>
/// <param name="Id">The thread's version-object guid.</param>
/// <param name="Name">The title.</param>
/// <param name="State">The state value as stated.</param>
/// <param name="StateName">The state's display name.</param>
/// <param name="Worlds">The worlds the thread is stated in, in stated order.</param>
/// <param name="FromYear">The from year, or null when none was stated.</param>
/// <param name="ToYear">The to year, or null when none was stated.</param>
public sealed record LegacyThread(
    Guid Id,
    string Name,
    string State,
    string StateName,
    IReadOnlyList<string> Worlds,
    int? FromYear,
    int? ToYear);

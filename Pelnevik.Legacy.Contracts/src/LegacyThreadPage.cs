/*
 * Immutable record carrying everything one thread page shows, from plain strings to read-only
 * lists of choices, facts, links and named entries. Record equality compares the list fields by
 * reference, not by their contents.
 */
namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyThreadPage(
    Guid Id,
    string Name,
    string Kicker,
    string State,
    string StateWords,
    string Temperature,
    IReadOnlyList<LegacyChoice> Temperatures,
    string Description,
    IReadOnlyList<LegacyFact> Facts,
    IReadOnlyList<LegacyThreadLink> Related,
    IReadOnlyList<string> Asks,
    IReadOnlyList<LegacyChoice> Kinds,
    IReadOnlyList<LegacyGathered> Gathered,
    IReadOnlyList<LegacyNamed> People,
    IReadOnlyList<LegacyNamed> Places,
    IReadOnlyList<LegacyQuestion> Questions,
    IReadOnlyList<LegacyChoice> Worlds,
    IReadOnlyList<string> InWorlds,
    string Href);

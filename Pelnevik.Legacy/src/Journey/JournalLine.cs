namespace Pelnevik.Legacy.Journey;

/// <summary>
/// One line of a Journal list: the lead, what follows it, a quote beneath it,
/// and a short mark (years) set before it.
/// </summary>
public sealed record JournalLine(string Lead, string? Rest, string? Quote, string? Before);

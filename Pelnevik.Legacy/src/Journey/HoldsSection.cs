namespace Pelnevik.Legacy.Journey;

/// <summary>One of the ledger sections the writer holds in mind.</summary>
public sealed record HoldsSection(
    string Key,
    string Heading,
    IReadOnlyList<HoldsLine> Lines,
    string? More = null)
{
    /// <summary>
    /// True only when More is set; an empty More string still counts as more.
    /// </summary>
    public bool HasMore => More is not null;
}

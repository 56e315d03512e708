namespace Pelnevik.Legacy.Journey;

/// <param name="Here">The evidence for the match on this device.</param>
/// <param name="There">The evidence for the match on the other side.</param>
public sealed record SharedMatch(
    string Kind,
    string Name,
    Guid Other,
    string OtherName,
    IReadOnlyList<SharedEvidence> Here,
    IReadOnlyList<SharedEvidence> There)
{
    /// <summary>
    /// Empty evidence lists leave an empty title run, giving "Name:  here; ".
    /// </summary>
    public string Why =>
        $"{Name}: {string.Join(", ", Here.Select(e => e.Title))} here; "
        + $"{string.Join(", ", There.Select(e => e.Title))} in {OtherName}.";
}

/// <summary>One piece of evidence for a match: its title and where it comes from.</summary>
public sealed record SharedEvidence(string Title, string From);

namespace Pelnevik.Legacy.Contracts;

/// <summary>One gathered element: its kind, title, time, body, attachment and link, with its linked state.</summary>
public sealed record LegacyGathered(
    Guid Id, string KindName, string Title, string When, string Body, string Attached, string Url,
    bool Added = false, bool Linked = false, string? State = null,
    IReadOnlyList<string>? Health = null, IReadOnlyList<string>? Provenance = null)
{
    /// <summary>True when the element is linked and its known state is not healthy.</summary>
    public bool NeedsSource => Linked && State is not null && State != "healthy";
}

/// <summary>A short row holding an identifier and its text.</summary>
public sealed record LegacyQuestion(Guid Id, string Text);

/// <summary>A row with its identifier, its name, and a detail line.</summary>
public sealed record LegacyNamed(Guid Id, string Name, string Detail);

/// <summary>The people page: the count and the grouped lists of people.</summary>
public sealed record LegacyPeoplePage(
    int Count,
    IReadOnlyList<LegacyHolderCard> Closest,
    IReadOnlyList<LegacyHolderCard> Influential,
    IReadOnlyList<LegacyHolderNote> Rediscovered,
    IReadOnlyList<LegacyHolderNote> Unfinished,
    IReadOnlyList<LegacyNamed> EmptyChair,
    IReadOnlyList<LegacyNamed> Recent);

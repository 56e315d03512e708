namespace Pelnevik.Domain;

public sealed record ExploreTheme(string Key, string Name, string Says, string Owner, DateOnly ReviewBy, IReadOnlyList<string> Branches, IReadOnlyList<string> Eras)
{
    /// <summary>
    /// Appends Key to a fixed path with no escaping, so a theme keyed "coast" links to
    /// "/explore/themes/coast".
    /// </summary>
    public string Href => "/explore/themes/" + this.Key;
}

public sealed record ExplorePlacement(string? Branch, string? Branch2, string? Branch3, string? Place, int? From, int? To, string? Type)
{
    /// <summary>
    /// Shared placement with every field null, so its Branches sequence is empty.
    /// </summary>
    public readonly static ExplorePlacement None = new(null, null, null, null, null, null, null);

    public string? Branch { get; init; } = Branch;
    public string? Branch2 { get; init; } = Branch2;
    public string? Branch3 { get; init; } = Branch3;
    public string? Place { get; init; } = Place;
    public int? From { get; init; } = From;
    public int? To { get; init; } = To;
    public string? Type { get; init; } = Type;

    /// <summary>
    /// Yields only the non-null branches, in the order Branch, Branch2, Branch3; the trailing !
    /// only silences the nullable warning.
    /// </summary>
    public IEnumerable<string> Branches => new[] { this.Branch, this.Branch2, this.Branch3 }.Where(b => b != null)!;
}

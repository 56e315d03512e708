namespace Pelnevik.Domain;

/// <summary>
/// A named place on the Explore shelf: a place a Journey can be filed
/// under. PatternsOnly marks a branch that holds only Patterns. The page
/// that carries the branch carries its Kind and Key in its web address.
/// </summary>
public sealed record ExploreBranch(string Key, string Kind, string Name, string Holds, bool PatternsOnly = false)
{
    /// <summary>The page for this branch.</summary>
    public string Href => "/explore/" + Kind + "/" + Key;
}

/// <summary>
/// An era: a named window in time, from one year to another.
/// </summary>
public sealed record ExploreEra(string Key, string Name, int From, int To)
{
    /// <summary>The page for this era.</summary>
    public string Href => "/explore/by/era/" + Key;

    /// <summary>
    /// A Journey belongs to an era when its span overlaps the era's
    /// span. A Journey without both ends of its span belongs to none.
    /// </summary>
    public bool Overlaps(int? from, int? to) =>
        from is { } f && to is { } t && f <= To && t >= From;
}

/// <summary>
/// A kind of Journey on the Explore shelf, with what it says about itself.
/// </summary>
public sealed record ExploreType(string Key, string Name, string Says)
{
    /// <summary>The page for this kind of Journey.</summary>
    public string Href => "/explore/by/type/" + Key;
}

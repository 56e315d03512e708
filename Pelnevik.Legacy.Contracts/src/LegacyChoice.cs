namespace Pelnevik.Legacy.Contracts;

/// <summary>
/// Key and Name are separate strings, so a selected Key can be matched while Name changes.
/// </summary>
public sealed record LegacyChoice(string Key, string Name)
{
    /// <summary>No choice made yet: an empty key, which readers take as nothing chosen, and equal to no offered choice that has a name.</summary>
    public static readonly LegacyChoice NotAnswered = new("", "");
}

using System.Globalization;
using System.Text;

namespace Pelnevik.Legacy.Places;

/// <summary>
/// One town of the gazetteer: its name, the state and country it lies in, where it stands and how
/// many live there.
/// </summary>
public sealed record Town(
    string Name, string State, string StateCode, string CountryCode, string Country,
    double Latitude, double Longitude, int Population)
{
    /// <summary>The name alone, as said in a sentence: "near Siena".</summary>
    public string Short => Name;

    /// <summary>
    /// The name with its state and country, empty parts and a part that repeats an earlier one
    /// left out: "Madison, Wisconsin, United States", "Singapore".
    /// </summary>
    public string Label => string.Join(", ", new[] { Name, State, Country }
        .Where(p => p.Length > 0).DistinctBy(Gazetteer.Key));
}

/// <summary>
/// A town a written name could mean; <paramref name="KnownAs"/> is the other name of the town that
/// matched, null when the town's own name did.
/// </summary>
public sealed record TownMatch(Town Town, string? KnownAs)
{
    /// <summary>The town's label, with the other name it answered to after it.</summary>
    public string Label => KnownAs is null ? Town.Label : $"{Town.Label} (as {KnownAs})";
}

/// <summary>The town nearest a position and how far the position is from it.</summary>
public sealed record NearTown(Town Town, double Kilometres);

public sealed partial class Gazetteer
{
    /// <summary>
    /// A name as it is looked up: lower case, accents taken off, and every run of what is not a
    /// letter or a digit made one space, so "St. Étienne" and "st etienne" are the same key.
    /// </summary>
    public static string Key(string? name)
    {
        var key = new StringBuilder((name ?? string.Empty).Length);
        foreach (var c in (name ?? string.Empty).Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(c)) key.Append(char.ToLowerInvariant(c));
            else if (key.Length > 0 && key[^1] != ' ') key.Append(' ');
        }
        return key.ToString().TrimEnd();
    }
}

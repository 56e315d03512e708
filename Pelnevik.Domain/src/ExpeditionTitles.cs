using System.Text.RegularExpressions;

namespace Pelnevik.Domain;

/// <summary>
/// An Expedition's name, and the key that decides whether it is already someone's name.
/// </summary>
/// <remarks>
/// The title is how a call to action reads — <i>"Build USS Indiana (BB-58)
/// Expedition"</i>, <i>"Restore Wilmington Theater Expedition"</i>, <i>"Preserve
/// Browns Chapel (UMC) Expedition"</i> — and it has to resist the same journey
/// written two ways. The key reads nothing but letters, digits and spaces —
/// case folded, <c>&amp;</c> read as <c>and</c>, punctuation gone, one space between
/// what is left — and a leading <c>the</c> does not count, so <c>"The Book"</c> and
/// <c>"Book"</c> are the same. Write both spellings and it
/// is the same journey, not a second one.
/// </remarks>
public static partial class ExpeditionTitles
{
    /// <summary>Long enough for a real title, short enough to read on a windowsill.</summary>
    public const int Max = 120;

    /// <summary>The most an Expedition can say about itself.</summary>
    public const int AboutMax = 1000;

    /// <summary>
    /// Matches any run of whitespace, tabs and line breaks included.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// What an Expedition is called: trimmed, each run of whitespace made one space,
    /// and no longer than <see cref="Max"/>.
    /// </summary>
    public static string Clean(string? title)
    {
        // A null title becomes empty, so Clean never returns null.
        var cleaned = Spaces().Replace((title ?? "").Trim(), " ");
        // Cutting at Max may end inside a word; the trailing space left by the cut is trimmed, so
        // the result may be shorter than Max.
        return cleaned.Length <= Max ? cleaned : cleaned[..Max].TrimEnd();
    }

    /// <summary>
    /// The shape of a title that is the same journey — lower-cased, <c>&amp;</c>
    /// read as <c>and</c>, punctuation gone, one space between what is left, and a
    /// leading <c>the</c> does not count. Ordinal on purpose: two Expeditions are the
    /// same or they are not, and no culture should be allowed to disagree.
    /// The key is at most 200 characters long.
    /// </summary>
    public static string Key(string? title)
    {
        // Clean runs first, so the key never reads more than Max characters of the title; the
        // spaces around "and" keep "A&B" apart as "a and b".
        var key = Clean(title).ToLowerInvariant().Replace("&", " and ");
        // Any character not a letter, digit or whitespace becomes a space, so "BB-58" keys as "bb
        // 58".
        key = Regex.Replace(key, @"[^\p{L}\p{N}\s]", " ");
        // Collapsing again after the replacements keeps exactly one space between words and none
        // at the ends.
        key = Spaces().Replace(key, " ").Trim();

        // "The" at the front of the name is not part of the name — so "The Blue
        // Swan" and "Blue Swan" are the same Expedition, not two to choose between
        if (key.StartsWith("the ", StringComparison.Ordinal))
        {
            // Only one leading "the" is dropped; a title that is just "the" keeps it, because it
            // has no following space.
            key = key[4..];
        }

        // Clean already limits the title to Max, and "&" can only lengthen it, so the 200 cut
        // applies to titles heavy with "&".
        return key.Length <= 200 ? key : key[..200];
    }

    /// <summary>
    /// What is wrong with a title, or <c>null</c> if it reads as an Expedition.
    /// </summary>
    public static string? Problem(string? title)
    {
        // Checks the cleaned title, the same text that would be stored.
        var clean = Clean(title);

        // One character or less, after trimming, is not a name.
        if (clean.Length < 2)
        {
            return "Give the Expedition a name: who, where, what or which moment it is into.";
        }

        // A title that is only punctuation passes the length check but keys to almost nothing, for
        // example "!!" keys to "".
        return Key(clean).Length < 2 ? "Give the Expedition a name in words." : null;
    }
}

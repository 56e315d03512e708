// Who may see one personal Thing: a story, letter, photo, recording or research note of one.

namespace Pelnevik.Domain;

public static class Visibility
{
    public const string Private  = "private";
    public const string Family   = "family";
    public const string Selected = "selected";
    public const string Public   = "public";

    public static readonly string[] All =
        { Private, Family, Selected, Public };

    /// <summary>
    /// Any unknown value reads as Private, matching Normalize.
    /// </summary>
    public static string Words(string v) => v switch
    {
        Family   => "Family",
        Selected => "Selected people",
        Public   => "Public",
        _        => "Private",
    };

    /// <summary>
    /// Anything unrecognised is stored as Private, so a bad value never widens who can see a Thing.
    /// </summary>
    public static string Normalize(string v) => All.Contains(v) ? v : Private;
}

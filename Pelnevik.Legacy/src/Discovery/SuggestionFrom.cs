using Pelnevik.Domain;

namespace Pelnevik.Legacy.Discovery;

/// <summary>
///     Exactly how Pelnevik shows its work: each suggestion carries one of these,
///     so the surface only names a source and never re-derives it.
/// </summary>
public static class SuggestionFrom
{
    public const string Files = "files";
    public const string Gathered = "gathered";
    public const string Connections = "connections";

    public const string FilesHeading = "Found in your files";
    public const string GatheredHeading = "Found in what you have gathered";
    public const string ConnectionsHeading = "Connections Pelnevik noticed";

    /// <summary>What a suggestion rests on, read straight from what it is.</summary>
    public static string Of(Suggestion s)
    {
        // Kind is checked before the key, so a connection whose key carries the repeated-name
        // prefix is still shown under connections.
        if (s.Kind == "connection")
        {
            return Connections;
        }

        // The comparison is ordinal, so the prefix must match case exactly.
        return s.Key.StartsWith(RepeatedRules.KeyPrefix, StringComparison.Ordinal) ? Gathered : Files;
    }
}

using Pelnevik.Domain;

namespace Pelnevik.Domain;

/// <summary>
/// Everything that sits on a time thread: a photograph someone digitized, a
/// written account, an event, and what one of them has to say about another.
/// </summary>
public sealed record ExpeditionSource(
    Guid ArtifactId,     // the thing itself
    Guid ThreadId,       // the timeline it sits on
    string Thread,       // that timeline's name
    string Kind,
    string Title,
    string? WhenLabel,
    int? Year,
    int? YearEnd,
    string? Body,        // the catalogued or transcribed text, if any
    SourceFile? File,    // the bytes that proved it, if any
    Guid? ContributedBy,
    string? Health = null)

{
    /// <summary>A stable fingerprint of the catalogued content.</summary>
    public string Hash()
    {
        // Fields are joined with newlines in a fixed order. Null parts become empty text, so a
        // missing WhenLabel and an empty one give the same hash. Reordering or adding a field
        // changes every stored fingerprint.
        var bytes = System.Text.Encoding.UTF8.GetBytes(
            $"{Title}\n{WhenLabel}\n{Year}\n{YearEnd}\n{Body}\n{File?.Sha256}");
        // Lowercase hex of SHA-256, always 64 characters.
        return Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(bytes))
            .ToLowerInvariant();
    }

    /// <summary>Every word there is about it that the app may search over.</summary>
    public string Words => string.Join("\n", new[]
    {
        Title, WhenLabel, Body,
    }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>True when there is something behind it — an image, a PDF or plain text.</summary>
    public bool HasInside =>
        File is { } f &&
        (f.ContentType.StartsWith("image/") ||
         f.ContentType is "application/pdf" or "text/plain");
}

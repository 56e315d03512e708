// The kinds a kept Thing can be, their names, and what a reader is shown of one: the
// sentence for an attached file, and the cut-off a long letter is shown to.

namespace Pelnevik.Domain;

public static class ArtifactKinds
{
    /// <summary>
    /// Keys are stored; Names are shown. Name returns "Memory" for an unknown key because
    /// FirstOrDefault yields a null Name. Shown keeps at most 600 characters: 597 plus three dots,
    /// fewer if the kept part ends in whitespace. A 600-character body is shown whole. Attached
    /// matches on the content type's leading "image/", "audio/" or "video/"; any other non-null
    /// type reads as a document.
    /// </summary>
    public static readonly (string Key, string Name)[] All =
    {
        ("memory",      "Memory"),
        ("story",       "Story"),
        ("photo",       "Photo"),
        ("letter",      "Letter"),
        ("document",    "Document"),
        ("recording",   "Recording"),
        ("video",       "Video"),
        ("link",        "Link"),
        ("observation", "Observation"),
        ("research",    "Research note"),
    };

    /// <summary>
    /// The kind's name; an unknown key reads as "Memory".
    /// </summary>
    public static string Name(string key) =>
        All.FirstOrDefault(k => k.Key == key).Name ?? "Memory";

    /// <summary>Whether the key is one of the kinds this software offers.</summary>
    public static bool Known(string key) => All.Any(k => k.Key == key);

    /// <summary>
    /// The sentence a reader is met with for an attached file: what kind of Thing it is,
    /// and where it is kept. Nothing when there is no content type.
    /// </summary>
    public static string? Attached(string? contentType) => contentType switch
    {
        null                              => null,
        { } t when t.StartsWith("image/") => "A photo, kept on pelnevik.world",
        { } t when t.StartsWith("audio/") => "A recording, kept on pelnevik.world",
        { } t when t.StartsWith("video/") => "A video, kept on pelnevik.world",
        _                                 => "A document, kept on pelnevik.world",
    };

    /// <summary>
    /// A letter as it is shown: past 600 characters, its first 597, trimmed at the end,
    /// then three dots.
    /// </summary>
    public static string? Shown(string? body) =>
        body is { Length: > 600 } ? body[..597].TrimEnd() + "..." : body;
}

/*
 * Holds a finished reconstruction as an immutable record and converts it to and from JSON, with
 * ToJson and Parse sharing one options instance.
 */
using System.Text.Json;

namespace Pelnevik.Domain;

/// <summary>
/// What the user walks away with: the whole story, told back.
/// </summary>
public sealed record Reconstruction(
    string Overview,
    IReadOnlyList<Period> Periods,
    IReadOnlyList<TimelineEntry> Timeline,
    IReadOnlyList<KeyFigure> People,
    IReadOnlyList<KeyFigure> Places,
    IReadOnlyList<Relationship> Relationships,
    IReadOnlyList<Cluster> Clusters,
    IReadOnlyList<Landmark> Landmarks,
    IReadOnlyList<string> Discoveries,
    int Sources,
    int ReadInside)
{
    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively on read.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static Reconstruction? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Malformed JSON returns null rather than throwing, so callers treat blank and bad input
        // alike.
        try { return JsonSerializer.Deserialize<Reconstruction>(json, Json); }
        catch (JsonException) { return null; }
    }
}

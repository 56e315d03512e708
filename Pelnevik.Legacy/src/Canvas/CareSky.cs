/*
 * Turns a stored Care record into the Care page, converting each journey into an expedition with a
 * drawable shape of stars and lines. Journeys that do not see their sources get an empty shape.
 * For the others, each source becomes an ExpeditionSource, and its reading comes from stored JSON
 * or is recomputed by SourceRules. The reconstruction is likewise parsed or rebuilt, and then
 * everything is composed into the shape. Blank or malformed stored JSON reads as null, so it falls
 * back to recomputation instead of failing.
 */
using System.Text.Json;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Canvas;

/// <summary>
///     Builds the Care view's sky: the grouped Expeditions, each with its own
///     world and the literal moments behind it where there are any.
/// </summary>
public static class CareSky
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching, and this one
    /// instance is reused for every parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static LegacyExpeditionsPage Build(LegacyCare care, int thisYear)
    {
        // Only the journeys are transformed, keeping their order; groups, counts, note and More
        // pass straight through.
        return new LegacyExpeditionsPage(
            care.Groups,
            care.Journeys.Select(j => Journey(j, thisYear)).ToList(),
            care.Asked,
            care.Review,
            care.KeptNote,
            care.More);
    }

    public static LegacyCareExpedition Journey(LegacyCareJourney j, int thisYear)
    {
        // When Sees is false, no source is read: both counts are zero and the star and line lists
        // are empty.
        if (!j.Sees)
        {
            return new LegacyCareExpedition(
                j.Id, j.Title, j.About, j.World, j.WorldName, j.Care, j.Facts, j.Reaches,
                false, 0, 0, Array.Empty<LegacyShapeStar>(), Array.Empty<LegacyShapeLine>(), j.Yours);
        }

        // The literal moments, shaped by the one discipline the suggestions use.
        var sources = j.Sources.Select(s => new ExpeditionSource(
            s.Id, s.ThreadId, s.Thread, s.Kind, s.Title, s.When, s.Year, s.YearEnd, s.Body, null, null)).ToList();
        var readings = new Dictionary<Guid, SourceReading>();
        // Both sequences come from j.Sources, so Zip pairs each raw source with its own mapped
        // moment by position.
        foreach (var (source, moment) in j.Sources.Zip(sources))
        {
            // A stored reading wins; otherwise it is recomputed from the moment. A repeated source
            // id keeps the later reading.
            readings[source.Id] = Parsed<SourceReading>(source.Reading)
                                  ?? SourceRules.Read(moment, j.KnownPeople, j.KnownPlaces);
        }

        // A null parse result falls back to rebuilding from the sources, their readings, known
        // people and places, and crossings flattened into id pairs.
        var reconstruction = Reconstruction.Parse(j.Reconstruction)
                             ?? SourceRules.Reconstruct(
                                 j.Title, sources, readings, j.KnownPeople, j.KnownPlaces,
                                 j.Crossings.Select(c => (c.A, c.B)).ToList(), thisYear);
        var shape = ExpeditionShapes.Compose(j.Threads, sources, readings, reconstruction);

        return new LegacyCareExpedition(
            j.Id, j.Title, j.About, j.World, j.WorldName, j.Care, j.Facts, j.Reaches,
            true, sources.Count, j.Threads.Count,
            shape.Stars.Select(s => new LegacyShapeStar(s.Key, s.Label, s.Kind, s.Weight)).ToList(),
            shape.Lines.Select(l => new LegacyShapeLine(l.A, l.B)).ToList(),
            j.Yours);
    }

    /// <summary>
    /// Yields null for null, empty or whitespace text and for malformed JSON; other exceptions
    /// still propagate.
    /// </summary>
    private static T? Parsed<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyAnswer(bool Ok, string Said, Guid? Id = null);

public static class LegacyPlaces
{
    // How sure the position is - a word for it, never a formula
    public const string Point = "point";
    public const string Area = "area";
    public const string Town = "town";
    public const string Region = "region";
    /// <summary>
    /// Problem accepts only the exact lowercase words listed here, because Contains compares
    /// ordinally and is case-sensitive.
    /// </summary>
    public static readonly IReadOnlyList<string> Precisions = new[] { "point", "area", "town", "region" };
    // Where the position came from
    public const string ByPerson = "person";
    public const string ByPhoto = "photo";
    public const string ByLookup = "lookup";
    public static readonly IReadOnlyList<string> Placers = new[] { "person", "photo", "lookup" };

    /// <summary>
    /// Latitude must lie in -90..90 and longitude in -180..180, and both must be present. Exactly
    /// 0,0 is refused as well, so a position left at its default is never kept as a real place.
    /// </summary>
    public static bool IsPosition(double? latitude, double? longitude) =>
        latitude.HasValue && latitude.Value >= -90 && latitude.Value <= 90
        && longitude.HasValue && longitude.Value >= -180 && longitude.Value <= 180
        && !(latitude.Value == 0 && longitude.Value == 0);

    // The reason a place was not accepted, or null when it can be kept.
    public static string? Problem(double? latitude, double? longitude, string? precision, string? placedBy)
    {
        // Checks run in this order, so a bad position is reported before a missing precision or
        // source, and only the first problem is returned.
        if (!IsPosition(latitude, longitude)) return "That is not a position on the Earth.";
        if (precision is null || !Precisions.Contains(precision)) return "Say how sure the position is.";
        if (placedBy is null || !Placers.Contains(placedBy)) return "Say where the position came from.";
        return null;
    }

    // The amount of sureness, as words. The exact metres stay out of sight - the
    // person has to know how much certainty is behind a position, not three decimals.
    public static string Sureness(string precision) => precision switch
    {
        Point => "within about a hundred metres",
        Area => "within about a kilometre",
        Town => "the town",
        Region => "the region",
        _ => "somewhere here",
    };

    public static string From(string placedBy) => placedBy switch
    {
        ByPhoto => "from photos",
        ByLookup => "chosen from Legacy's list of towns",
        ByPerson => "placed by you",
        _ => "",
    };

    public static string Coordinates(double latitude, double longitude)
    {
        // The invariant culture keeps the decimal point a dot whatever the reader's locale, and
        // the sign becomes a hemisphere letter. For example, -33.8688, 151.2093 reads "33.87° S,
        // 151.21° E".
        var lat = System.Math.Abs(latitude).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        var lon = System.Math.Abs(longitude).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        return $"{lat}° {(latitude < 0 ? "S" : "N")}, {lon}° {(longitude < 0 ? "W" : "E")}";
    }

    /// <summary>
    /// From gives an empty string for an unknown source, and that piece is dropped here so no stray
    /// ", " is left at the end.
    /// </summary>
    public static string Said(double latitude, double longitude, string precision, string placedBy) =>
        string.Join(", ", new[] { Coordinates(latitude, longitude), Sureness(precision), From(placedBy) }
            .Where(s => s.Length > 0));
}

// What the record types are called, and what they mean towards truth. The mapping
// between a record's displayed type and the claim type the rules use lives here.
public static class LegacyRecordTypes
{
    public const string Observation = "observation";
    public const string Finding = "finding";
    public const string Question = "question";
    public const string Missing = "missing";
    public const string Contradiction = "contradiction";
    public static readonly IReadOnlyList<string> All = new[] { Observation, Finding, Question, Missing, Contradiction };

    // Contradiction is not a claim type of its own - it is stored as an observation
    // whose text starts with this prefix.
    public const string ContradictionPrefix = "Contradiction: ";

    /// <summary>
    /// Only a finding must cite a source; the other record types can be kept without one.
    /// </summary>
    public static bool NeedsSource(string type) => type == Finding;

    public static string Name(string type) => type switch
    {
        Observation => "Observation",
        Finding => "Finding",
        Question => "Open question",
        Missing => "Missing source",
        Contradiction => "Contradiction",
        _ => "Record",
    };

    /// <summary>
    /// Contradiction has no claim type of its own and falls through to observation, so the caller
    /// has to add ContradictionPrefix to the text for FromClaim to tell it apart again.
    /// </summary>
    public static string ClaimType(string type) => type switch
    {
        Finding => "fact",
        Question => Question,
        Missing => Missing,
        _ => Observation,
    };

    // The displayed type and the text, from how a record is stored.
    public static (string Type, string Text) FromClaim(string claimType, string text) => claimType switch
    {
        "fact" => (Finding, text),
        Question => (Question, text),
        Missing => (Missing, text),
        _ => text.StartsWith(ContradictionPrefix, System.StringComparison.Ordinal)
            ? (Contradiction, text.Substring(ContradictionPrefix.Length))
            : (Observation, text),
    };
}

public static class LegacyKinds
{
    public const string Person = "person";
    public const string Place = "place";
    public const string Thread = "thread";
    public const string Expedition = "expedition";
}

using System.Text.Json;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// A Journey reading the sources in its care so that its Expedition can look again.
public static class JourneyLookAgain
{
    /// How many of its sources an Expedition holds no reading of.
    public static int Unread(LegacyCareJourney care) => care.Sources.Count(s => s.Reading is null);

    /// Why an Expedition cannot be asked to look again — left open to its Founder and its Stewards; `null` where it can.
    public static string? Problem(string state, string role) => (state, role) switch
    {
        ("active", var moderator) when JourneyRoles.Moderates(moderator) => null,
        ("active", _) => "Its Founder or a Steward asks the Expedition to look again.",
        _ => "An Expedition looks again once it is under way.",
    };

    /// Reads what the care holds its Expedition's way, told as what was read.
    public static LookAgainDone Read(LegacyCareJourney care, string title, int thisYear)
    {
        // Each early return carries no work, so nothing is sent to sync.
        if (!care.Sees)
            return new LookAgainDone(null, "What it holds comes to this PC while it is in your care: follow it, or light a Lantern for it, and it comes with the next sync.");
        if (care.Sources.Count == 0)
            return new LookAgainDone(null, "Nothing has been contributed yet. When people contribute their threads, the Expedition reads every source gathered in them.");
        // A reconstruction is rebuilt when any source lacks a reading, or when every source is
        // read but none was ever built.
        if (Unread(care) == 0 && care.Reconstruction != null)
            return new LookAgainDone(null, "Nothing new to read since the Expedition last looked. A thread contributed to it, or something added to one, is read.");

        // A reading already kept is kept as it is; every source without one is read, and the reconstruction is rebuilt from them all.
        List<ExpeditionSource> sources = care.Sources.Select(Source).ToList();
        // Readings are keyed by source id, so every source, whether kept or freshly read, feeds
        // the rebuild.
        Dictionary<Guid, SourceReading> readings = [];
        List<LegacyReadingInput> readIn = [];
        // Zip pairs each care source with the source built from it; both lists come from the same
        // sequence and match one to one.
        foreach (var (s, source) in care.Sources.Zip(sources))
        {
            // A kept reading that fails to parse counts as absent, so its source is read again.
            SourceReading? held = Parsed(s.Reading);
            if (held is not null) { readings[s.Id] = held; continue; }
            var one = SourceRules.Read(source, care.KnownPeople, care.KnownPlaces);
            readings[s.Id] = one;
            // A fresh reading goes out for syncing only when its source has a hash; without one it
            // still shapes this reconstruction but is not sent.
            if (s.Hash is { Length: > 0 } h)
                readIn.Add(new LegacyReadingInput(s.Id, h, JsonSerializer.Serialize(one, Reconstruction.Json)));
        }
        var report = SourceRules.Reconstruct(title, sources, readings, care.KnownPeople, care.KnownPlaces,
            care.Crossings.Select(c => (c.A, c.B)).ToList(), thisYear);
        // The count told is of readings sent, which can be lower than the number of sources read
        // this time.
        return new LookAgainDone(new(readIn, report.ToJson()), LookAgainRules.Read(readIn.Count, title));
    }

    /// One of the care's sources as a reading is made of it.
    public static ExpeditionSource Source(LegacyCareSource s) =>
        new(s.Id, s.ThreadId, s.Thread, s.Kind, s.Title, s.When, s.Year, s.YearEnd, s.Body, null, null);

    /// The reading a source carries as it was kept, if it carries one and what it keeps reads — anything else reads again.
    private static SourceReading? Parsed(string? json)
    {
        // Whitespace-only text is treated as no reading rather than passed to the parser.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<SourceReading>(json, Reconstruction.Json); }
        catch (JsonException) { return null; }
    }
}

/// What an Expedition asked to look again brings back: the work to send, if any, and what to tell.
public sealed record LookAgainDone(LegacyLookAgain? Work, string Said);

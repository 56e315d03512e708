using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelnevik.Domain;
using Pelnevik.Legacy.Places;
using Pelnevik.Legacy.Sources;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Discovery;

/// <summary>
/// Reads the files on this PC, its gazetteer and its mail to find what the owner
/// probably cares about, as a list of suggestions to be confirmed or not.
///
/// Nothing in this class writes to the journey. It returns suggestions, which
/// the UI shows one at a time and which only become real on the owner's word.
/// </summary>
public static partial class Discover
{
    // The thresholds, in one place so they can be argued about without hunting
    // through the method bodies, and so a test can read them.

    /// <summary>Photographs in one run of days, in one folder, to call it an event.</summary>
    public const int EventMinPhotos = 8;

    /// <summary>A day off between two photographs still joins them.</summary>
    public const int EventGapDays = 1;

    /// <summary>Photographs at one rounded position, on at least two days, to call it a place.</summary>
    public const int PlaceMinPhotos = 10;

    /// <summary>Distinct files that name a person before offering them.</summary>
    public const int PersonMinFiles = 2;

    /// <summary>Photographs all this close to their centre make a point rather than an area.</summary>
    public const double PointKilometres = 0.15;

    /// <summary>A town that close to a place lends it its name.</summary>
    public const double NamedWithinKilometres = 3;

    /// <summary>A place already in the journey closer than this to a photographed one
    /// says the journey already has it.</summary>
    public const double SamePlaceKilometres = 0.5;

    /// <summary>The most likely towns to offer for one named place.</summary>
    public const int PositionOptions = 4;

    /// <summary>Messages between two people before they are offered as correspondents.</summary>
    public const int LetterMin = 6;

    /// <summary>Gathered items a name must appear in before it is offered.</summary>
    public const int RepeatedMinThings = 3;

    /// <summary>Years or threads over which a repeat must spread.</summary>
    public const int RepeatedMinSpread = 2;

    /// <summary>A town is an ordinary word unless it is this large.</summary>
    public const int RepeatedTownPopulation = 20000;

    /// <summary>At most this many named repeats are offered.</summary>
    public const int RepeatedMost = 10;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static (IReadOnlyList<Suggestion> Suggestions, DiscoverySummary Summary) From(
        IReadOnlyList<IndexedFile> files,
        LegacyJourney? journey,
        string? selfName,
        Gazetteer? towns = null,
        OutlookFacts? outlook = null)
    {
        var suggestions = new List<Suggestion>();

        suggestions.AddRange(People(files, journey, selfName));
        suggestions.AddRange(Events(files, journey));
        suggestions.AddRange(Places(files, towns, journey));

        // Places already in the journey that have no position yet.
        if (towns is not null && journey is not null)
            suggestions.AddRange(Positions(journey, towns));

        // Mail yields correspondents and calendar days, skipping any already offered.
        if (outlook is not null)
        {
            // This snapshot holds the keys from files, photographs and the gazetteer, taken before
            // any mail is read. Correspondents and calendar days are checked against it, not
            // against each other, so a correspondent is skipped when a person with the same key
            // came from file authors.
            var known = suggestions.Select(static x => x.Key).ToHashSet();
            suggestions.AddRange(Correspondents(outlook, journey, selfName, known));
            suggestions.AddRange(CalendarEvents(outlook, journey, known));
        }

        var summary = new DiscoverySummary(
            suggestions.Count(static s => s.Kind == "person"),
            suggestions.Count(static s => s.Kind == "event"),
            suggestions.Count(static s => s.Kind == "place"),
            files.Count,
            suggestions.Count(static s => s.Kind == "position"),
            outlook?.Letters ?? 0);

        return (suggestions, summary);
    }

    /// <summary>What a suggestion carries, whatever its kind. Null members mean
    /// the kind has no such fact, not that the fact is unknown.</summary>
    public static SuggestionPayload Read(Suggestion s) =>
        JsonSerializer.Deserialize<SuggestionPayload>(s.Payload, Json)
        ?? new SuggestionPayload(null, null, null, null, null, 0, null, null, null, null, null, null, null, null);

    private static string Payload(SuggestionPayload p) => JsonSerializer.Serialize(p, Json);

    /// <summary>Matching is always on this.</summary>
    public static string KeyOf(string text)
    {
        var key = text.Trim().ToLowerInvariant();
        return Regex.Replace(key, @"\s+", " ");
    }

    /// <summary>Whether the author of a file could be a person, rather than a company
    /// or a program.</summary>
    public static bool LooksLikeAPerson(string name)
    {
        var trimmed = name.Trim();
        if (trimmed.Length < 3 || trimmed.Length > 60) return false;
        if (trimmed.Any(char.IsDigit) || trimmed.Contains('@') || trimmed.Contains('\\') || trimmed.Contains('/'))
            return false;
        return !NotPeople.Contains(trimmed.ToLowerInvariant()) && trimmed.Any(char.IsLetter);
    }

    private static readonly string[] NotPeople =
    [
        "administrator", "admin", "owner", "user", "unknown", "microsoft office user",
        "office", "windows user", "default", "guest", "author", "test", "python-docx",
        "apache poi", "openpyxl", "camera", "canon", "nikon", "sony", "apple", "samsung",
    ];

    private static IEnumerable<Suggestion> People(
        IReadOnlyList<IndexedFile> files,
        LegacyJourney? journey,
        string? selfName)
    {
        var known = (journey?.People ?? []).Select(static p => KeyOf(p.Name)).ToHashSet();
        var self = selfName is null ? (string?)null : KeyOf(selfName);

        // A name is offered only if it appears in at least PersonMinFiles distinct paths. Several
        // Authors entries on one file count once, although the order below counts every entry.
        var counts =
            from f in files
            from author in f.Authors
            let name = author.Trim()
            where LooksLikeAPerson(name)
            group (Name: name, File: f) by KeyOf(name) into g
            where g.Key != self && !known.Contains(g.Key)
                && g.Select(x => x.File.Path).Distinct().Count() >= PersonMinFiles
            orderby g.Count() descending, g.Key
            select g;

        foreach (var g in counts)
        {
            // The title is the spelling that occurs most often within the group. The group's key
            // is a lowercased form and would be a poor title.
            var name = g.Select(x => x.Name).GroupBy(x => x).OrderByDescending(x => x.Count()).First().Key;
            var distinct = g.Select(x => x.File).DistinctBy(f => f.Path).ToList();
            var newest = distinct.OrderByDescending(x => x.Modified).First();
            // Each file's year is its taken year when it has one, otherwise its modified year.
            var years = distinct.Select(f => (f.Taken ?? f.Modified).Year).ToList();

            yield return new Suggestion(
                Guid.NewGuid(),
                $"person:{g.Key}",
                Kind: "person",
                Title: name,
                Evidence: $"Named as the author of {distinct.Count} files on this PC {Years(years)}, such as “{newest.Name}”.",
                Payload: Payload(new SuggestionPayload(name, null, null, null, null, distinct.Count, null, null, null, null, null, null, null, null)),
                Status: "open");
        }
    }

    /// <summary>"In 2019", or "between 2017 and 2021".</summary>
    private static string Years(List<int> years) =>
        years.Min() == years.Max() ? $"in {years.Min()}" : $"between {years.Min()} and {years.Max()}";

    /// <summary>Calendar subjects that say only that the owner was away or busy,
    /// not what they were doing.</summary>
    private static readonly string[] PlainDays =
    [
        "out of office", "ooo", "oof", "away", "busy", "free", "tentative", "blocked", "block",
        "hold", "focus time", "holiday", "holidays", "vacation", "pto", "leave", "annual leave",
        "day off", "days off", "off", "working elsewhere", "travel", "travelling", "traveling",
        "trip", "personal", "private", "no meetings", "out", "ooto",
    ];

    /// <summary>Folders that have no name of their own: dates, cameras, phones,
    /// and the places an import copies from.</summary>
    private static readonly string[] PlainFolders =
    [
        "dcim", "camera", "camera roll", "pictures", "photos", "my pictures", "images",
        "screenshots", "downloads", "desktop", "documents", "saved pictures",
        "photo library", "imported photos", "new folder",
    ];

    public static bool IsPlainFolder(string folder)
    {
        var key = folder.Trim().ToLowerInvariant();
        return key.Length == 0
            || PlainFolders.Contains(key)
            // Year or year-month.
            || DateLike().IsMatch(key)
            // Camera rolls a phone makes for itself.
            || CameraFolder().IsMatch(key);
    }

    [GeneratedRegex(@"^\d{4}([ ._-]?\d{1,2}){0,2}$")]
    private static partial Regex DateLike();

    [GeneratedRegex(@"^\d{3}[a-z_]+$|^img[_ ]?\d+$")]
    private static partial Regex CameraFolder();

    /// <summary>A folder name, made presentable.</summary>
    private static string Tidy(string folder)
    {
        var name = Regex.Replace(folder.Replace('_', ' ').Replace('-', ' '), @"\s+", " ").Trim();
        return name.Length == 0 ? folder : char.ToUpperInvariant(name[0]) + name[1..];
    }

    /// <summary>A day or a span of days, in words.</summary>
    public static string Day(DateTime from, DateTime to)
    {
        var english = CultureInfo.GetCultureInfo("en-US");
        if (from.Date == to.Date)
            return from.ToString("d MMMM yyyy", english);
        if (from.Year == to.Year && from.Month == to.Month)
            return $"{from.Day} to {to.ToString("d MMMM yyyy", english)}";
        if (from.Year == to.Year)
            return from.ToString("d MMMM", english) + " to " + to.ToString("d MMMM yyyy", english);
        return from.ToString("d MMMM yyyy", english) + " to " + to.ToString("d MMMM yyyy", english);
    }

    private static IEnumerable<Suggestion> Events(
        IReadOnlyList<IndexedFile> files,
        LegacyJourney? journey)
    {
        var entityThreads = (journey?.Threads ?? [])
            .Select(static t => KeyOf(t.Name))
            .ToHashSet();

        // Photographs are grouped by the directory of their path, so two folders with the same
        // name in different places stay apart; a file with no directory falls in the "" group.
        foreach (var folder in files.Where(x => x.Taken is not null).GroupBy(x => Path.GetDirectoryName(x.Path) ?? ""))
        {
            var days = folder.OrderBy(x => x.Taken).ToList();
            var cluster = new List<IndexedFile>();

            // Walking the folder in date order: a gap of more than a day ends one run
            // and starts the next, and the trailing null closes the last run.
            foreach (var photo in days.Append<IndexedFile?>(null))
            {
                // A photo joins the current run when the run is empty or its calendar day is at
                // most EventGapDays after the last one. With a gap of 1, photos on the 3rd and 4th
                // join, but the 3rd and the 5th do not. Only dates are compared, never times of
                // day.
                var continues = photo is not null
                    && (cluster.Count == 0
                        || (photo.Taken!.Value.Date - cluster[^1].Taken!.Value.Date).TotalDays <= EventGapDays);

                if (continues)
                {
                    cluster.Add(photo!);
                    continue;
                }

                // A run smaller than EventMinPhotos is dropped without a suggestion, but it still
                // ends here and the current photo starts a fresh run.
                if (cluster.Count >= EventMinPhotos)
                {
                    var from = cluster[0].Taken!.Value;
                    var to = cluster[^1].Taken!.Value;
                    // The title uses the folder name of the run's first photo. A plain folder,
                    // such as a date or a camera roll, is replaced by the span of days.
                    var folderName = cluster[0].Folder;
                    var title = !IsPlainFolder(folderName) ? Tidy(folderName)
                        : $"Photos from {Day(from, to)}";

                    // An event whose title already names a thread in the journey is not offered
                    // again. The match is on KeyOf, so case and spacing are ignored.
                    if (!entityThreads.Contains(KeyOf(title)))
                    {
                        yield return new Suggestion(
                            Guid.NewGuid(),
                            $"event:{KeyOf(folder.Key)}:{from:yyyyMMdd}",
                            Kind: "event",
                            Title: title,
                            Evidence:
                            $"{cluster.Count} photos taken {Day(from, to)}, in the folder “{folderName}”.",
                            Payload: Payload(new SuggestionPayload(title, "events", from.Year, null, null, cluster.Count, null, null, null, null, null, null, null, null)),
                            Status: "open");
                    }
                }

                // The photo that broke the run starts the next one. After the trailing null the
                // run is emptied, so nothing carries over into the next folder.
                cluster = photo is not null ? [photo] : [];
            }
        }
    }

    /// <summary>Positions photographed often, on more than one day, that the journey
    /// does not have yet.</summary>
    private static IEnumerable<Suggestion> Places(
        IReadOnlyList<IndexedFile> files,
        Gazetteer? towns,
        LegacyJourney? journey) =>
        files
            .Where(static f => f.Latitude is not null && f.Longitude is not null)
            .GroupBy(static f => (Lat: Math.Round(f.Latitude!.Value, 2), Lon: Math.Round(f.Longitude!.Value, 2)))
            .Where(static g => g.Count() >= PlaceMinPhotos
                && g.Select(static f => (f.Taken ?? f.Modified).Date).Distinct().Count() >= 2)
            .OrderByDescending(static g => g.Count())
            .Select(g => Place(g, towns, journey))
            .OfType<Suggestion>();

    private static Suggestion? Place(
        IGrouping<(double Lat, double Lon), IndexedFile> g,
        Gazetteer? towns,
        LegacyJourney? journey)
    {
        var (roundedLat, roundedLon) = g.Key;
        // The centre is the mean of the raw positions, not the rounded cell. Spread is the
        // distance from the centre to the farthest photo, and it decides between "point" and
        // "area".
        var lat = Math.Round(g.Average(static f => f.Latitude!.Value), 5);
        var lon = Math.Round(g.Average(static f => f.Longitude!.Value), 5);
        var spread = g.Max(f => Gazetteer.Kilometres(lat, lon, f.Latitude!.Value, f.Longitude!.Value));

        // Only journey places marked "point" or "area" that have both coordinates can show the
        // place is already known, and only within SamePlaceKilometres.
        var already = journey?.Places.Any(p =>
            p.Precision is "point" or "area"
            && p.Latitude is { } placeLat
            && p.Longitude is { } placeLon
            && Gazetteer.Kilometres(lat, lon, placeLat, placeLon) <= SamePlaceKilometres) ?? false;
        if (already) return null;

        var precision = spread <= PointKilometres ? "point" : "area";
        var years = Years(g.Select(f => (f.Taken ?? f.Modified).Year).ToList());
        // The key is formatted in the invariant culture, so the decimal separator stays a dot on
        // every machine. For example, 51.5, -0.12 becomes "place:51.50,-0.12".
        var key = string.Create(CultureInfo.InvariantCulture, $"place:{roundedLat:F2},{roundedLon:F2}");
        var count = g.Count();

        var near = towns?.Nearest(lat, lon, 40);
        if (near is not null)
        {
            var where = near.Kilometres < 1
                ? $"in {near.Town.Short}"
                : $"about {Math.Round(near.Kilometres):0} km from the centre of {near.Town.Short}";
            // A town closer than 1 km is described as "in" it, and farther up to the 40 km search
            // radius as "about N km from" it. Its name is put forward only within
            // NamedWithinKilometres, so at 2.5 km the town name is proposed and at 5 km it is not.
            var named = near.Kilometres <= NamedWithinKilometres ? near.Town.Short : null;

            return new Suggestion(
                Guid.NewGuid(),
                key,
                Kind: "place",
                Title: $"A place near {near.Town.Short}",
                Evidence: $"{count} photos taken here {years}, {where}. What is it called?",
                Payload: Payload(new SuggestionPayload(named, null, null, lat, lon, count, precision, null, null, null, null, null, null, null)),
                Status: "open");
        }

        // With no gazetteer, or no town within 40 km, the place is still offered, but described
        // only by its coordinates.
        return new Suggestion(
            Guid.NewGuid(),
            key,
            Kind: "place",
            Title: "A place you photographed often",
            Evidence: $"{count} photos taken here {years} ({Coordinates(lat, lon)}). What is it called?",
            Payload: Payload(new SuggestionPayload(null, null, null, lat, lon, count, precision, null, null, null, null, null, null, null)),
            Status: "open");
    }

    public static string Coordinates(double lat, double lon) => LegacyPlaces.Coordinates(lat, lon);

    /// <summary>For each place in the journey without a position, the towns of that
    /// name the gazetteer knows, offered as choices.</summary>
    private static IEnumerable<Suggestion> Positions(LegacyJourney journey, Gazetteer towns)
    {
        // A place missing either coordinate counts as having no position.
        foreach (var place in journey.Places.Where(static p => p.Latitude is null || p.Longitude is null))
        {
            // At most PositionOptions towns are asked for. A place with no match is skipped
            // quietly rather than offered with nothing to choose.
            var candidates = towns.Find(place.Name, PositionOptions);
            if (candidates.Count == 0) continue;

            var detail = candidates.Count == 1
                ? $"Legacy's list of towns has one place by that name: {candidates[0].Label}."
                : $"Legacy's list of towns has {candidates.Count} places by that name. Choose the one you mean, if it is any of them.";

            yield return new Suggestion(
                Guid.NewGuid(),
                $"position:{place.Id:N}",
                Kind: "position",
                Title: $"Where is {place.Name}?",
                Evidence: detail,
                Payload: Payload(new SuggestionPayload(place.Name, null, null, null, null, 0, "town", place.Id, candidates.Select(m => new PositionOption(m.Label, m.Town.Latitude, m.Town.Longitude)).ToList(), null, null, null, null, null)),
                Status: "open");
        }
    }

    /// <summary>People the owner has written to and heard from often enough to matter.</summary>
    private static IEnumerable<Suggestion> Correspondents(
        OutlookFacts outlook,
        LegacyJourney? journey,
        string? selfName,
        ISet<string> offered)
    {
        var known = (journey?.People ?? []).Select(static p => KeyOf(p.Name)).ToHashSet();
        var self = selfName is null ? (string?)null : KeyOf(selfName);

        var groups =
            from c in outlook.People
            where c.WroteToYou >= 1 && c.YouWrote >= 1 && c.Letters >= LetterMin && LooksLikeAPerson(c.Name)
            group c by KeyOf(c.Name) into g
            where g.Key != self && !known.Contains(g.Key) && !offered.Contains($"person:{g.Key}")
            orderby g.Sum(static c => c.Letters) descending, g.Key
            select g;

        foreach (var g in groups)
        {
            // The display name is taken from the entry with the most messages. Counts and the span
            // of years are summed or taken over every entry in the group.
            var name = g.OrderByDescending(static c => c.Letters).First().Name;
            var toYou = g.Sum(static c => c.WroteToYou);
            var fromYou = g.Sum(static c => c.YouWrote);
            var first = g.Min(static c => c.First).Year;
            var last = g.Max(static c => c.Last).Year;
            var span = first == last ? $"in {first}" : $"between {first} and {last}";

            yield return new Suggestion(
                Guid.NewGuid(),
                $"person:{g.Key}",
                Kind: "person",
                Title: name,
                Evidence: $"Wrote to you {Times(toYou)}, and you wrote to them {Times(fromYou)}, {span}, in Outlook.",
                Payload: Payload(new SuggestionPayload(name, null, null, null, null, 0, null, null, null, null, null, null, null, null)),
                Status: "open");
        }
    }

    /// <summary>Days in the calendar that name something the owner did.</summary>
    private static IEnumerable<Suggestion> CalendarEvents(
        OutlookFacts outlook,
        LegacyJourney? journey,
        ISet<string> offered)
    {
        var entityThreads = (journey?.Threads ?? [])
            .Select(static t => KeyOf(t.Name))
            .ToHashSet();

        foreach (var day in outlook.Days.OrderByDescending(static d => d.Start))
        {
            var name = EventName(day.Subject, day.Location);
            if (name is null) continue;

            // The key carries the name and the start day, so the same subject on different days
            // gives separate suggestions, and the same subject on one day gives just one.
            var key = $"event:calendar:{KeyOf(name)}:{day.Start:yyyyMMdd}";
            if (entityThreads.Contains(KeyOf(name)) || offered.Contains(key)) continue;

            // The location is left out of the detail when the name already contains it, for
            // example "Holiday in Rome" at "Rome".
            var at = day.Location is null || KeyOf(name).Contains(KeyOf(day.Location))
                ? ""
                : $", at {day.Location}";

            yield return new Suggestion(
                Guid.NewGuid(),
                key,
                Kind: "event",
                Title: name,
                Evidence: $"In your Outlook calendar for {Day(day.Start, day.LastDay)}{at}.",
                Payload: Payload(new SuggestionPayload(name, "events", day.Start.Year, null, null, 0, null, null, null, null, null, null, null, null)),
                Status: "open");
        }
    }

    /// <summary>What a calendar entry is called. A subject that only says the owner
    /// was away is named by its location, or not at all.</summary>
    public static string? EventName(string subject, string? location)
    {
        var trimmed = subject.Trim();
        if (trimmed.Length == 0) return null;

        // The match ignores case, extra spaces and trailing punctuation, so "Out of office!"
        // counts as a plain day.
        if (!PlainDays.Contains(KeyOf(trimmed).Trim('.', '!', ':', '-', ' ')))
            return trimmed;

        if (location is not { Length: > 0 }) return null;
        // A plain subject with a location becomes, for example, "Vacation in Lisbon". Without a
        // location the entry has no name and is skipped.
        return $"{char.ToUpperInvariant(trimmed[0])}{trimmed[1..]} in {location}";
    }

    private static string Times(int n) => n switch
    {
        1 => "once",
        2 => "twice",
        _ => $"{n} times",
    };

    public static IReadOnlyList<Suggestion> Repeated(LifeRows rows, string? selfName, Gazetteer? towns)
    {
        var known = rows.People.Select(static p => KeyOf(p.Name)).ToHashSet();
        // Each kept place is matched both on its full name and on the part before the first comma,
        // with any leading "the" removed. So "The Hague, Netherlands" also blocks "hague".
        var keptPlaces = rows.Places
            .SelectMany(static p => new[] { p.Name, p.Name.Split(',')[0] })
            .Select(static n => KeyOf(LeadingThe().Replace(n.Trim(), "")))
            .ToHashSet();
        var self = selfName is { Length: > 0 } n ? KeyOf(n) : null;
        // First names of known people are collected so that a bare first name after "in" or "to"
        // is not taken for a town.
        var firstNames = rows.People.Select(static p => KeyOf(p.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "")).ToHashSet();

        // Which threads each gathered item is linked to.
        var threadsOf = rows.Links
            .Where(static l => l.Status == "accepted" && l.FromKind == "artifact" && l.ToKind == "thread")
            .GroupBy(static l => l.FromId)
            .ToDictionary(static g => g.Key, static g => g.Select(static l => l.ToId).ToList());

        var seen = new Dictionary<(string Kind, string Name), Seen>();

        void Count(string kind, string written, GatheredRow g)
        {
            // A leading "the" belongs to the sentence, not the name.
            var raw = LeadingThe().Replace(written, "");
            var name = KeyOf(raw);
            // Names shorter than two characters, the owner, and names already kept for that kind
            // are not counted.
            if (name.Length < 2 || name == self || (kind == "person" ? known : keptPlaces).Contains(name)) return;

            // The first spelling seen becomes the displayed name. Later items only add ids, years
            // and threads to the same entry.
            if (!seen.TryGetValue((kind, name), out var hit)) seen[(kind, name)] = hit = new Seen(raw);
            hit.Things.Add(g.Id);
            if (g.Year is { } y) hit.Years.Add(y);
            foreach (var thread in threadsOf.GetValueOrDefault(g.Id) ?? []) hit.Threads.Add(thread);
        }

        foreach (var g in rows.Gathered)
        {
            var source = new ExpeditionSource(
                g.Id, Guid.Empty, "", g.Kind, g.Title ?? "", g.When, g.Year, g.YearEnd, g.Body,
                null, null, null);

            var found = SourceRules.Read(source, [], [], null);

            // Each name is counted once per item, whatever its case. Things is a set of ids, so an
            // item never counts twice for the same name.
            var people = found.People.Select(static p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var name in people) Count("person", name, g);

            // Towns named after a word of movement or place, where the gazetteer knows
            // exactly one large town of that name.
            var places = found.Places.Select(static p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A town heard in the text is kept only when several conditions hold. It must not be a
            // person or a known first name, and not part of a place already found. The gazetteer
            // must return exactly one match, not an alternative name, with a population of at
            // least RepeatedTownPopulation, whose key equals the word itself.
            places.UnionWith(towns is null ? [] : TownSaid()
                .Matches(source.Words)
                .Select(static m => m.Groups["name"].Value)
                .Where(name => !people.Contains(name) && !firstNames.Contains(KeyOf(name))
                    && !places.Any(p => p.Contains(name, StringComparison.OrdinalIgnoreCase))
                    && towns.Find(name, 1) is [var only] && only.KnownAs is null && only.Town?.Population >= RepeatedTownPopulation
                    && Gazetteer.Key(only.Town.Name) == Gazetteer.Key(name)));

            foreach (var name in places) Count("place", name, g);
        }

        // A name must appear in RepeatedMinThings items and spread over RepeatedMinSpread years or
        // threads. The top RepeatedMost are returned by count, and ties are broken by name.
        var keepsakes = seen
            .Where(static x => x.Value.Things.Count >= RepeatedMinThings
                && (x.Value.Years.Count >= RepeatedMinSpread || x.Value.Threads.Count >= RepeatedMinSpread))
            .OrderByDescending(static x => x.Value.Things.Count)
            .ThenBy(static x => x.Value.Name, StringComparer.OrdinalIgnoreCase)
            .Take(RepeatedMost);

        return keepsakes.Select(x => new Suggestion(
            Guid.NewGuid(),
            $"named:{x.Key.Kind}:{x.Key.Name}",
            x.Key.Kind,
            RepeatedRules.Appears(x.Value.Name),
            RepeatedRules.Asks(x.Key.Kind == "person") + " " + RepeatedRules.Evidence(x.Value.Things.Count, x.Value.Years),
            Payload(new SuggestionPayload(x.Value.Name, null, null, null, null, 0, null, null, null, null, null, null, null, null)),
            "open")).ToList();
    }

    [GeneratedRegex(@"^[Tt]he\s+")]
    private static partial Regex LeadingThe();

    /// <summary>A capitalised name after a word of place or movement: "near", "drove to",
    /// "went back from" and the like.</summary>
    [GeneratedRegex(@"\b(?:in|near|outside|around|through|(?:moved|move|moving|went|go|going|drove|drive|flew|fly|came|come|returned|back|headed|travelled|traveled|trip|visit(?:ed|ing)?)(?:\s+back)?\s+(?:to|from))\s+(?<name>[A-Z][a-z]+(?:\s+[A-Z][a-z]+){0,2})\b(?!'s|’s)")]
    private static partial Regex TownSaid();

    /// <summary>Where one name has been seen: the items, the years and the threads.</summary>
    private sealed class Seen(string name)
    {
        public string Name { get; } = name;
        public HashSet<Guid> Things { get; } = [];
        public HashSet<int> Years { get; } = [];
        public HashSet<Guid> Threads { get; } = [];
    }
}

using System.Globalization;
using Pelnevik.Legacy.Chart;
using Pelnevik.Legacy.Places;
using Pelnevik.Legacy.Sources;

namespace Pelnevik.Legacy.Sorting;

/// <summary>
/// Captions are DRAFTED, never invented.
///
/// A photograph that was never captioned still has words under it — the date it
/// was taken, the town, the people in it. Those are true, so a reader would want
/// them true. But they are not YOUR words: not what you decided, or said, or
/// wrote the book about. So a draft is shown plainly, as a draft, and the first
/// thing the user does is touch it. Once they do, the caption is kept —
/// owned, stored, never regenerated — and the drafted one underneath becomes what
/// the page falls back on only when it is cleared again.
/// </summary>
public static class Captions
{
    /// <summary>A month read aloud, in English: "4 September 2025".</summary>
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// The caption a single photograph shows, and where it comes from.
    /// Precedence:
    ///   1. A caption the user wrote for this file — owned, the book's own.
    ///   2. What they said, just now, when it is not empty.
    ///   3. What the picture's own metadata says it shows — its title or caption.
    ///      Real words, unlike the draft below, but not the user's own. Before the
    ///      moment: a picture that knows what it shows beats the moment it
    ///      happened in.
    ///   4. The moment's caption — per-moment, so every photo of a moment agrees.
    ///   5. A draft from date + place + people, flagged as a draft.
    /// </summary>
    public static CaptionShown Of(
        IndexedFile file,
        IReadOnlyDictionary<string, CaptionKept> kept,
        string? momentCaption,
        CaptionContext context,
        string? spoken = null)
    {
        // Only a caption the user wrote for this photo outranks speech. A stored "moment" entry is
        // skipped here and reaches the page through momentCaption.
        if (kept.TryGetValue(file.Path, out var keptOne) && keptOne.Origin == "photo")
        {
            return new CaptionShown(keptOne.Text, CaptionSource.Yours);
        }
        if (spoken is { Length: > 0 })
        {
            return new CaptionShown(spoken, CaptionSource.Spoken);
        }
        var photographed = InThePhoto(file);
        if (photographed is not null)
        {
            return new CaptionShown(photographed, CaptionSource.InThePhoto);
        }
        if (momentCaption is { Length: > 0 })
        {
            return new CaptionShown(momentCaption, CaptionSource.Moment);
        }
        return new CaptionShown(Draft(file, context), CaptionSource.Drafted);
    }

    /// <summary>
    /// What a picture's own metadata says it shows, as a caption's words — each
    /// distinct title/caption, trimmed, with no trailing full stop, joined and
    /// ended with one. null when the picture carries no usable title.
    /// </summary>
    public static string? InThePhoto(IndexedFile file)
    {
        var parts = new[] { file.Title, file.Caption }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (parts.Count == 0)
        {
            return null;
        }
        // Trailing full stops are removed before joining, so "Lake." and "Sunset" give "Lake.
        // Sunset.", never "..".
        return string.Join(". ", parts.Select(p => p.TrimEnd('.'))) + ".";
    }

    /// <summary>
    /// The drafted caption: when it was, where it was, who was there — only the
    /// parts we actually know, and a sentence that reads. INVENTION: never a word
    /// that is not in the file. Empty when the picture knows none of it.
    /// </summary>
    public static string Draft(IndexedFile file, CaptionContext context)
    {
        var when = file.Taken is { } taken ? taken.ToString("d MMMM yyyy", En) : null;
        var place = file.Latitude is { } lat && file.Longitude is { } lon
            ? Where(lat, lon, context)
            : null;
        var people = With(file.People ?? Array.Empty<string>());

        var line = Sentence(when, place, people);
        if (file.Kind == "photo")
        {
            var who = file.Authors.FirstOrDefault();
            if (who is not null)
            {
                // The author is credited only for items of kind "photo", and is added even when
                // nothing else is known.
                line = (line.Length > 0 ? line + " " : "") + "Taken by " + who + ".";
            }
        }
        return line;
    }

    /// <summary>
    /// Drafts a caption for a whole moment — when it was, where it was, who was
    /// there. What the page shows until the user writes something of their own.
    ///
    /// It has to agree with the photographs. A moment is made of photographs, so
    /// the place and the people are read off the files, not off the moment's
    /// own fields.
    /// </summary>
    public static string ForMoment(Moment moment, CaptionContext context)
    {
        var files = moment.Photos.Select(p => p.File).ToList();
        var located = files.Where(f => f.Latitude is not null && f.Longitude is not null).ToList();

        string? where = null;
        if (located.Count > 0)
        {
            double Lat(IndexedFile f) => f.Latitude!.Value;
            double Lon(IndexedFile f) => f.Longitude!.Value;
            where = Where(
                located.Select(Lat).Order().ElementAt(located.Count / 2),
                located.Select(Lon).Order().ElementAt(located.Count / 2),
                context);
        }

        var people = files
            .SelectMany(f => f.People ?? Array.Empty<string>())
            .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        // A named moment — a LABEL, not a date — names itself; unless the place
        // has already said it. "We reached Italy. Italy." says nothing new.
        var named = moment.Title;
        // A title starting "Photos in " is excluded, and so is one the place already ends with, so
        // the sentence does not name the same town twice.
        var titleLeads = Moments.Named(named)
            && !(where?.EndsWith(named, StringComparison.OrdinalIgnoreCase) ?? false)
            && !named.StartsWith("Photos in ");

        var when = moment.From is { } a && moment.To is { } b ? Moments.WhenSaid(a, b) : null;
        return Sentence(titleLeads ? named : null, when, where, With(people));
    }

    /// <summary>"at Dolomites", "in Siena", "near Siena". null off the map.</summary>
    public static string? Where(double lat, double lon, CaptionContext context)
    {
        var hits = context.Places
            .Where(p => p.Latitude is not null && p.Longitude is not null)
            .Select(p =>
            {
                var km = Gazetteer.Kilometres(lat, lon, p.Latitude!.Value, p.Longitude!.Value);
                // Each place is reached only within 1.5 times its glow radius, but never less than
                // 0.3 km, so exact places with a tiny glow can still be hit.
                return (place: p, km, reach: Math.Max(0.3, ChartPlaces.GlowKm(p.Precision) * 1.5));
            })
            .Where(x => x.km <= x.reach) // The heat's own reach, on the heat's own precision.
            .OrderBy(x => x.km)
            .ThenBy(x => ChartPlaces.GlowKm(x.place.Precision))
            .ToList();

        // Preference order: an exact place, then a "town" place, then the nearest gazetteer town
        // within 40, then any hit at all. Hits are sorted nearest first, so each pick is the
        // closest of its kind.
        var exact = hits.FirstOrDefault(x => ChartPlaces.Exact(x.place.Precision));
        // The hits are value tuples, so FirstOrDefault on no match yields a default tuple; a null
        // place is the "not found" test.
        if (exact.place is not null)
        {
            return $"at {exact.place.Name}";
        }
        var townHit = hits.FirstOrDefault(x => x.place.Precision == "town");
        if (townHit.place is not null)
        {
            return $"in {townHit.place.Name}";
        }
        if (context.Towns?.Nearest(lat, lon, 40) is { } town)
        {
            // A gazetteer town 3 km or less away reads "in"; one further out reads "near".
            return town.Kilometres <= 3 ? $"in {town.Town.Short}" : $"near {town.Town.Short}";
        }
        var fallback = hits.FirstOrDefault();
        return fallback.place is null ? null : $"in {fallback.place.Name}";
    }

    /// <summary>"with Ann and Mum". null when nobody is tagged.</summary>
    public static string? With(IReadOnlyList<string> people)
    {
        var named = people
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return named.Count switch
        {
            0 => null,
            1 => $"with {named[0]}",
            <= 3 => $"with {string.Join(", ", named.Slice(0, named.Count - 1))} and {named[^1]}",
            _ => WithSome(named),
        };
    }

    private static string WithSome(IReadOnlyList<string> named)
    {
        // Shows the first three names and counts the rest: 5 names give "with A, B, C and 2
        // others".
        var others = named.Count - 3;
        return "with " + string.Join(", ", named.Take(3))
            + $" and {others} " + (others == 1 ? "other" : "others");
    }

    /// <summary>
    /// Joins the parts that are present into one sentence, capitalised, ending in
    /// a full stop unless the last part already ends in one.
    /// </summary>
    private static string Sentence(params string?[] parts)
    {
        var present = string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        if (present.Length == 0)
        {
            return "";
        }
        // Only the first character is upper-cased; casing inside names is kept as written.
        var formed = char.ToUpper(present[0], En) + present[1..];
        // The check stops a title that already ends in a full stop from getting a second one.
        return formed + (formed.EndsWith('.') ? "" : ".");
    }

    /// <summary>The words already shared across this moment's photographs.</summary>
    public static string? MomentCaption(Moment moment, IReadOnlyDictionary<string, CaptionKept> kept)
    {
        // Only entries stored with origin "moment" count. When the moment's files carry different
        // moment captions, the one kept on the most paths wins; ties go to whichever group appears
        // first.
        return Files(moment)
            .Select(path => kept.GetValueOrDefault(path))
            .Where(k => k?.Origin == "moment")
            .GroupBy(k => k!.Text)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// What the user wrote under a moment. It stands under EVERY photograph in it,
    /// the edited ones included — but never under one that already has words of its
    /// own, so nothing the user made is overwritten. An empty string removes it.
    /// </summary>
    public static IReadOnlyDictionary<string, CaptionKept> GiveMoment(
        Moment moment, string text, IReadOnlyDictionary<string, CaptionKept> kept)
    {
        var said = text.Trim();
        // Paths the user captioned themselves are left out of the result, so merging it over the
        // store can never replace a "photo" caption. A null value for a path means the moment
        // caption is removed there.
        return Files(moment)
            .Where(path => kept.GetValueOrDefault(path)?.Origin != "photo")
            .ToDictionary(
                path => path,
                _ => said.Length > 0 ? new CaptionKept(said, "moment") : null,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What the user wrote for one photograph. Written under the photograph's own
    /// name: it belongs to the photograph, so it is still there when the moment
    /// around it is re-formed — kept by path.
    /// </summary>
    public static IReadOnlyDictionary<string, CaptionKept> GivePhoto(
        string path, string text, string? momentCaption)
    {
        var said = text.Trim();
        // Writing the very words the moment already shows is not writing one.
        CaptionKept? kept = said.Length == 0 || said == momentCaption
            ? momentCaption is { Length: > 0 } c ? new CaptionKept(c, "moment") : null
            : new CaptionKept(said, "photo");
        return new Dictionary<string, CaptionKept>(StringComparer.OrdinalIgnoreCase)
        {
            [path] = kept,
        };
    }

    private static IEnumerable<string> Files(Moment moment)
    {
        // A moment covers each photo's repeats as well, so captions given or read by moment reach
        // every copy's path.
        return moment.Photos.SelectMany(p => new[] { p.Path }.Concat(p.Repeats.Select(r => r.Path)));
    }
}

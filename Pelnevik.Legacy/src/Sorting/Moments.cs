using System.Text.RegularExpressions;

using Pelnevik.Legacy.Sources;

namespace Pelnevik.Legacy.Sorting;

/// <summary>Photos that belong together, grouped by when they were taken.</summary>
/// <remarks>
/// Consecutive photos are kept together until there is a gap in time or in
/// place. The same picture found twice, on one card or on two, is one photo,
/// not two.
/// </remarks>
public static class Moments
{
    /// <summary>Photos further apart in time than this start two moments.</summary>
    public const double GapHours = 4;

    /// <summary>Or further apart than this in kilometres.</summary>
    public const double ApartKm = 25;

    /// <summary>Photos in one named folder stay together over this many days.</summary>
    public const double TripDays = 3;

    /// <summary>
    /// Bursts are taken seconds apart, so nearly alike.
    /// </summary>
    public const double BurstSeconds = 90;

    /// <summary>Shapes at most this far apart are the same frame in a run without dates.</summary>
    public const int UndatedSameShape = 6;

    /// <summary>Sharpness below this is blurred.</summary>
    public const double Blurred = 0.04;

    public const double PageEdges = 1;

    /// <summary>Contrast below this is nearly blank.</summary>
    public const double Blank = 0.02;

    /// <summary>
    /// The date a camera or phone wrote into the file name, such as
    /// "IMG_20130704_101010.jpg", or null when the name holds none.
    /// </summary>
    public static DateTime? DateInName(string name)
    {
        var m = NameDate.Match(name);
        int Get(string i, int none) =>
            m.Groups[i].Success ? int.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture) : none;

        if (!m.Success) return null;
        var (y, mo, d) = (Get("y", 0), Get("mo", 0), Get("d", 0));
        var (h, mi, s) = (Get("h", 12), Get("mi", 0), Get("s", 0));
        // The month is checked before DaysInMonth, which throws on a month outside 1 to 12; the ||
        // stops there first. A name with a date and no time gets hour 12, so a date-only photo
        // sits at midday.
        if (y < 1990 || mo is < 1 or > 12 || d < 1 || d > DateTime.DaysInMonth(y, mo) || h > 23) return null;

        // A date more than a day ahead is not taken yet.
        var taken = new DateTime(y, mo, d, h, mi, s);
        return taken > DateTime.Now.AddDays(1) ? null : taken;
    }

    /// <summary>
    /// The grouping, over what is already known about each picture, so nothing
    /// here reads a picture from disk.
    /// </summary>
    public static IReadOnlyList<Moment> From(
        IReadOnlyList<IndexedFile> files, IReadOnlyDictionary<string, PhotoLook> looks,
        Places.Gazetteer towns)
    {
        // A look counts only while its recorded size matches the file's current size. A file that
        // has changed since it was read is treated as not read at all.
        PhotoLook? LookOf(IndexedFile f) =>
            looks.TryGetValue(f.Path, out var l) && l.Size == f.Size ? l : null;

        var photos = files
            .Where(f => f.Kind == "photo")
            .Select(f => f.Taken is not null ? f : DateInName(f.Name) is { } day ? f with { Taken = day } : f)
            .ToList();

        // The same picture twice on one card, or on two: one photo to look at,
        // with the rest beneath it under the same frame.
        var byContent = new Dictionary<string, List<IndexedFile>>();
        var copies = new List<IndexedFile>();
        // Files with no valid look are keyed by their own path, so each stays alone. Only files
        // sharing a Quick value collapse into one.
        foreach (var same in photos.GroupBy(f => LookOf(f)?.Quick ?? "path:" + f.Path))
        {
            // Which copy is kept: dated before undated (false sorts first), then the shortest
            // path, then the path ignoring case, so the same copy wins on every run.
            var alike = same.OrderBy(f => f.Taken is null).ThenBy(f => f.Path.Length).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
            copies.Add(alike[0]);
            byContent[alike[0].Path] = alike.Skip(1).ToList();
        }

        var moments = new List<Moment>();
        var datedCopies = copies.Where(f => f.Taken is not null).OrderBy(f => f.Taken).ThenBy(f => f.Path).ToList();
        var run = new List<IndexedFile>();
        // The trailing null closes the last run, so its moment is made inside the loop.
        foreach (var p in datedCopies.Append<IndexedFile?>(null))
        {
            // Together is only reached with a non-empty run, which is what its run[^1] relies on.
            if (p is not null && run.Count > 0 && Together(run, p))
            {
                run.Add(p);
                continue;
            }

            if (run.Count > 0) moments.Add(Make(run, byContent, LookOf, towns, dated: true));
            // After a null the run is emptied; otherwise a new run starts with the photo that did
            // not fit.
            run = p is null ? [] : [p];
        }

        // Undated photos are grouped by directory instead, and a path without one falls under "".
        moments.AddRange(copies.Where(f => f.Taken is null)
            .GroupBy(f => Path.GetDirectoryName(f.Path) ?? "")
            .Select(g => Make([.. g.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)], byContent, LookOf, towns, dated: false)));

        // Most recent first.
        return moments.OrderByDescending(m => m.From ?? DateTime.MinValue).ThenBy(m => m.Title).ToList();
    }

    /// <summary>
    /// Why a picture is probably not a photo worth keeping: a screenshot, a
    /// nearly blank frame, a page or a receipt, or a blurred shot; null when
    /// nothing speaks against it.
    /// </summary>
    public static string? ProbablyNot(IndexedFile f, PhotoLook? look)
    {
        var name = f.Name.ToLowerInvariant();
        // The name is checked before the look, so a screenshot is caught even when the picture was
        // never read.
        if (name.Contains("screenshot") || name.Contains("screen shot") || name.Contains("screen_shot")
                || name.StartsWith("capture") || string.Equals(f.Folder, "Screenshots", StringComparison.OrdinalIgnoreCase))
            return "a screenshot";
        if (look is null) return null;
        var s = look.Stats;

        // A PNG with no date taken whose size is a screen's: a screenshot,
        // where the screenshot is not called one.
        if (f.Taken is null && name.EndsWith(".png")
            && ScreenSizes.Contains($"{s.Width}x{s.Height}")) return "a screenshot";
        // The order matters. A frame that is both blank and blurred reports "nearly blank", and a
        // sharp page reports a page before blur is considered.
        if (s.Contrast < Blank) return "nearly blank";

        // A lot of light and nothing coloured is a page: white, printed, lying
        // flat under a light.
        if (s.Brightness > 0.72 && s.Colour < 0.12 && s.Sharpness >= PageEdges) return "a page or a receipt";
        if (s.Sharpness < Blurred) return "blurred";
        return null;
    }

    /// <summary>
    /// Whether the next photo joins the current run: close in time and place,
    /// or in the same named folder within a few days.
    /// </summary>
    private static bool Together(List<IndexedFile> run, IndexedFile p)
    {
        var last = run[^1];
        // Both dates are set here, because runs only ever hold dated photos.
        var gap = (p.Taken!.Value - last.Taken!.Value).TotalHours;
        if (gap <= GapHours && !FarApart(run, p)) return true;

        // A named folder stretches the run up to 72 hours, but only within one directory. Two
        // shots in "Rome trip" 30 hours apart stay in one moment.
        return gap <= TripDays * 24 && Named(p.Folder!)
            && string.Equals(Path.GetDirectoryName(p.Path), Path.GetDirectoryName(last.Path), StringComparison.OrdinalIgnoreCase);
    }

    private static Moment Make(
        List<IndexedFile> files, Dictionary<string, List<IndexedFile>> byContent,
        Func<IndexedFile, PhotoLook?> lookOf, Places.Gazetteer? towns,
        bool dated)
    {
        // Frames like one another keep together; with dates, only when taken within a burst.
        var bunches = new List<List<IndexedFile>>();
        foreach (var f in files)
        {
            var look = lookOf(f);
            // A photo joins the first bunch in which any member is close enough. A photo with no
            // look always starts its own bunch.
            var into = look is null ? null : bunches.FirstOrDefault(b => b.Any(o =>
                    lookOf(o) is { } other
                    && PictureMath.Distance(other.Stats.Shape, look.Stats.Shape) <= (dated ? UndatedSameShape + 4 : UndatedSameShape)
                    && (!dated || Math.Abs((o.Taken!.Value - f.Taken!.Value).TotalSeconds) <= BurstSeconds)));
            if (into is not null) into.Add(f);
            else bunches.Add([f]);
        }

        var photos = bunches.Select(b =>
        {
            // The sharpest frame is kept, with ties going to the earliest. Frames with no look
            // count as sharpness 0.
            var best = b.OrderByDescending(f => lookOf(f)?.Stats.Sharpness ?? 0).ThenBy(f => f.Taken).First();
            // The others in the bunch and every copy of each become repeats of the sharpest.
            var repeats = b.Where(f => f != best).Concat(b.SelectMany(f => byContent.GetValueOrDefault(f.Path) ?? [])).ToList();
            return new MomentPhoto(best, lookOf(best),
                repeats, ProbablyNot(best, lookOf(best)));
        })
            // Likely photos first.
            .OrderBy(p => p.Not is null ? 0 : 1).ThenBy(p => p.File.Taken).ThenBy(p => p.File.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Counts every picture, kept or repeated: a bunch of 3 frames, one with 2 copies, gives 5.
        var photographs = photos.Sum(p => 1 + p.Repeats.Count);

        var from = dated ? files.Min(f => f.Taken) : null;
        var to = dated ? files.Max(f => f.Taken) : null;
        var main = MainFolder(files);
        var place = towns is null ? null : Near(files, towns);

        // The folder's name, then the place, then a plain title.
        var title = main ?? place ?? (dated ? "Photos" : "Photos in “" + Path.GetFileName(Path.GetDirectoryName(files[0].Path)) + "”");
        var when = dated ? WhenSaid(from!.Value, to!.Value) : "No date on them";
        // The place is added to the date only when the folder took the title, so the place never
        // appears twice.
        if (main is not null && place is not null) when += ", near " + place;
        return new Moment(
            "moment:" + files[0].Path.ToLowerInvariant(), title, when, from, to, photos, photographs);
    }

    private static string? MainFolder(List<IndexedFile> files)
    {
        // OrderByDescending is stable, so between folders of equal count the first one met wins.
        var top = files.GroupBy(f => f.Folder!, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).First();
        // The top folder must hold at least 80% of the files: 8 out of 10 is enough, 7 is not.
        if (top.Count() < files.Count * 0.8) return null;
        return Named(top.Key) ? Tidy(top.Key) : null;
    }

    private static string? Near(List<IndexedFile> files, Places.Gazetteer towns)
    {
        var located = files.Where(f => f.Latitude is not null).ToList();
        if (located.Count == 0) return null;

        // The median position, so one photo taken on the way does not name the place.
        double lat = located.Select(f => f.Latitude!.Value).Order().ElementAt(located.Count / 2);
        double lon = located.Select(f => f.Longitude!.Value).Order().ElementAt(located.Count / 2);
        // No town within 40 km gives no place.
        return towns.Nearest(lat, lon, withinKm: 40)?.Town.Short;
    }

    /// <summary>
    /// The span from one date to another in words, as short as the span allows.
    /// </summary>
    public static string WhenSaid(DateTime from, DateTime to)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");

        if (from.Date == to.Date) return from.ToString("dddd d MMMM yyyy", culture);
        // Within one month, spans of up to 10 days read as "4 to 9 July 2013"; longer ones read
        // only "July 2013".
        if (from.Year == to.Year && from.Month == to.Month) return (to - from).TotalDays <= 10
            ? $"{from.Day} to {to.ToString("d MMMM yyyy", culture)}"
            : from.ToString("MMMM yyyy", culture);
        if (from.Year == to.Year) return from.ToString("d MMMM", culture) + " to " + to.ToString("d MMMM yyyy", culture);
        // Spans across years give months only, for example "December 2013 to January 2014".
        return from.ToString("MMMM yyyy", culture) + " to " + to.ToString("MMMM yyyy", culture);
    }

    /// <summary>
    /// Sizes of common computer and phone screens.
    /// </summary>
    private static readonly string[] ScreenSizes =
    [
        "1920x1080", "2560x1440", "3840x2160", "1366x768", "1440x900", "1536x864", "1280x800",
        "1280x720", "1680x1050", "2560x1600", "2880x1800",
        "1170x2532", "1179x2556", "1284x2778", "1290x2796", "1125x2436", "1242x2688", "828x1792", "750x1334",
        "1080x2400", "1080x2340", "1440x3200", "1080x1920",
    ];

    /// <summary>Folder names copied from a card that say nothing about why anyone was there.</summary>
    private static readonly Regex Generic = new(
        @"^(dcim|\d{3}apple|\d{3}[ _]?\w*|camera( roll)?|pictures|photos|images|downloads|desktop|screenshots|whatsapp( images)?|img|pics|new folder( \(\d+\))?|untitled|onedrive|dropbox|[\d _.-]+)$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// A date in a name the camera wrote: 20131210_094558, IMG-20200630-...,
    /// 2016-08-25 14.09.12: one separator or none between the parts, and no
    /// digit directly before or after.
    /// </summary>
    private static readonly Regex NameDate = new(
        @"(?<!\d)(?<y>(19|20)\d{2})[-_.]?(?<mo>[01]\d)[-_.]?(?<d>[0-3]\d)(?:[ _T-]?(?:at )?(?<h>[0-2]\d)[-_.:]?(?<mi>[0-5]\d)(?:[-_.:]?(?<s>[0-5]\d)\d{0,3})?)?(?!\d)",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Whether the photo was taken further than <see cref="ApartKm"/> from the
    /// last located photo of the run.
    /// </summary>
    private static bool FarApart(List<IndexedFile> run, IndexedFile p)
    {
        // A photo with no position never splits a run. It is compared with the last located photo,
        // which may be several photos back.
        if (p.Latitude is not { } lat || p.Longitude is not { } lon) return false;
        var last = run.LastOrDefault(f => f.Latitude is not null);
        return last is not null && Places.Gazetteer.Kilometres(lat, lon, last.Latitude!.Value, last.Longitude!.Value) > ApartKm;
    }

    /// <summary>Whether a folder's name says something beyond what a camera or a computer calls it.</summary>
    public static bool Named(string folder) =>
        Tidy(folder) is { Length: >= 2 } tidy && !Generic.IsMatch(tidy);

    private static string Tidy(string folder) =>
        Regex.Replace(folder.Replace('_', ' ').Replace('-', ' '), @"\s+", " ").Trim();
}

#if MOMENTS_REPEAT
// Repeats Moment.cs and PhotoLook.cs, which the callers and the look table's reader and writer fit.
/// <summary>One photograph of a moment, with the copies beneath it.</summary>
public sealed record MomentPhoto(IndexedFile File, PhotoLook? Look, IReadOnlyList<IndexedFile> Repeats, string? Not);

/// <summary>What the library remembers about one picture, read once and never again.</summary>
public sealed record PhotoLook(
    string Path, long Size, DateTime Seen, int Width, int Height, string Quick,
    PictureStats Stats, byte[] Fingerprint);

/// <summary>One run of pictures, named by the folder or the place and dated.</summary>
public sealed record Moment(
    string Key, string Title, string When, DateTime? From, DateTime? To,
    IReadOnlyList<MomentPhoto> Photos, int Photographs);
#endif

using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Pelnevik.Legacy.Places;

/// <summary>
/// Town names and positions, looked up by written name or by position.
/// </summary>
public sealed partial class Gazetteer
{
    public const string Credit = "Town names and positions: GeoNames (geonames.org), CC BY 4.0.";

    public const string ResourceName = "Pelnevik.Legacy.Places.towns.tsv.gz";

    static readonly object Gate = new();

    static Gazetteer? _shared;

    List<Town>? _byPopulation;

    readonly List<Town> _towns = [];

    // Name → towns, as chains: newest entry in `_entry`, link in `_next`, `_head[hash]` is the first.
    readonly Dictionary<ulong, int> _head = [];

    readonly List<int> _entry = [];   // town * 2 + isOther
    readonly List<int> _next = [];
    readonly List<string?> _others = [];   // a town's other names, for showing the one that matched

    readonly Dictionary<(int, int), List<int>> _grid = [];

    readonly HashSet<string> _qualifiers = [];   // names that may qualify a place, as in "Prestwich, Manchester, England"

    // A country as somebody would write it rather than as GeoNames spells it.
    static readonly Dictionary<string, string> CountryAliases = new()
    {
        ["usa"] = "US", ["u s a"] = "US", ["u s"] = "US", ["united states of america"] = "US", ["america"] = "US",
        ["uk"] = "GB", ["u k"] = "GB", ["great britain"] = "GB", ["britain"] = "GB",
        ["holland"] = "NL", ["czech republic"] = "CZ", ["russia"] = "RU", ["south korea"] = "KR", ["vietnam"] = "VN",
    };

    public int Count => _towns.Count;

    public static Gazetteer Load()
    {
        lock (Gate)
        {
            // Only the first call reads the resource; later calls get the same instance under the
            // lock.
            if (_shared is not null) return _shared;
            using var stream = typeof(Gazetteer).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException(ResourceName + " is not in the build.");
            return _shared = Read(stream);
        }
    }

    public static Gazetteer Read(Stream gzip)
    {
        using var decompressed = new GZipStream(gzip, CompressionMode.Decompress);
        using var reader = new StreamReader(decompressed, Encoding.UTF8);
        return FromLines(Lines(reader));
    }

    static IEnumerable<string> Lines(TextReader reader)
    {
        while (reader.ReadLine() is { } line)
            yield return line;
    }

    public static Gazetteer FromLines(IEnumerable<string> lines)
    {
        var gazetteer = new Gazetteer();
        var countryNames = new Dictionary<string, string>();
        var interned = new Dictionary<string, string>();
        // Repeated strings such as state and country share one instance across towns.
        string Intern(string s) => interned.TryGetValue(s, out var found) ? found : interned[s] = s;
        foreach (var line in lines)
        {
            if (line.Length == 0)
                continue;
            var fields = line.Split('\t');
            if (fields[0] == "C" && fields.Length >= 3)
            {
                countryNames[fields[1]] = fields[2];
                gazetteer._qualifiers.Add(Key(fields[1]));
                gazetteer._qualifiers.Add(Key(fields[2]));
                continue;
            }
            // Lines with fewer than eight fields or unreadable coordinates are dropped whole, so
            // every indexed town has a position.
            if (fields.Length < 8 || !double.TryParse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                || !double.TryParse(fields[6], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
                continue;
            // A missing or unreadable population leaves 0, so that town sorts last among matches.
            _ = int.TryParse(fields[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out var population);
            var town = new Town(fields[0], Intern(fields[2]), Intern(fields[3]), Intern(fields[4]),
                Intern(countryNames.GetValueOrDefault(fields[4], fields[4])), latitude, longitude, population);
            var index = gazetteer._towns.Count;
            gazetteer._towns.Add(town);
            var primary = Key(fields[0]);
            gazetteer.Index(primary, index, other: false);
            // The second field is indexed as the town's own name too, unless its key equals the
            // primary one. That avoids a duplicate entry in the chain.
            if (fields[1].Length > 0 && Key(fields[1]) is { } ours && ours != primary)
                gazetteer.Index(ours, index, other: false);
            // One slot per town, kept in step with _towns, so KnownAs can index it by town number.
            gazetteer._others.Add(fields.Length > 8 && fields[8].Length > 0 ? fields[8] : null);
            foreach (var name in fields.Length > 8 ? fields[8].Split(',', StringSplitOptions.RemoveEmptyEntries) : [])
            {
                var key = Key(name);
                if (key is { Length: > 0 } && key != primary)
                    gazetteer.Index(key, index, other: true);
            }
            var cell = Cell(latitude, longitude);
            (gazetteer._grid.TryGetValue(cell, out var towns) ? towns : gazetteer._grid[cell] = []).Add(index);
            if (town.State is { Length: > 0 } state) gazetteer._qualifiers.Add(Key(state));
            if (town.StateCode is { Length: > 0 } code && code.All(char.IsLetter)) gazetteer._qualifiers.Add(Key(code));
        }
        // Aliases are added as qualifiers so "Boston, USA" can filter even though "usa" appears in
        // no data line.
        foreach (var code in CountryAliases.Keys)
            gazetteer._qualifiers.Add(code);
        gazetteer._entry.TrimExcess();
        gazetteer._next.TrimExcess();
        gazetteer._towns.TrimExcess();
        gazetteer._others.TrimExcess();
        return gazetteer;
    }

    void Index(string key, int town, bool other)
    {
        if (key.Length == 0) return;
        var hash = Hash(key);
        // The low bit marks an entry made from another name and the rest is the town index. Town 7
        // as another name is stored as 15.
        _entry.Add(town * 2 + (other ? 1 : 0));
        // The new entry links to the old head, so a chain is walked newest first and ends at -1.
        _next.Add(_head.TryGetValue(hash, out var head) ? head : -1);
        _head[hash] = _entry.Count - 1;
    }

    IEnumerable<(int Town, bool Other)> Entries(string key)
    {
        // Different names can share a 64-bit hash, so a chain may hold towns for another name.
        // Own-name entries are returned without a recheck; other-name entries only survive if
        // KnownAs finds the key.
        for (var entry = _head.TryGetValue(Hash(key), out var head) ? head : -1; entry >= 0; entry = _next[entry])
            yield return (_entry[entry] >> 1, (_entry[entry] & 1) == 1);
    }

    // FNV-1a, 64-bit.
    static ulong Hash(string key)
    {
        var hash = 14695981039346656037UL;
        foreach (var c in key)
        {
            hash ^= c;
            hash *= 1099511628211UL;
        }
        return hash;
    }

    string? KnownAs(int town, string key) =>
        _others[town]?.Split(',', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(o => Key(o) == key);

    /// <summary>
    /// Cells are one degree square. Floor puts -0.5 in cell -1, not 0.
    /// </summary>
    static (int, int) Cell(double lat, double lon) => ((int)Math.Floor(lat), (int)Math.Floor(lon));

    /// <summary>
    /// The best-known town that the written name could mean. True is returned alongside when
    /// other towns answered to the same name too.
    /// </summary>
    public (TownMatch town, bool Ambiguous)? Locate(string? place)
    {
        if (string.IsNullOrWhiteSpace(place)) return null;
        var found = Find(place, 2);
        // Asking for two is enough to tell whether more than one town matched.
        return found.Count == 0 ? null : (found[0], found.Count > 1);
    }

    /// <summary>
    /// The towns the written name could mean, best first, empty when none. With a name of its own
    /// and qualifiers — "Prestwich, Manchester, England" — only the towns that every known
    /// qualifier agrees to are offered.
    /// </summary>
    public IReadOnlyList<TownMatch> Find(string written, int max = 5)
    {
        var parts = (written ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return [];
        var found = Search(parts[0], parts.Skip(1).ToList(), max);
        // A search with explicit qualifiers is final. Only a single part that found nothing is
        // split into words.
        if (found.Count > 0 || parts.Length > 1) return found;
        // A single name that found nothing may end in a qualifier: its last one to three words are
        // tried as one, and the words before them as the town.
        var words = parts[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // At least one word is always left over for the town name.
        for (var cut = 1; cut <= Math.Min(3, words.Length - 1); cut++)
        {
            var place = string.Join(' ', words[^cut..]);
            if (!_qualifiers.Contains(Key(place))) continue;
            found = Search(string.Join(' ', words[..^cut]), [place], max);
            if (found.Count > 0) return found;
        }
        return [];
    }

    List<TownMatch> Search(string name, IReadOnlyList<string> qualifiers, int max)
    {
        var key = Key(name);
        // Keys shorter than two characters find nothing.
        if (key.Length < 2) return [];
        // Qualifiers not known to the data are dropped, not treated as failing. "Springfield,
        // Nowhere" filters on nothing.
        var filters = qualifiers.Select(Key).Where(_qualifiers.Contains).ToList();

        bool Qualifies(Town t) => filters.All(q => q == Key(t.State)
            || t.StateCode.All(char.IsLetter) && q == Key(t.StateCode)
            || q == Key(t.Country) || q == Key(t.CountryCode)
            || CountryAliases.TryGetValue(q, out var country) && country == t.CountryCode);

        // Every name entry matching: those on a town's own names, and those on another of its names.
        var entries = Entries(key).Distinct().ToList();
        var ownIds = entries.Where(x => !x.Other).Select(x => x.Town).ToHashSet();
        IEnumerable<TownMatch> named = entries.Where(x => !x.Other)
            .Select(x => _towns[x.Town]).Distinct()
            .Where(Qualifies)
            .OrderByDescending(t => t.Population)
            .Select(t => new TownMatch(t, null));
        // Towns that answer to the written name only by another of their names come after, biggest
        // first, with the name that matched.
        IEnumerable<TownMatch> other = entries.Where(x => x.Other && !ownIds.Contains(x.Town))
            .Select(x => (x.Town, Known: Qualifies(_towns[x.Town]) ? KnownAs(x.Town, key) : null))
            .Where(o => o.Known is not null)
            .Select(o => (o.Town, Known: o.Known!))
            .OrderByDescending(o => _towns[o.Town].Population)
            .Select(o => new TownMatch(_towns[o.Town], o.Known));
        // A town found both ways keeps its own-name match, which comes first.
        return named.Concat(other).DistinctBy(m => m.Town).Take(max).ToList();
    }

    /// <summary>
    /// The nearest town within <paramref name="withinKm"/> of the position, looked for in the
    /// grid cell of the position and the eight around it; null when there is none.
    /// </summary>
    public NearTown? Nearest(double latitude, double longitude, double withinKm = 40)
    {
        var (clat, clon) = Cell(latitude, longitude);
        NearTown? Best(NearTown? best, int lat, int lon)
        {
            if (!_grid.TryGetValue((lat, lon), out var towns)) return best;
            foreach (var index in towns)
            {
                var town = _towns[index];
                var km = Kilometres(latitude, longitude, town.Latitude, town.Longitude);
                if (km <= withinKm && (best is null || km < best.Kilometres)) best = new NearTown(town, km);
            }
            return best;
        }
        NearTown? best = null;
        // Nine cells cover one degree around the position. Near the poles a degree of longitude is
        // short, so the radius may reach past them, and those towns are missed.
        for (var lat = clat - 1; lat <= clat + 1; lat++)
            for (var lon = clon - 1; lon <= clon + 1; lon++)
                best = Best(best, lat, lon);
        return best;
    }

    /// <summary>
    /// Towns standing in the rectangle, biggest first, at most <paramref name="max"/>.
    /// </summary>
    public IReadOnlyList<Town> Within(double south, double west, double north, double east, int max)
    {
        if (max <= 0 || south > north || west > east) return [];
        // Small windows are answered from the grid cells they cover; larger ones from all towns,
        // biggest first.
        IEnumerable<Town> towns = (Math.Floor(north) - Math.Floor(south) + 1) * (Math.Floor(east) - Math.Floor(west) + 1) <= 600
            ? Enumerable.Range((int)Math.Floor(south), (int)Math.Floor(north) - (int)Math.Floor(south) + 1)
                   .SelectMany(lat => Enumerable.Range((int)Math.Floor(west), (int)Math.Floor(east) - (int)Math.Floor(west) + 1)
                       .SelectMany(lon => _grid.TryGetValue((lat, lon), out var inBlock) ? inBlock : [])
                       .Select(i => _towns[i])).ToList().OrderByDescending(t => t.Population)
            : _byPopulation ??= [.. _towns.OrderByDescending(t => t.Population)];
        return towns.Where(t => t.Latitude >= south && t.Latitude <= north && t.Longitude >= west && t.Longitude <= east).Take(max).ToList();
    }

    /// <summary>
    /// Great-circle distance in kilometres, spherical earth.
    /// </summary>
    public static double Kilometres(double lat1, double lon1, double lat2, double lon2)
    {
        const double EarthRadiusKm = 6371.0088;
        static double Rad(double degrees) => degrees * Math.PI / 180;
        var dLat = Rad(lat2 - lat1);
        var dLon = Rad(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
            + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Min(1, …) keeps rounding from pushing Asin out of range for near-antipodal points.
        return 2 * EarthRadiusKm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }
}

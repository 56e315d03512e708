/*
 * Finds what one active thread shares with each other active thread and builds the
 * searching-status line from linked file sources. Find makes a map from each thread to the
 * gathered material linked to it by accepted links. It then compares the chosen thread's material
 * with every other thread's material by people, named places, nearby coordinates, exact days, and
 * mentions of threads filed under a world. Duplicate matches are collapsed, and the rest are
 * sorted and capped. KindOf, Naming and Metres are helpers used only by Find.
 */
namespace Pelnevik.Legacy.Journey;

using System.Globalization;
using Pelnevik.Domain;

/// <summary>What a thread has in common with the others, proved from the same artifacts - the standing 'Shared across'.</summary>
public static class SharedAcross
{
    public const string People = "Shared people", Places = "Shared places", Dates = "Shared dates",
        Organizations = "Shared organizations", Events = "Shared events", Objects = "Shared objects",
        Gathered = "Gathered", Discovered = "Matching relationships discovered";

    public const string NoneFound = "No relationship to another thread shows in what is gathered and linked yet.";

    /// <summary>
    /// The order of this list sets the order of kinds in Find's result.
    /// </summary>
    public static readonly IReadOnlyList<string> Kinds = new[] { People, Places, Dates, Organizations, Events, Objects };

    /// <summary>Two places within this many metres call it the same spot.</summary>
    public const int Reach = 300;

    /// <summary>
    /// Find keeps at most this many matches, after sorting.
    /// </summary>
    public const int MostMatches = 24;

    /// <summary>The name a provider is shown by when searching.</summary>
    public static string SearchName(string provider) => provider switch { "microsoft365" => "OneDrive", _ => FileSources.NameOf(provider) };

    /// <summary>Every linked file source that gathered material came from, by its shown name.</summary>
    public static IReadOnlyList<string> Searching(LifeRows rows)
    {
        // The hash set keeps each provider once, however many linked artifacts came from it.
        var held = rows.Gathered.Where(a => a.IsLinked).Select(a => a.Provider).ToHashSet();
        // The result follows the order of FileSources.All, not the order in which material was
        // gathered.
        return FileSources.All.Where(p => held.Contains(p.Key)).Select(p => SearchName(p.Key)).ToList();
    }

    public static string SearchingLine(LifeRows rows)
    {
        var held = Searching(rows);
        // With two sources the line reads "Searching: ✓ A  ✓ B", with two spaces between entries.
        return held is { Count: > 0 } ? "Searching: " + string.Join("  ", held.Select(x => "✓ " + x))
            : "Searching what you have gathered. No file source is linked yet.";
    }

    /// <summary>Everything the thread has in common with the other threads, proved from the gathered material linked to each.</summary>
    public static IReadOnlyList<SharedMatch> Find(LifeRows rows, Guid thread, IReadOnlyDictionary<Guid, LinkedFacts>? facts = null)
    {
        facts ??= new Dictionary<Guid, LinkedFacts>();
        // Archived threads are left out on both sides of the comparison. An archived or unknown
        // thread yields an empty result.
        var threads = rows.Threads.Where(t => t.ArchivedAt == null).ToDictionary(t => t.Id);
        if (!threads.ContainsKey(thread)) return Array.Empty<SharedMatch>();
        var gathered = rows.Gathered.ToDictionary(a => a.Id);
        var accepted = rows.Links.Where(l => l.Status == "accepted").ToList();
        // Each active thread maps to the distinct gathered artifacts that have an accepted
        // artifact-to-thread link to it. Links to artifacts missing from Gathered are skipped.
        var about = threads.Keys.ToDictionary(t => t, t => accepted.Where(l => l.FromKind == "artifact" && l.ToKind == "thread" && l.ToId == t && gathered.ContainsKey(l.FromId))
            .Select(l => gathered[l.FromId]).Distinct().ToList());
        IEnumerable<Guid> Prop(Guid artifact, string kind) => accepted.Where(l => l.FromKind == "artifact" && l.FromId == artifact && l.ToKind == kind).Select(l => l.ToId);
        // An artifact with no entry gets the default value, which the null-conditional checks
        // below treat as having no facts.
        LinkedFacts Facts(GatheredRow a) => facts.GetValueOrDefault(a.Id);
        var people = rows.People.Where(p => !p.IsSelf).ToDictionary(p => p.Id);
        // A person counts when an accepted link names them, or when a fact name matches their name
        // ignoring case. Two people who share that name both count. The self person is always
        // excluded.
        IEnumerable<Guid> People(GatheredRow a) => Prop(a.Id, "person").Where(people.ContainsKey)
            .Concat((Facts(a)?.Names ?? Array.Empty<string>()).SelectMany(n => people.Values.Where(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)).Select(p => p.Id)));
        var places = rows.Places.ToDictionary(p => p.Id);
        IEnumerable<Guid> Placed(GatheredRow a) => Prop(a.Id, "place");
        IEnumerable<Guid> PlaceNames(GatheredRow a) => Prop(a.Id, "place");
        bool HasSpot(GatheredRow a) => Facts(a) is { Latitude: not null, Longitude: not null };
        // Unlinked material is labelled "Gathered" instead of with a provider name.
        string From(GatheredRow a) => a.IsLinked ? SearchName(a.Provider) : Gathered;
        // The evidence title falls back from the artifact's title to its file name, then to the
        // name of its kind.
        SharedEvidence Ev(GatheredRow a) => new(a.Title ?? a.FileName ?? ArtifactKinds.Name(a.Kind), From(a));
        var named = about[thread];
        var matches = new List<SharedMatch>();
        foreach (var (other, theirs) in about)
        {
            if (other == thread) continue;
            var otherThread = threads[other];
            foreach (var personId in named.SelectMany(People).Distinct().Intersect(theirs.SelectMany(People)))
                matches.Add(new(SharedAcross.People, people[personId].Name, other, otherThread.Name,
                    named.Where(a => People(a).Contains(personId)).Select(Ev).ToList(), theirs.Where(a => People(a).Contains(personId)).Select(Ev).ToList()));
            foreach (var placeId in named.SelectMany(PlaceNames).Distinct().Intersect(theirs.SelectMany(PlaceNames)).Where(places.ContainsKey))
                matches.Add(new(Places, places[placeId].Name, other, otherThread.Name,
                    named.Where(a => Placed(a).Contains(placeId)).Select(Ev).ToList(), theirs.Where(a => Placed(a).Contains(placeId)).Select(Ev).ToList()));
            // Every spot on this side is compared with every spot on the other side. The label is
            // the first known place within Reach of this side's spot. If there is none, the label
            // is "The same spot".
            foreach (var a in named.Where(HasSpot))
                foreach (var b in theirs.Where(HasSpot))
                    if (Metres(Facts(a)!.Latitude!.Value, Facts(a)!.Longitude!.Value, Facts(b)!.Latitude!.Value, Facts(b)!.Longitude!.Value) <= Reach)
                        matches.Add(new(Places, places.Values.FirstOrDefault(p => p.Latitude is { } x && p.Longitude is { } y
                            && Metres(x, y, Facts(a)!.Latitude!.Value, Facts(a)!.Longitude!.Value) <= Reach)?.Name ?? "The same spot", other, otherThread.Name, new[] { Ev(a) }, new[] { Ev(b) }));
            // Days must be equal exactly. The label uses invariant culture, so a day reads like
            // "March 5, 2021" whatever the current culture is.
            foreach (var a in named.Where(a => Facts(a)?.Day is not null))
                foreach (var b in theirs.Where(b => Facts(b)?.Day == Facts(a)!.Day))
                    matches.Add(new(Dates, Facts(a)!.Day!.Value.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture), other, otherThread.Name, new[] { Ev(a) }, new[] { Ev(b) }));
            // When the other thread sits in a world and this side's material mentions its name,
            // the other side's evidence is the standing text itself.
            if (KindOf(rows, other) is (var kind, var standing) && Naming(named, otherThread) is { Count: > 0 } mentioning)
                matches.Add(new(kind, otherThread.Name, other, otherThread.Name, mentioning.Select(Ev).ToList(), new[] { new SharedEvidence(otherThread.Name, standing) }));
            // The reverse case: the other side's material mentions this thread, and this thread
            // sits in a world.
            if (Naming(theirs, threads[thread]) is { Count: > 0 } here && KindOf(rows, thread) is (var k, var n))
                matches.Add(new(k, threads[thread].Name, other, otherThread.Name, new[] { new SharedEvidence(threads[thread].Name, n) }, here.Select(Ev).ToList()));
        }
        // Kind first, then the best-evidenced, then by the other thread's name.
        return matches.GroupBy(m => (m.Kind, m.Name, m.Other)).Select(g => g.First())
            .OrderBy(m => Kinds.ToList().IndexOf(m.Kind)).ThenByDescending(m => m.Here.Count + m.There.Count)
            .ThenBy(m => m.OtherName, StringComparer.OrdinalIgnoreCase).Take(MostMatches).ToList();
    }

    /// <summary>The gathered material that names the named thread.</summary>
    private static List<GatheredRow> Naming(IEnumerable<GatheredRow> gathered, ThreadRow named) =>
        gathered.Where(a => Mentions.Find(string.Join("\n", new[] { a.Title, a.FileName, a.Body }.Where(s => s is not null)), named.Name).Count > 0).ToList();

    /// <summary>Whether the thread is in Groups, Events or Objects, so the standing can be named plainly.</summary>
    private static (string Kind, string It)? KindOf(LifeRows rows, Guid thread)
    {
        // Only accepted thread-to-world links count. A world whose key cannot be resolved adds
        // null, which matches none of the keys below.
        var keys = rows.Links.Where(l => l.FromKind == "thread" && l.FromId == thread && l.ToKind == "world" && l.Status == "accepted")
            .Select(l => Worlds.OfId(l.ToId)?.Key).ToHashSet();
        // When a thread is in several worlds, Groups wins over Events, and Events wins over
        // Objects.
        return keys.Contains("groups") ? (Organizations, "a thread in Groups")
            : keys.Contains("events") ? (Events, "a thread in Events")
            : keys.Contains("objects") ? (Objects, "a thread in Objects") : null;
    }

    /// <summary>The great-circle distance between two points, in metres.</summary>
    private static double Metres(double lat1, double lon1, double lat2, double lon2)
    {
        static double Rad(double d) => d * Math.PI / 180;
        double dLat = Rad(lat2 - lat1), dLon = Rad(lon2 - lon1);
        // This is the haversine term. For example, a latitude difference of 0.001° gives sqrt(a) ≈
        // 8.73e-6, and 2 × 6371000 × 8.73e-6 ≈ 111 m, well within Reach.
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Math.Min keeps rounding from pushing the value past 1, where Asin would return NaN.
        // 6371000 is the Earth's mean radius in metres.
        return 2 * 6371000 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }
}

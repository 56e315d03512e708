using System.Security.Cryptography;

using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Canvas;

/// <summary>
/// The project's sky — a constellation of its own. Each person,
/// place and thread is a star. Worlds hold the home sky in seven arcs, so
/// any project lands somewhere familiar.
/// </summary>
public sealed record Sky(
    IReadOnlyList<Star> Stars,
    IReadOnlyList<StarLine> Lines,
    IReadOnlyList<(string Key, string Name, double Angle)> Worlds)
{
    public Star Find(Guid id) => Stars.FirstOrDefault(s => s.Id == id);
}

public static class Constellation
{
    /// <summary>The home sky's world arcs, in screen order.</summary>
    public static readonly string[] WorldOrder =
        ["people", "places", "groups", "objects", "events", "service", "ideas"];

    /// <summary>
    /// Lay out the project's sky. Position is deterministic: a star's place
    /// is derived from its id (SHA-256), so reopening a project never
    /// reshuffles the constellation.
    /// </summary>
    public static Sky Layout(LegacyJourney journey)
    {
        // Arcs start at -π/2 and step by 2π/7, one per entry in WorldOrder. A key the journey does
        // not name keeps the key itself as its label.
        var worlds = WorldOrder
            .Select((key, i) => (key, name: journey.Worlds.FirstOrDefault(w => w.Key == key)?.Name ?? key,
                angle: -Math.PI / 2 + i * 2 * Math.PI / WorldOrder.Length))
            .ToList();

        var stars = new List<Star>();
        foreach (var p in journey.People)
            stars.Add(RegionOf(worlds, p.Id, "person", p.Name, "people", 1.0, p.Detail));
        foreach (var p in journey.Places)
            stars.Add(RegionOf(worlds, p.Id, "place", p.Name, "places", 1.0, p.Detail));
        // A thread sits in its first world that appears in WorldOrder. With none, the world is
        // null and RegionOf puts it in the central circle. Threads draw at 1.35× the size of
        // people and places.
        foreach (var t in journey.Threads)
            stars.Add(RegionOf(worlds, t.Id, "thread", t.Name,
                t.Worlds.FirstOrDefault(w => WorldOrder.Contains(w)),
                size: 1.35, detail: t.StateName));

        var ids = stars.Select(s => s.Id).ToHashSet();
        // A line is kept only when both ends are stars. Its ends are ordered min/max, so A→B and
        // B→A collapse to one line.
        var lines = journey.Links.Where(l => ids.Contains(l.FromId) && ids.Contains(l.ToId))
            .Select(l => new StarLine(l.FromId, l.ToId))
            .DistinctBy(l => (Math.Min(l.From.GetHashCode(), l.To.GetHashCode()),
                              Math.Max(l.From.GetHashCode(), l.To.GetHashCode())))
            .ToList();

        return new Sky(stars, lines, worlds);
    }

    private static double[] Hash(Guid id)
    {
        // The first 12 digest bytes become three values in [0, 1]. The same id always gives the
        // same three values, so layout is stable across sessions.
        byte[] digest = SHA256.HashData(id.ToByteArray());
        return
        [
            BitConverter.ToUInt32(digest, 0) / (double)uint.MaxValue,
            BitConverter.ToUInt32(digest, 4) / (double)uint.MaxValue,
            BitConverter.ToUInt32(digest, 8) / (double)uint.MaxValue,
        ];
    }

    /// <summary>Which regions light up for the current selection.</summary>
    public static IReadOnlySet<Guid> Lit(Sky sky, LegacyJourney journey, Guid selected)
    {
        var lit = new HashSet<Guid>();
        var expedition = journey.Expeditions.FirstOrDefault(e => e.Id == selected);
        if (expedition is not null)
            foreach (var t in expedition.Threads)
                lit.Add(t);
        else
            lit.Add(selected);

        // Iterate over a snapshot, because lit grows inside the loop. This reaches one hop only:
        // neighbours of neighbours are not lit.
        foreach (var id in lit.ToList())
            foreach (var line in sky.Lines.Where(l => l.From == id || l.To == id))
            {
                lit.Add(line.From);
                lit.Add(line.To);
            }
        return lit;
    }

    /// <summary>
    /// A star's place on the canvas: the polar region for its world, plus the
    /// noise circle — two different hash values, so stars in the same world
    /// don't line up along a single ray.
    /// </summary>
    private static Star RegionOf(IReadOnlyList<(string Key, string Name, double Angle)> worlds,
        Guid id, string kind, string name, string? world,
        double size, string detail)
    {
        var h = Hash(id);
        if (world is null)
        {
            // Worldless stars fill a small central ring, radius 0.12–0.24, at any angle.
            var angle = h[0] * 2 * Math.PI;
            var radius = 0.12 + h[1] * 0.12;
            return new Star(id, kind, name, "", radius * Math.Cos(angle), radius * Math.Sin(angle),
                size, h[2] * 2 * Math.PI, detail);
        }

        var span = 2 * Math.PI / WorldOrder.Length;
        // The offset stays within ±41% of an arc's span, leaving an 18% gap between neighbouring
        // worlds.
        var a = WorldAngle(worlds, world) + (h[0] - 0.5) * span * 0.82;
        // Radius is 0.30–0.92, so world stars never overlap the central ring, which ends at 0.24.
        var r = 0.30 + h[1] * 0.62;
        return new Star(id, kind, name, world, r * Math.Cos(a), r * Math.Sin(a), size, h[2] * 2 * Math.PI, detail);
    }

    /// <summary>The tiny home drift — still when the user asks for it.</summary>
    public static (double X, double Y) Drift(Star s, double seconds, bool still)
    {
        if (still)
            return (s.X, s.Y);
        // X completes a cycle every 18π ≈ 56.5 s, and Y's factor of 1.3 keeps the path from
        // closing into a circle. Amplitude is 0.006 on each axis.
        var d = seconds / 9 + s.Phase;
        return (s.X + Math.Cos(d) * 0.006, s.Y + Math.Sin(d * 1.3) * 0.006);
    }

    /// <summary>
    /// A key that is not in worlds yields the default tuple, with angle 0.
    /// </summary>
    private static double WorldAngle(IReadOnlyList<(string Key, string Name, double Angle)> worlds, string world)
        => worlds.FirstOrDefault(w => w.Key == world).Angle;
}

namespace Pelnevik.Legacy.Canvas;

/// <summary>The Expedition constellation layout: the running shape arranged as its stars'
/// own sky (stars repel, edges act as springs, one stable layout per seed), and the chart
/// that carries the days as one sky in montage, a cell per seed, each sprung a little
/// from exact geometry.</summary>
public static class ExpeditionSky
{
    /// <summary>A cell never cramps onto less than this much width — at more seeds the
    /// sky simply grows rows instead of columns.</summary>
    public const double MinCell = 360;

    /// <summary>The reach of the running shape in its panel, by the star count it carries: a
    /// small shape settles near the centre and the reach climbs with the square root of the
    /// count, spanning the whole panel from thirty stars on.</summary>
    public static double Reach(int stars) => stars > 1
        ? System.Math.Min(1, 0.32 + 0.68 * System.Math.Sqrt(stars / 30.0))
        : 0.0;

    /// <summary>A text to a unit draw (0–1): the text's own bytes — FNV-1a byte values, no string.</summary>
    public static double Unit(string text)
    {
        // FNV-1a 64-bit offset basis; the same text always gives the same draw, so a seed yields
        // one stable layout.
        ulong h = 14695981039346656037UL;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(text)) { h ^= b; h *= 1099511628211UL; }
        // Mixing after the byte loop spreads short texts that differ in one byte across the high
        // bits kept below.
        h ^= h >> 29;
        h *= 13787848793156543929UL;
        h ^= h >> 32;
        // The top 53 bits over 2^53 give a double in [0, 1), never reaching 1.
        return (h >> 11) / 9007199254740992.0;
    }

    /// <summary>The stars' own sky: a hash-seeded start, 260 capped passes of pair repulsion
    /// plus line springs under a cooling pull to the centre, then normalised to Reach.
    /// A handful of days stand loosely apart; more begin to gather. Placement only — no
    /// node is named or stored.</summary>
    public static IReadOnlyList<SkyPoint> Arrange(string seed, IReadOnlyList<LegacyShapeStar> stars, IReadOnlyList<LegacyShapeLine> lines)
    {
        int n = stars.Count;
        if (n == 0) return [];
        // A lone star sits at the centre; Reach(1) is zero anyway.
        if (n == 1) return [new SkyPoint(0, 0)];
        var x = new double[n]; var y = new double[n];
        for (int i = 0; i < n; i++)
        {
            var angle = Unit(seed + "|a|" + stars[i].Key) * System.Math.PI * 2;
            // Square root of the draw spreads starts evenly over the disc area, and the 0.25 floor
            // keeps any star off the exact centre.
            var reach = 0.25 + 0.75 * System.Math.Sqrt(Unit(seed + "|r|" + stars[i].Key));
            x[i] = System.Math.Cos(angle) * reach;
            y[i] = System.Math.Sin(angle) * reach;
        }
        // Lines pointing outside the star list or at their own star are dropped, so the spring
        // loop never indexes out of range.
        var usable = lines.Where(l => l.A >= 0 && l.A < n && l.B >= 0 && l.B < n && l.A != l.B).ToList();
        var fx = new double[n]; var fy = new double[n];
        for (int pass = 0; pass < 260; pass++)
        {
            System.Array.Clear(fx); System.Array.Clear(fy);
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    var dx = x[i] - x[j]; var dy = y[i] - y[j];
                    // The squared distance is floored at 0.0004 so coincident stars get a bounded
                    // push instead of dividing by zero.
                    var distanceSquared = System.Math.Max(dx * dx + dy * dy, 0.0004);
                    var push = 0.010 / distanceSquared;
                    var d = System.Math.Sqrt(distanceSquared);
                    fx[i] += dx / d * push; fy[i] += dy / d * push;
                    fx[j] -= dx / d * push; fy[j] -= dy / d * push;
                }
            foreach (var l in usable)
            {
                var dx = x[l.B] - x[l.A]; var dy = y[l.B] - y[l.A];
                var d = System.Math.Max(System.Math.Sqrt(dx * dx + dy * dy), 0.001);
                // Springs rest at length 0.42: longer lines pull together, shorter ones push
                // apart.
                var pull = (d - 0.42) * 0.090;
                fx[l.A] += dx / d * pull; fy[l.A] += dy / d * pull;
                fx[l.B] -= dx / d * pull; fy[l.B] -= dy / d * pull;
            }
            var cool = 1.0 - (double)pass / 260;
            // The step cap falls from 0.064 on the first pass to just over 0.004 on the last, so
            // the layout settles rather than oscillating.
            var cap = 0.060 * cool + 0.004;
            for (int i = 0; i < n; i++)
            {
                // The weak pull to the centre keeps unconnected stars from drifting off under
                // repulsion.
                fx[i] -= x[i] * 0.030; fy[i] -= y[i] * 0.030;
                var m = System.Math.Sqrt(fx[i] * fx[i] + fy[i] * fy[i]);
                if (m > cap) { fx[i] *= cap / m; fy[i] *= cap / m; }
                x[i] += fx[i]; y[i] += fy[i];
            }
        }
        var cx = x.Average(); var cy = y.Average();
        var extent = 0.0;
        for (int i = 0; i < n; i++) extent = System.Math.Max(extent, System.Math.Sqrt((x[i] - cx) * (x[i] - cx) + (y[i] - cy) * (y[i] - cy)));
        // If every star ends on one point, scale is zero and all return at the origin rather than
        // dividing by zero.
        var scale = extent < 1e-9 ? 0 : Reach(n) / extent;
        return [.. Enumerable.Range(0, n).Select(i => new SkyPoint((x[i] - cx) * scale, (y[i] - cy) * scale))];
    }

    /// <summary>Splits a width×height sky into one cell per seed — columns chosen against the
    /// shape of the field and capped by MinCell, every cell an equal share held apart, its
    /// centre jittered a little from exact geometry so it reads hand-packed (the same seeded
    /// hash: same seeds, same sky). Returned in row-major order, one region per seed.</summary>
    public static IReadOnlyList<SkyRegion> Regions(IReadOnlyList<string> seeds, double width, double height)
    {
        var n = seeds.Count;
        if (n == 0 || width <= 0 || height <= 0) return [];
        // Columns follow the field's aspect, e.g. 12 seeds on 1600×900 gives round(√21.3)=5, then
        // are capped at width/360 (4 here) and at the seed count, never below 1.
        var columns = System.Math.Clamp((int)System.Math.Round(System.Math.Sqrt(n * width / height)), 1, System.Math.Max(1, System.Math.Min(n, (int)(width / MinCell))));
        var rows = (int)System.Math.Ceiling(n / (double)columns);
        var cellWidth = width / columns;
        var cellHeight = height / rows;
        var inset = 0.34 * System.Math.Min(cellWidth, cellHeight);
        var regions = new List<SkyRegion>(n);
        for (int i = 0; i < n; i++)
        {
            var row = i / columns;
            var column = i % columns;
            // Only the last row can be short; it holds the remainder, e.g. 10 seeds in 4 columns
            // leave 2.
            var inRow = row == rows - 1 ? n - row * columns : columns;
            // Partial rows centred on the sky; staggered otherwise, so a brick field
            // never lines up into a chart.
            var stagger = rows > 1 && inRow == columns ? ((row % 2 == 0 ? -0.12 : 0.12) * cellWidth) : 0.0;
            var jitterX = (Unit(seeds[i] + "|x") - 0.5) * 0.18 * cellWidth;
            var jitterY = (Unit(seeds[i] + "|y") - 0.5) * 0.18 * cellHeight;
            // The first term centres a short row by shifting it half a cell per missing star.
            var x = (columns - inRow) * cellWidth / 2 + (column + 0.5) * cellWidth + stagger + jitterX;
            var y = (row + 0.5) * cellHeight + jitterY;
            // Clamping by the inset keeps a jittered or staggered centre from pushing its region
            // past the sky's edge.
            x = System.Math.Clamp(x, inset, width - inset);
            y = System.Math.Clamp(y, inset * 0.8, height - inset * 0.8);
            regions.Add(new SkyRegion(new SkyPoint(x, y), inset, cellWidth));
        }
        return regions;
    }

    /// <summary>The named nodes the ★ interaction chooses among: the most-visited places,
    /// people, themes and things, never a thread, ties drawn by weight, then place first,
    /// then by name — at most <paramref name="most"/> of them, already ranked.</summary>
    public static IReadOnlyList<int> Named(IReadOnlyList<LegacyShapeStar> stars, int most) =>
        Enumerable.Range(0, stars.Count)
            .Where(i => stars[i].Kind != LegacyShapeKinds.Thread)
            .OrderByDescending(i => stars[i].Weight)
            .ThenBy(i => stars[i].Kind == LegacyShapeKinds.Place ? 0 : 1)
            .ThenBy(i => stars[i].Label, System.StringComparer.Ordinal)
            .Take(most)
            .ToList();
}

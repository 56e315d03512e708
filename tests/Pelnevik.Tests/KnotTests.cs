/*
 * Checks how KnotGeometry places and draws strands. It covers how free and kept angles are placed,
 * how strand strength sets line width and end point, and how view distance maps to a detail level
 * and then to a three-part tuple.
 */
using Pelnevik.Legacy.Knot;

namespace Pelnevik.Tests;

public class KnotTests
{
    [Fact]
    public void Angles_keep_what_was_kept_and_spread_the_rest_by_the_golden_angle()
    {
        // Free strand i wants i·Golden - π/2, so the first two land on -π/2 and Golden - π/2; the
        // third need only fall within -π..π.
        var spread = KnotGeometry.Angles([null, null, null]);
        Assert.Equal([-Math.PI / 2, KnotGeometry.Golden - Math.PI / 2], spread.Take(2));
        Assert.InRange(spread[2], -Math.PI, Math.PI);

        var kept = KnotGeometry.Angles([4.0, double.NaN]);
        // A kept 4.0 lies past π, so it comes back wrapped into range as 4.0 - 2π, about -2.28.
        Assert.Equal(4.0 - 2 * Math.PI, kept[0], 9);
        // Once any angle is kept, a free strand keeps clear of it.
        var clear = KnotGeometry.Angles([null, -1.5]);
        Assert.Equal(-1.5, clear[1]);
        // The free-angle search steps away from where the strand wanted to be, the minus side first.
        Assert.Equal(-Math.PI / 2 - 4 * 0.035, clear[0], 9);
        // With every direction taken, the strand keeps the angle it wanted.
        var crowded = KnotGeometry.Angles([.. Enumerable.Range(0, 40).Select(i => (double?)(i * Math.PI / 20 - Math.PI)), null]);
        // The free strand is index 40, so its fallback is Normal(40·Golden - π/2).
        Assert.Equal(KnotGeometry.Normal(40 * KnotGeometry.Golden - Math.PI / 2), crowded[40], 9);
    }

    [Fact]
    public void Stronger_strands_reach_further_and_draw_wider()
    {
        var id = Guid.NewGuid();
        var strengths = new[] { "new", "developing", "defining" };
        // Width must rise with strength, and a strength it does not list gets 5.
        Assert.Equal(strengths.Select(KnotGeometry.Width).Order(), strengths.Select(KnotGeometry.Width));
        Assert.Equal(5, KnotGeometry.Width("unknown"));
        var ends = strengths.Select(s => KnotGeometry.Strand(id, s, 0)).ToList();
        // Shape turns each strand into a path and At(…, 1) takes its end, whose rounded X grows
        // 630, 680, 720 with strength.
        Assert.Equal([630, 680, 720], ends.Select(g => Math.Round(KnotGeometry.At(KnotGeometry.Shape(g), 1).X)));
        Assert.Equal(KnotGeometry.Strand(id, "new", 0), KnotGeometry.Strand(id, "new", 0));
    }

    [Fact]
    public void Detail_shows_words_from_mid_distance_and_the_dot_only_close()
    {
        var (far, mid, close) = KnotGeometry.Distances(400);
        Assert.Equal(0, KnotGeometry.Level(far, 400), 9);
        Assert.Equal(1, KnotGeometry.Level(mid, 400), 9);
        Assert.Equal(2, KnotGeometry.Level(close, 400), 9);
        // Below level 1 only the third part is on; at 1 the first joins it; at 2 the second is on
        // and the third is off.
        Assert.Equal((0, 0, 1), KnotGeometry.Detail(0.2));
        Assert.Equal((1, 0, 1), KnotGeometry.Detail(1));
        Assert.Equal((1, 1, 0), KnotGeometry.Detail(2));
    }
}

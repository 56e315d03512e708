#pragma warning disable SA1600 // Constants carry the web's geometry values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelnevik.Legacy.Knot;

/// <summary>The knot drawing's fixed geometry: the strands, their crossings, the labels that keep
/// clear of each other, the placement of worlds and the detail shown at each zoom level.</summary>
public static class KnotGeometry
{
    /// <summary>The centre of the drawing and the pull's limits.</summary>
    public const double C = 400, PullMax = 150.0, PullExpands = 28.0, LooseStarts = 70.0;

    public const double WorldMin = 150, WorldMax = 680;

    public const double WorldHeight = 36, WorldPadding = 44;

    /// <summary>How much wider the far limit is than the view's own half.</summary>
    public const double FarWider = 1.1;

    public const double CloseHalf = 340;

    public const double LabelSize = 21, WorldSize = 19, FormingSize = 18, LooseMarkSize = 26, FanSize = 19;

    public const double NameMostShift = 90, NameStep = 2, NameGap = 3;

    public const double SettleMilliseconds = 520;

    /// <summary>How wide each strength draws its strand; an unknown strength draws at 5.</summary>
    public static double Width(string strength) => strength switch
    {
        "new" => 3.5,
        "developing" => 7,
        "defining" => 11,
        _ => 5,
    };

    /// <summary>How far each strength reaches from the centre; an unknown strength reaches 250.</summary>
    public static double Reach(string strength) => strength switch
    {
        "new" => 230,
        "developing" => 280,
        "defining" => 320,
        _ => 250,
    };

    /// <summary>An FNV-1a hash over a strand's key and a salt, as a value in <c>[0, 1)</c> to
    /// three places. It gives each strand its own lean, and stays the same on every launch,
    /// unlike the runtime's string hash code.</summary>
    public static double Hash(string id, int salt)
    {
        unchecked
        {
            // The salt is folded into the FNV offset basis, so salts 1 and 2 give the same key two
            // unrelated leans.
            var h = 0x811C9DC5u ^ (uint)salt;
            foreach (var c in id)
            {
                h ^= c;
                // The FNV-1a 32-bit prime; unchecked lets the product wrap modulo 2^32 as the hash
                // requires.
                h *= 16777619;
            }

            // Only the last three decimal digits of the hash survive, so the result is one of 1000
            // steps from 0 to 0.999.
            return h % 1000 / 1000.0;
        }
    }

    /// <summary>The strand key's form — the guid rendered `D`.</summary>
    public static string Key(Guid id) => id.ToString("D");

    /// <summary>An angle wrapped into <c>(-π, π]</c>.</summary>
    public static double Normal(double a)
    {
        // C#'s % keeps the dividend's sign, so a lands in (-2π, 2π) and both corrections below may
        // be needed.
        a = a % (Math.PI * 2);
        if (a <= -Math.PI)
        {
            a += Math.PI * 2;
        }

        if (a > Math.PI)
        {
            a -= Math.PI * 2;
        }

        return a;
    }

    /// <summary>How far two angles are apart, at most π.</summary>
    public static double Apart(double a, double b)
    {
        // The remainder wraps whole turns off first; a gap past π is then measured the short way
        // round.
        var d = Math.Abs(a - b) % (Math.PI * 2);
        return d > Math.PI ? Math.PI * 2 - d : d;
    }

    /// <summary>Every thread's angle, in the order the threads come. A kept finite angle stands;
    /// otherwise the strand spreads by the golden angle and, when any angle is kept, asks
    /// <see cref="FreeAngle"/> for a spot clear of the others.</summary>
    public static IReadOnlyList<double> Angles(IReadOnlyList<double?> kept)
    {
        // Null, NaN and infinite angles are all treated as not kept, and only finite ones block
        // later placements.
        var taken = kept.Where(a => a is { } v && double.IsFinite(v)).Select(a => a!.Value).ToList();
        var anyKept = taken.Count > 0;
        var span = new List<double>(kept.Count);
        for (var i = 0; i < kept.Count; i++)
        {
            var isKept = kept[i] is { } v && double.IsFinite(v);
            // Golden-angle spread from straight up (−π/2); strand 1 sits at about 0.83 rad, strand
            // 2 at about 3.23 rad before wrapping.
            var a = isKept ? kept[i]!.Value : i * Golden - Math.PI / 2;
            // With no kept angles the golden spread is used as is; once any exist, each new angle
            // is also added to taken so later strands keep clear of it too.
            if (!isKept && anyKept)
            {
                a = FreeAngle(a, taken);
                taken.Add(a);
            }

            span.Add(Normal(a));
        }

        return span;
    }

    /// <summary>The angle nearest to the wanted one that stays at least 0.2 away from every used
    /// angle, searched in steps of 0.035 to either side; the wanted angle when none is free.</summary>
    public static double FreeAngle(double want, IReadOnlyList<double> used)
    {
        bool Free(double a) => used.All(u => Apart(a, u) >= 0.2);
        if (Free(want))
        {
            return want;
        }

        // Ninety steps of 0.035 search about 3.15 rad each way, a little past a half turn, so
        // every direction is tried before giving up.
        for (var i = 1; i <= 90; i++)
        {
            for (var d = -1; d <= 1; d += 2)
            {
                // The minus side is tried before the plus side at each distance, so ties lean
                // anticlockwise in angle.
                var a = want + (d * i * 0.035);
                if (Free(a))
                {
                    return a;
                }
            }
        }

        return want;
    }

    /// <summary>A thread's strand: its angle, its end point at its strength's reach, and the two
    /// middle points (0.33 and 0.7 along) leaning aside by its own hashed amounts.</summary>
    public static KnotStrand Strand(Guid id, string strength, double angle)
    {
        var reach = Reach(strength);
        var x = C + (reach * Math.Cos(angle));
        var y = C + (reach * Math.Sin(angle));
        // lx, ly is the unit normal to the strand's direction; h1 and h2 lie in [−45, 45) since
        // the hash is in [0, 1) and NameMostShift is 90.
        double lx = -Math.Sin(angle), ly = Math.Cos(angle), h1 = (Hash(Key(id), 1) - 0.5) * NameMostShift, h2 = (Hash(Key(id), 2) - 0.5) * NameMostShift;
        return new(
            angle,
            new(x, y),
            new(C + (0.33 * (x - C)) + (lx * h1), C + (0.33 * (y - C)) + (ly * h1)),
            new(C + (0.7 * (x - C)) + (lx * h2), C + (0.7 * (y - C)) + (ly * h2)));
    }

    /// <summary>The strand's curve with its end moved by <paramref name="offset"/>; the middle
    /// points follow by a quarter and by 0.6 of it.</summary>
    public static KnotCurve Shape(KnotStrand g, KnotPoint offset = default) => new(
        new(g.C1.X + (offset.X * 0.25), g.C1.Y + (offset.Y * 0.25)),
        new(g.C2.X + (offset.X * 0.6), g.C2.Y + (offset.Y * 0.6)),
        new(g.End.X + offset.X, g.End.Y + offset.Y));

    /// <summary>One point along a strand's cubic from the centre.</summary>
    public static KnotPoint At(KnotCurve s, double k)
    {
        var u = 1 - k;
        return new(
            (u * u * u * C) + (3 * u * u * k * s.C1.X) + (3 * u * k * k * s.C2.X) + (k * k * k * s.End.X),
            (u * u * u * C) + (3 * u * u * k * s.C1.Y) + (3 * u * k * k * s.C2.Y) + (k * k * k * s.End.Y));
    }

    /// <summary>The bridge between two strands: their points 0.62 along, a middle drawn a quarter
    /// of the way from the centre towards their midpoint, and the eased point between them.</summary>
    public static (KnotPoint A, KnotPoint AMid, KnotPoint B, KnotPoint BMid) Crossing(KnotCurve a, KnotCurve b)
    {
        var pa = At(a, 0.62);
        var pb = At(b, 0.62);
        // The midpoint is pulled to a quarter of its distance from the centre, so the bridge dips
        // inward: a midpoint 200 out gives a middle 50 out.
        var mx = C + (((pa.X + pb.X) / 2) - C) * 0.25;
        var my = C + (((pa.Y + pb.Y) / 2) - C) * 0.25;
        // The second point is the quadratic Bézier through pa, mid, pb at t = 0.5.
        return (pa, new(mx, my), pb, new((0.25 * pa.X) + (0.5 * mx) + (0.25 * pb.X), (0.25 * pa.Y) + (0.5 * my) + (0.25 * pb.Y)));
    }

    /// <summary>A loose strand's trailing end and its mark: straight out 42 past the end, the mark
    /// 12 further on with a 6 drop.</summary>
    public static (KnotPoint E, KnotPoint P, KnotPoint L) LooseEnd(KnotCurve s, double angle)
    {
        var p = new KnotPoint(s.End.X + (Math.Cos(angle) * 42), s.End.Y + (Math.Sin(angle) * 42));
        return (s.End, p, new(p.X + (Math.Cos(angle) * 12), p.Y + (Math.Sin(angle) * 12) + 6));
    }

    /// <summary>Where a strand's label stands and its anchor: a loose strand's further out, a
    /// known one's close to the end, both nudged 6 down.</summary>
    public static (KnotPoint At, int Anchor) Label(KnotCurve s, double angle, bool looseEnd)
    {
        var dist = looseEnd ? LooseStarts : 22;
        return (new(s.End.X + (Math.Cos(angle) * dist), s.End.Y + (Math.Sin(angle) * dist) + 6), Anchor(angle));
    }

    /// <summary>The way a label hangs from its strand's angle, cut at |cos| = 0.3.</summary>
    public static int Anchor(double angle) => Math.Cos(angle) > 0.3 ? 1 : Math.Cos(angle) < -0.3 ? -1 : 0;

    /// <summary>How far each name, in order, shifts up or down so no two overlap: the smallest
    /// shift in steps of 2 with no overlap, or else the least overlapping one found.</summary>
    public static IReadOnlyList<double> SeparateNames(IReadOnlyList<KnotBox> names, IEnumerable<KnotBox> obstacles)
    {
        var taken = obstacles.ToList();
        var slide = new double[names.Count];
        for (var i = 0; i < names.Count; i++)
        {
            var name = names[i];
            double? good = null;
            var least = double.MaxValue;
            var found = 0.0;
            // The search stops at the first shift with no overlap; along goes up to 45, so shifts
            // reach ±90.
            for (double along = 0; along * NameStep <= NameMostShift && good is null; along++)
            {
                // Zero is tried once; after that down (+) comes before up (−) at each step.
                var shifts = along == 0 ? [0.0] : new[] { along * NameStep, -along * NameStep };
                foreach (var dy in shifts)
                {
                    var touches = taken.Sum(p => p.Overlap(name.Shift(0, dy), NameGap));
                    if (touches <= 0)
                    {
                        good = dy;
                        break;
                    }

                    // The small tolerance keeps the earlier, smaller shift when two overlaps are
                    // equal up to rounding.
                    if (touches < least - 1e-9)
                    {
                        least = touches;
                        found = dy;
                    }
                }
            }

            slide[i] = good ?? found;
            // Each placed name joins the obstacles, so names earlier in the list get first choice
            // and later ones move around them.
            taken.Add(name.Shift(0, slide[i]));
        }

        return slide;
    }

    /// <summary>The four points of a forming thread at a position: its angle 2.2 on per position,
    /// two ends at 345 and 385 out, and the middle points around 365.</summary>
    public static (KnotPoint A, KnotPoint AMid, KnotPoint B, KnotPoint BMid) Forming(int i)
    {
        var angle = (i * 2.2) + 0.4 - (Math.PI / 2);
        var start = new KnotPoint(C + (345 * Math.Cos(angle - 0.18)), C + (345 * Math.Sin(angle - 0.18)));
        var end = new KnotPoint(C + (385 * Math.Cos(angle + 0.18)), C + (385 * Math.Sin(angle + 0.18)));
        var (mx, my) = (C + (365 * Math.Cos(angle)), C + (365 * Math.Sin(angle)));
        // The second middle point drops 30 below the centre line or rises 18 above it, so the
        // forming curve bows away from the centre.
        return (start, new(mx + 14, my - 14), end, new(mx, my + (my > C ? 30 : -18)));
    }

    /// <summary>A pull's drift, eased out exponentially so it never goes past 150 however far
    /// the pointer moves.</summary>
    public static KnotPoint Pull(double dx, double dy)
    {
        var d = Math.Sqrt((dx * dx) + (dy * dy));
        // Eased drift is PullMax·(1 − e^(−d/150)) along the pointer's direction: d = 150 gives
        // about 94.8, and it only approaches 150. Zero movement returns no drift, avoiding
        // division by zero.
        var pull = d > 0 ? PullMax * (1 - Math.Exp(-d / PullMax)) / d : 0;
        return new(dx * pull, dy * pull);
    }

    /// <summary>The pull's settling curve — a damped return, 0 at the start, 1 at rest.</summary>
    public static double Settle(double k) => 1 - (Math.Pow(1 - k, 3) * Math.Cos(k * Math.PI * 1.6));

    /// <summary>Up to seven spread points around a strand's end: each 120 out (clamped to 30–770
    /// across and 24–786 down) and its mark 22 below or 12 above.</summary>
    public static IReadOnlyList<(KnotPoint End, KnotPoint Mark)> Fan(KnotCurve s, double angle, int count)
    {
        var n = Math.Min(count, 7);
        var fan = new List<(KnotPoint, KnotPoint)>(n);
        for (var i = 0; i < n; i++)
        {
            // Points are centred on the strand angle 0.34 apart; with n = 3 they sit at −0.34, 0
            // and +0.34.
            var a = angle + ((i - ((n - 1) / 2.0)) * 0.34);
            var x = Math.Max(30, Math.Min(770, s.End.X + (Math.Cos(a) * 120)));
            var y = Math.Max(24, Math.Min(786, s.End.Y + (Math.Sin(a) * 120)));
            fan.Add((new(x, y), new(x, y + (y > s.End.Y ? 22 : -12))));
        }

        return fan;
    }

    /// <summary>The boxes along a strand that a label keeps clear of, from 0.12 along in steps
    /// of 0.08.</summary>
    public static IEnumerable<KnotBox> StrandBoxes(KnotCurve s)
    {
        // The 1.001 bound lets floating-point drift in the sum still include the box at the end.
        for (var k = 0.12; k <= 1.001; k += 0.08)
        {
            yield return KnotBox.Around(At(s, k), 10);
        }
    }

    /// <summary>The centre's own mark, kept in with nothing drawn over it.</summary>
    public static KnotBox CentreBox => KnotBox.Around(new(C, C), 20);

    /// <summary>Where every world's dot stands — at its own angle and radius when it keeps them,
    /// otherwise at the free spot on the rings nearest its threads' mean angle, or farthest from
    /// every angle. Worlds are taken by thread count first, then in their given order.</summary>
    public static IReadOnlyDictionary<Guid, KnotPoint> PlaceWorlds(
        IReadOnlyList<KnotWorldSpot> worlds,
        IReadOnlyDictionary<Guid, double> threadAngles,
        IEnumerable<KnotBox> taken)
    {
        var occupied = taken.ToList();
        var angles = new List<double>();
        var at = new Dictionary<Guid, KnotPoint>();
        // Rank keeps the given order for equal thread counts, since the sort is made explicit
        // rather than relying on stability.
        var ordered = worlds.Select((w, i) => (World: w, Rank: i)).OrderByDescending(x => x.World.Threads.Count).ThenBy(x => x.Rank).Select(x => x.World).ToList();
        // Worlds with both a finite angle and radius are placed first so the free search below
        // keeps clear of them.
        foreach (var w in ordered.Where(w => w.Angle is { } angle && double.IsFinite(angle) && w.Radius is { } radius && double.IsFinite(radius)))
        {
            var radius = Math.Clamp(w.Radius!.Value, WorldMin, WorldMax);
            var p = new KnotPoint(C + (radius * Math.Cos(w.Angle!.Value)), C + (radius * Math.Sin(w.Angle!.Value)));
            at[w.Id] = p;
            occupied.Add(KnotBox.Centred(p, w.Width, WorldHeight));
            angles.Add(Math.Atan2(p.Y - C, p.X - C));
        }

        foreach (var w in ordered.Where(w => !at.ContainsKey(w.Id)))
        {
            var carried = w.Threads.Where(threadAngles.ContainsKey).ToList();
            double? start = null;
            if (carried.Count > 0)
            {
                var cx = 0.0;
                var cy = 0.0;
                foreach (var id in carried)
                {
                    cx += Math.Cos(threadAngles[id]);
                    cy += Math.Sin(threadAngles[id]);
                }

                // When the threads' unit vectors cancel out (e.g. two opposite angles), the mean
                // has no direction and the first thread's angle is used.
                start = Math.Sqrt(cx * cx + cy * cy) > 1e-6 ? Math.Atan2(cy, cx) : threadAngles[carried[0]];
            }

            (KnotPoint P, double S)? best = null;
            for (double radius = 270; radius <= 590; radius += 40)
            {
                for (var i = 0; i < 96; i++)
                {
                    var phi = -Math.PI / 2 + (i * Math.PI / 48);
                    var p = new KnotPoint(C + (radius * Math.Cos(phi)), C + (radius * Math.Sin(phi)));
                    var box = KnotBox.Centred(p, w.Width, WorldHeight);
                    if (occupied.Any(o => o.Hits(box, 10)))
                    {
                        continue;
                    }

                    // With a start angle the score is closeness to it; without one it is the
                    // negative of the least gap to any angle (capped at π), so the emptiest
                    // direction wins.
                    var side = start is { } value ? Apart(phi, value) : -angles.Concat(threadAngles.Values).Select(a => Apart(phi, a)).Append(Math.PI).Min();
                    // Each extra 40 of radius costs 0.08, favouring inner rings when directions
                    // are close.
                    var score = side + ((radius - 270) / 500);
                    if (best is null || score < best.Value.S - 1e-9)
                    {
                        best = (p, score);
                    }
                }
            }

            // When every spot on every ring collides, the world goes at radius 600 in its start
            // direction, or straight up.
            var placed = best?.P ?? new KnotPoint(C + (600 * Math.Cos(start ?? -Math.PI / 2)), C + (600 * Math.Sin(start ?? -Math.PI / 2)));
            at[w.Id] = placed;
            occupied.Add(KnotBox.Centred(placed, w.Width, WorldHeight));
            angles.Add(Math.Atan2(placed.Y - C, placed.X - C));
        }

        return at;
    }

    /// <summary>Bend a thread to a world: out from the thread near its end, along an arc at least
    /// 34 beyond it, and in to the world's dot.</summary>
    public static KnotWorldLink WorldLink(KnotCurve thread, KnotPoint world)
    {
        var a0 = At(thread, 0.92);
        var a0a = Math.Atan2(a0.Y - C, a0.X - C);
        var r0 = Math.Sqrt(((a0.X - C) * (a0.X - C)) + ((a0.Y - C) * (a0.Y - C)));
        var aw = Math.Atan2(world.Y - C, world.X - C);
        var rw = Math.Sqrt(((world.X - C) * (world.X - C)) + ((world.Y - C) * (world.Y - C)));
        // The arc runs at the world's radius but never within 34 of the thread's point near its
        // end.
        var rr = Math.Max(rw, r0 + 34);
        KnotPoint On(double a) => new(C + (rr * Math.Cos(a)), C + (rr * Math.Sin(a)));
        var da = aw - a0a;
        while (da > Math.PI)
        {
            da -= Math.PI * 2;
        }

        while (da < -Math.PI)
        {
            da += Math.PI * 2;
        }

        // Under 0.05 rad apart, no arc is drawn: the link goes straight out to the world.
        if (Math.Abs(da) < 0.05)
        {
            return new(a0, On(a0a), world, rr, false, world, null, world, true);
        }

        // The bends at either end of the arc cover at most 0.14 rad, or a third of the turn when
        // that is smaller.
        var step = Math.Min(0.14, Math.Abs(da) / 3) * Math.Sign(da);
        // The arc runs outside the world's dot only when it was pushed out past the world's radius
        // by more than 1.
        var far = rr > rw + 1;
        var d0 = On(a0a);
        var d1 = On(a0a + step);
        var clockwise = da > 0;
        var end = On(aw - (far ? step : 0));
        KnotPoint? approach = far ? On(aw) : null;
        return new(a0, d0, d1, rr, clockwise, end, approach, world, false);
    }

    /// <summary>How far the view must reach to keep every box inside, with a margin of 16;
    /// without worlds, a floor of <see cref="C"/>.</summary>
    public static double ViewHalf(IEnumerable<KnotBox> boxes, bool hasWorlds)
    {
        var far = 0.0;
        foreach (var b in boxes)
        {
            far = Math.Max(far, Math.Max(Math.Max(C - b.X1, b.X2 - C), Math.Max(C - b.Y1, b.Y2 - C)));
        }

        if (!hasWorlds)
        {
            // Without worlds, content inside the base half keeps the half exactly at C, with no
            // margin.
            return far <= C ? C : Math.Ceiling(far + 16);
        }

        return Math.Ceiling(Math.Max(C, far) + 16);
    }

    /// <summary>The three halves the zoom runs between: the far limit, the view's own half and
    /// the close half.</summary>
    public static (double Far, double Zoomed, double Close) Distances(double viewHalf) =>
        (Math.Ceiling(viewHalf * FarWider), viewHalf, CloseHalf);

    /// <summary>The zoom level as the log of the half: 0 at the far limit, 1 at the view's half,
    /// 2 at the close half.</summary>
    public static double Level(double half, double viewHalf)
    {
        double L(double h) => Math.Log(1 / h);
        var (far, zoomed, close) = Distances(viewHalf);
        var l = Math.Log(1 / half);
        if (l <= L(zoomed))
        {
            // Equal logs mean the far and view halves coincide; returning 1 avoids dividing by
            // zero.
            return L(zoomed) == L(far) ? 1 : (l - L(far)) / (L(zoomed) - L(far));
        }

        return L(close) == L(zoomed) ? 1 : 1 + ((l - L(zoomed)) / (L(close) - L(zoomed)));
    }

    /// <summary>How much of the words, the dot and the loose mark show at a level, eased by a
    /// smoothstep: the words fade in from 0.3, the dot from 1.3, and the loose mark fades out as
    /// the dot comes in.</summary>
    public static (double Words, double Dot, double Loose) Detail(double level)
    {
        double Ease(double x)
        {
            x = Math.Clamp(x, 0, 1);
            return x * x * (3 - (2 * x));
        }

        // Words run from 0 at level 0.3 to 1 at 0.9; the dot from 1.3 to 1.9, the loose mark the
        // reverse.
        var words = Ease((level - 0.3) / 0.6);
        var close = Ease((level - 1.3) / 0.6);
        return (words, close, 1 - close);
    }

    /// <summary>The golden angle new strands are spread by — π(3 − √5), written as a literal.</summary>
    public static readonly double Golden = 2.3999631590421577;
}

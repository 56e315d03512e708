namespace Pelnevik.Legacy.Knot;

/// <summary>A point in the plane.</summary>
public readonly record struct KnotPoint(double X, double Y)
{
    public static KnotPoint operator +(KnotPoint a, KnotPoint b) => new(a.X + b.X, a.Y + b.Y);
}

/// <summary>An axis-aligned box in the plane.</summary>
public readonly record struct KnotBox(double X1, double Y1, double X2, double Y2)
{
    public static KnotBox Around(KnotPoint p, double half) =>
        new(p.X - half, p.Y - half, p.X + half, p.Y + half);

    /// <summary>A box centred on a point.</summary>
    public static KnotBox Centred(KnotPoint p, double width, double height) =>
        new(p.X - width / 2, p.Y - height / 2, p.X + width / 2, p.Y + height / 2);

    /// <summary>
    /// Edges that only touch do not count as hits. A positive margin makes boxes count as hitting
    /// when nearer than the margin, and a negative one makes them need that much overlap.
    /// </summary>
    public bool Hits(KnotBox other, double margin) =>
        X1 - margin < other.X2 && other.X1 - margin < X2
        && Y1 - margin < other.Y2 && other.Y1 - margin < Y2;

    public KnotBox Shift(double dx, double dy) => new(X1 + dx, Y1 + dy, X2 + dx, Y2 + dy);

    /// <summary>Area of overlap, each side widened by the margin (0 when disjoint).</summary>
    public double Overlap(KnotBox other, double margin)
    {
        // The margin is added once per axis, so two boxes that touch with margin 2 give 2 by 2, an
        // area of 4.
        var w = Math.Min(X2, other.X2) - Math.Max(X1, other.X1) + margin;
        var h = Math.Min(Y2, other.Y2) - Math.Max(Y1, other.Y1) + margin;
        return w > 0 && h > 0 ? w * h : 0;
    }
}

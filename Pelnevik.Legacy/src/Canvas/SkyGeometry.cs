namespace Pelnevik.Legacy.Canvas;

/// <summary>
/// Where the project's sky puts things — pure geometry, no WPF,
/// so layout and discovery are testable.
/// </summary>
public readonly record struct SkyPoint(double X, double Y)
{
    /// <summary>
    /// Distance from the origin: (3, 4) gives 5.
    /// </summary>
    public double Length => Math.Sqrt(X * X + Y * Y);
}

public readonly record struct SkyRegion(SkyPoint Centre, double Radius, double Width);

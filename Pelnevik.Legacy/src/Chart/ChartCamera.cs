namespace Pelnevik.Legacy.Chart;

/// <summary>
/// The open chart's view window in projected map space: a centre in that space and <c>Scale</c> screen pixels
/// per map unit. One camera drives every layer of a pane, so the layers can never drift against one another.
/// It is a pure value; the canvas owns one per pane and is the only thing that changes it.
/// </summary>
public readonly record struct ChartCamera(double X, double Y, double Scale)
{
    /// <summary>The deepest zoom the chart allows.</summary>
    public const double MaxZoom = 13;
    /// <summary>
    /// At 1.2, ScaleAt gives about 94 pixels per map unit, so the world's 2π width fills roughly
    /// 590 pixels.
    /// </summary>
    public const double MinZoom = 1.2;
    public const double MinSpanKm = 70;
    public const double EarthKm = 6371.0088;

    /// <summary>Map pixels per kilometre of ground at this latitude. A flat-map scale bar divides by
    /// cos(latitude); zero at a pole is nonsense, so the cosine has a floor.</summary>
    public double PixelsPerKm(double latitude) =>
        Scale / (EarthKm * Math.Max(0.05, Math.Cos(latitude * Math.PI / 180.0)));

    /// <summary>The zoom level the current scale corresponds to.</summary>
    public double Zoom => Math.Log2(Scale * 2 * Math.PI / 256.0);

    /// <summary>The declutter density rises with zoom.</summary>
    public int Detail => Zoom < 3.2 ? 110 : Zoom < 5.6 ? 50 : 10;

    /// <summary>Projected map coordinates to screen coordinates, with the screen centre at (cx, cy).</summary>
    public (double X, double Y) ToScreen(double x, double y, double cx, double cy) =>
        (cx + (x - X) * Scale, cy - (y - Y) * Scale);

    /// <summary>
    /// This is the exact inverse of ToScreen, including the flipped Y axis.
    /// </summary>
    public (double X, double Y) FromScreen(double sx, double sy, double cx, double cy) =>
        (X + (sx - cx) / Scale, Y - (sy - cy) / Scale);

    /// <summary>Latitude at the camera's centre in degrees.</summary>
    public double Latitude => Mercator.Latitude(Y);

    /// <summary>The scale that belongs to a zoom level, with the zoom held between the minimum and maximum.</summary>
    public static double ScaleAt(double zoom) =>
        256.0 * Math.Pow(2, Math.Clamp(zoom, MinZoom, MaxZoom)) / (2 * Math.PI);

    /// <summary>A zoom step: keep the point under the cursor fixed and grow or shrink the window about it,
    /// which is what the user means by zooming at a place rather than at the middle of the map.</summary>
    public ChartCamera ZoomAt(double factor, double sx, double sy, double cx, double cy)
    {
        // The scale is clamped before the anchor is recomputed, so at a zoom limit the cursor
        // point stays fixed and the view does not jump.
        var scale = Math.Clamp(Scale * factor, ScaleAt(MinZoom), ScaleAt(MaxZoom));
        var (mx, my) = FromScreen(sx, sy, cx, cy);
        // The centre is solved from the fixed map point and the new scale, so ToScreen at the new
        // scale returns the cursor position unchanged.
        return new ChartCamera(mx - (sx - cx) / scale, my + (sy - cy) / scale, scale);
    }

    /// <summary>Drag-to-pan arithmetic: a screen delta moved back into map space, so the two views agree.</summary>
    public ChartCamera Pan(double dx, double dy) =>
        this with
        {
            X = X - dx / Scale,
            Y = Math.Clamp(Y + dy / Scale, Mercator.Y(-80), Mercator.Y(80)),
        };

    /// <summary>The whole world at once: the open state before there is a journey to fit.</summary>
    public static ChartCamera World(double width, double height) => new(
        0, Mercator.Y(20),
        Math.Clamp(Math.Min(width / (2 * Math.PI), height / (Mercator.Y(75) - Mercator.Y(-55))),
            ScaleAt(MinZoom), ScaleAt(5)));

    /// <summary>Fit the places a journey is about: their projected extent, padded, never narrower than a
    /// minimum ground span and never deeper than two steps short of the maximum zoom. A journey with nothing
    /// to fit is the world.</summary>
    public static ChartCamera Fit(IEnumerable<(double Latitude, double Longitude)> places,
        double width, double height)
    {
        var fixes = places.ToList();
        // With no places, or a pane under 10 pixels, the fit falls back to the world view. Its
        // size floor of 10 keeps the scale from reaching zero or going negative.
        if (fixes.Count == 0 || width < 10 || height < 10) return World(Math.Max(width, 10), Math.Max(height, 10));
        var minX = fixes.Min(p => Mercator.X(p.Longitude));
        var maxX = fixes.Max(p => Mercator.X(p.Longitude));
        var minY = fixes.Min(p => Mercator.Y(p.Latitude));
        var maxY = fixes.Max(p => Mercator.Y(p.Latitude));
        var cx = (minX + maxX) / 2;
        var cy = (minY + maxY) / 2;

        // Never a span narrower than 70 km of ground, so one remembered town does not fill the whole screen.
        var minSpan = MinSpanKm / (EarthKm * Math.Max(0.05, Math.Cos(Mercator.Latitude(cy) * Math.PI / 180)));
        // The 70 km floor is turned into map units through the cosine of the centre latitude, the
        // same way PixelsPerKm does it.
        var spanX = Math.Max(maxX - minX, minSpan) * 1.4;
        var spanY = Math.Max(maxY - minY, minSpan) * 1.4;
        // Padding by 1.4 leaves a margin around the outermost places, and the zoom stops two steps
        // short of the maximum. For example, an 800-pixel width over a span of 0.01 map units
        // gives 800 / 0.014, about 57,000 pixels per unit, unless the clamp caps it.
        var scale = Math.Clamp(Math.Min(width / spanX, height / spanY), ScaleAt(MinZoom), ScaleAt(MaxZoom - 2));
        return new ChartCamera(cx, cy, scale);
    }
}

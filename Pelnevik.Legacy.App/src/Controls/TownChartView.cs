using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using Pelnevik.Domain;
using Pelnevik.Legacy.Chart;
using Pelnevik.Legacy.Places;

namespace Pelnevik.Legacy.App.Controls;

/// <summary>
/// The chart of one town: Natural Earth land, lakes, rivers, states, countries and
/// coastline at the atlas's detail levels, a glow and a pin where the town lies, and
/// its short name beside them. The atlas is loaded here on first showing, off the UI
/// thread. The map data: Made with Natural Earth (public domain).
/// </summary>
public sealed class TownChartView : FrameworkElement
{
    private ChartAtlas? _atlas;
    private bool _loading;
    private const double Pad = 22;

    /// <summary>Frozen once: the static pens and brushes draw every frame.</summary>
    private static Brush Frozen(Brush b)
    {
        b.Freeze();
        return b;
    }

    private static Pen Frozen(Pen p)
    {
        p.Freeze();
        return p;
    }

    /// <summary>Faces for a scene that never changes: do not re-lookup every frame.</summary>
    private static readonly Typeface Face = new("Palatino Linotype"), Small = new("Segoe UI");

    private static readonly Color Night = Rgb(11, 28, 42), Deep = Rgb(6, 18, 28);
    private static readonly Color Ivory = Rgb(237, 230, 214), Sea = Rgb(143, 193, 196);
    private static readonly Color Rope = Rgb(176, 145, 116);
    private static readonly Color Faint = Rgb(156, 148, 131);
    private static readonly Brush LandFill = Frozen(new SolidColorBrush(Rgb(23, 45, 59)));
    private static readonly Brush LakeFill = Frozen(new SolidColorBrush(Rgb(10, 26, 39)));
    private static readonly Pen CoastPen = Frozen(new Pen(Frozen(
        new SolidColorBrush(A(Rope, 150))), 0.9) { LineJoin = PenLineJoin.Round });
    private static readonly Pen LakePen = Frozen(new Pen(Frozen(
        new SolidColorBrush(A(Rope, 85))), 0.7) { LineJoin = PenLineJoin.Round });
    private static readonly Pen RiverPen = Frozen(new Pen(Frozen(new SolidColorBrush(
        A(Sea, 120))), 1.2) { LineJoin = PenLineJoin.Round });
    private static readonly Pen BorderPen = Frozen(new Pen(Frozen(new SolidColorBrush(
        A(Rope, 120))), 0.9) { DashStyle = new DashStyle(new[] { 5.0, 3 }, 0) });
    private static readonly Pen StatePen = Frozen(new Pen(Frozen(new SolidColorBrush(
        A(Rope, 70))), 0.7) { DashStyle = new DashStyle(new[] { 2.0, 3 }, 0) });

    public static readonly DependencyProperty TownProperty =
        DependencyProperty.Register(nameof(Town), typeof(Town), typeof(TownChartView),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((TownChartView)d).TownChanged()));

    public TownChartView()
    {
        Focusable = false;
        ClipToBounds = true;
        Height = 240;
        IsVisibleChanged += (_, _) => { if (IsVisible) EnsureLoaded(); };
    }

    public Town? Town
    {
        get => (Town?)GetValue(TownProperty);
        set => SetValue(TownProperty, value);
    }

    /// <summary>
    /// With unbounded width the view asks for 560 px, and otherwise it takes the available width up
    /// to 640 px; the height is always the fixed Height.
    /// </summary>
    protected override Size MeasureOverride(Size available)
        => new(double.IsInfinity(available.Width) ? 560 : Math.Min(available.Width, 640), Height);

    private void TownChanged()
    {
        var t = Town;
        // The automation name follows the town and is cleared when there is none.
        AutomationProperties.SetName(this,
            t is null ? "" : PlacementWords.ChartOf(t.Label));
    }

    /// <summary>Loaded on first showing, off the UI thread.</summary>
    private void EnsureLoaded()
    {
        // Both the visibility change and OnRender call here, and the flag keeps a second load from
        // starting while one is in progress.
        if (_loading || _atlas is not null) return;
        _loading = true;
        Task.Run(ChartAtlas.Load).ContinueWith(t =>
        {
            // This continuation runs on the UI thread through the captured context, so the two
            // fields and InvalidateVisual need no locking. A failed load leaves _atlas null, and
            // the next render or the next time the view is shown tries again.
            _loading = false;
            if (t.IsCompletedSuccessfully) _atlas = t.Result;
            else System.Diagnostics.Trace.TraceError("Chart atlas load failed: {0}",
                t.Exception?.GetBaseException());
            if (_atlas is not null) InvalidateVisual();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        dc.DrawRoundedRectangle(
            new RadialGradientBrush(Night, Deep) { RadiusX = 0.75, RadiusY = 0.75},
            new Pen(new SolidColorBrush(A(Rope, 60)), 1), new Rect(0.5, 0.5, Math.Max(0, w - 1), Math.Max(0, h - 1)),
            6, 6);
        var t = Town;
        // Below 40 px a side there is no room to draw, so only the frame is shown.
        if (t is null || w < 40 || h < 40) return;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var cx = w / 2;
        var cy = h / 2;
        if (_atlas is null)
        {
            EnsureLoaded();
            Text(dc, "Drawing the chart…", new Point(cx, cy), 14, Faint, 1, dpi, Face, true);
            return;
        }
        // Fit the camera to the one place, inside the padding.
        var cam = ChartCamera.Fit([(t.Latitude, t.Longitude)], w - 2 * Pad, h - 2 * Pad);
        // The top-left corner gives the least x and the greatest y, because screen y runs downward
        // while map y runs north.
        var (x0, y1) = cam.FromScreen(-10, -10, cx, cy);
        // The bottom-right corner gives the greatest x and the least y, so x0 ≤ x1 and y0 ≤ y1
        // hold for the culling below.
        var (x1, y0) = cam.FromScreen(w + 10, h + 10, cx, cy);
        var zoom = cam.Zoom;
        // The clip sits one pixel inside the frame, so the layers never draw over its rounded
        // border.
        dc.PushClip(new RectangleGeometry(new Rect(1, 1, Math.Max(0, w - 2),
            Math.Max(0, h - 2)), 6, 6));
        // Filled layers first, then the lines over them.
        dc.DrawGeometry(LandFill, null, Geometry(ChartLayerKind.Land, true, cam, zoom,
            x0, x1, y0, y1, cx, cy));
        dc.DrawGeometry(LakeFill, LakePen, Geometry(ChartLayerKind.Lakes, true, cam, zoom,
            x0, x1, y0, y1, cx, cy));
        // Rivers beneath the borders; only those of rank 6 and below.
        dc.DrawGeometry(null, RiverPen, Geometry(ChartLayerKind.Rivers, false, cam, zoom,
            x0, x1, y0, y1, cx, cy, f => f.Rank <= 6));
        dc.DrawGeometry(null, StatePen, Geometry(ChartLayerKind.States, false, cam, zoom,
            x0, x1, y0, y1, cx, cy));
        dc.DrawGeometry(null, BorderPen, Geometry(ChartLayerKind.Countries, false, cam, zoom,
            x0, x1, y0, y1, cx, cy));
        dc.DrawGeometry(null, CoastPen, Geometry(ChartLayerKind.Coastline, false, cam, zoom,
            x0, x1, y0, y1, cx, cy));
        // The mark: a glow about six kilometres across, clamped on screen, and the pin.
        var (px, py) = cam.ToScreen(Mercator.X(t.Longitude), Mercator.Y(t.Latitude), cx, cy);
        var c = new Point(px, py);
        // The glow radius is six kilometres in pixels, held between 10 and 60. At 3 px/km that
        // gives 18 px, and at 0.5 px/km it is clamped up to 10.
        var glowRadius = Math.Clamp(6 * cam.PixelsPerKm(t.Latitude), 10, 60);
        dc.DrawEllipse(new RadialGradientBrush(A(Sea, 110), A(Sea, 0)), null, c, glowRadius, glowRadius);
        dc.DrawEllipse(new SolidColorBrush(A(Sea, 230)), null, c, 2.4, 2.4);
        Text(dc, t.Short, new Point(px + 10, py - 9), 14, Ivory, 1, dpi, Face);
        // Credit where the ground came from: the published line-work, present.
        Text(dc, "Made with Natural Earth.", new Point(w - 8, h - 18), 10, Faint,
            0.6, dpi, Small, right: true);
        // This pops the rounded clip pushed before the layers; the early returns above come before
        // the push.
        dc.Pop();
    }

    private static void Text(DrawingContext dc, string text, Point at, double size, Color color,
        double opacity, double dpi, Typeface face, bool centered = false, bool right = false)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            face, size, new SolidColorBrush(A(color, (int)(255 * opacity))), dpi);
        // When centered is set it wins over right.
        var x = centered ? at.X - ft.Width / 2 : right ? at.X - ft.Width : at.X;
        dc.DrawText(ft, new Point(x, centered ? at.Y - ft.Height / 2 : at.Y));
    }

    /// <summary>What survives the camera at this zoom, as a path in screen space:
    /// filled rings closed under even-odd, lines open through their points.</summary>
    private Geometry Geometry(ChartLayerKind kind, bool filled, ChartCamera cam, double zoom,
        double x0, double x1, double y0, double y1, double cx, double cy,
        Func<ChartFeature, bool>? keep = null)
    {
        var path = new StreamGeometry { FillRule = FillRule.EvenOdd };
        var points = new List<Point>(256);
        using (var g = path.Open())
        {
            // The detail level follows the camera.
            foreach (var f in _atlas!.Layer(cam.Detail, kind)?.Features ?? [])
            {
                // Skip features below their minimum zoom or outside the view.
                if (f.MinZoom > zoom + 0.6) continue;
                // Features are dropped when their bounds lie wholly outside the view box, which
                // reaches ten pixels beyond each edge, so a line that crosses the edge still runs
                // off the canvas.
                if (f.East < x0 || f.West > x1 || f.North < y0 || f.South > y1) continue;
                if (keep != null && !keep(f)) continue;
                foreach (var part in f.Parts)
                {
                    points.Clear();
                    // Parts hold flat x,y pairs, so an odd trailing value is ignored.
                    var n = part.Length / 2;
                    var lastX = double.NaN;
                    var lastY = double.NaN;
                    for (var i = 0; i < n; i++)
                    {
                        var (sx, sy) = cam.ToScreen(part[i * 2], part[i * 2 + 1], cx, cy);
                        // The first and last points always stay, so a ring still closes.
                        // Between them, points within a pixel of the last kept one are
                        // dropped: the eye keeps nothing of them.
                        if (i > 0 && i < n - 1 && Math.Abs(sx - lastX) < 0.8
                            && Math.Abs(sy - lastY) < 0.8) continue;
                        points.Add(new Point(sx, sy));
                        lastX = sx;
                        lastY = sy;
                    }
                    // A ring needs at least three points to enclose an area and a line needs two;
                    // shorter parts are skipped so that no empty figure is begun.
                    if (points.Count < (filled ? 3 : 2)) continue;
                    // Filled parts are closed figures, and open lines are left unfilled.
                    g.BeginFigure(points[0], filled, filled);
                    // Line segments are stroked only for open lines; filled rings take their
                    // outline from the pen passed to DrawGeometry, which only lakes set.
                    g.PolyLineTo(points.GetRange(1, points.Count - 1), !filled, true);
                }
            }
        }
        // The geometry is frozen because it is built again on every render and nothing changes it
        // afterwards.
        path.Freeze();
        return path;
    }

    private static Color Rgb(int r, int g, int b) => Color.FromRgb((byte)r, (byte)g, (byte)b);

    /// <summary>
    /// Alpha is clamped before the byte cast, so values outside 0–255 saturate rather than wrap.
    /// </summary>
    private static Color A(Color c, int a) => Color.FromArgb((byte)Math.Clamp(a, 0, 255), c.R, c.G, c.B);
}

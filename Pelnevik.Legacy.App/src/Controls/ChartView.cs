/*
 * Draws a pannable, zoomable chart of a journey's places over land, water and boundary layers from
 * an atlas and a town list that are loaded once on a pool thread. When the journey changes,
 * ChartPlaces.From rebuilds the place list and, if the chart is fitted, Refit frames the camera
 * around it. Each OnRender takes the current camera, reuses or rebuilds the cached layer geometry
 * in Map, then draws the graticule, the voyage legs, the place dots, town names from Bearings, the
 * place names, the scale bar and the compass. A list of taken rectangles is shared through that
 * order, so later labels avoid earlier ones. A per-frame Tick eases the camera toward a selected
 * place and the insets toward their targets, while mouse handlers pan, zoom, track hover and pass
 * clicks to ChooseCommand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using Pelnevik.Legacy.Chart;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Places;

namespace Pelnevik.Legacy.App.Controls;

/// <summary>
/// Your Journey on a chart of the natural earth, drawn from <see cref="ChartAtlas"/> through a
/// <see cref="ChartCamera"/>.
///
/// One drawing surface, no controls drawn into it. The chart comes to rest on your places. A selected
/// place draws the chart across to it. Places outside the focused Memory or the year under the
/// reader's hand recede; the voyage joins its places in order with a curved dashed line, and the
/// names look for clear ground.
///
/// <b>Respects</b> the system reduce-motion setting and does nothing at all while it is off-screen.
/// </summary>
public sealed class ChartView : FrameworkElement
{
    /// <summary>
    /// A new journey rebuilds the place list and refits when the chart is fitted or has no camera
    /// yet.
    /// </summary>
    public static readonly DependencyProperty JourneyProperty = DependencyProperty.Register(
        nameof(Journey), typeof(LegacyJourney), typeof(ChartView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
            (d, _) => ((ChartView)d).JourneyChanged()));

    /// <summary>
    /// Only triggers a redraw: a new lit set dims places differently but never moves the camera.
    /// </summary>
    public static readonly DependencyProperty LitProperty = DependencyProperty.Register(
        nameof(Lit), typeof(IReadOnlySet<Guid>), typeof(ChartView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// A change calls TurnToSelected, which either jumps or starts an eased turn; setting it to
    /// null leaves the camera where it is.
    /// </summary>
    public static readonly DependencyProperty SelectedProperty = DependencyProperty.Register(
        nameof(Selected), typeof(Guid?), typeof(ChartView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
            (d, _) => ((ChartView)d).TurnToSelected()));

    /// <summary>
    /// Only affects dimming and labels during render; the camera is not touched.
    /// </summary>
    public static readonly DependencyProperty YearProperty = DependencyProperty.Register(
        nameof(Year), typeof(int?), typeof(ChartView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Invoked with the place a reader clicks.</summary>
    public static readonly DependencyProperty ChooseCommandProperty = DependencyProperty.Register(
        nameof(ChooseCommand), typeof(ICommand), typeof(ChartView));

    /// <summary>How much of each side is covered, so the places stay clear of it.</summary>
    public static readonly DependencyProperty LeftInsetProperty = DependencyProperty.Register(
        nameof(LeftInset), typeof(double), typeof(ChartView),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Mirrors LeftInset; Tick eases the drawn inset toward this value instead of jumping to it.
    /// </summary>
    public static readonly DependencyProperty RightInsetProperty = DependencyProperty.Register(
        nameof(RightInset), typeof(double), typeof(ChartView),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Two-way by default, so the view can report that the reader has moved the chart; zooming,
    /// panning and turning set it false with SetCurrentValue, which keeps any binding in place.
    /// </summary>
    public static readonly DependencyProperty FittedProperty = DependencyProperty.Register(
        nameof(Fitted), typeof(bool), typeof(ChartView),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) =>
            {
                // Only a change to true refits; a change to false leaves the camera as the reader
                // put it.
                if ((bool)e.NewValue) ((ChartView)d).Refit();
            }));

    public LegacyJourney? Journey
    {
        get => (LegacyJourney?)GetValue(JourneyProperty);
        set => SetValue(JourneyProperty, value);
    }

    /// <summary>The places in the focused Memory. Null or empty lights all of them.</summary>
    public IReadOnlySet<Guid>? Lit
    {
        get => (IReadOnlySet<Guid>?)GetValue(LitProperty);
        set => SetValue(LitProperty, value);
    }

    /// <summary>The place you are reading about, turned to the front.</summary>
    public Guid? Selected
    {
        get => (Guid?)GetValue(SelectedProperty);
        set => SetValue(SelectedProperty, value);
    }

    /// <summary>The year under the reader's hand. Places not there recede.</summary>
    public int? Year
    {
        get => (int?)GetValue(YearProperty);
        set => SetValue(YearProperty, value);
    }

    public ICommand? ChooseCommand
    {
        get => (ICommand?)GetValue(ChooseCommandProperty);
        set => SetValue(ChooseCommandProperty, value);
    }

    public double LeftInset
    {
        get => (double)GetValue(LeftInsetProperty);
        set => SetValue(LeftInsetProperty, value);
    }

    public double RightInset
    {
        get => (double)GetValue(RightInsetProperty);
        set => SetValue(RightInsetProperty, value);
    }

    public bool Fitted
    {
        get => (bool)GetValue(FittedProperty);
        set => SetValue(FittedProperty, value);
    }

    /// <summary>
    /// Shared by every instance; names use this face, grid labels and towns use the small face.
    /// </summary>
    private static readonly Typeface Face =
        new(new FontFamily("Palatino Linotype"), FontStyles.Normal, FontWeights.Normal,
            FontStretches.Normal);

    private static readonly Typeface Small =
        new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal,
            FontStretches.Normal);

    private static readonly Typeface SmallCaps =
        new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold,
            FontStretches.Normal);

    /// <summary>
    /// Freezing lets the static brushes and pens be shared by every instance and across threads
    /// without change tracking.
    /// </summary>
    private static Brush Frozen(Brush b) { b.Freeze(); return b; }

    private static Pen Frozen(Pen p) { p.Freeze(); return p; }

    /// <summary>
    /// The clamp keeps computed opacities in range, so A(Sea, 300) gives alpha 255 and a negative
    /// value gives 0 rather than wrapping through the byte cast.
    /// </summary>
    private static Color A(Color c, int alpha) =>
        Color.FromArgb((byte)Math.Clamp(alpha, 0, 255), c.R, c.G, c.B);

    // A moonless dark blue-green.
    private static readonly Color Night = Color.FromRgb(11, 28, 42);
    private static readonly Color Deep = Color.FromRgb(6, 18, 28);
    private static readonly Color Ivory = Color.FromRgb(237, 230, 214);
    private static readonly Color Gold = Color.FromRgb(217, 179, 108);
    private static readonly Color Sea = Color.FromRgb(143, 193, 196);
    private static readonly Color Rope = Color.FromRgb(176, 145, 116);
    private static readonly Color Faint = Color.FromRgb(156, 148, 131);

    private static readonly Color LandColor = Color.FromRgb(23, 45, 59);
    private static readonly Color LakeColor = Color.FromRgb(10, 26, 39);

    /// <summary>
    /// Land is filled first and lakes are filled on top, so a lake reads as a darker hole in the
    /// land.
    /// </summary>
    private static readonly Brush LandFill = Frozen(new SolidColorBrush(LandColor));
    private static readonly Brush LakeFill = Frozen(new SolidColorBrush(LakeColor));

    private static readonly Pen CoastPen = Frozen(new Pen(
        Frozen(new SolidColorBrush(A(Rope, 150))), 0.9) { LineJoin = PenLineJoin.Round });

    private static readonly Pen LakePen = Frozen(new Pen(
        Frozen(new SolidColorBrush(A(Rope, 85))), 0.7) { LineJoin = PenLineJoin.Round });

    private static readonly Pen RiverPen = Frozen(new Pen(
        Frozen(new SolidColorBrush(A(Sea, 120))), 1.2) { LineJoin = PenLineJoin.Round });

    private static readonly Pen BrookPen = Frozen(new Pen(
        Frozen(new SolidColorBrush(A(Sea, 70))), 0.7) { LineJoin = PenLineJoin.Round });

    private static readonly Pen BorderPen = Frozen(new Pen(
        Frozen(new SolidColorBrush(A(Rope, 120))), 0.9)
    {
        // National borders use longer dashes than the state lines below, so the two kinds of
        // boundary stay distinct.
        DashStyle = new DashStyle(new[] { 5d, 3d }, 0)
    });

    private static readonly Pen StatePen = Frozen(new Pen(
        Frozen(new SolidColorBrush(A(Rope, 70))), 0.7)
    {
        DashStyle = new DashStyle(new[] { 2d, 3d }, 0)
    });

    /// <summary>
    /// Kept very faint so the grid never competes with the coastlines drawn beneath it.
    /// </summary>
    private static readonly Pen GridPen = Frozen(new Pen(
        Frozen(new SolidColorBrush(A(Rope, 26))), 0.6));

    // The geometry only depends on the camera, the detail and the viewport. Parting a curtain does
    // not change any of them, so the coastlines are not rebuilt for the whole animation.
    private sealed record Built(
        double Scale,
        int Detail,
        double AnchorX,
        double AnchorY,
        double X0,
        double Y0,
        double X1,
        double Y1,
        double Width,
        double Height,
        IReadOnlyList<(Geometry Geometry, Brush Fill, Pen Stroke)> Layers);

    /// <summary>
    /// Last result of Map; reused while scale, detail and viewport size match and the visible area
    /// stays inside its padded bounds.
    /// </summary>
    private Built? _built;

    // Load the atlas once, off the UI thread.
    private ChartAtlas? _atlas;
    /// <summary>
    /// Loaded by the same task as the atlas; while null, Bearings draws no town names.
    /// </summary>
    private Gazetteer? _towns;
    /// <summary>
    /// Set while the load task runs, so repeated renders and visibility changes do not start a
    /// second load.
    /// </summary>
    private bool _loading;

    // ----------------------------------------------------------------- camera & insets

    // Room kept clear above, below and on either side of the places.
    private const double Top = 170;
    /// <summary>
    /// These margins feed Free; a control shorter than Top plus Bottom plus 160 still gets a 160
    /// high free area that runs past its bottom edge.
    /// </summary>
    private const double Bottom = 104;
    /// <summary>
    /// Added on both sides beyond the insets, so places never sit flush against a covering panel.
    /// </summary>
    private const double Side = 36;

    /// <summary>
    /// The current view, replaced as a whole by Refit, ZoomBy, Pan and the eased turn in Tick.
    /// </summary>
    private ChartCamera _camera;
    /// <summary>
    /// Stays false until Refit runs with a nonzero width, so size changes, journey changes and
    /// rendering keep fitting until the control has really been laid out.
    /// </summary>
    private bool _hasCamera;

    /// <summary>
    /// The insets actually in use, easing toward LeftInset and RightInset in Tick; Free reads
    /// these, not the properties.
    /// </summary>
    private double _left;
    private double _right;

    // ------------------------------------------------------------------ interaction

    private Guid? _hover;
    /// <summary>
    /// Where the left button went down, null while it is up; a drag only counts once the pointer
    /// has left this point by more than four pixels.
    /// </summary>
    private Point? _down;
    /// <summary>
    /// Previous pointer position during a drag, so each move pans by the change since the last one.
    /// </summary>
    private Point _last;
    private bool _dragging;

    // A gentle turn toward a place that came from elsewhere. It stands down the moment a reader does
    // anything, because it is not theirs.
    private (double X, double Y)? _turnTo;

    /// <summary>
    /// Every entry is treated as having a latitude and longitude, since the code reads both with
    /// .Value.
    /// </summary>
    private IReadOnlyList<ChartPlace> _places = Array.Empty<ChartPlace>();

    public ChartView()
    {
        Focusable = false;
        ClipToBounds = true;

        // The per-frame handler is attached only while loaded, so an unloaded control is neither
        // animated nor held by the static Rendering event.
        Loaded += (_, _) => CompositionTarget.Rendering += Tick;
        Unloaded += (_, _) => CompositionTarget.Rendering -= Tick;

        // The first time the control becomes visible starts the background load; OnRender also
        // asks for it.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) EnsureLoaded();
        };

        AutomationProperties.SetName(this, "Chart of your places");
    }

    // ----------------------------------------------------------------- data

    private void EnsureLoaded()
    {
        // A no-op while a load runs or after one succeeded.
        if (_loading || _atlas is not null) return;
        _loading = true;

        // Both loads run on a pool thread, and the continuation is queued on the UI
        // synchronization context captured here, so the fields and InvalidateVisual are touched
        // only on the UI thread; this must be called where such a context exists.
        _ = Task.Run(() => (ChartAtlas.Load(), Gazetteer.Load()))
            .ContinueWith(t =>
            {
                // Cleared whether or not the load worked, so a failure leaves _atlas null and the
                // next render or visibility change tries again.
                _loading = false;
                if (t.IsCompletedSuccessfully)
                {
                    (_atlas, _towns) = t.Result;
                }
                else System.Diagnostics.Trace.TraceError("Chart atlas load failed: {0}",
                    t.Exception?.GetBaseException());
                // Redraws only after a successful load, replacing the placeholder text.
                if (_atlas is not null) InvalidateVisual();
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void JourneyChanged()
    {
        _places = ChartPlaces.From(Journey);

        // With 12 places of which 9 have positions, the help text reads that 9 of 12 are on the
        // chart and adds the sentence about finding the others.
        var placed = _places.Count;
        var total = Journey?.Places.Count ?? 0;
        AutomationProperties.SetHelpText(this, placed == 0
            ? "No place in your Journey has a position yet."
            : $"{placed} of your {total} places are on the chart." +
              (total > placed ? " Your PC can find where the others are." : ""));

        // A reader's own pan and zoom survive a journey change unless the chart is still fitted.
        if (Fitted || !_hasCamera) Refit();
    }

    // ----------------------------------------------------------------- framing

    /// <summary>The part of the chart the places are fitted into, clear of the insets.</summary>
    private Rect Free()
    {
        // With a width of 1000, insets 0 and 300, the free width is 1000 - 300 - 72 = 628 starting
        // at x 36; a height of 700 gives 700 - 170 - 104 = 426.
        var width = Math.Max(240, ActualWidth - _left - _right - 2 * Side);
        return new Rect(_left + Side, Top, width, Math.Max(160, ActualHeight - Top - Bottom));
    }

    /// <summary>
    /// The camera positions everything relative to this point, so easing an inset shifts the centre
    /// and slides the whole chart with it.
    /// </summary>
    private (double X, double Y) Centre()
    {
        var free = Free();
        return (free.X + free.Width / 2, free.Y + free.Height / 2);
    }

    private void Refit()
    {
        var free = Free();
        // Frames the places' latitudes and longitudes in the free area's size, not the control's,
        // so the insets and margins stay clear.
        _camera = ChartCamera.Fit(
            _places.Select(p => (p.Place.Latitude!.Value, p.Place.Longitude!.Value)),
            free.Width, free.Height);
        // A fit made before layout, at zero width, is not counted, so the next size change or
        // render fits again.
        _hasCamera = ActualWidth > 0;
        InvalidateVisual();
    }

    /// <summary>
    /// The explicit Refit is needed because setting Fitted when it is already true raises no change
    /// and so no refit.
    /// </summary>
    public void Fit()
    {
        SetCurrentValue(FittedProperty, true);
        Refit();
    }

    /// <summary>
    /// The two factors are reciprocals, since 1.6 × 0.625 = 1, so Closer then Farther restores the
    /// scale.
    /// </summary>
    public void Closer() => ZoomBy(1.6, null);

    public void Farther() => ZoomBy(0.625, null);

    /// <summary>
    /// Zooms about the given point, or about the free area's centre when none is given, and marks
    /// the chart as no longer fitted.
    /// </summary>
    private void ZoomBy(double factor, Point? at)
    {
        var (cx, cy) = Centre();
        var p = at ?? new Point(cx, cy);
        _camera = _camera.ZoomAt(factor, p.X, p.Y, cx, cy);
        SetCurrentValue(FittedProperty, false);
        InvalidateVisual();
    }

    /// <summary>
    /// True when the system has turned client area animation off; turns and inset changes then jump
    /// instead of easing.
    /// </summary>
    private static bool Still => !SystemParameters.ClientAreaAnimation;

    private void TurnToSelected()
    {
        if (Selected is not { } id) return;

        // A selected place that has no position on the chart leaves the camera alone.
        var place = _places.FirstOrDefault(p => p.Place.Id == id);
        if (place is null) return;

        // The target is in the same projected coordinates as the camera's X and Y.
        var target = (Mercator.X(place.Place.Longitude!.Value), Mercator.Y(place.Place.Latitude!.Value));
        SetCurrentValue(FittedProperty, false);

        // Jumps at once when motion is reduced or the control is hidden, because Tick returns
        // early while hidden and would never complete the turn.
        if (Still || !IsVisible)
        {
            _camera = _camera with { X = target.Item1, Y = target.Item2 };
            InvalidateVisual();
            return;
        }

        // Tick eases toward this target; a press or a wheel turn clears it.
        _turnTo = target;
    }

    private void Tick(object? sender, EventArgs e)
    {
        // Hidden controls do no per-frame work at all.
        if (!IsVisible) return;

        if (_turnTo is { } target)
        {
            // Each frame covers 16 percent of the remaining gap, so a 100 pixel gap becomes 84,
            // then about 70.6, shrinking geometrically.
            var x = _camera.X + (target.X - _camera.X) * 0.16;
            var y = _camera.Y + (target.Y - _camera.Y) * 0.16;

            // Once both axes are within half a pixel at the current scale, the camera snaps onto
            // the target and the turn ends, so it does not creep forever.
            if (Math.Abs(target.X - x) * _camera.Scale < 0.5 &&
                Math.Abs(target.Y - y) * _camera.Scale < 0.5)
            {
                (x, y) = target;
                _turnTo = null;
            }

            _camera = _camera with { X = x, Y = y };
            InvalidateVisual();
        }

        // When both insets are within half a pixel of their targets there is nothing to ease, so
        // idle frames stop here.
        if (!(Math.Abs(_left - LeftInset) > 0.5 || Math.Abs(_right - RightInset) > 0.5)) return;

        if (Still)
        {
            (_left, _right) = (LeftInset, RightInset);
        }
        else
        {
            // Each frame covers 14 percent of the remaining difference; values within half a pixel
            // are left as they are, because the check above returns first.
            _left += (LeftInset - _left) * 0.14;
            _right += (RightInset - _right) * 0.14;
        }

        // A fitted chart is refitted into the changing free area every frame; otherwise the camera
        // keeps its place and only the centre moves.
        if (Fitted)
        {
            Refit();
            return;
        }

        InvalidateVisual();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // Resizing refits a fitted chart, or one that has never had a usable camera.
        if (Fitted || !_hasCamera) Refit();
    }

    // ------------------------------------------------------------- drawing

    /// <summary>What the chart is drawn from. Meant to be overridden, never called.</summary>
    /// <remarks>
    /// One geometry group per layer carries the whole chart; the camera only moves a transform
    /// over it until the view leaves the ground that was built.
    /// </remarks>
    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;

        // The background is drawn each render, before anything else, so it is the bottom layer.
        dc.DrawRectangle(
            new RadialGradientBrush(Night, Deep) { RadiusX = 0.75, RadiusY = 0.75 },
            null,
            new Rect(0, 0, w, h));

        // Needed by every FormattedText drawn below so the text is measured for this display.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var free = Free();
        var (cx, cy) = Centre();

        // Until the atlas arrives only the background and a placeholder are drawn; EnsureLoaded
        // does nothing if a load is already running.
        if (_atlas is null)
        {
            EnsureLoaded();
            Text(dc, "Drawing the chart…", new Point(cx, cy), 16, Faint, 1, dpi, Face, centered: true);
            return;
        }

        // Covers a camera that was never fitted at a usable size before the first full render.
        if (!_hasCamera) Refit();

        // One camera value is used for the whole render, so every layer lines up.
        var cam = _camera;

        // ------------------------------------------------------------- the land
        var built = Map(cam, cx, cy, w, h);
        // The cached geometry was built relative to the camera position at build time; this offset
        // moves it to where that point sits now, so a pan of 50 pixels shifts the layers by 50
        // without a rebuild.
        var (ox, oy) = cam.ToScreen(built.AnchorX, built.AnchorY, cx, cy);
        dc.PushTransform(new TranslateTransform(ox, oy));
        foreach (var (geometry, fill, stroke) in built.Layers)
        {
            dc.DrawGeometry(fill, stroke, geometry);
        }
        dc.Pop();

        // ------------------------------------------------------- the world's hand
        Graticule(dc, cam, cx, cy, w, h, dpi);

        // ------------------------------------------------------------ your places
        var lit = Lit;
        // A null or empty set lights every place.
        var anyLit = lit is not null && lit.Count > 0;

        // Returns 1 for a fully lit place, 0.25 for one outside the lit set or the year, and half
        // that for a place that no longer exists, so a lit place that is gone gives 0.5 and an
        // unlit one gives 0.125.
        double DimFor(ChartPlace p)
        {
            var d = !anyLit || lit!.Contains(p.Place.Id) ? 1.0 : 0.25;

            // Through the reader's hand. A place not known to be in that year recedes.
            if (Year is { } year && ChartPlaces.InYear(p.Place, year) is not true)
            {
                // InYear returns a nullable answer, and only a definite true keeps full strength,
                // so an unknown year also recedes.
                d = Math.Min(d, 0.25);
            }

            // Kept on the chart, recorded as they remembered them. It does not sit as well.
            if (!p.Place.StillExists) return d * 0.5;
            return d;
        }
        // ToDictionary throws on a repeated key, so place ids must be unique.
        var at = _places.ToDictionary(p => p.Place.Id,
            p =>
            {
                var (x, y) = cam.ToScreen(p.X, p.Y, cx, cy);
                return new Point(x, y);
            });

        // Every dot takes its parcel, so no name is laid over another place. A name may still
        // sit on its own dot's parcel.
        var taken = _places.Select(p => at[p.Place.Id])
                           .Select(p => new Rect(p.X - 6, p.Y - 6, 12, 12))
                           .ToList();
        // The first dots entries of taken are dot parcels; everything added later is a label or
        // the corner, and Clear relies on this split.
        var dots = taken.Count;

        // The voyage, in order.
        var path = ChartPlaces.Voyage(Journey, _places, Selected);
        // A single place has no leg to draw.
        if (path.Count >= 2)
        {
            // Built per render; each leg is a round-capped gold dash.
            var pen = new Pen(new SolidColorBrush(A(Gold, 170)), 1.3)
            {
                DashStyle = new DashStyle(new double[] { 4, 3 }, 0),
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };

            for (var i = 0; i + 1 < path.Count; i++)
            {
                var a = at[path[i].Place.Id];
                var b = at[path[i + 1].Place.Id];
                // The control point sits off the midpoint by 0.14 of the leg, at right angles to
                // it; for a at (0,0) and b at (100,0) it is (50,14), so every leg bows to the same
                // side of its direction of travel.
                var bend = new Point((a.X + b.X) / 2 - (b.Y - a.Y) * 0.14,
                                     (a.Y + b.Y) / 2 + (b.X - a.X) * 0.14);
                var geometry = new StreamGeometry();
                using (var g = geometry.Open())
                {
                    // Open and unfilled, so only the stroke of the curve is drawn.
                    g.BeginFigure(a, false, false);
                    g.QuadraticBezierTo(bend, b, isStroked: true, isSmoothJoin: true);
                }
                dc.DrawGeometry(null, pen, geometry);
            }
        }

        // The compass and the scale keep their corner.
        taken.Add(new Rect(free.Right - 240, free.Top - 34, 240, 140));
        // Town names are placed before the place names and claim room in taken, so an unfocused
        // place name can lose its spot to a town; the corner rectangle reserved just above keeps
        // both out from under the compass and scale.
        Bearings(dc, cam, cx, cy, free, at.Values.ToList(), taken, dpi);
        foreach (var place in _places)
        {
            var pt = at[place.Place.Id];
            var dim = DimFor(place);
            var selected = place.Place.Id == Selected;

            // The glow radius converts kilometres to pixels at the place's latitude and is clamped
            // to at most 150, and at least 9 for inferred places; a 20 km glow at 2 pixels per km
            // gives 40.
            var radius = Math.Clamp(place.GlowKm * cam.PixelsPerKm(place.Place.Latitude!.Value),
                                    place.Exact ? 0 : 9, 150);

            // Inferred places get a fading patch and a small core instead of a solid dot.
            if (!place.Exact)
            {
                // Inferred. A soft patch, because we believe the place is near here.
                dc.DrawEllipse(
                    new RadialGradientBrush(A(Sea, (int)(95 * dim)), A(Sea, 0)),
                    null,
                    pt,
                    radius,
                    radius);

                dc.DrawEllipse(new SolidColorBrush(A(Sea, (int)(200 * dim))), null, pt, 1.8, 1.8);
            }
            else
            {
                // The dot grows from 3 to 4.4 when selected and by a further 0.8 when hovered, 5.2
                // in all.
                var r = 3 + (selected ? 1.4 : 0) + (place.Place.Id == _hover ? 0.8 : 0);

                // The halo is kept for places at full strength; any receded or vanished place gets
                // none.
                if (dim > 0.5)
                {
                    // The soft ring behind it.
                    dc.DrawEllipse(
                        new RadialGradientBrush(A(Sea, (int)(80 * dim)), A(Sea, 0)),
                        null,
                        pt,
                        r * 4.5,
                        r * 4.5);
                }

                // Opacity never falls below 20 percent, so a place at dim 0.125 is still drawn at
                // alpha 51.
                dc.DrawEllipse(new SolidColorBrush(A(Sea, (int)(255 * Math.Max(0.2, dim)))), null, pt, r, r);
            }

            // A place that no longer stands, kept as it was remembered.
            if (!place.Place.StillExists)
            {
                // A dashed ring of radius 7 marks a place that no longer stands, faded by the same
                // dim.
                dc.DrawEllipse(null, new Pen(new SolidColorBrush(A(Faint, (int)(160 * dim))), 0.8)
                {
                    DashStyle = new DashStyle(new double[] { 2, 2 }, 0)
                }, pt, 7, 7);
            }

            // The gold ring sits at 9 for exact places; for inferred ones it is the glow radius
            // capped at 24 plus 3, so a 40 pixel glow gets a ring of 27.
            if (selected)
            {
                dc.DrawEllipse(null, new Pen(new SolidColorBrush(A(Gold, 170)), 1),
                               pt,
                               place.Exact ? 9 : Math.Min(radius, 24) + 3,
                               place.Exact ? 9 : Math.Min(radius, 24) + 3);
            }
        }

        // --------------------------------------------------------- names, where there is room
        foreach (var place in _places.OrderBy(p => p switch
        {
            var q when q.Place.Id == Selected || q.Place.Id == _hover => 0,
            _ => DimFor(p) > 0.9 ? 1 : 2
        }))
        {
            // The ordering puts the selected and hovered places first, then full-strength ones,
            // then the rest; OrderBy is stable, so within a group the journey's order holds and
            // earlier names claim room first.
            var dim = DimFor(place);
            var focus = place.Place.Id == Selected || place.Place.Id == _hover;
            // When a lit set exists, only places at full strength are named, because the possible
            // dims are 1, 0.5, 0.25 and 0.125.
            if (!focus && anyLit && dim < 0.9) continue;
            // Without a lit set, a chart of more than 40 places names only the selected and
            // hovered ones.
            if (!focus && !anyLit && _places.Count > 40) continue;

            var pt = at[place.Place.Id];
            // Only places on the voyage carry their year after the name.
            var yearSuffix = path.Contains(place) && place.Place.Year is { } y
                ? $"  {y}"
                : "";
            var name = new FormattedText(place.Place.Name + yearSuffix, CultureInfo.CurrentUICulture,
                                         FlowDirection.LeftToRight, Face, 13,
                                         new SolidColorBrush(A(Ivory, (int)(255 * Math.Max(0.4, dim)))),
                                         dpi);

            // Candidates in order: right of the dot, left of it, above it and below it, each 8 or
            // 9 pixels away.
            Rect[] spots =
            [
                new(pt.X + 9, pt.Y - name.Height / 2, name.Width, name.Height),
                new(pt.X - 9 - name.Width, pt.Y - name.Height / 2, name.Width, name.Height),
                new(pt.X - name.Width / 2, pt.Y - 8 - name.Height, name.Width, name.Height),
                new(pt.X - name.Width / 2, pt.Y + 8, name.Width, name.Height)
            ];

            // Ignores dot parcels that contain this point, its own and any other within 6 pixels,
            // but always respects later entries such as names, towns and the corner.
            bool Clear(Rect r) =>
                !taken.Where((x, i) => i >= dots || !x.Contains(pt)).Any(x => x.IntersectsWith(r));

            // Takes the first clear spot; a focused place falls back to the right-hand spot even
            // when it overlaps, and any other place goes unnamed.
            var spot = spots.Cast<Rect?>()
                            .FirstOrDefault(r => Clear(r!.Value)) ??
                       (focus ? spots[0] : (Rect?)null);

            if (spot is { } s)
            {
                // The spot is claimed so later names keep clear of it.
                taken.Add(s);
                dc.DrawText(name, s.TopLeft);
            }
        }

        // ------------------------------------------------------- scale and compass
        ScaleBar(dc, cam, free, dpi);
        // Drawn last among the marks so it sits above the places, inside the corner kept clear for
        // it.
        Compass(dc, free, dpi);

        // Placed at 92 below the free area's top, under the scale bar at 62 and its label,
        // right-aligned at the same edge.
        Text(dc, "Made with Natural Earth. Towns: GeoNames.",
             new Point(free.Right - 4, free.Top + 92), 10, Faint, 0.55, dpi, Small, right: true);

        // With no placed places, a hint is drawn near the top of the free area instead of dots.
        if (_places.Count == 0)
        {
            Text(dc, "No place in your Journey has a position yet. Your PC finds them in your photos and in Legacy's list of towns.",
                 new Point(cx, free.Top + 18), 14, Faint, 0.9, dpi, Face, centered: true);
        }
    }

    /// <summary>
    /// Projected y grows northward, so the screen's top edge maps to the larger value and bottom is
    /// less than top.
    /// </summary>
    private Built Map(ChartCamera cam, double cx, double cy, double w, double h)
    {
        var (left, top) = cam.FromScreen(0, 0, cx, cy);
        var (right, bottom) = cam.FromScreen(w, h, cx, cy);

        // The cache is reused only when scale, detail and size match exactly and the visible area
        // is still inside the built bounds; any zoom step rebuilds.
        if (_built is { } b &&
            b.Scale == cam.Scale &&
            b.Detail == cam.Detail &&
            b.Width == w && b.Height == h &&
            left >= b.X0 && right <= b.X1 && bottom >= b.Y0 && top <= b.Y1)
        {
            return b;
        }

        // Keep half a viewport of road either side, so a drag runs before it is rebuilt.
        var padX = (right - left) / 2;
        var padY = (top - bottom) / 2;
        var (x0, x1) = (left - padX, right + padX);
        var (y0, y1) = (bottom - padY, top + padY);

        // The geometry is built relative to the camera at this build, and the transform in
        // `OnRender` closes the gap to wherever the camera is now. This is what keeps a
        // drag inside one build.
        var anchorX = cam.X;
        // The camera position at build time becomes the geometry's origin, and the transform in
        // OnRender bridges any later pan.
        var anchorY = cam.Y;
        var scale = cam.Scale;

        // Drawn in this order: land, lakes over it, minor rivers of rank above 6 beneath the major
        // ones, state lines, borders, and the coast on top.
        List<(Geometry, Brush, Pen)> layers = new()
        {
            (Land(ChartLayerKind.Land, filled: true), LandFill, null!),
            (Land(ChartLayerKind.Lake, filled: true), LakeFill, LakePen),
            (Land(ChartLayerKind.River, filled: false, f => f.Rank > 6), null!, BrookPen),
            (Land(ChartLayerKind.River, filled: false, f => f.Rank <= 6), null!, RiverPen),
            (Land(ChartLayerKind.Boundary, filled: false), null!, StatePen),
            (Land(ChartLayerKind.Border, filled: false), null!, BorderPen),
            (Land(ChartLayerKind.Coastline, filled: false), null!, CoastPen)
        };

        // The new build replaces the cache and is returned in the same step.
        return _built = new Built(scale, cam.Detail, anchorX, anchorY, x0, y0, x1, y1, w, h, layers);

        // Uses the padded bounds, anchor and scale of this build, so every layer shares one frame.
        Geometry Land(ChartLayerKind kind, bool filled, Func<ChartFeature, bool>? keep = null)
        {
            // Even-odd filling makes rings that overlap within a layer cut holes in one another.
            var geometry = new StreamGeometry { FillRule = FillRule.EvenOdd };
            var pts = new List<Point>(512);

            using (var g = geometry.Open())
            {
                // A detail level without this layer yields nothing rather than failing.
                foreach (var f in _atlas!.Layer(cam.Detail, kind)?.Features ?? Array.Empty<ChartFeature>())
                {
                    // Features meant for a closer zoom are skipped, with 0.6 of a zoom level
                    // allowed early.
                    if (f.MinZoom > cam.Zoom + 0.6) continue;
                    // Bounding-box culling against the padded area keeps features the reader may
                    // pan to within this build.
                    if (f.East < x0 || f.West > x1 || f.North < y0 || f.South > y1) continue;
                    if (keep is not null && !keep(f)) continue;

                    foreach (var part in f.Parts)
                    {
                        pts.Clear();
                        var count = part.Length / 2;
                        var previousX = double.NaN;
                        var previousY = double.NaN;
                        for (var i = 0; i < count; i++)
                        {
                            // Coordinates become pixels relative to the anchor; y is flipped
                            // because projected y grows northward and screen y grows downward.
                            var x = (part[i * 2     ] - anchorX) * scale;
                            var y = (anchorY - part[i * 2 + 1]) * scale;

                            // Interior points within 0.7 pixels of the last kept point are
                            // dropped; the first and last points are always kept so rings and
                            // lines end where they should.
                            if (i > 0 && i < count - 1 &&
                                Math.Abs(x - previousX) < 0.7 &&
                                Math.Abs(y - previousY) < 0.7) continue;

                            pts.Add(new Point(x, y));
                            previousX = x;
                            previousY = y;
                        }

                        // A fill needs three points and a line two; anything shorter is skipped.
                        if (pts.Count < (filled ? 3 : 2)) continue;
                        // Filled figures are closed and filled; line features stay open.
                        g.BeginFigure(pts[0], filled, filled);
                        // Segments of filled figures are added unstroked, while line layers are
                        // stroked by their pen.
                        g.PolyLineTo(pts.GetRange(1, pts.Count - 1), !filled, true);
                    }
                }
            }

            // Frozen because the geometry is cached and drawn again over many renders.
            geometry.Freeze();
            return geometry;
        }
    }

    /// <summary>Meridians and parallels, spaced to suit the zoom.</summary>
    private void Graticule(DrawingContext dc, ChartCamera cam, double cx, double cy,
                           double w, double h, double dpi)
    {
        // The spacing of meridians and parallels comes from the zoom.
        var step = ChartPlaces.GraticuleStep(cam.Zoom);

        // With a step under 1 the label keeps up to two decimals, so -3.5 reads "3.5° W";
        // otherwise it is whole degrees, and zero reads as east or north.
        string Deg(double v, string pos, string neg)
        {
            var r = Math.Abs(v);
            return r.ToString(step < 1 ? "0.##" : "0", CultureInfo.InvariantCulture) + "° " + (v < 0 ? neg : pos);
        }

        var free = Free();
        var (left, top) = cam.FromScreen(0, 0, cx, cy);
        var (right, bottom) = cam.FromScreen(w, h, cx, cy);

        // Longitudes at the control's left and right edges bound the meridians drawn.
        var lonLeft = Mercator.Longitude(left);
        var lonRight = Mercator.Longitude(right);

        // Parallels stop at eighty degrees either way.
        var latBottom = Math.Max(-80, Mercator.Latitude(bottom));
        // Latitudes are clamped to ±80 before stepping.
        var latTop = Math.Min(80, Mercator.Latitude(top));

        // Starts at the first multiple of the step inside the left edge; with -7.3 and a step of 5
        // that is -5.
        for (var lon = Math.Ceiling(lonLeft / step) * step; lon <= lonRight; lon += step)
        {
            var x = cam.ToScreen(Mercator.X(lon), 0, cx, cy).Item1;
            dc.DrawLine(GridPen, new Point(x, 0), new Point(x, h));
            // Lines span the whole control, but labels are only written inside the free area, 30
            // pixels clear of its sides.
            if (x > free.Left + 30 && x < free.Right - 30)
            {
                Text(dc, Deg(lon, "E", "W"), new Point(x + 3, free.Bottom + 8), 10, Rope, 0.45, dpi, Small);
            }
        }

        for (var lat = Math.Ceiling(latBottom / step) * step; lat <= latTop; lat += step)
        {
            var y = cam.ToScreen(0, Mercator.Y(lat), cx, cy).Item2;
            dc.DrawLine(GridPen, new Point(0, y), new Point(w, y));
            // Parallel labels stay 10 pixels clear of the free area's top and bottom.
            if (y > free.Top + 10 && y < free.Bottom - 10)
            {
                Text(dc, Deg(lat, "N", "S"), new Point(free.Left + 2, y - 14), 10, Rope, 0.45, dpi, Small);
            }
        }
    }

    /// <summary>
    /// Up to fourteen names, in clear ground.
    /// </summary>
    private void Bearings(DrawingContext dc, ChartCamera cam, double cx, double cy, Rect free,
                          IReadOnlyList<Point> places, List<Rect> taken, double dpi)
    {
        // Until the gazetteer loads, no towns are shown.
        if (_towns is null) return;

        // The corners, because that is the bound Within tests against.
        var (left, top) = cam.FromScreen(free.Left, free.Top, cx, cy);
        // The query box is the free area, not the whole control, so towns under the insets are not
        // asked for.
        var (right, bottom) = cam.FromScreen(free.Right, free.Bottom, cx, cy);

        var drawn = 0;
        var used = new List<Point>();

        foreach (var town in _towns.Within(
                     Mercator.Latitude(bottom), Mercator.Longitude(left),
                     Mercator.Latitude(top), Mercator.Longitude(right),
                     60))
        {
            // Stops after fourteen names are drawn, however many towns come back.
            if (drawn >= 14) break;

            var (x, y) = cam.ToScreen(Mercator.X(town.Longitude), Mercator.Y(town.Latitude), cx, cy);
            var pt = new Point(x, y);

            // Skips towns within 16 pixels of any place dot, and within 70 pixels of a town
            // already drawn.
            if (places.Any(q => (q - pt).Length < 16)) continue;
            if (used.Any(q => (q - pt).Length < 70)) continue;

            var name = new FormattedText(town.Name, CultureInfo.CurrentUICulture,
                                         FlowDirection.LeftToRight, Small, 11,
                                         new SolidColorBrush(A(Faint, 150)), dpi);

            var spot = new Rect(x + 5, y - name.Height / 2, name.Width, name.Height);
            // A name may run past the free area by up to Side on either side, but no further.
            if (spot.Right > free.Right + Side || spot.Left < free.Left - Side) continue;
            // Avoids dot parcels, the compass corner and town names already placed.
            if (taken.Any(r => r.IntersectsWith(spot))) continue;

            dc.DrawEllipse(new SolidColorBrush(A(Faint, 150)), null, pt, 1.6, 1.6);
            dc.DrawText(name, spot.TopLeft);
            taken.Add(spot);
            used.Add(pt);
            drawn++;
        }
    }

    private void ScaleBar(DrawingContext dc, ChartCamera cam, Rect free, double dpi)
    {
        // Pixels per kilometre are taken at the camera's latitude, so the bar is true for the
        // middle of the view.
        var pxPerKm = cam.PixelsPerKm(cam.Latitude);
        var km = ChartPlaces.ScaleBarKm(pxPerKm, 130);
        // The bar's pixel length follows from the chosen distance and is drawn right-aligned at
        // the free area's edge.
        var len = km * pxPerKm;

        var y = free.Top + 62;
        var right = free.Right - 4;
        var left = right - len;

        var pen = new Pen(new SolidColorBrush(A(Rope, 150)), 1);
        dc.DrawLine(pen, new Point(left, y), new Point(right, y));
        dc.DrawLine(pen, new Point(left, y - 4), new Point(left, y + 4));
        dc.DrawLine(pen, new Point(right, y - 4), new Point(right, y + 4));

        // 5 km gives 3.1 mi with one decimal; 20 km gives 12.4, shown as 12 because values of 10
        // or more drop the decimal.
        var miles = km * 0.621371;
        var text = km.ToString("0.##", CultureInfo.InvariantCulture) + " km (" +
                   miles.ToString(miles < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " mi)";

        Text(dc, text, new Point(right, y + 6), 11, Rope, 0.8, dpi, Small, right: true);
    }

    /// <summary>
    /// The compass never turns; it always points straight up, the same way the drawn chart does.
    /// </summary>
    private static void Compass(DrawingContext dc, Rect free, double dpi)
    {
        var c = new Point(free.Right - 26, free.Top + 26);

        dc.DrawEllipse(null, new Pen(new SolidColorBrush(A(Rope, 70)), 1), c, 16, 16);

        var pt = new StreamGeometry();
        using (var g = pt.Open())
        {
            // A triangle with its tip 14 pixels above the centre and its base 4 pixels either
            // side.
            g.BeginFigure(new Point(c.X, c.Y - 14), true, true);
            g.LineTo(new Point(c.X + 4, c.Y), true, false);
            g.LineTo(new Point(c.X - 4, c.Y), true, false);
        }

        dc.DrawGeometry(new SolidColorBrush(A(Gold, 200)), null, pt);
        Text(dc, "N", new Point(c.X, c.Y - 27), 10, Gold, 0.8, dpi, SmallCaps, centered: true);
    }

    // ----------------------------------------------------------------- text

    private static void Text(DrawingContext dc, string text, Point at, double size, Color color,
                             double opacity, double dpi, Typeface face, bool centered = false, bool right = false)
    {
        // Opacity becomes the colour's alpha; A clamps it to 0 to 255.
        var t = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size,
                                  new SolidColorBrush(A(color, (int)(255 * opacity))), dpi);

        // Centred text is centred on both axes; right-aligned text ends at the point with its top
        // there; centred wins when both are asked for.
        var p = centered ? new Point(at.X - t.Width / 2, at.Y - t.Height / 2)
            : right      ? new Point(at.X - t.Width, at.Y)
            : at;

        dc.DrawText(t, p);
    }

    private ChartPlace? Nearest(Point p)
    {
        // No hit is possible before the atlas has loaded, matching the placeholder render.
        if (_atlas is null) return null;

        var (cx, cy) = Centre();
        ChartPlace? best = null;
        var bestD = double.MaxValue;

        foreach (var place in _places)
        {
            var (x, y) = _camera.ToScreen(place.X, place.Y, cx, cy);
            var pt = new Point(x, y);
            // Exact places are reached within 14 pixels; inferred ones within 60 percent of their
            // glow radius clamped to 14 to 30, so a 40 pixel glow gives 24.
            var reach = place.Exact ? 14 : Math.Clamp(place.GlowKm * _camera.PixelsPerKm(place.Place.Latitude!.Value) * 0.6, 14, 30);
            var d = (pt - p).Length;
            // Among places within reach the closest wins; when distances tie, the first in list
            // order stays.
            if (d <= reach && d < bestD)
            {
                best = place;
                bestD = d;
            }
        }

        return best;
    }

    // ----------------------------------------------------------------- input

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // A double click refits, and its second press does not start a drag.
        if (e.ClickCount == 2)
        {
            Fit();
            return;
        }

        // A press cancels any eased turn, and capturing the mouse keeps moves and the release
        // coming even outside the control.
        _down = _last = e.GetPosition(this);
        _turnTo = null;
        _dragging = false;
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);

        if (_down is { } d && e.LeftButton == MouseButtonState.Pressed)
        {
            // The 4 pixel threshold lets a slightly shaky click still count as a click.
            if (!_dragging && (p - d).Length > 4)
            {
                _dragging = true;
            }

            if (_dragging)
            {
                // Pans by the change since the last move, not since the press, so steps do not add
                // up twice.
                _camera = _camera.Pan(p.X - _last.X, p.Y - _last.Y);
                _last = p;
                SetCurrentValue(FittedProperty, false);
                Cursor = Cursors.SizeAll;
                InvalidateVisual();
                return;
            }
        }

        // Hover is only updated while not dragging; a repaint happens only when the hovered place
        // changes.
        var hit = Nearest(p)?.Place.Id;
        if (hit != _hover)
        {
            _hover = hit;
            Cursor = hit is null ? Cursors.Arrow : Cursors.Hand;
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        var dragged = _dragging;
        _down = null;
        _dragging = false;
        ReleaseMouseCapture();
        Cursor = Cursors.Arrow;

        // Releasing after a drag never chooses a place.
        if (dragged) return;

        var place = Nearest(e.GetPosition(this));
        // The command gets null when the click hits no place, so a click on open ground also
        // executes it if CanExecute allows null.
        if (ChooseCommand is { } c && c.CanExecute(place?.Place.Id)) c.Execute(place?.Place.Id);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        _turnTo = null;
        // 1.25 and 0.8 are reciprocals, so one notch in and one out restores the scale; the zoom
        // is about the pointer.
        ZoomBy(e.Delta > 0 ? 1.25 : 0.8, e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // Leaving the control clears hover so no place stays highlighted; nothing is redrawn when
        // none was hovered.
        if (_hover is null) return;
        _hover = null;
        InvalidateVisual();
    }
}

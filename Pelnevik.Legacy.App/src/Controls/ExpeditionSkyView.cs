using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Pelnevik.Legacy.Canvas;

namespace Pelnevik.Legacy.App.Controls;

/// <summary>
/// The expeditions as constellations: each is drawn as the star-map formation
/// <see cref="ExpeditionSky"/> arranges for it. Hovering one names its sources
/// (the most weighty first) and shows its facts and what it is about; clicking
/// it, or pressing Enter on it, hands its id to <see cref="ChooseCommand"/>,
/// and the opened one moves to the middle while the others sink back.
/// </summary>
/// <remarks>
/// Every formation comes from <see cref="ExpeditionSky"/>; this control only
/// places and draws them. Reduced motion shows every expedition at once.
/// </remarks>
public sealed partial class ExpeditionSkyView : FrameworkElement
{
    private const double Base = 20;

    private Item? _hover;
    private Item? _open;
    private double _focus;

    /// <summary>The expeditions to show, in order.</summary>
    public IReadOnlyList<LegacyCareExpedition>? Journeys { get => (IReadOnlyList<LegacyCareExpedition>?)GetValue(JourneysProperty); set => SetValue(JourneysProperty, value); }

    /// <summary>The expedition currently opened, or <c>null</c> for none.</summary>
    public Guid? Focused { get => (Guid?)GetValue(FocusedProperty); set => SetValue(FocusedProperty, value); }

    /// <summary>Opens an expedition (its id as the argument) or, with a
    /// <c>null</c> argument, lets the open one go back among the others.</summary>
    public ICommand? ChooseCommand { get => (ICommand?)GetValue(ChooseCommandProperty); set => SetValue(ChooseCommandProperty, value); }

    /// <summary>The sentence an expedition whose sources cannot be seen gets
    /// in place of what it is about.</summary>
    public string? KeptNote { get => (string?)GetValue(KeptNoteProperty); set => SetValue(KeptNoteProperty, value); }

    /// <summary>How far the shelf starts into the screen, from the left.</summary>
    public double LeftInset { get => (double)GetValue(LeftInsetProperty); set => SetValue(LeftInsetProperty, value); }

    /// <summary>How far the shelf stops short of the screen's right edge.</summary>
    public double RightInset { get => (double)GetValue(RightInsetProperty); set => SetValue(RightInsetProperty, value); }

    /// <summary>How far the shelf starts below the top of the screen, a strip
    /// the host reserves for itself.</summary>
    public double TopInset { get => (double)GetValue(TopInsetProperty); set => SetValue(TopInsetProperty, value); }

    public static readonly DependencyProperty JourneysProperty =
        DependencyProperty.Register(nameof(Journeys), typeof(IReadOnlyList<LegacyCareExpedition>), typeof(ExpeditionSkyView),
            new FrameworkPropertyMetadata(null, (d, _) => ((ExpeditionSkyView)d).Rebuild()));

    public static readonly DependencyProperty FocusedProperty =
        DependencyProperty.Register(nameof(Focused), typeof(Guid?), typeof(ExpeditionSkyView),
            new FrameworkPropertyMetadata(null, (d, _) => ((ExpeditionSkyView)d).FocusChanged()));

    public static readonly DependencyProperty ChooseCommandProperty =
        DependencyProperty.Register(nameof(ChooseCommand), typeof(ICommand), typeof(ExpeditionSkyView));

    public static readonly DependencyProperty KeptNoteProperty =
        DependencyProperty.Register(nameof(KeptNote), typeof(string), typeof(ExpeditionSkyView));

    public static readonly DependencyProperty LeftInsetProperty =
        DependencyProperty.Register(nameof(LeftInset), typeof(double), typeof(ExpeditionSkyView),
            new FrameworkPropertyMetadata(0.0, (d, _) => ((ExpeditionSkyView)d).Place()));

    public static readonly DependencyProperty RightInsetProperty =
        DependencyProperty.Register(nameof(RightInset), typeof(double), typeof(ExpeditionSkyView),
            new FrameworkPropertyMetadata(0.0, (d, _) => ((ExpeditionSkyView)d).Place()));

    public static readonly DependencyProperty TopInsetProperty =
        DependencyProperty.Register(nameof(TopInset), typeof(double), typeof(ExpeditionSkyView),
            new FrameworkPropertyMetadata(0.0, (d, _) => ((ExpeditionSkyView)d).Place()));

    public ExpeditionSkyView()
    {
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        Cursor = System.Windows.Input.Cursors.Arrow;
        Loaded += (_, _) =>
        {
            CompositionTarget.Rendering += Tick;
            Place();
        };
        Unloaded += (_, _) => CompositionTarget.Rendering -= Tick;
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is not true)
            {
                return;
            }
            // Each time the screen is shown the expeditions appear again.
            _shownAt = DateTime.UtcNow;
            foreach (var item in _items)
            {
                item.Appear = Still ? 1 : 0;
            }
            Kick();
        };
        System.Windows.Automation.AutomationProperties.SetName(this, "Your Expeditions");
    }

    // ------------------------------------------------------------------
    // Colours, one clear hue per kind of star.
    // ------------------------------------------------------------------

    private static readonly Color PageColour = Hex("#0B1C2A");
    private static readonly Color InkColour = Hex("#EDE6D6");
    private static readonly Color InkSoftColour = Hex("#C9C0AE");
    private static readonly Color InkFaintColour = Hex("#9C9483");
    private static readonly Color LineColour = Hex("#6E94A8");
    private static readonly Color GoldColour = Hex("#E6C55A");
    private static readonly Color CallingColour = Hex("#D5AA52");
    private static readonly Color SeaColour = Hex("#8CB3D9");
    private static readonly Color LegacyColour = Hex("#C9AA8C");
    private static readonly FontFamily Serif = new("Palatino Linotype, Georgia");
    private readonly Dictionary<(Color, int), SolidColorBrush> _brushes = new();

    private static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static Color KindColour(string kind) => kind switch
    {
        "place" => GoldColour,
        "person" => InkColour,
        "time" => InkSoftColour,
        "theme" => SeaColour,
        "thing" => LegacyColour,
        _ => CallingColour,
    };

    private SolidColorBrush Brush(Color c, double alpha)
    {
        // Alpha is bucketed to a whole byte, so at most 256 brushes are kept per colour; each is
        // frozen so it can be shared across frames.
        var a = (int)Math.Clamp(Math.Round(alpha * 255), 0, 255);
        if (_brushes.TryGetValue((c, a), out var found))
        {
            return found;
        }
        var made = new SolidColorBrush(Color.FromArgb((byte)a, c.R, c.G, c.B));
        made.Freeze();
        return _brushes[(c, a)] = made;
    }

    private readonly Dictionary<(Color, int, int), Pen> _pens = new();

    private Pen Line(Color c, double alpha, double thickness, bool dashed = false)
    {
        var a = (int)Math.Clamp(Math.Round(alpha * 255), 0, 255);
        // The key folds thickness to tenths and carries dashing in its sign, so a solid 1.0 pen is
        // keyed 10 and a dashed one -10; thicknesses closer than a tenth share a pen.
        var key = (c, a, (int)Math.Round(thickness * 10) * (dashed ? -1 : 1));
        if (_pens.TryGetValue(key, out var found))
        {
            return found;
        }
        var made = new Pen(Brush(c, alpha), thickness);
        if (dashed)
        {
            made.DashStyle = new DashStyle([3, 4], 0);
        }
        made.Freeze();
        return _pens[key] = made;
    }

    // ------------------------------------------------------------------
    // Text, turned once into geometry and scaled like a picture.
    // ------------------------------------------------------------------

    private FontFamily Display => TryFindResource("Display") as FontFamily ?? Serif;

    private enum Face
    {
        Label,
        Place,
        Italic,
        Title,
        Care,
    }

    private sealed record Words(Geometry Shape, double Width, double Height);

    private readonly Dictionary<(string, Face), Words> _words = new();

    private Typeface TypefaceOf(Face f) => f switch
    {
        Face.Place => new Typeface(Serif, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
        Face.Italic => new Typeface(Serif, FontStyles.Italic, FontWeights.Normal, FontStretches.Normal),
        Face.Title => new Typeface(Display, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
        Face.Care => new Typeface(Serif, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
        _ => new Typeface(Serif, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
    };

    private double Dip => IsLoaded ? VisualTreeHelper.GetDpi(this).PixelsPerDip : 1;

    private Words Measure(string text, Face face)
    {
        if (_words.TryGetValue((text, face), out var found))
        {
            return found;
        }
        var turned = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, TypefaceOf(face), Base, Brushes.White, Dip);
        // The glyph outline is built once at the size of 20; Write scales it to the wanted size,
        // so a label at 10.5 is drawn at a scale of 0.525 of this shape.
        var shape = turned.BuildGeometry(new Point(0, 0));
        shape.Freeze();
        return _words[(text, face)] = new Words(shape, turned.WidthIncludingTrailingWhitespace, turned.Height);
    }

    private Rect Write(DrawingContext dc, Words w, double x, double y, double size, Brush brush)
    {
        var scale = size / Base;
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, x, y));
        dc.DrawGeometry(brush, null, w.Shape);
        dc.Pop();
        return new Rect(x, y, w.Width * scale, w.Height * scale);
    }

    // ------------------------------------------------------------------
    // The formations, held in memory: each expedition's points and its kept
    // lines, arranged by ExpeditionSky and placed anywhere on the shelf.
    // ------------------------------------------------------------------

    private sealed class Item
    {
        public SkyRegion Home;
        public SkyPoint At;
        public bool Placed;
        public double Hover;
        public double Appear;
        public SkyPoint Drift;
        public SkyPoint DriftTarget;
        public SkyPoint Centre;
        public double Radius;
        public Rect TitleBox;
        public required LegacyCareExpedition Data { get; init; }
        public required IReadOnlyList<SkyPoint> Points { get; init; }
        public required IReadOnlyList<int> Named { get; init; }
        public required IReadOnlyList<int> NamedMore { get; init; }
        public required double Phase { get; init; }
        public required int Index { get; init; }
        public required double Extent { get; init; }
    }

    private readonly List<Item> _items = [];
    private int _keyed = -1; // -1 until the keyboard has moved within the shelf
    private DateTime _lastTick = DateTime.UtcNow;
    private DateTime _lastFrame = DateTime.MinValue;
    private DateTime _shownAt = DateTime.UtcNow;
    private readonly DateTime _started = DateTime.UtcNow;
    private bool _moving = true;

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Place();
    }

    private void Rebuild()
    {
        // Old items are looked up by id, so an expedition that survives a new list keeps its
        // place, appearance and hover instead of jumping or fading in again. Duplicate ids in the
        // previous list would throw here.
        var previous = _items.ToDictionary(i => i.Data.Id);
        _items.Clear();
        var index = 0;
        foreach (var e in Journeys ?? [])
        {
            previous.TryGetValue(e.Id, out var before);
            // The id in "N" form seeds the arrangement, so the same expedition always gets the
            // same formation.
            var points = ExpeditionSky.Arrange(e.Id.ToString("N"), e.Stars, e.Lines);
            var item = new Item
            {
                Data = e,
                Points = points,
                Extent = points.Count == 0 ? 0 : points.Max(p => p.Length),
                // The stars named first: a few at rest, more on hover.
                Named = ExpeditionSky.Named(e.Stars, 4),
                NamedMore = ExpeditionSky.Named(e.Stars, 9),
                Phase = ExpeditionSky.Unit(e.Id.ToString("N") + "|phase"),
                Index = index++,
            };
            if (before is not null)
            {
                // The same expedition, possibly rewritten: it is held where it
                // already is, until it is placed again.
                item.At = before.At;
                item.Placed = before.Placed;
                item.Appear = before.Appear;
                item.Hover = before.Hover;
            }
            _items.Add(item);
        }
        _hover = null;
        // The open item is looked up again in the new list, since the old Item object has been
        // discarded.
        _open = Focused is { } f ? _items.FirstOrDefault(i => i.Data.Id == f) : null;
        if (_open is not null)
        {
            _focus = 1; // arrives already open
        }
        Place();
        (System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(this) as SkyPeer)?.Refresh();
    }

    private void Place()
    {
        // The usable width keeps 28 inside the left inset and 28 inside the right inset.
        var w = ActualWidth - (LeftInset + 28) - (RightInset + 28);
        // The usable height starts 58 below the top inset and keeps 28 from the bottom, so with a
        // top inset of 40 and a height of 600 the regions share 474.
        var h = ActualHeight - (TopInset + 58) - 28; // the host's own strip stands above this
        var keys = _items.Select(i => i.Data.Id.ToString("N")).ToList();
        var regions = ExpeditionSky.Regions(keys, w, h);
        // Regions may be fewer than items; any extra items keep their old home.
        for (var i = 0; i < _items.Count && i < regions.Count; i++)
        {
            var r = regions[i];
            // Regions come back relative to the usable area and are moved into control coordinates
            // by the same offsets taken off above.
            r = r with { Centre = new SkyPoint(r.Centre.X + LeftInset + 28, r.Centre.Y + (TopInset + 58)) };
            _items[i].Home = r;
            // An item already placed keeps its current spot, so a resize does not snap it; with
            // reduced motion it goes straight home.
            if (!_items[i].Placed || Still)
            {
                _items[i].At = _items[i].Home.Centre;
                _items[i].Placed = true;
            }
        }
        Kick();
    }

    private void FocusChanged()
    {
        // An id not among the items is treated like no selection, but the open one is only dropped
        // at once under reduced motion.
        if (Focused is { } id && _items.FirstOrDefault(i => i.Data.Id == id) is { } item)
        {
            if (_open != item)
            {
                _open = item;
                // Under reduced motion it opens fully at once; otherwise it grows from 0.
                _focus = Still ? 1 : 0;
            }
        }
        else if (Still)
        {
            _open = null;
            _focus = 0;
        }
        Kick();
    }

    private static bool Still => !SystemParameters.ClientAreaAnimation;

    private void Kick()
    {
        _moving = true;
        InvalidateVisual();
    }

    /// <summary>
    /// One frame of motion: each expedition appears in its turn after the screen is shown, grows
    /// toward a hover and back, goes home and drifts a little about it, and the opened one comes to
    /// the middle or sinks back. Once all of that has settled the sky is only redrawn now and then,
    /// for the twinkling and the drift.
    /// </summary>
    private void Tick(object? sender, EventArgs e)
    {
        // Off-screen, nothing advances.
        if (!IsVisible) return;

        var now = DateTime.UtcNow;
        // A stalled frame counts as a tenth of a second at most, so nothing jumps after a pause.
        var dt = Math.Min((now - _lastTick).TotalSeconds, 0.1);
        _lastTick = now;
        var t = (now - _started).TotalSeconds;
        var settling = false;

        var current = Current;
        foreach (var item in _items)
        {
            // Each expedition starts appearing 80 ms after the one before it, and takes 0.6 s.
            if (item.Appear < 1 && (Still || (now - _shownAt).TotalSeconds >= item.Index * 0.08))
            {
                item.Appear = Still ? 1 : Math.Min(1, item.Appear + dt / 0.6);
                settling = true;
            }

            var hover = item == current ? 1.0 : 0.0;
            if (item.Hover != hover)
            {
                // A hover takes 0.18 s to come and to go.
                item.Hover = Still ? hover : hover > item.Hover
                    ? Math.Min(hover, item.Hover + dt / 0.18)
                    : Math.Max(hover, item.Hover - dt / 0.18);
                settling = true;
            }

            var home = item.Home.Centre;
            if (item.At != home)
            {
                // Each frame closes 16% of the way home; within half a pixel it arrives.
                var x = item.At.X + (home.X - item.At.X) * 0.16;
                var y = item.At.Y + (home.Y - item.At.Y) * 0.16;
                item.At = Still || (Math.Abs(home.X - x) < 0.5 && Math.Abs(home.Y - y) < 0.5)
                    ? home
                    : new SkyPoint(x, y);
                settling = true;
            }

            // A slow drift of a few pixels about home, each expedition on its own phase; none
            // under reduced motion.
            var phase = item.Phase * Math.PI * 2;
            item.DriftTarget = Still
                ? new SkyPoint(0, 0)
                : new SkyPoint(6 * Math.Sin(t * 0.15 + phase), 4 * Math.Cos(t * 0.11 + phase));
            item.Drift = Still
                ? item.DriftTarget
                : new SkyPoint(item.Drift.X + (item.DriftTarget.X - item.Drift.X) * 0.05,
                    item.Drift.Y + (item.DriftTarget.Y - item.Drift.Y) * 0.05);
        }

        // The opened one takes 0.5 s to come to the middle, and as long to sink back; once back it
        // is let go.
        var open = Focused is not null && _open is not null ? 1.0 : 0.0;
        if (_focus != open)
        {
            _focus = Still ? open : open > _focus ? Math.Min(open, _focus + dt / 0.5) : Math.Max(open, _focus - dt / 0.5);
            settling = true;
        }
        if (_focus <= 0 && Focused is null && _open is not null)
        {
            _open = null;
            settling = true;
        }

        if (settling || _moving)
        {
            _moving = settling;
            _lastFrame = now;
            InvalidateVisual();
        }
        else if (!Still && _items.Count > 0 && (now - _lastFrame).TotalSeconds >= 1.0 / 24)
        {
            // At rest the stars still twinkle and drift, 24 times a second.
            _lastFrame = now;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// A cubic ease in and out: Ease(0.25) is 0.0625, Ease(0.5) is 0.5 and Ease(0.75) is 0.9375.
    /// </summary>
    private static double Ease(double t) => t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;

    /// <summary>
    /// The middle ignores 15% of the top inset and sits 20 (Base) below the true centre of the
    /// remaining height.
    /// </summary>
    private SkyPoint Middle => new(LeftInset + (ActualWidth - LeftInset - RightInset) / 2, TopInset * 0.85 + (ActualHeight - TopInset * 0.85) / 2 + Base);

    /// <summary>
    /// With 1000 by 700 free and a top inset of 100, the open radius is 0.34 × 615, about 209.
    /// </summary>
    private double OpenRadius => 0.34 * Math.Min(ActualWidth - LeftInset - RightInset, ActualHeight - TopInset * 0.85);

    /// <summary>
    /// The hovered item wins; failing that, the keyboard's item counts only while the control holds
    /// keyboard focus and the index is in range.
    /// </summary>
    private Item? Current => _hover ?? (_keyed >= 0 && _keyed < _items.Count && IsKeyboardFocused ? _items[_keyed] : null);

    // ------------------------------------------------------------------
    // Drawing: the constellations in their places, the opened one in the
    // middle.
    // ------------------------------------------------------------------

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        dc.DrawRectangle(Brush(PageColour, 1), null, new Rect(0, 0, w, h));
        var t = (DateTime.UtcNow - _started).TotalSeconds;
        // A dusting of stars, fixed in place.
        for (var k = 0; k < 170; k++)
        {
            // Positions come from fixed keys, so the dust stays in the same fractional place each
            // frame and only moves on resize.
            var x = ExpeditionSky.Unit($"dust|{k}|x") * w;
            var y = ExpeditionSky.Unit($"dust|{k}|y") * h;
            var a = 0.08 + 0.22 * ExpeditionSky.Unit($"dust|{k}|a");
            var r = 0.5 + 0.6 * ExpeditionSky.Unit($"dust|{k}|r");
            dc.DrawEllipse(Brush(InkColour, a), null, new Point(x, y), r, r);
        }

        var open = Ease(_focus);
        // The open item is drawn last so it lies over all the others.
        foreach (var item in _items.Where(i => i != _open))
        {
            Draw(dc, item, open, false, t);
        }
        if (_open is not null)
        {
            Draw(dc, _open, open, true, t);
        }
    }

    private void Draw(DrawingContext dc, Item item, double open, bool isOpen, double t)
    {
        var e = item.Data;
        // How far it has gone to the middle from its own home, and how far
        // it has sunk behind the open one.
        var goes = isOpen ? open : 0.0;
        // Only other items sink, and only while something is open.
        var stays = !isOpen && _open is not null ? open : 0.0;
        var laid = Still ? 1 : Ease(Math.Clamp(item.Appear, 0, 1));
        var home = new SkyPoint(item.At.X + item.Drift.X, item.At.Y + item.Drift.Y);
        var middle = Middle;
        var cx = home.X + (middle.X - home.X) * goes;
        var cy = home.Y + (middle.Y - home.Y) * goes;
        if (stays > 0)
        {
            // It is pushed away from the middle to leave the open one room.
            var dx = home.X - middle.X;
            var dy = home.Y - middle.Y;
            var far = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1);
            var push = 0.16 * Math.Min(ActualWidth, ActualHeight) * stays;
            cx += dx / far * push;
            // The push may not move an item higher than the top inset plus 40, unless it already
            // sat above that line.
            cy = Math.Max(cy + dy / far * push, Math.Min(cy, TopInset + 40));
        }
        // Hover enlarges by up to 12%, and an item still appearing scales up from nothing.
        var radius = item.Home.Radius * (1 + 0.12 * item.Hover) * laid;
        // As it opens, the radius is blended toward the open radius.
        radius += (OpenRadius - radius) * goes;
        var brightness = laid * (1 - 0.82 * stays);
        item.Centre = new SkyPoint(cx, cy);
        // The stored radius is at least 18, so hit testing still finds an item that is barely
        // drawn.
        item.Radius = Math.Max(radius, 18);

        var alpha = Math.Max(item.Hover, goes); // its name steps forward as it goes forward
        var dot = Math.Max(radius * Math.Max(item.Extent, 0.18), 14);

        // Its name above it, then its care.
        var most = 17 + 3 * goes;
        // The width limit is in the 20-unit measuring scale; at a title size of 17 and a region
        // 200 wide, it is 200 × 0.92 × 20 / 17, about 216.
        var lines = TitleLines(e.Title, item.Home.Width * 0.92 * Base / most);
        var step = most * 1.18;
        var first = cy - dot - 22 - lines.Count * step - 4 * goes;
        item.TitleBox = Rect.Empty;
        for (var k = 0; k < lines.Count; k++)
        {
            var lineWidth = lines[k].Width * most / Base;
            // The line is kept at least 8 from either edge; when it is wider than the control, it
            // starts at 8.
            var left = Math.Clamp(cx - lineWidth / 2, 8, Math.Max(8, ActualWidth - lineWidth - 8));
            item.TitleBox.Union(Write(dc, lines[k], left, first + k * step, most, Brush(InkColour, brightness * (0.82 + 0.18 * alpha))));
        }
        var care = Measure(CareName(e.Care).ToUpperInvariant(), Face.Care);
        var w = care.Width * 10.5 / Base;
        Write(dc, care, Math.Clamp(cx - w / 2, 8, Math.Max(8, ActualWidth - w - 8)), first + lines.Count * step, 10.5, Brush(InkFaintColour, brightness * 0.9));

        if (!e.Sees || e.Stars.Count == 0)
        {
            // Nothing of this expedition can be seen: a dashed ring and a
            // single dot hold its place.
            var hold = Math.Max(radius * 0.45, 16);
            dc.DrawEllipse(null, Line(LineColour, brightness * (0.3 + 0.3 * alpha), 1, dashed: true), new Point(cx, cy), hold, hold);
            dc.DrawEllipse(Brush(CallingColour, brightness * 0.9), null, new Point(cx, cy), 2.6, 2.6);
        }
        else
        {
            var pts = item.Points.Select(q => new Point(cx + q.X * radius, cy + q.Y * radius)).ToList();

            // The lines joining the stars that belong together.
            var line = Line(LineColour, brightness * (0.22 + 0.5 * alpha), 0.8 + 0.5 * goes);
            foreach (var seg in e.Lines)
            {
                // Line ends outside the points are skipped.
                if (seg.A < pts.Count && seg.B < pts.Count)
                {
                    dc.DrawLine(line, pts[seg.A], pts[seg.B]);
                }
            }

            // The stars, sized by weight and coloured by kind; weighty ones
            // other than threads get a soft halo, and all twinkle unless
            // motion is reduced.
            for (var s = 0; s < pts.Count; s++)
            {
                // Stars are indexed by point number, so the arrangement is relied on to give no
                // more points than there are stars.
                var star = e.Stars[s];
                var twinkle = Still ? 1 : 0.84 + 0.16 * Math.Sin(t * 1.4 + ExpeditionSky.Unit(star.Key) * Math.PI * 2);
                // Threads grow without a cap; other stars stop at 6.5. A weight of 9 gives a
                // radius of 2.65 for a thread and 3.95 for anything else.
                var size = star.Kind == "thread" ? 1.6 + 0.35 * Math.Sqrt(star.Weight) : Math.Min(1.4 + 0.85 * Math.Sqrt(star.Weight), 6.5);
                size *= 1 + 0.35 * goes;
                var colour = KindColour(star.Kind);
                if (star.Weight >= 3 && star.Kind != "thread")
                {
                    dc.DrawEllipse(Brush(colour, brightness * 0.10 * twinkle), null, pts[s], size * 3.2, size * 3.2);
                }
                dc.DrawEllipse(Brush(colour, brightness * twinkle), null, pts[s], size, size);
            }

            // The names beside the stars: the named few at rest, more on
            // hover, and all of them by weight once open; places in capitals
            // when featured or open, and none drawn over another.
            var written = new List<Rect>();
            // Past 0.45 open, every star is named, heaviest first; below that, the precomputed few
            // or more, chosen by hover.
            var order = goes > 0.45
                ? Enumerable.Range(0, pts.Count).OrderByDescending(k => e.Stars[k].Weight).ToList()
                : item.Hover > 0.35 ? item.NamedMore : item.Named;
            var count = goes > 0.45 ? order.Count : item.Hover > 0.35 ? item.NamedMore.Count : item.Named.Count;
            // Names fade in over the last 55% of opening: at 0.725 open, room is 0.5.
            var room = goes > 0.45 ? (goes - 0.45) / 0.55 : 1;
            // The featured star is the first named place, or failing that the first named star; -1
            // means none.
            var place = item.Named.Where(k => e.Stars[k].Kind == "place").DefaultIfEmpty(-1).First();
            var firstNamed = item.Named.FirstOrDefault(-1);
            for (var n = 0; n < count && n < order.Count; n++)
            {
                var s = order[n];
                var star = e.Stars[s];
                var featured = s == place || (place < 0 && s == firstNamed);
                var face = star.Kind switch
                {
                    "place" => Face.Place,
                    "theme" or "thread" => Face.Italic,
                    _ => Face.Label,
                };
                var label = star.Kind == "place" && (featured || goes > 0.45) ? star.Label.ToUpper(System.Globalization.CultureInfo.CurrentUICulture) : star.Label;
                // Once open, size grows with the weight's logarithm: a weight of 7 gives 11 + 2.6
                // × 3 = 18.8, then up to 10% more.
                var size = goes > 0.45 ? Math.Clamp(11 + 2.6 * Math.Log2(1 + star.Weight), 11, 21) * (1 + 0.10 * goes) :
                    featured ? 17.0 : s == firstNamed ? 15.0 : n < 4 ? 12.5 : 11.0;
                if (star.Kind == "thread")
                {
                    size = Math.Min(size, 12.5);
                }
                var words = Measure(label, face);
                var wordsW = words.Width * size / Base;
                var wordsH = words.Height * size / Base;
                var lx = pts[s].X + 6 + 1.5 * goes;
                var ly = pts[s].Y - wordsH / 2;
                // Stars left of a quarter-radius line put their name on their left, so the names
                // point outward.
                if (pts[s].X < cx - radius * 0.25)
                {
                    lx = pts[s].X - 6 - wordsW;
                }
                var box = new Rect(lx - 2, ly, wordsW + 4, wordsH);
                // A name that would overlap one already written is skipped, so heavier or earlier
                // names win.
                if (written.Any(b => b.IntersectsWith(box)))
                {
                    continue;
                }
                written.Add(box);
                var shade = brightness * room * (star.Kind == "thread" ? 0.8 : featured ? 1.0 : 0.9);
                Write(dc, words, lx, ly, size, Brush(KindColour(star.Kind), shade));
            }
        }

        // On hover, while not open: its facts below it, and what it is about
        // (or the kept note where its sources cannot be seen).
        var hoverBrightness = item.Hover * (1 - goes) * brightness;
        if (hoverBrightness > 0.02)
        {
            var justBelow = cy + dot + 14;
            var facts = Measure(e.Facts, Face.Label);
            var factsW = facts.Width * 12.5 / Base;
            Write(dc, facts, cx - factsW / 2, justBelow, 12.5, Brush(InkSoftColour, hoverBrightness));
            // A hidden expedition shows the kept note in place of its about text, and about text
            // longer than 110 characters is cut to 109 with an ellipsis.
            var saying = (e.Sees ? Clip(e.About, 110) : KeptNote);
            if (!string.IsNullOrEmpty(saying))
            {
                var words = Measure(saying, Face.Italic);
                var wordsW = words.Width * 12.0 / Base;
                Write(dc, words, cx - wordsW / 2, justBelow + 18, 12, Brush(InkFaintColour, hoverBrightness));
            }
        }

        // The keyboard's place on the shelf, ringed while nothing is open.
        if (item == Current && IsKeyboardFocused && goes < 0.01)
        {
            dc.DrawEllipse(null, Line(GoldColour, 0.5 * brightness, 1, dashed: true), new Point(cx, cy), dot + 14, dot + 14);
        }
    }

    // An expedition's name, split at the space nearest its middle when it is
    // too wide for its patch of sky, and remembered.
    private readonly Dictionary<(string, int), IReadOnlyList<Words>> _titles = new();

    private IReadOnlyList<Words> TitleLines(string title, double most)
    {
        // The width key is truncated to a whole number, so close widths share one split.
        var key = (title, (int)most);
        if (_titles.TryGetValue(key, out var found))
        {
            return found;
        }
        var whole = Measure(title, Face.Title);
        if (whole.Width <= most || !title.Contains(' '))
        {
            return _titles[key] = [whole];
        }
        // The split is at the space nearest the middle character, and ties go to the earlier
        // space.
        var at = Enumerable.Range(0, title.Length).Where(n => title[n] == ' ').OrderBy(n => Math.Abs(n - title.Length / 2)).First();
        return _titles[key] = [Measure(title[..at], Face.Title), Measure(title[(at + 1)..], Face.Title)];
    }

    /// <summary>
    /// Keeps at most the given number of characters, counting the ellipsis.
    /// </summary>
    private static string? Clip(string? text, int most) => text is null ? null : text.Length <= most ? text : text[..(most - 1)].TrimEnd() + "…";

    private static string CareName(string care) => care switch
    {
        "founded" => "Founded",
        "stewarding" => "Stewarding",
        "piloting" => "Piloting",
        "navigating" => "Navigating",
        "contributing" => "Contributing",
        "supporting" => "Supporting",
        "following" => "Following",
        _ => care,
    };

    // ------------------------------------------------------------------
    // Hovering, opening, and the keyboard.
    // ------------------------------------------------------------------

    /// <summary>The expedition under a point: near its centre or on its
    /// title, the nearest one winning; while one is open, only that one.</summary>
    private Item? HitTest(Point at)
    {
        Item? found = null;
        var nearest = double.MaxValue;
        foreach (var item in _items)
        {
            // While one is open, only it can be hit; when Focused has already been cleared, every
            // item can be hit again.
            if (_open is not null && item != _open && Focused is not null)
            {
                continue;
            }
            var dx = at.X - item.Centre.X;
            var dy = at.Y - item.Centre.Y;
            var d = Math.Sqrt(dx * dx + dy * dy);
            var near = Math.Max(item.Radius * 1.1, 44);
            if (d <= near || item.TitleBox.Contains(at))
            {
                if (d < nearest)
                {
                    found = item;
                    nearest = d;
                }
            }
        }
        return found;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Hovering is off while anything is open.
        var found = Focused is null ? HitTest(e.GetPosition(this)) : null;
        if (found != _hover)
        {
            _hover = found;
            Kick();
        }
        Cursor = found is null ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Hand;
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover is not null)
        {
            _hover = null;
            Kick();
        }
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        // A click on an expedition other than the open one opens it; a click
        // on nothing while one is open lets it go.
        var found = HitTest(e.GetPosition(this));
        // A click on the open one does nothing; a click in empty sky lets it go.
        if (found is not null && found != _open)
        {
            Choose(found);
        }
        else if (Focused is not null && found is null)
        {
            LetGo();
        }
        e.Handled = true;
    }

    // A click takes the keyboard focus.
    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Focus();
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The keyboard only moves among items while none is open.
        if (_items.Count == 0 || Focused is not null)
        {
            return;
        }
        switch (e.Key)
        {
            case System.Windows.Input.Key.Right or System.Windows.Input.Key.Down:
                _keyed = Step(1); break;
            case System.Windows.Input.Key.Left or System.Windows.Input.Key.Up:
                _keyed = Step(-1); break;
            case System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space:
                // Enter does nothing until an arrow key has chosen an item.
                if (_keyed >= 0 && _keyed < _items.Count) { Choose(_items[_keyed]); } break;
            default:
                return; // other keys are left alone
        }
        e.Handled = true;
        Kick();
    }

    /// <summary>
    /// The first arrow press always goes to item 0; after that, the index wraps around both ways.
    /// </summary>
    private int Step(int by) => _keyed < 0 ? 0 : (_keyed + by + _items.Count) % _items.Count;

    protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        Kick();
    }

    protected override void OnLostKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        Kick();
    }

    private void Choose(Item item)
    {
        // The keyboard position follows whatever was last chosen, even by mouse.
        _keyed = item.Index;
        if (ChooseCommand?.CanExecute(item.Data.Id) is true)
        {
            ChooseCommand.Execute(item.Data.Id);
        }
    }

    private void LetGo()
    {
        if (ChooseCommand?.CanExecute(null) is true)
        {
            ChooseCommand.Execute(null);
        }
    }

    // ------------------------------------------------------------------
    // Automation: the shelf as a list, each expedition an item that can be
    // invoked to open it.
    // ------------------------------------------------------------------

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new SkyPeer(this);

    private sealed class SkyPeer(ExpeditionSkyView sky) : System.Windows.Automation.Peers.FrameworkElementAutomationPeer(sky)
    {
        private ExpeditionSkyView Sky => (ExpeditionSkyView)Owner;

        private List<System.Windows.Automation.Peers.AutomationPeer>? _children;

        public void Refresh()
        {
            _children = null;
            ResetChildrenCache();
        }

        protected override List<System.Windows.Automation.Peers.AutomationPeer> GetChildrenCore()
            => _children ??= [.. Sky._items.Select(i => new JourneyPeer(Sky, i))];

        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() => System.Windows.Automation.Peers.AutomationControlType.List;

        protected override string GetClassNameCore() => nameof(ExpeditionSkyView);
    }

    private sealed class JourneyPeer(ExpeditionSkyView owner, Item item) : System.Windows.Automation.Peers.AutomationPeer, System.Windows.Automation.Provider.IInvokeProvider
    {
        /// <summary>
        /// The invoke is queued on the dispatcher rather than run inside the automation call.
        /// </summary>
        public void Invoke() => owner.Dispatcher.InvokeAsync(() => owner.Choose(item));

        public override object? GetPattern(System.Windows.Automation.Peers.PatternInterface patternInterface)
            => patternInterface == System.Windows.Automation.Peers.PatternInterface.Invoke ? this : null;

        protected override string GetNameCore() => item.Data.Title;

        protected override string GetHelpTextCore()
        {
            // Its care, its facts, and the sources it names first.
            var named = ExpeditionSky.Named(item.Data.Stars, 6).Select(k => item.Data.Stars[k].Label).ToList();
            var threads = item.Data.Stars.Count(s => s.Kind == "thread");
            var about = item.Data.Sees
                ? (named.Count > 0 ? "Its sources come back to " + string.Join(", ", named) + "." :
                    threads > 0 ? threads == 1 ? "It holds one thread; nothing gathered in it names anyone or anywhere yet." :
                        $"It holds {threads} threads; nothing gathered in them names anyone or anywhere yet." : "Nothing is gathered in it yet.")
                : owner.KeptNote ?? "";
            return $"{CareName(item.Data.Care)}. {item.Data.Facts}. {about}";
        }

        protected override string GetItemStatusCore() => owner.Focused == item.Data.Id ? "Open" : "";

        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() => System.Windows.Automation.Peers.AutomationControlType.ListItem;

        protected override string GetLocalizedControlTypeCore() => "Expedition";

        protected override string GetClassNameCore() => "Expedition";

        protected override string GetAutomationIdCore() => "expedition-" + item.Data.Id.ToString("N");

        protected override Rect GetBoundingRectangleCore()
        {
            if (!owner.IsVisible || PresentationSource.FromVisual(owner) is null)
            {
                return Rect.Empty;
            }
            // The bounds are at least 24 in radius around the last drawn centre, so they lag one
            // frame behind motion.
            var r = Math.Max(item.Radius, 24);
            var topLeft = owner.PointToScreen(new Point(item.Centre.X - r, item.Centre.Y - r));
            var bottomRight = owner.PointToScreen(new Point(item.Centre.X + r, item.Centre.Y + r));
            return new Rect(topLeft, bottomRight);
        }

        protected override Point GetClickablePointCore()
        {
            if (!owner.IsVisible || PresentationSource.FromVisual(owner) is null)
            {
                // NaN tells the client that there is no clickable point.
                return new Point(double.NaN, double.NaN);
            }
            return owner.PointToScreen(new Point(item.Centre.X, item.Centre.Y));
        }

        protected override bool IsOffscreenCore() => !owner.IsVisible;

        protected override bool IsEnabledCore() => true;

        protected override bool IsKeyboardFocusableCore() => false;

        // Keyboard focus belongs to the shelf, not to an expedition.
        protected override bool HasKeyboardFocusCore() => false;

        protected override bool IsContentElementCore() => true;

        protected override bool IsControlElementCore() => true;

        protected override bool IsPasswordCore() => false;

        protected override bool IsRequiredForFormCore() => false;

        protected override void SetFocusCore()
        {
        }

        protected override string GetAcceleratorKeyCore() => "";

        protected override string GetAccessKeyCore() => "";

        protected override System.Windows.Automation.Peers.AutomationPeer? GetLabeledByCore() => null;

        protected override System.Windows.Automation.Peers.AutomationOrientation GetOrientationCore() => System.Windows.Automation.Peers.AutomationOrientation.None;

        protected override List<System.Windows.Automation.Peers.AutomationPeer>? GetChildrenCore() => null;

        protected override string GetItemTypeCore() => "";
    }
}

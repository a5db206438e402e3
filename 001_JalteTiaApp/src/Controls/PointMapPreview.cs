/*
 * Draws a pannable, zoomable preview of surveyed points in an Avalonia control, mapping map units
 * with Y up onto screen pixels with Y down. Each render derives a MapFrame that fits the point
 * extent into the padded bounds, then multiplies its base scale by the zoom factor. Wheel zooming
 * and drag panning only change the zoom and a stored centre. Labels are built and laid out once
 * per combination of scale, monuments-only flag and ink, then cached in arrays parallel to Items
 * and reused across pans. Render draws symbols, leaders, labels and a scale bar, and records each
 * drawn label's rectangle in DrawnLabels.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using JalteTia.Assistant.Engineering;
using JalteTia.Geo.Points;

namespace JalteTia.App.Controls;

/// <summary>One point on the map: name, map coordinates, vertex type and
/// whether it is included.</summary>
public sealed record PointMapItem(string Name, double X, double Y, SigefVertexType Type, bool Included = true);

/// <summary>The viewer pane's read‑only point map. Symbol ink follows the
/// vertex type through theme resources; excluded points use the muted ink.
/// Real map units; wheel zooms, drag pans.
/// </summary>
public sealed class PointMapPreview : Control
{
    /// <summary>
    /// Above this many items, labels appear only once the zoom reaches 4.
    /// </summary>
    public const int MaxLabels = 400;
    public const double PointRadius = 4;
    private const double FontSize = 10, WorldPad = 24;
    private IReadOnlyList<PointMapItem> fItems = [];
    private double fZoom = 1;
    /// <summary>
    /// When null, fMap centres on the middle of the point extent; ZoomAt and drags set it, and
    /// assigning Items clears it.
    /// </summary>
    private (double Cx, double Cy)? fPan;   // pending world centre from a pan
    /// <summary>
    /// Last pointer position while a button is held; null when no drag is in progress.
    /// </summary>
    private Point? fDrag;
    private bool fMonumentsOnly;
    /// <summary>
    /// Cache key for fLabels and fSpots; null forces a rebuild on the next render.
    /// </summary>
    private (double Base, bool MiOnly, IBrush Ink)? fLabelKey;
    /// <summary>
    /// Indexed like fItems, so entry i belongs to item i and is null where that item gets no label.
    /// </summary>
    private LabelSpot?[] fSpots = [];
    private FormattedText?[] fLabels = [];
    private IReadOnlyList<(string Name, Rect Bounds)> fLabelHits = [];
    private static readonly CultureInfo map = CultureInfo.InvariantCulture;

    public PointMapPreview()
    {
        Name = "PointMapPreview";
        // Clipping trims symbols and labels drawn past the edge.
        ClipToBounds = true;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
    }
    public IReadOnlyList<PointMapItem> Items { get => fItems;
        // A new point set starts unzoomed and centred, and drops the cached label layout.
        set { fItems = value; fZoom = 1; fPan = null; fLabelKey = null; InvalidateVisual(); } }
    public bool MonumentsOnly { get => fMonumentsOnly;
        set { fMonumentsOnly = value; InvalidateVisual(); } }
    public double Zoom => fZoom;
    public IReadOnlyList<(string Name, Rect Bounds)> DrawnLabels { get => fLabelHits; private set => fLabelHits = value; }

    /// <summary>Zooms by <paramref name="factor"/>, keeping the point under
    /// <paramref name="at"/> fixed.</summary>
    public void ZoomAt(Point at, double factor)
    {
        // The map point under the cursor is read at the old zoom, then the centre is solved from
        // the fToScreen formula so that point lands back under the cursor at the new zoom; nothing
        // happens until there is a frame.
        var m = fMap();
        if (m is null)
        {
            return;
        }
        var (cxOld, cyOld) = fToMap(m, at);
        // Zoom stays between 0.5 and 2000 times the fitted scale.
        fZoom = Math.Clamp(fZoom * factor, 0.5, 2000);
        var k = m.Base * fZoom;
        fPan = (cxOld - (at.X - Bounds.Width / 2) / k, cyOld + (at.Y - Bounds.Height / 2) / k);
        InvalidateVisual();
    }
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // A zero or negative vertical delta zooms out; 1.25 and its inverse make one step in and
        // one step out cancel.
        ZoomAt(e.GetPosition(this), e.Delta.Y > 0 ? 1.25 : 1 / 1.25);
        e.Handled = true;
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        fDrag = e.GetPosition(this);
        // Capture keeps move and release events arriving while the pointer is outside the control.
        e.Pointer.Capture(this);
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (fDrag is not { } prev || fMap() is not { } m)
        {
            return;
        }
        var now = e.GetPosition(this);
        var k = m.Base * fZoom;   // dragging right moves the world right
        // The centre moves opposite to the pointer by the pixel offset over the scale, with Y
        // added because screen Y grows downward; e.g. at 2 px per unit a 10 px drag right moves
        // the centre 5 units left. Updating fDrag makes each event add only its own step.
        fPan = (m.Cx - (now.X - prev.X) / k, m.Cy + (now.Y - prev.Y) / k);
        fDrag = now;
        InvalidateVisual();
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        fDrag = null;
        e.Pointer.Capture(null);
    }

    private MapFrame? fMap()
    {
        // There is no frame when there are no points or a side is at most 48 px, which would leave
        // no room inside the padding.
        if (fItems.Count == 0 || Bounds.Width <= 2 * WorldPad || Bounds.Height <= 2 * WorldPad)
        {
            return null;
        }
        var minX = fItems.Min(c => c.X);
        var maxX = fItems.Max(c => c.X);
        var minY = fItems.Min(c => c.Y);
        var maxY = fItems.Max(c => c.Y);
        // An extent of at least one unit keeps a single point, or points on one line, from
        // dividing by zero.
        var rw = Math.Max(maxX - minX, 1);
        var rh = Math.Max(maxY - minY, 1);
        // Fits the extent inside the padded area on its tighter axis; e.g. 200 by 100 units in a
        // 448 by 248 control gives min(400/200, 200/100) = 2 px per unit.
        var scale = Math.Min((Bounds.Width - 2 * WorldPad) / rw, (Bounds.Height - 2 * WorldPad) / rh);
        var (cx, cy) = fPan ?? ((minX + maxX) / 2, (minY + maxY) / 2);
        return new MapFrame(scale, cx, cy);
    }
    /// <summary>
    /// Inverse of fToScreen for the same frame and zoom.
    /// </summary>
    private (double X, double Y) fToMap(MapFrame f, Point p)
    {
        // screen (X right, Y down) → map (X right, Y up)
        var k = f.Base * fZoom;
        return (f.Cx + (p.X - Bounds.Width / 2) / k,
            f.Cy - (p.Y - Bounds.Height / 2) / k);
    }
    private Point fToScreen(MapFrame f, double x, double y)
    {
        var k = f.Base * fZoom;
        return new Point(Bounds.Width / 2 + (x - f.Cx) * k,
            Bounds.Height / 2 - (y - f.Cy) * k);
    }
    /// <summary>The symbol radius in pixels for a vertex type.</summary>
    public static double SymbolRadius(SigefVertexType type)
        => type switch
        {
            SigefVertexType.Monument => 4.8,
            SigefVertexType.Virtual => 3.6,
            _ => PointRadius,
        };
    private void fBuildLabels(double f, IBrush ink)          // units→px scale, theme ink
    {
        // Zooming changes the scale and so rebuilds labels; panning keeps the scale and reuses
        // them.
        var key = (f, fMonumentsOnly, ink);
        if (key == fLabelKey)
        {
            return;
        }
        var showLabels = fItems.Count <= MaxLabels || fZoom >= 4;
        // A label is null when labels are hidden or, in monuments-only mode, for any item that is
        // not a monument.
        fLabels = fItems.Select(c => !showLabels || (fMonumentsOnly && c.Type != SigefVertexType.Monument)
            ? null
            : fLabel(c.Name, FontSize, ink)).ToArray();
        // Outward leader labels, X/Y scaled to drawing units.
        var seeds = fItems.Select((c, i) => new LabelSeed(c.Name,
            new(c.X * f, c.Y * f, 0), SymbolRadius(c.Type),
            fLabels[i]?.Width ?? 0, FontSize * 0.75, fLabels[i] is not null)).ToList();
        // Seeds sit at map coordinates times the scale, so the layout works in pixel distances
        // with Y still up; Render indexes the result by item position and assumes one spot per
        // seed, in order.
        fSpots = PointMapLabels.Layout(seeds);
        fLabelKey = key;
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        if (fToken("aia.canvas.background") is { } bg)
        {
            context.FillRectangle(bg, bounds);
        }
        if (fToken("aia.border.outer") is { } border)
        {
            // Deflating by half a pixel places the 1 px stroke on whole pixels just inside the
            // edge.
            context.DrawRectangle(new Pen(border, 1),
                bounds.Deflate(0.5));
        }
        var text = fToken("aia.text.primary") ?? Brushes.Gray;
        var frame = fMap();
        if (frame is null)
        {
            // Without a frame, only a centred hint is drawn and no label rectangles are reported.
            var ph = fLabel("Load a NAD 83 .csv (File → Load points…)", 12, text);
            context.DrawText(ph, new Point((Bounds.Width - ph.Width) / 2, (Bounds.Height - ph.Height) / 2));
            DrawnLabels = [];
            return;
        }
        var f = frame;
        var scale = f.Base * fZoom;   // map units → px
        fBuildLabels(scale, text);
        var muted = fToken("aia.text.muted") ?? Brushes.Gray;
        var hits = new List<(string Name, Rect Bounds)>();
        for (var i = 0; i < fItems.Count; i++)
        {
            var c = fItems[i];
            var p = fToScreen(f, c.X, c.Y);
            // Points up to 40 px outside the control are still drawn, so symbols and labels
            // crossing the edge keep their visible parts.
            if (!bounds.Inflate(40).Contains(p))
            {
                continue;
            }
            // Excluded points use the muted ink instead of their type colour.
            var pen = new Pen(c.Included ? fIndex(c.Type) : muted, 1);
            fDrawSymbol(context, pen, c.Type, p);
            if (fSpots[i] is not { } spot || fLabels[i] is not { } ft)
            {
                continue;
            }
            // Offset that turns layout coordinates into screen pixels after Y is negated; the
            // point's own layout position (c.X·scale, c.Y·scale) maps back exactly to p.
            var leaderStart = new Vector(p.X - c.X * scale, p.Y + c.Y * scale);
            // Subtracting the baseline puts the text baseline, not its top, at the insertion
            // point.
            var origin = new Point(spot.Insertion.X, -spot.Insertion.Y) + leaderStart
                - new Vector(0, ft.Baseline);
            if (spot.Leader is { } leader)
            {
                context.DrawLine(new Pen(muted, 1),
                    new Point(leader.Item1.X, -leader.Item1.Y) + leaderStart,
                    new Point(leader.Item2.X, -leader.Item2.Y) + leaderStart);
            }
            if (!c.Included)
            {
                ft.SetForegroundBrush(muted);
            }
            context.DrawText(ft, origin);
            // Each label drawn this frame gets a 9 px tall box running from 7.5 px above the
            // baseline to 1.5 px below it.
            hits.Add((c.Name, new Rect(origin.X, origin.Y + ft.Baseline - 7.5,
                ft.Width, 9)));
        }
        DrawnLabels = hits;
        fScalebar(context, f, text);
    }
    /// <summary>
    /// Monuments get a circle with a plus, plain points a circle, virtual points a dashed diamond
    /// and any other type a diagonal cross, all sized by SymbolRadius.
    /// </summary>
    private void fDrawSymbol(DrawingContext c, Pen pen, SigefVertexType type, Point p)
    {
        var r = SymbolRadius(type);
        switch (type)
        {
            case SigefVertexType.Monument:
                c.DrawEllipse(null, pen, p, r, r);
                c.DrawLine(pen, p + new Vector(-r, 0), p + new Vector(r, 0));
                c.DrawLine(pen, p + new Vector(0, -r), p + new Vector(0, r));
                break;
            case SigefVertexType.Point:
                c.DrawEllipse(null, pen, p, r, r);
                break;
            case SigefVertexType.Virtual:
                foreach (var (pt, next) in PointSurvey.DashedDiamond(r))
                {   // world Y is up, screen Y is down
                    c.DrawLine(pen, p + new Vector(pt.X, -pt.Y), p + new Vector(next.X, -next.Y));
                }
                break;
            default:     // a diagonal cross
                c.DrawLine(pen, p + new Vector(-r, -r), p + new Vector(r, r));
                c.DrawLine(pen, p + new Vector(-r, r), p + new Vector(r, -r));
                break;
        }
    }
    private void fScalebar(DrawingContext c, MapFrame f, IBrush ink)
    {
        // Largest of (1, 2, 5, 10)·10^k units that is at most ~90 px.
        var target = 90 / (f.Base * fZoom);
        // The floor makes pow at most target, so 1·pow always qualifies and Last finds a value,
        // while the 1.0001 factor keeps an exact match from being lost to rounding. Example: 0.3
        // px per unit gives target 300, pow 100 and candidates 100, 200, 500, 1000, so a 200 m bar
        // 60 px long.
        var pow = Math.Pow(10, Math.Floor(Math.Log10(target)));
        var metres = new[] { 1, 2, 5, 10 }.Select(k => k * pow).Last(x => x <= target * 1.0001);
        var px = metres * f.Base * fZoom;
        var y = Bounds.Height - 12;
        var pen = new Pen(ink, 1);
        c.DrawLine(pen, new Point(12, y), new Point(12 + px, y));
        c.DrawLine(pen, new Point(12, y - 4), new Point(12, y));
        c.DrawLine(pen, new Point(12 + px, y - 4), new Point(12 + px, y));
        // Lengths under one unit are shown in centimetres, e.g. 0.5 becomes 50 cm.
        var lbl = fLabel((metres >= 1 ? metres.ToString(map) + " m" : (metres * 100).ToString("0", map) + " cm"),
            FontSize, ink);
        c.DrawText(lbl, new Point(16 + px, y - lbl.Height + 2));
    }
    /// <summary>
    /// Point and monument share one theme key, and a missing or non-brush resource falls back to
    /// gray.
    /// </summary>
    private IBrush fIndex(SigefVertexType type) => fToken(type switch
        {
            SigefVertexType.Point or SigefVertexType.Monument => "aia.drawing.point-class.wb",
            SigefVertexType.Virtual => "aia.text.primary",
            _ => "aia.drawing.point-class.ordinary",
        })
        ?? Brushes.Gray;
    private static FormattedText fLabel(string text, double size, IBrush ink)
        => new(text, map, FlowDirection.LeftToRight, Typeface.Default, size, ink);
    private IBrush? fToken(string key)
    {
        // The lookup follows the control's current theme variant, so brushes change with the
        // theme.
        return this.TryFindResource(key, ActualThemeVariant, out var v) ? v as IBrush : null;
    }

    /// <summary>
    /// Base is the fitted pixels per map unit before zoom; Cx and Cy are the map point drawn at the
    /// control's centre.
    /// </summary>
    private sealed record MapFrame(double Base, double Cx, double Cy);
}

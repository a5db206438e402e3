using Resources = global::Localization;
using SkiaSharp;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Static render of a parcel and its sides for the confrontantes preview: the outline,
/// the polygons that adjoin it, and labels placed so that they do not overlap.
/// </summary>
public static partial class ReurbConfrontantPreview
{
    /// <summary>The default light theme.</summary>
    public static ReurbPreviewTheme LightTheme => DefaultLight;

    /// <summary>Share of the bitmap that the fitted parcel fills.</summary>
    public const double LotShare = 0.6;

    /// <summary>Stroke width of an unselected side.</summary>
    public const float Thin = 1f;

    /// <summary>Stroke width of a selected side.</summary>
    public const float Selected = 2.25f;

    private const float VertexSize = 9.5f;
    private const float BodySize = 9f;
    private const float EditorSize = 9.5f;
    private const float NeighborSize = 8.5f;

    private static readonly ReurbPreviewTheme DefaultLight = new(
        Paper: new SKColor(251, 252, 253),
        Ink: new SKColor(29, 35, 43),
        Dim: new SKColor(122, 130, 140),
        Warn: new SKColor(194, 106, 0),
        Dark: false);

    /// <summary>Color of a side: a missing side takes the warning color, an unnamed one a
    /// neutral gray, a named one the palette color of its place in <paramref name="order"/>
    /// (or of a hash of the name), softened for the theme. <paramref name="strong"/>
    /// gives the bolder variant used for selected sides and captions.</summary>
    public static SKColor ColorOf(string neighbor, ReurbSideStatus status,
        IReadOnlyList<string> order, bool dark, bool strong = false, SKColor? warn = null)
    {
        if (status == ReurbSideStatus.Missing)
            // Without a theme warning color, fall back to amber.
            return warn ?? (dark ? new SKColor(255, 192, 107) : new SKColor(194, 106, 0));
        string key = neighbor.Trim();
        if (key.Length == 0)
            return dark ? new SKColor(154, 161, 171) : new SKColor(122, 130, 140);
        // The lookup ignores case, to match ColorOrder, so neighbors named "Rua A" and "RUA A"
        // share one color.
        int i = order.ToList().FindIndex(n => string.Equals(n, key, StringComparison.OrdinalIgnoreCase));
        if (i < 0) // not in this parcel's order: fall back to a hash of the name
            i = Math.Abs(key.Aggregate(0, (acc, c) => (acc * 31) + c)) % GeoPerimeter.Palette.Length;
        // The index is reduced again because the position in order can be as large as the number
        // of neighbors, which may exceed the palette length. A palette of 8 gives the ninth
        // neighbor the first color again.
        var rgb = AciPalette.ToRgb(GeoPerimeter.Palette[i % GeoPerimeter.Palette.Length], dark);
        var soft = new SKColor(rgb.R, rgb.G, rgb.B);
        return Soften(soft, dark, strong);
    }

    /// <summary>Soften a palette color for the theme: darker on the light theme, lighter
    /// on the dark one. Grays become a fixed gray.</summary>
    public static SKColor Soften(SKColor c, bool dark) => Soften(c, dark, false);

    private static SKColor Soften(SKColor c, bool dark, bool strong)
    {
        // ToHsl reports saturation and lightness on a 0-100 scale, so the test below catches only
        // colors with under 8 percent saturation.
        c.ToHsl(out float h, out float s, out float l);
        if (s < 8f) // black/white/gray already read fine
        {
            var g = (byte)(dark ? (strong ? 225 : 185) : (strong ? 50 : 95));
            return new SKColor(g, g, g);
        }

        // Only the hue of the palette color survives; saturation and lightness are replaced so
        // every neighbor color has the same weight on the theme.
        return dark
            ? SKColor.FromHsl(h, strong ? 82 : 55, strong ? 72 : 68)
            : SKColor.FromHsl(h, strong ? 78 : 58, strong ? 38 : 45);
    }

    /// <summary>Color order: each named neighbor once, by first appearance going around
    /// the parcel, ignoring case.</summary>
    public static List<string> ColorOrder(IReadOnlyList<ReurbSide> sides) =>
        sides.Select(s => s.Neighbor.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Legend rows: neighbor → softened palette color, in color order.</summary>
    public static IReadOnlyList<(string Name, SKColor Color)> Legend(
        IReadOnlyList<ReurbSide> sides, bool dark)
    {
        var order = ColorOrder(sides);
        return [.. order.Select(n => (n, ColorOf(n, ReurbSideStatus.Auto, order, dark)))];
    }

    /// <summary>Render the parcel with its sides into a PNG.</summary>
    public static byte[] Png(ReurbContext ctx, IReadOnlyList<ReurbSide> sides, LotOutline outline,
        IReadOnlySet<int> selected, float width = 520, float height = 420, ReurbPreviewTheme? theme = null,
        ReurbPreviewView? view = null, float pixelScale = 1f)
    {
        var th = theme ?? LightTheme;
        // Pixel scale is clamped to 0.5-4, so a 520x420 preview at scale 2 becomes a 1040x840
        // bitmap. All drawing below still uses the unscaled width and height.
        var k = Math.Clamp(pixelScale, 0.5f, 4f);
        // Each dimension is at least 1 pixel, because a zero-sized bitmap cannot be created or
        // encoded.
        using var bmp = new SKBitmap(Math.Max(1, (int)MathF.Round(width * k)),
            Math.Max(1, (int)MathF.Round(height * k)), false);
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(th.Paper);
            // The canvas is scaled before drawing, so Draw and Layout work in logical units and
            // keep the same label positions at any pixel scale.
            c.Scale(k);
            Draw(c, ctx, sides, outline, selected, width, height, th, view);
        }

        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Draw the parcel, its sides and its labels into an existing canvas.
    /// Shared by the static preview and by the interactive session (which repaints on
    /// pan/zoom).</summary>
    public static void Draw(SKCanvas c, ReurbContext ctx, IReadOnlyList<ReurbSide> sides,
        LotOutline outline, IReadOnlySet<int> selected, float width, float height, ReurbPreviewTheme theme,
        ReurbPreviewView? view = null)
    {
        // An outline that densifies to no points has nothing to fit. LotProjection.Fit would
        // otherwise call Min on an empty list and throw.
        if (outline.Densify(0.01).Count == 0)
            return;
        var fit = LotProjection.Fit(outline, width, height, view ?? ReurbPreviewView.Fit);
        var order = ColorOrder(sides);

        // What adjoins the selected lot: the other polygons, gray, beneath the parcel.
        var neighbors = ImmediateNeighbors(outline, ctx);
        using var neighborFill = new SKPaint { IsAntialias = true, Color = theme.Dim.WithAlpha((byte)(theme.Dark ? 26 : 30)), Style = SKPaintStyle.Fill };
        using var neighborStroke = new SKPaint
        {
            IsAntialias = true, Color = theme.Dim.WithAlpha((byte)(theme.Dark ? 150 : 170)), Style = SKPaintStyle.Stroke, StrokeWidth = 1,
        };
        // Adjoining polygons are drawn first so the parcel fill and its colored sides cover them
        // where they overlap.
        foreach (var (nOutline, _) in neighbors)
        {
            using var path = Path(nOutline, fit.ToScreen);
            c.DrawPath(path, neighborFill);
            c.DrawPath(path, neighborStroke);
        }

        // The parcel body: a very light fill behind the colored sides.
        using var lotFill = new SKPaint { IsAntialias = true, Color = theme.Ink.WithAlpha((byte)(theme.Dark ? 20 : 14)), Style = SKPaintStyle.Fill };
        using (var path = Path(outline, fit.ToScreen))
            c.DrawPath(path, lotFill);

        // One color per side; a selected side is stronger and thicker.
        for (int i = 0; i < sides.Count && i < outline.Count; i++)
        {
            var s = sides[i];
            bool sel = selected.Contains(i);
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Color = ColorOf(s.Neighbor, s.Status, order, theme.Dark, sel, theme.Warn),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = sel ? Selected : Thin,
                StrokeCap = SKStrokeCap.Round,
                // A missing side that is not selected is dashed.
                PathEffect = (s.Status == ReurbSideStatus.Missing && !sel) ? SKPathEffect.CreateDash(new[] { 5f, 3f }, 0) : null,
            };
            DrawEdge(c, outline.Edge(i), fit.ToScreen, paint);
        }

        // If the view is not north-up, mark side 1 with an outward arrow.
        if (!fit.View.NorthUp && sides.Count > 0)
        {
            DrawSide1Arrow(c, outline.Edge(0), fit.ToScreen, theme.Dark);
        }

        // Corners: small dots
        using var dotPaint = new SKPaint { IsAntialias = true, Color = theme.Ink, Style = SKPaintStyle.Fill };
        for (int i = 0; i < outline.Count; i++)
            c.DrawCircle(fit.ToScreen(outline.Vertices[i]), 2.2f, dotPaint);

        // Labels, placed by Layout in the same view.
        foreach (var label in Layout(ctx, sides, outline, selected, width, height, theme, fit.View, neighbors))
        {
            using var paint = TextPaint(label.Size, label.Bold, label.Color);
            c.Save();
            c.Translate(label.Center.X, label.Center.Y);
            c.RotateDegrees(label.Angle);
            // 0.36 of the text size moves the baseline down, so the text sits roughly centered on
            // the label center rather than above it.
            var dy = label.Size * 0.36f;
            // Text starts half its measured width left of the center, so the rotation above turns
            // it about its middle.
            c.DrawText(label.Text, -label.Width / 2, dy, paint);
            c.Restore();
        }
    }

    /// <summary>Place the labels: vertex numbers, side lengths, neighbor captions and the
    /// captions of adjoining polygons, each at the first candidate spot that stays inside
    /// the bitmap, crosses no line and overlaps no label placed before it. Shared with the
    /// interactive session so positions never jump on a press/release.</summary>
    public static List<ReurbPreviewLabel> Layout(ReurbContext ctx, IReadOnlyList<ReurbSide> sides,
        LotOutline outline, IReadOnlySet<int> selected, float width, float height,
        ReurbPreviewTheme? theme = null, ReurbPreviewView? view = null,
        List<(LotOutline Outline, string Caption)>? around = null)
    {
        var th = theme ?? LightTheme;
        var fit = LotProjection.Fit(outline, width, height, view ?? ReurbPreviewView.Fit);
        var neighbors = around ?? ImmediateNeighbors(outline, ctx);
        var order = ColorOrder(sides);
        // The 2 px inset keeps every label at least 2 px inside the bitmap edge.
        var all = new PlacementState
        {
            Labels = new List<ReurbPreviewLabel>(),
            Bounds = new SKRect(2, 2, width - 2, height - 2),
            Segments = new List<(SKPoint, SKPoint)>(),
        };
        // Segments of the parcel and of every adjoining polygon go in before any label is placed,
        // so no label may cross any drawn line.
        AddOutline(all.Segments, outline, fit.ToScreen);
        foreach (var (nOutline, _) in neighbors) AddOutline(all.Segments, nOutline, fit.ToScreen);

        // Vertex numbers: bold, in the ink color, outside each corner.
        for (int i = 0; i < outline.Count; i++)
        {
            // Adding the outline count before the modulo makes the previous edge of vertex 0 the
            // last edge instead of a negative index.
            var prev = outline.Edge((i - 1 + outline.Count) % outline.Count);
            var next = outline.Edge(i);
            var a = Outward(prev, fit.ToScreen);
            var b = Outward(next, fit.ToScreen);
            // The bisector of the two outward normals at the vertex.
            var bi = UnitTo(new SKPoint(a.X + b.X, a.Y + b.Y), b);
            var v = fit.ToScreen(outline.Vertices[i]);
            // Fan out around the bisector at growing distances until one spot fits.
            var candidates = new List<SKPoint>();
            // Candidates go nearest first, and at each distance straight out first, so the first
            // fit found is the closest one to the bisector.
            foreach (var step in new[] { 11f, 15f, 20f, 27f })
                foreach (var spread in new[] { 0f, 28f, -28f, 55f, -55f })
                {
                    var dir = Rotate(bi, spread);
                    candidates.Add(new SKPoint(v.X + (dir.X * step), v.Y + (dir.Y * step)));
                }

            // Vertex numbers are placed before all other labels, so they always get their spot
            // first and later labels have to avoid them.
            Accept(ref all, Resources.StringTable.XE(), ResolveViewLabel(fit.View) + (i + 1).ToString(), string.Empty,
                candidates, 0, VertexSize, true, th.Ink);
        }

        // Side lengths (radius and length for arcs), along each side that is long enough.
        for (int i = 0; i < sides.Count && i < outline.Count; i++)
        {
            var e = outline.Edge(i);
            double m = ctx.Meters(e.Length);
            string block = e.IsArc
                ? Resources.StringTable.buw() + LotGeometry.Meters(ctx.Meters(e.Radius)) + Resources.StringTable.buX() + LotGeometry.Meters(m)
                : LotGeometry.Meters(m) + Resources.StringTable.kA();
            var a = fit.ToScreen(e.Start);
            var b = fit.ToScreen(e.End);
            var mid = fit.ToScreen(e.Mid);
            var dir = Outward(e, fit.ToScreen);
            float len = Dist(a, b);
            using var f = TextPaint(BodySize, false, th.Dim);
            // The side-length label is skipped rather than shrunk when the side's screen length is
            // under the text width plus 8 px.
            if (f.MeasureText(block) + 8 > len)
                continue; // the side is shorter than the text plus a margin

            // Negative offsets fall inside the parcel and are tried first. The last two put the
            // length outside, beyond where the neighbor captions start at 11 px.
            var candidates = new[] { -9f, -13f, -18f, 27f, 34f }
                .Select(off => new SKPoint(mid.X + (dir.X * off), mid.Y + (dir.Y * off)))
                .ToList();
            Accept(ref all, Resources.StringTable.PO(), block, string.Empty, candidates, Angle(e, fit.ToScreen), BodySize, false,
                selected.Contains(i) ? th.Ink : th.Dim);
        }

        // Neighbor captions in the side color; a missing side gets the pending caption.
        for (int i = 0; i < sides.Count && i < outline.Count; i++)
        {
            var s = sides[i];
            string full = s.Status == ReurbSideStatus.Missing ? Resources.StringTable.aso() : s.Neighbor.Trim();
            if (full.Length == 0) continue;
            var e = outline.Edge(i);
            bool sel = selected.Contains(i);
            // Captions always use the strong color variant, so they stay readable even when their
            // side is not selected.
            var col = ColorOf(s.Neighbor, s.Status, order, th.Dark, true, th.Warn);
            var a = fit.ToScreen(e.Start);
            var b = fit.ToScreen(e.End);
            var mid = fit.ToScreen(e.Mid);
            var dir = Outward(e, fit.ToScreen);
            float len = Dist(a, b);
            float angle = Angle(e, fit.ToScreen);
            // Side 1 carries the arrow when the view is turned, so its caption sits further out.
            float along = (i == 0 && !fit.View.NorthUp) ? 21 : 11;
            var candidates = new[] { along, along + 5, along + 11, along + 18 }
                .Select(off => new SKPoint(mid.X + (dir.X * off), mid.Y + (dir.Y * off))).ToList();

            // Clip the name to the side's width with an ellipsis; a tighter clip is the fallback.
            using var measure = TextPaint(EditorSize, sel, col);
            // The first pass clips the name to 96% of the side's screen length, at least 44 px. If
            // no spot fits, a tighter clip to 60%, at least 36 px, is tried with the same
            // candidates.
            foreach (float fit10 in new[] { Math.Max(len * 0.96f, 44f), Math.Max(len * 0.6f, 36f) })
            {
                // The untruncated name is stored as Full, so the adjoining-polygon pass below can
                // find it even after the text was clipped.
                if (Accept(ref all, Resources.StringTable.MF(), FitText(full, measure, fit10), full, candidates, angle, EditorSize, sel, col))
                    break;
            }
        }

        // Captions of adjoining polygons (gray, inside them) use whatever space is left;
        // one already named by a side caption is skipped.
        foreach (var (nOut, caption) in neighbors)
        {
            // A trailing ellipsis is stripped from the caption before the match, so a clipped area
            // name still matches a side caption that contains the full name.
            if (caption.Length == 0 || all.Labels.Any(l => l.Kind == Resources.StringTable.MF()
                    && l.Full.Contains(caption.TrimEnd('…'), StringComparison.OrdinalIgnoreCase)))
                continue;
            // The polygon is clipped to the bitmap bounds first, so the centroid and the grid
            // below only consider the visible part.
            var ordered = ClipToRect(nOut.Densify(0.01).Select(fit.ToScreen).ToList(), all.Bounds);
            if (ordered.Count < 3)
                continue;
            using var mp = TextPaint(NeighborSize, false, th.Dim);
            string text = FitText(caption, mp, 110);
            float tw = mp.MeasureText(text) + 3;
            float boxH = 11.5f;
            var centroid = Centroid(ordered);
            var box = new SKRect(ordered.Min(p => p.X), ordered.Min(p => p.Y), ordered.Max(p => p.X), ordered.Max(p => p.Y));
            var spots = new List<SKPoint> { centroid };
            // A 7x7 grid at eighths of the bounding box, tried after the centroid. Spots whose
            // caption box does not lie fully inside the polygon are dropped, and the rest are
            // ordered by distance from the centroid.
            for (int row = 1; row <= 7; row++)
                for (int column = 1; column <= 7; column++)
                    spots.Add(new SKPoint(box.Left + (box.Width * column / 8f), box.Top + (box.Height * row / 8f)));
            var candidates = spots
                .Where(p => new[]
                    {
                        new SKPoint(p.X - (tw / 2), p.Y - (boxH / 2)), new SKPoint(p.X + (tw / 2), p.Y - (boxH / 2)),
                        new SKPoint(p.X + (tw / 2), p.Y + (boxH / 2)), new SKPoint(p.X - (tw / 2), p.Y + (boxH / 2)),
                    }
                    .All(q => Inside(ordered, q)))
                .OrderBy(p => Dist(p, centroid));
            Accept(ref all, Resources.StringTable.bux(), text, caption, candidates, 0, NeighborSize, false, th.Dim);
        }

        return all.Labels;
    }

    /// <summary>Map a point of the preview bitmap (as 0-1 fractions) back into outline
    /// space and find the nearest side. Returns -1 when the miss is too far.</summary>
    public static int Hit(LotOutline outline, IReadOnlyList<ReurbSide> sides, double nx, double ny,
        float width, float height, ReurbContext? ctx = null, ReurbPreviewView? view = null)
    {
        if (outline.Densify(0.01).Count == 0)
            return -1;

        var fit = LotProjection.Fit(outline, width, height, view ?? ReurbPreviewView.Fit);
        // nx and ny are fractions of the bitmap, so they are scaled by the logical size before
        // being mapped back through the same projection used for drawing.
        var world = fit.ToWorld(new SKPoint((float)(nx * width), (float)(ny * height)));
        int best = -1;
        double bestD = double.MaxValue;
        for (int i = 0; i < sides.Count && i < outline.Count; i++)
        {
            // Distance in outline units times the fit scale gives screen pixels, so the 14 px
            // threshold does not change with zoom.
            double d = LotDistance(outline.Edge(i), world) * fit.Scale;
            if (d < bestD)
            {
                bestD = d;
                best = i;
            }
        }

        // ~14 px of the bitmap: a far miss selects nothing.
        return bestD <= 14 ? best : -1;
    }

    /// <summary>Where a CAD point falls on the rendered bitmap, as 0-1 fractions.</summary>
    public static (double NX, double NY) ImageFraction(LotOutline outline, Vector3d world,
        float width, float height, ReurbContext? ctx = null, IReadOnlyList<ReurbSide>? sides = null,
        ReurbPreviewView? view = null)
    {
        var fit = LotProjection.Fit(outline, width, height, view ?? ReurbPreviewView.Fit);
        var p = fit.ToScreen(world);
        return (p.X / width, p.Y / height);
    }

    /// <summary>Zoom a view keeping the point under the cursor fixed. Each step
    /// multiplies the scale by 1.2; the scale stays between 0.25 and 40.</summary>
    public static ReurbPreviewView ZoomAt(ReurbPreviewView view, float width, float height,
        double x, double y, double steps)
    {
        // After clamping, t is the ratio actually applied, so zooming stops cleanly at a limit. At
        // scale 40, further zoom-in steps give t = 1 and the view does not change.
        double scale = Math.Clamp(view.Scale * Math.Pow(1.2, steps), 0.25, 40);
        double t = scale / view.Scale;
        double cx = (width / 2) + view.PanX;
        double cy = (height / 2) + view.PanY;
        // This solves for the pan that maps screen point (x,y) to itself under the new scale. The
        // screen center w/2+Pan moves away from the cursor by the factor t.
        return view with { Zoom = scale, PanX = x - ((x - cx) * t) - (width / 2), PanY = y - ((y - cy) * t) - (height / 2) };
    }

    /// <summary>Screen bounds of the parcel in its current view.</summary>
    public static SKRect LotBounds(LotOutline outline, float width, float height, ReurbPreviewView? view = null)
    {
        var fit = LotProjection.Fit(outline, width, height, view ?? ReurbPreviewView.Fit);
        var pts = outline.Densify(0.01).Select(fit.ToScreen).ToList();
        return new SKRect(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y));
    }

    /// <summary>Prefix of the vertex numbers, by view orientation.</summary>
    private static string ResolveViewLabel(ReurbPreviewView view) =>
        view.NorthUp ? Resources.StringTable.uo() : Resources.StringTable.aqQ();

    /// <summary>Lots and areas that touch or overlap the parcel, with their captions.</summary>
    public static List<(LotOutline outline, string caption)> ImmediateNeighbors(LotOutline outline, ReurbContext ctx)
    {
        var found = new List<(LotOutline, string)>();
        if (ctx == null)
            return found;

        // Each polyline counts once; the parcel itself is skipped.
        var seen = new HashSet<ulong>();
        foreach (var lot in ctx.Lots)
        {
            // Handles are checked and recorded only for polylines that pass, so a duplicate of a
            // rejected lot is tested again. Areas share this set with lots, so a polyline that is
            // both is captioned only once, as a lot.
            if (seen.Contains(lot.Polyline.Handle))
                continue;
            var o = ctx.Outline(lot);
            if (o != null && !SameParcel(outline, o) && Adjacent(outline, o))
            {
                seen.Add(lot.Polyline.Handle);
                // The first five characters of the lot title are replaced by the string-table
                // prefix.
                found.Add((o, Resources.StringTable.aaj() + ReurbStore.LotTitle(null, lot.Number).Substring(5)));
            }
        }

        // Areas are captioned by their name, else by their title.
        foreach (var area in ctx.Areas)
        {
            if (seen.Contains(area.Polyline.Handle))
                continue;
            var o = ctx.Outline(area);
            if (o != null && !SameParcel(outline, o) && Adjacent(outline, o))
            {
                seen.Add(area.Polyline.Handle);
                string name = area.Data.Name.Trim().Length > 0 ? area.Data.Name.Trim() : area.Title;
                found.Add((o, Clip(name, 22)));
            }
        }

        return found;
    }

    /// <summary>Same area and nearly the same centroid as the selected lot → it is the
    /// selected lot itself, not an adjacent parcel.</summary>
    private static bool SameParcel(LotOutline a, LotOutline b)
    {
        const double areaTol = 1e-4;
        // Both thresholds are in outline units. A lot whose outline differs only by vertex order
        // or start point is still treated as the parcel itself.
        return Math.Abs(a.Area - b.Area) < areaTol && (a.Centroid - b.Centroid).Length < 0.05;
    }

    /// <summary>Clip text to a max length with an ellipsis.</summary>
    private static string Clip(string text, int max)
    {
        return text.Length <= max ? text : text.Substring(0, max - 1).TrimEnd() + Resources.StringTable.GetString203();
    }

    /// <summary>Overlap or boundary contact within the tolerance.</summary>
    private static bool Adjacent(LotOutline a, LotOutline b, double tolerance = 0.35)
    {
        foreach (var e1 in a.Edges())
            foreach (var e2 in b.Edges())
                if (LotSides.Overlap(e1, e2) > 0
                    || LotGeometry.DistanceToSegment(e1.Mid, e2.Start, e2.End) <= tolerance
                    || LotGeometry.DistanceToSegment(e2.Mid, e1.Start, e1.End) <= tolerance)
                    return true;
        return false;
    }

    /// <summary>The preview's text paint at <paramref name="size"/>; only the size, weight
    /// and color vary.</summary>
    private static SKPaint TextPaint(float size, bool bold, SKColor color) => new()
    {
        IsAntialias = true,
        SubpixelText = true,
        Color = color,
        TextSize = size,
        Typeface = DocLayout.Face(Resources.StringTable.aju(), bold, false),
    };

    /// <summary>The outline's densified segments, in screen coordinates.</summary>
    private static void AddOutline(List<(SKPoint A, SKPoint B)> lines, LotOutline outline, Func<Vector3d, SKPoint> toScreen)
    {
        var pts = outline.Densify(0.01);
        for (int i = 0; i < pts.Count; i++)
            lines.Add((toScreen(pts[i]), toScreen(pts[(i + 1) % pts.Count])));
    }

    /// <summary>Whether two rotated labels overlap (separating axes, 1 px margin).</summary>
    private static bool Overlaps(ReurbPreviewLabel a, ReurbPreviewLabel b)
    {
        var ra = a.Bounds();
        var rb = b.Bounds();
        // Inflating only one box by 1 px gives the 1 px margin for this quick reject.
        ra.Inflate(1, 1);
        if (!ra.IntersectsWith(rb))
            return false;
        var ca = a.Corners();
        var cb = b.Corners();
        // Only two edges per box are needed as axes, because opposite sides of a rectangle are
        // parallel.
        foreach (var (p, q) in new[] { (ca[0], ca[1]), (ca[1], ca[2]), (cb[0], cb[1]), (cb[1], cb[2]) })
        {
            var axis = new SKPoint(-(q.Y - p.Y), q.X - p.X);
            var (minA, maxA) = Project(ca, axis);
            var (minB, maxB) = Project(cb, axis);
            // The axis is not normalized, so the projections are scaled by its length. Adding that
            // length keeps the gap at exactly 1 px along the unit axis.
            float gap = MathF.Sqrt((axis.X * axis.X) + (axis.Y * axis.Y));
            if (maxA + gap < minB || maxB + gap < minA)
                return false;
        }

        return true;
    }

    private static (float Min, float Max) Project(SKPoint[] points, SKPoint axis)
    {
        var d = points.Select(p => (p.X * axis.X) + (p.Y * axis.Y)).ToList();
        return (d.Min(), d.Max());
    }

    /// <summary>Whether the segment a-b crosses the label's rotated box (1.5 px margin).</summary>
    private static bool Overlaps(ReurbPreviewLabel label, SKPoint a, SKPoint b)
    {
        // The segment is rotated by the negative label angle, so the label becomes an axis-aligned
        // box centered at the origin.
        float r = -label.Angle * MathF.PI / 180f;
        float cos = MathF.Cos(r);
        float sin = MathF.Sin(r);
        var p = ToLocal(a, label.Center, cos, sin);
        var q = ToLocal(b, label.Center, cos, sin);
        float hw = (label.Width / 2) + 1.5f;
        float hh = (label.Height / 2) + 1.5f;
        float t0 = 0;
        float t1 = 1;
        float dx = q.X - p.X;
        float dy = q.Y - p.Y;
        // Liang-Barsky clipping: each pair is one slab side. If the parameter range [t0,t1]
        // becomes empty, the segment misses the box.
        foreach (var (den, num) in new[] { (-dx, p.X + hw), (dx, hw - p.X), (-dy, p.Y + hh), (dy, hh - p.Y) })
        {
            // A segment parallel to this slab misses the box when it lies outside it, meaning num
            // is negative.
            if (Math.Abs(den) < 1e-6f)
            {
                if (num < 0)
                    return false;
            }
            else
            {
                float t = num / den;
                if (den < 0)
                    t0 = Math.Max(t0, t);
                else
                    t1 = Math.Min(t1, t);
                if (t0 > t1)
                    return false;
            }
        }

        return true;
    }

    private static SKPoint ToLocal(SKPoint p, SKPoint center, float cos, float sin)
    {
        float dx = p.X - center.X;
        float dy = p.Y - center.Y;
        return new SKPoint((dx * cos) - (dy * sin), (dx * sin) + (dy * cos));
    }

    /// <summary>Clip a polygon to a rectangle, one rectangle edge at a time.</summary>
    private static List<SKPoint> ClipToRect(List<SKPoint> polygon, SKRect r)
    {
        var result = polygon;
        var edges = new (Func<SKPoint, bool> Inside, Func<SKPoint, SKPoint, SKPoint> Cut)[]
        {
            (p => p.X >= r.Left, (a, b) => IntersectVertical(a, b, r.Left)),
            (p => p.X <= r.Right, (a, b) => IntersectVertical(a, b, r.Right)),
            (p => p.Y >= r.Top, (a, b) => IntersectHorizontal(a, b, r.Top)),
            (p => p.Y <= r.Bottom, (a, b) => IntersectHorizontal(a, b, r.Bottom)),
        };
        foreach (var (inside, cut) in edges)
        {
            var input = result;
            result = new List<SKPoint>();
            for (int i = 0; i < input.Count; i++)
            {
                var cur = input[i];
                var prev = input[(i - 1 + input.Count) % input.Count];
                if (inside(cur))
                {
                    if (!inside(prev))
                        result.Add(cut(prev, cur));
                    result.Add(cur);
                }
                else if (inside(prev))
                {
                    result.Add(cut(prev, cur));
                }
            }

            // Once everything is clipped away, later edges have nothing to cut. An empty result
            // makes the caller skip this polygon.
            if (result.Count == 0)
                break;
        }

        return result;
    }

    /// <summary>Area centroid of a polygon; the vertex average when it has no area.</summary>
    private static SKPoint Centroid(List<SKPoint> pts)
    {
        double area = 0;
        double cx = 0;
        double cy = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            var q = pts[(i + 1) % pts.Count];
            // The shoelace terms are signed, so the centroid is right for either winding, because
            // the 3*area divisor carries the same sign.
            float cross = (p.X * q.Y) - (q.X * p.Y);
            area += cross;
            cx += (p.X + q.X) * cross;
            cy += (p.Y + q.Y) * cross;
        }

        // Collinear or degenerate points have no area, and dividing by it would give infinity.
        if (Math.Abs(area) < 1e-6)
            return new SKPoint(pts.Average(p => p.X), pts.Average(p => p.Y));
        return new SKPoint((float)(cx / (3 * area)), (float)(cy / (3 * area)));
    }

    /// <summary>Even-odd point-in-polygon test.</summary>
    private static bool Inside(List<SKPoint> pts, SKPoint p)
    {
        bool inside = false;
        for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
        {
            var a = pts[i];
            var b = pts[j];
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < ((b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y)) + a.X)
                inside = !inside;
        }

        return inside;
    }

    private static float Dist(SKPoint a, SKPoint b) =>
        MathF.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));

    /// <summary>Unit vector of <paramref name="v"/>, else of <paramref name="fallback"/>,
    /// else straight up.</summary>
    private static SKPoint UnitTo(SKPoint v, SKPoint fallback)
    {
        float len = MathF.Sqrt((v.X * v.X) + (v.Y * v.Y));
        if (len < 0.001f)
        {
            v = fallback;
            len = MathF.Sqrt((v.X * v.X) + (v.Y * v.Y));
        }

        return len < 0.001f ? new SKPoint(0, -1) : new SKPoint(v.X / len, v.Y / len);
    }

    private static SKPoint Rotate(SKPoint p, float deg)
    {
        float r = deg * (MathF.PI / 180f);
        return new SKPoint((p.X * MathF.Cos(r)) - (p.Y * MathF.Sin(r)), (p.X * MathF.Sin(r)) + (p.Y * MathF.Cos(r)));
    }

    /// <summary>Draw a side; arcs are sampled in twentieths.</summary>
    private static void DrawEdge(SKCanvas c, LotEdge e, Func<Vector3d, SKPoint> toScreen, SKPaint paint)
    {
        if (e.IsArc)
        {
            using var path = new SKPath();
            path.MoveTo(toScreen(e.Start));
            // The upper bound 1.0001 absorbs floating drift in the twentieth steps. Min(1,t) keeps
            // the last sample exactly on the arc's end point.
            for (double t = 0.05; t <= 1.0001; t += 0.05)
                path.LineTo(toScreen(e.PointAt(Math.Min(1, t))));
            c.DrawPath(path, paint);
        }
        else
        {
            c.DrawLine(toScreen(e.Start), toScreen(e.End), paint);
        }
    }

    /// <summary>A small filled arrow at the middle of side 1, pointing outward.</summary>
    private static void DrawSide1Arrow(SKCanvas c, LotEdge e, Func<Vector3d, SKPoint> toScreen, bool dark)
    {
        var outward = Outward(e, toScreen);
        var a = toScreen(e.Start);
        var b = toScreen(e.End);
        var along = UnitTo(new SKPoint(b.X - a.X, b.Y - a.Y), new SKPoint(1, 0));
        var mid = toScreen(e.Mid);
        float size = Math.Clamp(ScreenLength(e, toScreen) * 0.16f, 6f, 11f);
        using var path = new SKPath();
        path.MoveTo(mid.X + (outward.X * size), mid.Y + (outward.Y * size));
        path.LineTo(mid.X - (along.X * size * 0.55f), mid.Y - (along.Y * size * 0.55f));
        path.LineTo(mid.X + (along.X * size * 0.55f), mid.Y + (along.Y * size * 0.55f));
        path.Close();
        // The arrow takes a fixed palette index (30), not the side's neighbor color.
        var rgb = AciPalette.ToRgb(30, dark);
        using var fill = new SKPaint { IsAntialias = true, Color = new SKColor(rgb.R, rgb.G, rgb.B), Style = SKPaintStyle.Fill };
        c.DrawPath(path, fill);
    }

    /// <summary>Unit screen direction pointing out of the parcel at the side's middle.</summary>
    private static SKPoint Outward(LotEdge e, Func<Vector3d, SKPoint> toScreen)
    {
        Vector3d inward = LotSides.Inward(e);
        var mid = toScreen(e.Mid);
        // The point half a unit outward is mapped to the screen, so the direction holds after
        // rotation, the y flip and zoom.
        var beyond = toScreen(e.Mid - (inward * 0.5));
        return UnitTo(new SKPoint(beyond.X - mid.X, beyond.Y - mid.Y), new SKPoint(0, -1));
    }

    /// <summary>Text angle along a side in degrees, kept readable (never upside down).</summary>
    private static float Angle(LotEdge e, Func<Vector3d, SKPoint> toScreen)
    {
        var a = toScreen(e.Start);
        var b = toScreen(e.End);
        // Y is negated because screen y grows downward. Folding into (-90,90] and negating again
        // means text never reads upside down.
        float deg = MathF.Atan2(-(b.Y - a.Y), b.X - a.X) * 180f / MathF.PI;
        if (deg > 90f)
            deg -= 180f;
        if (deg <= -90f)
            deg += 180f;
        return -deg;
    }

    private static float ScreenLength(LotEdge e, Func<Vector3d, SKPoint> toScreen) =>
        Dist(toScreen(e.Start), toScreen(e.End));

    /// <summary>Shorten text with an ellipsis until it fits <paramref name="max"/> pixels.</summary>
    private static string FitText(string text, SKPaint paint, float max)
    {
        if (paint.MeasureText(text) <= max)
            return text;
        string ellipsis = Resources.StringTable.GetString203();
        string t = text;
        // At least three characters are kept, so a very narrow width can still return text wider
        // than max.
        while (t.Length > 3 && paint.MeasureText(t.TrimEnd() + ellipsis) > max)
            t = t.Substring(0, t.Length - 1);
        return t.TrimEnd() + ellipsis;
    }

    /// <summary>Distance from a point to a side; arcs are sampled in twentieths.</summary>
    private static double LotDistance(LotEdge e, Vector3d p)
    {
        if (!e.IsArc)
            return LotGeometry.DistanceToSegment(p, e.Start, e.End);
        double best = double.MaxValue;
        // The same twentieth sampling as DrawEdge, so a click matches the arc as drawn.
        for (double t = 0; t <= 1.0001; t += 0.05)
            best = Math.Min(best, (e.PointAt(Math.Min(1, t)) - p).Length);
        return best;
    }

    /// <summary>Closed screen path of the densified outline.</summary>
    private static SKPath Path(LotOutline outline, Func<Vector3d, SKPoint> toScreen)
    {
        var path = new SKPath();
        var pts = outline.Densify(0.01);
        if (pts.Count == 0)
            return path;
        path.MoveTo(toScreen(pts[0]));
        for (int i = 1; i < pts.Count; i++)
            path.LineTo(toScreen(pts[i]));
        path.Close();
        return path;
    }

    /// <summary>Whether a label stays inside the bitmap, off the lines and clear of the
    /// labels already placed.</summary>
    private static bool Fits(ref PlacementState layout, ReurbPreviewLabel label)
    {
        var box = label.Bounds();
        if (box.Left < layout.Bounds.Left || box.Top < layout.Bounds.Top || box.Right > layout.Bounds.Right
            || box.Bottom > layout.Bounds.Bottom)
            return false;
        return !layout.Labels.Any(l => Overlaps(l, label))
            && !layout.Segments.Any(l => Overlaps(label, l.A, l.B));
    }

    /// <summary>Try candidate spots in order and place the label at the first that fits.</summary>
    private static bool Accept(
        ref PlacementState layout, string kind, string text, string full, IEnumerable<SKPoint> candidates, float angle,
        float size, bool bold, SKColor color)
    {
        using var measure = TextPaint(size, bold, color);
        float w = measure.MeasureText(text) + 3;
        foreach (var c in candidates)
        {
            // The label height is the text size plus 3, the same 3 px padding used for the width.
            var label = new ReurbPreviewLabel(kind, text, full, c, angle, w, size + 3, color, bold, size);
            // The first candidate that fits wins. Later labels never move earlier ones, so
            // placement depends on call order.
            if (Fits(ref layout, label))
            {
                layout.Labels.Add(label);
                return true;
            }
        }

        return false;
    }

    internal static SKPoint IntersectVertical(SKPoint a, SKPoint b, float x)
    {
        return new SKPoint(x, a.Y + ((b.Y - a.Y) * (x - a.X) / (b.X - a.X)));
    }

    internal static SKPoint IntersectHorizontal(SKPoint a, SKPoint b, float y)
    {
        return new SKPoint(a.X + ((b.X - a.X) * (y - a.Y) / (b.Y - a.Y)), y);
    }

    /// <summary>
    /// This is a struct passed by ref, so Accept works on the caller's lists. The lists are
    /// reference types and are shared in any case.
    /// </summary>
    private struct PlacementState
    {
        public SKRect Bounds;
        public List<ReurbPreviewLabel> Labels;
        public List<(SKPoint A, SKPoint B)> Segments;
    }

    private readonly partial struct LotProjection
    {
        readonly Vector3d center;
        readonly double cos;
        readonly double sin;
        readonly double cx;
        readonly double cy;
        readonly float w;
        readonly float h;
        public double Scale { get; }
        public ReurbPreviewView View { get; }

        private LotProjection(Vector3d center, double cos, double sin, double cx, double cy, double scale, float width, float height, ReurbPreviewView view)
        {
            this.center = center;
            this.cos = cos;
            this.sin = sin;
            this.cx = cx;
            this.cy = cy;
            Scale = scale;
            w = width;
            h = height;
            View = view;
        }

        /// <summary>Bounds, rotation and scale in the view's own frame - the
        /// drawing and the hit-test always agree.</summary>
        public static LotProjection Fit(LotOutline outline, float width, float height, ReurbPreviewView view)
        {
            // Unless the view is north-up, the parcel is turned about its centroid so
            // that side 1 lies at the bottom.
            Vector3d center = outline.Count > 0 ? outline.Centroid : Vector3d.Zero;
            double cos = 1, sin = 0;
            if (!view.NorthUp && outline.Count > 0)
            {
                // Side 1's inward normal is negated below to get the outward direction.
                var inwardCcw = LotSides.Inward(outline.Edge(0));
                double len = Math.Sqrt((inwardCcw.X * inwardCcw.X) + (inwardCcw.Y * inwardCcw.Y));
                if (len > 1e-9)
                {
                    // Turn side 1's outward normal to point south.
                    double ang = Math.Atan2(-1, 0) - Math.Atan2(-inwardCcw.Y / len, -inwardCcw.X / len);
                    cos = Math.Cos(ang);
                    double s = Math.Sin(ang);
                    sin = s;
                }
            }

            var pts = outline.Densify(0.01).Select(p => Rotate(p, center, cos, sin)).ToList();
            double minX = pts.Min(p => p.X);
            double maxX = pts.Max(p => p.X);
            double minY = pts.Min(p => p.Y);
            double maxY = pts.Max(p => p.Y);
            // A 1e-6 floor avoids division by zero for an outline of a single point or a line
            // along one axis.
            double dw = Math.Max(1e-6, maxX - minX);
            double dh = Math.Max(1e-6, maxY - minY);
            // The tighter of the two axes decides the scale, so with LotShare 0.6 a 100 x 50 m lot
            // in 520 x 420 px is drawn at 3.12 px per metre.
            double baseScale = Math.Min(LotShare * width / dw, LotShare * height / dh);
            double scale = baseScale * view.Scale;
            double ox = (minX + maxX) / 2.0;
            double oy = (minY + maxY) / 2.0;
            return new LotProjection(center, cos, sin, ox, oy, scale, width, height, view);
        }

        /// <summary>Outline coordinate to the view's screen point.</summary>
        public SKPoint ToScreen(Vector3d p)
        {
            var r = Rotate(p, center, cos, sin);
            return new SKPoint(
                (float)(((w / 2) + View.PanX) + ((r.X - cx) * Scale)),
                (float)(((h / 2) + View.PanY) - ((r.Y - cy) * Scale)));
        }

        // Rotate a point about the center.
        private static Vector3d Rotate(Vector3d p, Vector3d c, double cs, double sn)
        {
            double dx = p.X - c.X;
            double dy = p.Y - c.Y;
            return new Vector3d(c.X + (dx * cs) - (dy * sn), c.Y + (dx * sn) + (dy * cs), 0);
        }
    }
}

/*
 * Renders terrain graphics with SkiaSharp and returns them as PNG byte arrays. Each public entry
 * point hands a drawing lambda to Render, which sizes a raster surface from the picture space,
 * clears it to the paper colour and scales it, so the lambdas draw in unscaled picture units.
 * RenderSurfaceSection builds a cross-section through a ring along the local slope, casts rays
 * outward from the ring boundary, samples the ground and passes both lines to DrawSectionPanel.
 * That panel fits the lines to a viewport and shades cut and fill. RenderContours samples the
 * surface on a 91 by 91 lattice and draws contour segments cell by cell.
 */
using Localization;
using SkiaSharp;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Terrain;
using JalteTia.Editor.Input;

namespace AreaTracing;

internal static partial class ProfileRenderer
{
    /// <summary>
    /// Formats every numeric label; the culture name comes from the string table, and
    /// GetCultureInfo throws if that name is not a known culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.GetCultureInfo(StringTable.kc());
    /// <summary>
    /// DrawSectionPanel and DrawLegend use the same cut and fill colours, so the legend swatches
    /// match the shaded bands; RenderContours reuses GroundColor for major contours.
    /// </summary>
    private static readonly SKColor GroundColor = new(0xB3, 0x5A, 0x00), GroundFillColor = new(0xE3, 0xD3, 0xB5), DesignColor = new(0xE0, 0x20, 0x20), CutColor = new(0xF4, 0xB8, 0xA0), FillColor = new(0xA9, 0xCD, 0xE6), ContourColor = new(0xD9, 0xA4, 0x5B);

    public static byte[] RenderProfileChart(FormPictureSpace picture, IReadOnlyList<(string Label, IReadOnlyList<ProfileSample> Samples)> profiles, double interval, bool showLabels,
        double margin, double offset, int mode = 0, string caption = "")
    {
        // Only wraps the arguments in a closure for Render; mode and caption reach
        // DrawProfileChart unchanged.
        return Render(picture, (sk, w, h) => DrawProfileChart(sk, w, h, profiles, interval, showLabels, margin, offset, mode, caption));
    }

    private static byte[] Render(FormPictureSpace space, Action<SKCanvas, float, float> paint)
    {
        // A non-positive scale falls back to 1, so the bitmap size never collapses to zero or goes
        // negative because of the scale.
        var s = space.Scale > 0 ? space.Scale : 1;
        // Each side is at least 32 pixels: a width of 400 at scale 2 gives 800 pixels, and a width
        // of 10 at scale 1 gives 32.
        var img = new SKImageInfo((int)Math.Max(32, space.Width * s), (int)Math.Max(32, space.Height * s), SKColorType.Rgba8888, SKAlphaType.Premul);
        using var surface = SKSurface.Create(img);
        var canvas = surface.Canvas;
        // Paper, Ink and Dim are packed ARGB values passed straight to the SKColor constructor.
        canvas.Clear(new SKColor(space.Paper));
        // Scaling before painting lets callbacks work in picture units while the output keeps
        // device resolution; the painter gets the unscaled width and height.
        canvas.Scale((float)s);
        paint(canvas, (float)space.Width, (float)space.Height);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    /// <summary>
    /// SKFont drawing here is left-anchored, so the width is measured with a separate SKPaint and
    /// the start is shifted. A 40-unit-wide text centred at x 100 starts at 80; right-aligned, it
    /// starts at 60. A null typeface lookup falls back to the default.
    /// </summary>
    private static void DrawText(SKCanvas canvas, string text, float x, float y, SKColor color, float textSize = 10.5f, SKTextAlign align = SKTextAlign.Left)
    {
        using var typeface = SKTypeface.FromFamilyName(StringTable.aju()) ?? SKTypeface.Default;
        using var font = new SKFont(typeface, textSize, 1, 0);
        using var paint = new SKPaint { Color = color, IsAntialias = true };
        using var measure = new SKPaint { Typeface = typeface, TextSize = textSize };
        var width = measure.MeasureText(text);
        canvas.DrawText(text, align == SKTextAlign.Center ? x - width / 2 : align == SKTextAlign.Right ? x - width : x, y, font, paint);
    }

    /// <summary>
    /// The backdrop has alpha 0xE1 and extends 4 units past the text on each side. It spans from
    /// textSize above the baseline y to 4 below it, and the text is centred on x.
    /// </summary>
    private static void DrawLabel(SKCanvas canvas, string text, float x, float y, SKColor color, SKColor backdrop, float textSize = 10f)
    {
        using var typeface = SKTypeface.FromFamilyName(StringTable.aju()) ?? SKTypeface.Default;
        using var measure = new SKPaint { Typeface = typeface, TextSize = textSize };
        var w = measure.MeasureText(text);
        using var back = new SKPaint { Color = backdrop.WithAlpha(0xE1), IsAntialias = true };
        canvas.DrawRoundRect(new SKRect(x - w / 2 - 4, y - textSize, x + w / 2 + 4, y + 4), 3, 3, back);
        DrawText(canvas, text, x, y, color, textSize, SKTextAlign.Center);
    }

    /// <summary>
    /// The caller owns the returned paint and must dispose it; every caller here uses using.
    /// </summary>
    private static SKPaint Stroke(SKColor color, float width) => new()
    { Color = color, StrokeWidth = width, IsStroke = true, IsAntialias = true, StrokeJoin = SKStrokeJoin.Round };

    /// <summary>
    /// Maps station X and elevation Z into the viewport, then draws the grid, cut/fill bands,
    /// ground, design line and border in that order, so later layers sit on top. It returns the
    /// mapping functions so callers can place labels in the same coordinates. There must be at
    /// least one finite elevation, or Min throws; fromX and toX pin the horizontal extent.
    /// </summary>
    private static (Func<double, float> X, Func<double, float> Y) DrawSectionPanel(SKCanvas canvas, SKRect viewport,
        IReadOnlyList<(double X, double Z)> ground, IReadOnlyList<(double X, double Z)>? design,
        SKColor ink, SKColor dim, double? fromX = null, double? toX = null, double metresPerStation = 0)
    {
        var all = ground.Concat(design ?? Array.Empty<(double X, double Z)>()).Where(p => double.IsFinite(p.Z)).ToList();
        var minX = fromX ?? all.Min(p => p.X);
        var maxX = toX ?? all.Max(p => p.X);
        var minY = all.Min(p => p.Z);
        var maxY = all.Max(p => p.Z);
        // Adds 12% of the elevation range above and below, at least 0.25: a range of 10 gets 1.2,
        // and a range of 1 gets 0.25.
        var pad = Math.Max((maxY - minY) * 0.12, 0.25);
        minY -= pad;
        maxY += pad;
        // A positive metresPerStation fixes the vertical exaggeration. For example, with a width
        // of 400 over 100 units the scale is 4, and a Z range of 10 at 2 needs a rise of 80. If
        // the height of 200 allows this, the Z range widens by 7.5 on each side to 25. If not, the
        // viewport narrows instead.
        if (metresPerStation > 0 && maxX > minX)
        {
            var scale = viewport.Width / (maxX - minX);
            var requiredRise = (maxY - minY) * scale * metresPerStation;
            if (requiredRise <= viewport.Height)
            {
                var extra = (viewport.Height / (scale * metresPerStation) - (maxY - minY)) / 2;
                minY -= extra;
                maxY += extra;
            }
            else
            {
                // Keeps the ratio by shrinking the width around the centre, to no less than 24: a
                // width of 400, height of 200 and rise of 400 give 200.
                var width = (float)Math.Max(viewport.Width * viewport.Height / requiredRise, 24);
                viewport = new SKRect(viewport.MidX - width / 2, viewport.Top, viewport.MidX + width / 2, viewport.Bottom);
            }
        }

        // The 1e-9 floor avoids dividing by zero for a single station or flat data; Y is inverted
        // because pixel rows grow downward.
        float ToPixelX(double d) => viewport.Left + (float)((d - minX) / Math.Max((maxX - minX), 1e-9) * viewport.Width);
        float ToPixelY(double z) => viewport.Bottom - (float)((z - minY) / Math.Max((maxY - minY), 1e-9) * viewport.Height);
        using (var grid = Stroke(dim.WithAlpha(70), 1))
        {
            // Gridlines sit at multiples of the step returned by TerrainProfiles.NiceStep for the
            // range and 4. Their labels are right-aligned 4 units left of the viewport, with the
            // format chosen by whether the step is below 1.
            var step = TerrainProfiles.NiceStep((maxY - minY), 4);
            for (var z = Math.Ceiling(minY / step) * step; z <= maxY; z += step)
            { canvas.DrawLine(viewport.Left, ToPixelY(z), viewport.Right, ToPixelY(z), grid); DrawText(canvas, z.ToString(step < 1 ? StringTable.tN() : StringTable.GetString17(), Culture), viewport.Left - 4, ToPixelY(z) + 3.5f, dim, 9.5f, SKTextAlign.Right); }
        }

        if (design is { Count: >= 2 })
        {
            // Merging both lines' stations means each band between neighbours has straight edges.
            // Each band is a quadrilateral from ground to design, with both lines interpolated at
            // its two ends, and bands with any non-finite corner are skipped.
            var stations = ground.Select(p => p.X).Concat(design.Select(p => p.X)).Distinct().OrderBy(x => x).ToList();
            using var cut = new SKPaint { Color = CutColor, IsAntialias = false };
            using var fill = new SKPaint { Color = FillColor, IsAntialias = false };
            for (var index = 0; index + 1 < stations.Count; index++)
            {
                var x0 = stations[index];
                var x1 = stations[index + 1];
                var g0 = TerrainProfiles.InterpolateLine(ground, x0);
                var g1 = TerrainProfiles.InterpolateLine(ground, x1);
                var d0 = TerrainProfiles.InterpolateLine(design, x0);
                var d1 = TerrainProfiles.InterpolateLine(design, x1);
                if (!(double.IsFinite(g0) && double.IsFinite(g1) && double.IsFinite(d0) && double.IsFinite(d1)))
                    continue;
                // Comparing end sums compares mean heights. Ground 10 and 12 against design 9 and
                // 9 gives 18 < 22, so the band is cut; a band where the lines cross gets one
                // colour from its average.
                var areaGround = g0 + g1;
                var areaDesign = d0 + d1;
                using var path = new SKPath();
                path.MoveTo(ToPixelX(x0), ToPixelY(g0));
                path.LineTo(ToPixelX(x1), ToPixelY(g1));
                path.LineTo(ToPixelX(x1), ToPixelY(d1));
                path.LineTo(ToPixelX(x0), ToPixelY(d0));
                path.Close();
                canvas.DrawPath(path, areaDesign < areaGround ? cut : fill);
            }
        }

        using var groundPath = new SKPath();
        using var groundFill = new SKPath();
        // Non-finite ground points are dropped, so the line bridges gaps. The fill path runs
        // forward along the line and back 7 units lower, giving a strip under it.
        var groundPoints = ground.Where(p => double.IsFinite(p.Z)).ToList();
        for (var i = 0; i < groundPoints.Count; i++)
        {
            if (i == 0) { groundPath.MoveTo(ToPixelX(groundPoints[i].X), ToPixelY(groundPoints[i].Z)); groundFill.MoveTo(ToPixelX(groundPoints[i].X), ToPixelY(groundPoints[i].Z)); }
            else { groundPath.LineTo(ToPixelX(groundPoints[i].X), ToPixelY(groundPoints[i].Z)); groundFill.LineTo(ToPixelX(groundPoints[i].X), ToPixelY(groundPoints[i].Z)); }
        }
        for (var i = groundPoints.Count - 1; i >= 0; i--) groundFill.LineTo(ToPixelX(groundPoints[i].X), ToPixelY(groundPoints[i].Z) + 7);
        groundFill.Close();
        using (var fill = new SKPaint { Color = GroundFillColor, IsAntialias = true })
        using (var line = Stroke(GroundColor, 2)) { canvas.DrawPath(groundFill, fill); canvas.DrawPath(groundPath, line); }

        if (design is { Count: >= 2 })
        {
            using var designPath = new SKPath();
            var first = true;
            // Non-finite design points are skipped the same way, so the red line joins across
            // them.
            foreach (var p in design.Where(p => double.IsFinite(p.Z)))
            { if (first) { designPath.MoveTo(ToPixelX(p.X), ToPixelY(p.Z)); first = false; } else designPath.LineTo(ToPixelX(p.X), ToPixelY(p.Z)); }
            using var line = Stroke(DesignColor, 2);
            canvas.DrawPath(designPath, line);
        }

        // The border is drawn last. The returned local functions capture the viewport and bounds
        // after padding and any adjustment.
        using var border = Stroke(ink.WithAlpha(160), 1);
        canvas.DrawRect(viewport, border);
        return (ToPixelX, ToPixelY);
    }

    /// <summary>
    /// Entries sit at fixed offsets 0, 70, 140 and 192 from x. When design is false, only the
    /// ground entry is drawn.
    /// </summary>
    private static void DrawLegend(SKCanvas canvas, float x, float y, SKColor ink, bool design)
    {
        using (var groundLine = Stroke(GroundColor, 2)) canvas.DrawLine(x, y, x + 18, y, groundLine);
        DrawText(canvas, StringTable.ZO(), x + 22, y + 3.5f, ink, 9.5f);
        if (!design) return;
        using var designLine = Stroke(DesignColor, 2);
        canvas.DrawLine(x + 70, y, x + 88, y, designLine);
        DrawText(canvas, StringTable.lv(), x + 92, y + 3.5f, ink, 9.5f);
        using var cut = new SKPaint { Color = CutColor };
        using var fill = new SKPaint { Color = FillColor };
        canvas.DrawRect(x + 140, y - 4, 12, 8, cut);
        DrawText(canvas, StringTable.bod(), x + 156, y + 3.5f, ink, 9.5f);
        canvas.DrawRect(x + 192, y - 4, 12, 8, fill);
        DrawText(canvas, StringTable.bof(), x + 208, y + 3.5f, ink, 9.5f);
    }

    public static byte[] RenderSurfaceSection(FormPictureSpace picture, ISurfaceModel surface, IReadOnlyList<(double X, double Y)> ringPoints,
        double designLevel, double cutLimit, double fillLimit)
    {
        return Render(picture, (canvas, width, height) =>
        {
            var ink = new SKColor(picture.Ink);
            var dim = new SKColor(picture.Dim);
            var paper = new SKColor(picture.Paper);
            // The centre is the plain vertex average, and scale is the larger bounding-box extent.
            var cx = ringPoints.Average(p => p.X);
            var cy = ringPoints.Average(p => p.Y);
            var scale = Math.Max(ringPoints.Max(p => p.X) - ringPoints.Min(p => p.X), ringPoints.Max(p => p.Y) - ringPoints.Min(p => p.Y));
            var probe = scale * 0.25;
            // Central differences a quarter-extent either side give the uphill gradient, and (ux,
            // uy) is its unit vector. A flat surface or a non-finite magnitude falls back to the
            // +X axis.
            var dzdx = surface.ElevationAt(cx + probe, cy) - surface.ElevationAt(cx - probe, cy);
            var dzdy = surface.ElevationAt(cx, cy + probe) - surface.ElevationAt(cx, cy - probe);
            var magnitude = Math.Sqrt(dzdx * dzdx + dzdy * dzdy);
            var ux = double.IsFinite(magnitude) && magnitude > 1e-6 ? dzdx / magnitude : 1;
            var uy = double.IsFinite(magnitude) && magnitude > 1e-6 ? dzdy / magnitude : 0;
            var tMin = double.NegativeInfinity;
            var tMax = double.PositiveInfinity;
            // Intersects the line centre + t·u with each edge a + s·(b − a) by Cramer's rule,
            // skipping parallel edges and hits off the segment. tMin is the nearest negative t and
            // tMax the nearest non-negative one: a square of ±5 around the centre with u = (1, 0)
            // gives −5 and 5.
            for (var index = 0; index < ringPoints.Count; index++)
            {
                var a = ringPoints[index];
                var b = ringPoints[(index + 1) % ringPoints.Count];
                var bx = b.X - a.X;
                var by = b.Y - a.Y;
                var det = ux * -by - uy * -bx;
                if (Math.Abs(det) < 1e-12) continue;
                var t = ((a.X - cx) * -by - (a.Y - cy) * -bx) / det;
                var s = (ux * (a.Y - cy) - uy * (a.X - cx)) / det;
                if (!(s >= 0 && s <= 1)) continue;
                if (t < 0) tMin = Math.Max(tMin, t);
                else tMax = Math.Min(tMax, t);
            }
            // With no boundary hit on one side, only a message is drawn.
            if (!double.IsFinite(tMin) || !double.IsFinite(tMax))
            {
                DrawText(canvas, StringTable.CachedString16480(), width / 2, height / 2, dim, 11, SKTextAlign.Center);
                return;
            }
            // Rays start on the boundary and point outward, the first against u. The code reads T
            // as the run beyond the boundary, Z as the elevation at its end, and Cut to choose
            // between the cut and fill limits.
            var start = TerrainPlatform.CastRay(surface, cx + ux * tMin, cy + uy * tMin, -ux, -uy, designLevel, cutLimit, fillLimit, 1);
            var endSide = TerrainPlatform.CastRay(surface, cx + ux * tMax, cy + uy * tMax, ux, uy, designLevel, cutLimit, fillLimit, 1);
            // The ground is drawn 35% of the section width beyond each end, at least 4: a width of
            // 20 adds 7.
            var extension = Math.Max((tMax - tMin) * 0.35, 4);
            var minimum = tMin - start.T - extension;
            var maximum = tMax + endSide.T + extension;
            var ground = new List<(double X, double Z)>();
            // The ground line has 161 evenly spaced samples from minimum to maximum, both ends
            // included.
            for (var index = 0; index <= 160; index++)
            { var d = minimum + (maximum - minimum) * index / 160; ground.Add((d, surface.ElevationAt(cx + ux * d, cy + uy * d))); }
            // The design line has four points: the outer slope end, the platform edge at
            // designLevel, the other platform edge and the other slope end.
            var design = new List<(double X, double Z)> { (tMin - start.T, start.Z), (tMin, designLevel), (tMax, designLevel), (tMax + endSide.T, endSide.Z) };
            DrawText(canvas, StringTable.CachedString16481(), 10, 18, ink, 12, SKTextAlign.Left);
            DrawText(canvas, StringTable.CachedString16482(), 10, 33, dim, 9.5f, SKTextAlign.Left);
            var panel = new SKRect(44, 46, width - 12, height - 34);
            var (X, Y) = DrawSectionPanel(canvas, panel, ground, design, ink, dim, minimum, maximum);
            // The level label is centred over the platform, 9 units above it.
            DrawLabel(canvas, StringTable.CachedString16483() + designLevel.ToString(StringTable.atZ(), Culture), (X(tMin) + X(tMax)) / 2, Y(designLevel) - 9, ink, new SKColor(picture.Paper), 10.5f);
            foreach (var (ray, toe, sign) in new[] { (start, tMin, -1.0), (endSide, tMax, 1.0) })
            {
                // Runs of 0.05 or less get no label. Otherwise the label sits at the slope's
                // midpoint, clamped 60 units inside the panel. It goes 24 above the higher of
                // platform and ray end for cut, or 30 below for fill.
                if (ray.T <= 0.05) continue;
                var level = ray.Cut ? cutLimit : fillLimit;
                DrawLabel(canvas, StringTable.CachedString16484() + (ray.Cut ? StringTable.bod() : StringTable.bof()) + StringTable.BTC() + level.ToString(StringTable.kB(), Culture),
                    Math.Clamp(X(toe + sign * ray.T / 2), panel.Left + 60, panel.Right - 60), Y(Math.Max(designLevel, ray.Z)) + (ray.Cut ? -24 : 30), ink, paper, 9.5f);
            }
            DrawLegend(canvas, panel.Left, height - 12, ink, true);
        });
    }

    public static byte[] RenderContours(FormPictureSpace picture, ISurfaceModel surface, double contourInterval, int majorEvery)
    {
        return Render(picture, (canvas, width, height) =>
        {
            var ink = new SKColor(picture.Ink);
            var dim = new SKColor(picture.Dim);
            var statistics = surface.Statistics;
            var worldWidth = statistics.MaxX - statistics.MinX;
            var worldHeight = statistics.MaxY - statistics.MinY;
            // Zero or negative world extents, or a non-positive interval, draw only a message.
            if (worldWidth <= 0 || worldHeight <= 0 || contourInterval <= 0)
            {
                DrawText(canvas, StringTable.CachedString16485(), width / 2, height / 2, dim, 11, SKTextAlign.Center);
                return;
            }

            DrawText(canvas, StringTable.CachedString16486(), 10, 18, ink, 12, SKTextAlign.Left);
            var panel = new SKRect(10, 42, width - 10, height - 30);
            // One scale for both axes keeps the aspect ratio; the drawing is centred, and world Y
            // is flipped to screen.
            var scale = Math.Min(panel.Width / worldWidth, panel.Height / worldHeight);
            var originX = panel.MidX - (float)(worldWidth * scale / 2);
            var originY = panel.MidY + (float)(worldHeight * scale / 2);
            float SX(double x) => originX + (float)((x - statistics.MinX) * scale);
            float SY(double y) => originY - (float)((y - statistics.MinY) * scale);

            const int grid = 90;
            // Indexed [ix, iy]: the sample at (MinX + worldWidth·ix/90, MinY + worldHeight·iy/90).
            var z = new double[grid + 1, grid + 1];
            for (var iy = 0; iy <= grid; iy++)
                for (var ix = 0; ix <= grid; ix++)
                    z[ix, iy] = surface.ElevationAt(statistics.MinX + worldWidth * ix / grid, statistics.MinY + worldHeight * iy / grid);
            // Minor levels are thinned to about 70. With a range of 300 and an interval of 1,
            // total is 300 and step is 5. Major levels are always drawn.
            var total = (int)Math.Floor((statistics.MaxZ - statistics.MinZ) / contourInterval);
            var step = Math.Max(1, (int)Math.Ceiling(total / 70.0));
            // Clamping to 1 prevents a modulo by zero below.
            majorEvery = Math.Max(1, majorEvery);

            using var minor = Stroke(ContourColor, 1);
            using var major = Stroke(GroundColor, 2);
            // Levels are integer multiples of the interval and cutLevel is recomputed each pass,
            // so rounding does not accumulate.
            var first = (long)Math.Ceiling(statistics.MinZ / contourInterval);
            // A cell has four edges, so at most four crossings; Crossing writes into this shared
            // buffer.
            var segments = new (float X, float Y)[4];

            // Adds a point when the edge straddles the level; a corner equal to the level counts
            // as above it. With az 10, bz 14 and level 12, f is 0.5, giving the edge midpoint
            // converted from lattice to screen.
            void Crossing(double az, double bz, double ax, double ay, double bx, double by, double cutLevel, ref int segmentCount)
            {
                if ((az < cutLevel) == (bz < cutLevel)) return;
                var f = (cutLevel - az) / (bz - az);
                segments[segmentCount++] = (SX(statistics.MinX + worldWidth * (ax + (bx - ax) * f) / grid),
                                   SY(statistics.MinY + worldHeight * (ay + (by - ay) * f) / grid));
            }

            for (var level = first; level * contourInterval <= statistics.MaxZ; level++)
            {
                var emphasised = level % majorEvery == 0;
                if (!emphasised && (level - first) % step != 0) continue;
                var cutLevel = level * contourInterval;
                var paint = emphasised ? major : minor;
                // Crossings are gathered in order around each cell and paired in sequence. Two
                // crossings give one segment, and a saddle with four gives pairs (0,1) and (2,3).
                for (var iy = 0; iy < grid; iy++)
                    for (var ix = 0; ix < grid; ix++)
                    {
                        var a = z[ix, iy];
                        var b = z[ix + 1, iy];
                        var c = z[ix + 1, iy + 1];
                        var d = z[ix, iy + 1];
                        // A cell with any non-finite corner is skipped, leaving a gap in the
                        // contour.
                        if (!(double.IsFinite(a) && double.IsFinite(b) && double.IsFinite(c) && double.IsFinite(d))) continue;
                        var segmentCount = 0;
                        Crossing(a, b, ix, iy, ix + 1, iy, cutLevel, ref segmentCount);
                        Crossing(b, c, ix + 1, iy, ix + 1, iy + 1, cutLevel, ref segmentCount);
                        Crossing(c, d, ix + 1, iy + 1, ix, iy + 1, cutLevel, ref segmentCount);
                        Crossing(d, a, ix, iy + 1, ix, iy, cutLevel, ref segmentCount);
                        for (var p = 0; p + 1 < segmentCount; p += 2)
                            canvas.DrawLine(segments[p].X, segments[p].Y, segments[p + 1].X, segments[p + 1].Y, paint);
                    }
            }

            // The caption reports the interval and total, with an extra string appended when minor
            // levels were thinned.
            DrawText(canvas, StringTable.bPn() + contourInterval.ToString(StringTable.kB(), Culture) + StringTable.aAP() + contourInterval.ToString(StringTable.kB(), Culture) + StringTable.CachedString16487() + Math.Max(total, 0).ToString(StringTable.aqP(), Culture) + StringTable.CachedString16488() + (step > 1 ? StringTable.CachedString16489() : ""), 10, 33, dim, 9.5f, SKTextAlign.Left);
            // The bottom legend shows a major sample labelled with interval × majorEvery and a
            // minor sample at half width.
            canvas.DrawLine(10, height - 14, 28, height - 14, major);
            DrawText(canvas, StringTable.CachedString16490() + (contourInterval * majorEvery).ToString(StringTable.kB(), Culture) + StringTable.aAP() + (contourInterval * majorEvery).ToString(StringTable.kB(), Culture) + StringTable.bCr(), 32, height - 10.5f, ink, 9.5f);
            canvas.DrawLine(width / 2 + 30, height - 14, width / 2 + 48, height - 14, minor);
            DrawText(canvas, StringTable.CachedString16491(), width / 2 + 52, height - 10.5f, ink, 9.5f);
        });
    }
}

/*
 * Renders a SIGEF parcel plan to a PNG with SkiaSharp and maps pointer positions back to parcels.
 * Png sizes and scales a bitmap and hands the drawing to Render, which stacks layers in order:
 * earlier parcels, property boundary, planned parcels, overlaps, conflicts, then the caption of
 * the focused parcel. ViewTransform fits the parcel and property coordinates into the control and
 * then applies the FormPictureView pan and zoom. Earlier parcels are not part of that fit. Hit and
 * Around build the same transform, so hit-testing and framing line up with what Render draws.
 */
using NetTopologySuite.Geometries;
using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.SigefParcels;

/// <summary>Renders the planned parcels of a plan as a preview image.</summary>
/// <remarks>
/// The earlier parcels go underneath, dashed; the property boundary and the planned parcels are
/// drawn over them.
/// </remarks>
public static class SigefParcelsPreview
{
    /// <summary>The preview, as a PNG, in the tokens of <paramref name="theme"/>.</summary>
    public static byte[] Png(SigefParcelPlan plan, IReadOnlySet<int> on, bool overlaps,
                             float width, float height, SigefPreviewTheme? theme = null,
                             float pixelScale = 1f,
                             FormPictureView? view = null, int focus = -1)
    {
        var palette = theme ?? SigefPreviewTheme.Light;
        // The clamp keeps the scale between 0.5 and 4. For example, a width of 300 at scale 2
        // gives a 600-pixel-wide bitmap.
        float s = Math.Clamp(pixelScale, 0.5f, 4f);
        // Math.Max keeps the bitmap at least 1×1 even when a size rounds to zero.
        using var bitmap = new SKBitmap(Math.Max(1, (int)MathF.Round(width * s)),
                                        Math.Max(1, (int)MathF.Round(height * s)), false);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(palette.Paper);
            // Scaling the canvas lets Render work in control units, and stroke widths and text
            // sizes grow with it.
            canvas.Scale(s);
            Render(canvas, plan, on, overlaps, width, height, palette,
                   view ?? FormPictureView.Fit, focus);
        }
        using var pixmap = bitmap.PeekPixels();
        // PNG with no row filters and zlib level 1.
        using var data = pixmap.Encode(new SKPngEncoderOptions(SKPngEncoderFilterFlags.NoFilters, 1));
        return data.ToArray();
    }

    private static void Render(SKCanvas canvas, SigefParcelPlan plan, IReadOnlySet<int> on,
                               bool overlaps, float width, float height, SigefPreviewTheme theme,
                               FormPictureView view, int focus)
    {
        var map = ViewTransform.Create(plan, width, height, view);
        // Null when the plan has no parcel or property coordinates or the size is not positive;
        // the image is then plain paper.
        if (map is null) return;

        using var earlierPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = 1f,
            Color = theme.Dim.WithAlpha(120), IsAntialias = true,
            PathEffect = SKPathEffect.CreateDash(new[] { 4f, 3f }, 0f),
        };
        // Earlier parcels are drawn first so every later layer covers them.
        foreach (var earlier in plan.Earlier)
            using (var path = Path(earlier, map.Value)) canvas.DrawPath(path, earlierPaint);

        using var propertyPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = 1.6f, Color = theme.Ink, IsAntialias = true,
        };
        using var propertyFill = new SKPaint
        {
            Style = SKPaintStyle.Fill, Color = theme.Ink.WithAlpha(14), IsAntialias = true,
        };
        foreach (var property in plan.Property)
        {
            using var path = Path(property, map.Value);
            // Fill before stroke keeps the outline visible on top of the tint.
            canvas.DrawPath(path, propertyFill);
            canvas.DrawPath(path, propertyPaint);
        }

        using var parcelPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = theme.Dim.WithAlpha(150),
            IsAntialias = true,
        };
        using var onPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, Color = theme.Accent,
            IsAntialias = true,
        };
        using var onFill = new SKPaint
        {
            Style = SKPaintStyle.Fill, Color = theme.Accent.WithAlpha(28), IsAntialias = true,
        };
        using var focusPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = 3f, Color = theme.Accent, IsAntialias = true,
        };
        using var vertex = new SKPaint { Style = SKPaintStyle.Fill, Color = theme.Accent, IsAntialias = true };

        for (int i = 0; i < plan.Parcels.Count; i++)
        {
            var parcel = plan.Parcels[i];
            using var path = Path(parcel.Positions, map.Value);
            // EvenOdd makes the hole subpaths added below cut out of the fill. Holes with fewer
            // than three points are left out of the path.
            path.FillType = SKPathFillType.EvenOdd;
            foreach (var hole in parcel.Holes.Where(h => h.Count >= 3))
                using (var hp = Path(hole, map.Value)) path.AddPath(hp);

            // Parcels not in `on` get only a dim outline. They are also skipped for overlaps,
            // conflicts and the caption.
            if (!on.Contains(i)) { canvas.DrawPath(path, parcelPaint); continue; }
            canvas.DrawPath(path, onFill);
            canvas.DrawPath(path, i == focus ? focusPaint : onPaint);
            // Vertex dots cover the outer ring and every hole, including short holes that were
            // left out of the path. The focused parcel gets larger dots.
            foreach (var p in parcel.Positions.Concat(parcel.Holes.SelectMany(h => h)))
                canvas.DrawCircle(map.Value.ToScreen(p.X, p.Y), i == focus ? 2.6f : 1.8f, vertex);
        }
        using var overlapFill = new SKPaint { Style = SKPaintStyle.Fill, Color = theme.Error.WithAlpha(110), IsAntialias = true };
        using var overlapLine = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1.2f, Color = theme.Error, IsAntialias = true };
        // Overlaps are drawn after all parcels so the error tint sits above the parcel fills.
        if (overlaps)
            for (int i = 0; i < plan.Parcels.Count; i++)
            {
                if (!on.Contains(i)) continue;
                Geometry? overlap = plan.Parcels[i].Overlap;
                if (overlap is null) continue;
                using var path = Path(overlap, map.Value);
                canvas.DrawPath(path, overlapFill);
                canvas.DrawPath(path, overlapLine);
            }

        using var conflictDot = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1.6f,
                                              Color = theme.Warn, IsAntialias = true };
        using var conflictRule = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = theme.Warn,
            IsAntialias = true, PathEffect = SKPathEffect.CreateDash(new[] { 3f, 2f }, 0f),
        };
        for (int i = 0; i < plan.Parcels.Count; i++)
        {
            if (!on.Contains(i)) continue;
            foreach (var conflict in plan.Parcels[i].Conflicts)
            {
                // A dashed rule joins the SIGEF position to the point's insert position, and a
                // ring marks the SIGEF end.
                var sigef = map.Value.ToScreen(conflict.Sigef.X, conflict.Sigef.Y);
                var caller = map.Value.ToScreen(conflict.Point.InsertPoint.X, conflict.Point.InsertPoint.Y);
                canvas.DrawLine(sigef, caller, conflictRule);
                canvas.DrawCircle(sigef, 6f, conflictDot);
            }
        }

        // The caption is drawn only for a focus index that is in range and in `on`.
        if (focus < 0 || focus >= plan.Parcels.Count || !on.Contains(focus)) return;
        using var font = new SKPaint
        {
            Color = theme.Ink, IsAntialias = true,
            TextSize = 11f, Typeface = DocLayout.Face(DocLayout.Quattrocento, bold: true, italic: false),
        };
        // The halo is stroked in the paper colour under the text so the caption stays readable
        // over lines.
        using var halo = new SKPaint
        {
            Color = theme.Paper, IsAntialias = true, TextSize = 11f,
            Typeface = DocLayout.Face(DocLayout.Quattrocento, bold: true, italic: false),
            Style = SKPaintStyle.Stroke, StrokeWidth = 3f,
        };
        var chosen = plan.Parcels[focus];
        var at = Center(chosen.Positions);
        var point = map.Value.ToScreen(at.X, at.Y);
        string caption = chosen.Parcel.Caption;
        float measured = font.MeasureText(caption);
        // The text is centred horizontally on the point; the +4 moves the baseline down so the
        // text sits near the point vertically.
        canvas.DrawText(caption, point.X - measured / 2, point.Y + 4, halo);
        canvas.DrawText(caption, point.X - measured / 2, point.Y + 4, font);
    }

    /// <summary>
    /// Somewhere inside <paramref name="coordinates"/> that is known to be inside it – the vertex
    /// average would land in the notch of an L-shaped parcel. The pole of inaccessibility is always
    /// inside, whatever the shape.
    /// </summary>
    private static Vector3d Center(IReadOnlyList<Vector3d> coordinates)
    {
        // With fewer than three vertices there is no polygon, so the first vertex is used, or the
        // default vector when the list is empty.
        if (coordinates.Count < 3) return coordinates.Count > 0 ? coordinates[0] : default;
        return GeometryOps.Pole(GeometryOps.Polygon(coordinates), 0.5).Item1;
    }

    /// <summary>
    /// Which parcel was pointed at, in control pixels; the smallest one when several contain the
    /// point. <c>-1</c> for nothing or for too little to place anything.
    /// </summary>
    public static int Hit(SigefParcelPlan plan, float width, float height,
                          FormPictureView view, double x, double y)
    {
        // Using the same transform as Render means x and y are read in the same control pixels the
        // picture uses.
        var map = ViewTransform.Create(plan, width, height, view);
        if (map is null) return -1;
        int best = -1;
        double bestArea = double.MaxValue;
        for (int i = 0; i < plan.Parcels.Count; i++)
        {
            // Only the outer ring is tested, so a point inside a hole still hits the parcel.
            var screen = plan.Parcels[i].Positions.Select(p => map.Value.ToScreen(p.X, p.Y)).ToList();
            if (screen.Count < 3 || !Contains(screen, (float)x, (float)y)) continue;
            var probe = new List<Vector3d>();
            probe.AddRange(screen.Select(p => new Vector3d(p.X, p.Y, 0)));
            // Area is measured in screen pixels. The strict < keeps the earlier parcel on a tie,
            // so a small parcel inside or over a larger one wins.
            double area = Math.Abs(GeometryOps.SignedArea(new System.Collections.ObjectModel.ReadOnlyCollection<Vector3d>(probe)));
            if (area < bestArea) { best = i; bestArea = area; }
        }
        return best;
    }

    /// <summary>A view that frames the parcel at <paramref name="index"/>, or null when there is none.</summary>
    public static FormPictureView? Around(SigefParcelPlan plan, int index, float width, float height)
    {
        // The Fit view is used on purpose, so the plane coordinates ignore the current pan and
        // zoom.
        if (index < 0 || index >= plan.Parcels.Count
            || ViewTransform.Create(plan, width, height, FormPictureView.Fit) is not { } map) return null;
        var screen = plan.Parcels[index].Positions.Select(p => map.ToPlane(p.X, p.Y)).ToList();
        if (screen.Count == 0) return null;
        // The parcel's bounding box in plane coordinates is passed to FormPictureView.Around.
        return FormPictureView.Around(width, height,
            screen.Min(p => p.x), screen.Min(p => p.y), screen.Max(p => p.x), screen.Max(p => p.y),
            0.6, 8d);
    }

    /// <summary>
    /// The path is always closed. An empty list yields an empty path.
    /// </summary>
    private static SKPath Path(IReadOnlyList<Vector3d> coordinates, ViewTransform map)
    {
        var path = new SKPath();
        for (int i = 0; i < coordinates.Count; i++)
        {
            var point = map.ToScreen(coordinates[i].X, coordinates[i].Y);
            if (i == 0) path.MoveTo(point); else path.LineTo(point);
        }
        path.Close();
        return path;
    }

    private static SKPath Path(Geometry overlap, ViewTransform map)
    {
        var path = new SKPath { FillType = SKPathFillType.EvenOdd };
        for (int n = 0; n < overlap.NumGeometries; n++)
        {
            // Points and lines in an intersection result are skipped. A plain Polygon reports one
            // geometry, itself, so it needs no special case.
            if (overlap.GetGeometryN(n) is not Polygon polygon || polygon.IsEmpty) continue;
            foreach (var ring in new[] { polygon.ExteriorRing }.Concat(polygon.InteriorRings))
            {
                var coordinates = ring.Coordinates;
                // NTS rings repeat their first coordinate at the end, so Close adds no visible
                // segment.
                path.MoveTo(map.ToScreen(coordinates[0].X, coordinates[0].Y));
                for (int i = 1; i < coordinates.Length; i++)
                    path.LineTo(map.ToScreen(coordinates[i].X, coordinates[i].Y));
                path.Close();
            }
        }
        return path;
    }

    private readonly record struct ViewTransform(double MinX, double MinY, double Scale, double OffsetX, double OffsetY, float Width, float Height,
                                                 FormPictureView View)
    {
        public static ViewTransform? Create(SigefParcelPlan plan, float width, float height, FormPictureView view)
        {
            var all = plan.Parcels.SelectMany(p => p.Positions)
                .Concat(plan.Property.SelectMany(p => p))
                .ToList();
            if (all.Count == 0 || width <= 0 || height <= 0) return null;
            double minX = all.Min(p => p.X), maxX = all.Max(p => p.X);
            double minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
            const double margin = 24;
            // The 24-unit margin is split across both sides, and 1e-9 prevents division by zero
            // for a flat extent. For example, an extent of 100×50 in a 300×200 control gives scale
            // min(276/100, 176/50) = 2.76, OffsetX = (300−276)/2 = 12 and OffsetY = (200−138)/2 =
            // 31.
            double scale = Math.Min((width - margin) / Math.Max(1e-9, maxX - minX),
                                    (height - margin) / Math.Max(1e-9, maxY - minY));
            return new ViewTransform(minX, minY, scale, (width - (maxX - minX) * scale) / 2,
                          (height - (maxY - minY) * scale) / 2, width, height, view);
        }

        /// <summary>
        /// Y is flipped because plan Y grows upward and screen Y grows downward.
        /// </summary>
        public (double x, double y) ToPlane(double x, double y)
            => (OffsetX + (x - MinX) * Scale, Height - OffsetY - (y - MinY) * Scale);

        public SKPoint ToScreen(double x, double y)
        {
            var (cx, cy) = ToPlane(x, y);
            // The view's pan and zoom are applied on top of the fitted plane position.
            var (sx, sy) = View.Map(Width, Height, cx, cy);
            return new SKPoint((float)sx, (float)sy);
        }
    }

    private static bool Contains(List<SKPoint> screen, float x, float y)
    {
        bool inside = false;
        // Even-odd ray casting: a horizontal ray to the right of the point toggles `inside` at
        // each edge it crosses. The division is reached only when the two endpoints lie on
        // opposite sides of y, so their Y values differ.
        for (int i = 0, j = screen.Count - 1; i < screen.Count; j = i++)
            if (screen[i].Y > y != screen[j].Y > y
                && x < (screen[j].X - screen[i].X) * (y - screen[i].Y) / (screen[j].Y - screen[i].Y) + screen[i].X)
                inside = !inside;
        return inside;
    }
}

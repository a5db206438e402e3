/*
 * Draws one via as a PNG preview. Png makes a bitmap at a clamped pixel scale and passes its
 * canvas to Draw, which works only in logical units. Draw fits the via's segment outlines, plus a
 * margin, into the box and paints layers in order: nearby lot and area rings, the via's filled
 * segments, dashed axes with the via's key, crossing dots, and numbered tag chips. When no segment
 * has an outline, the canvas is left untouched.
 */
namespace JalteTia.Assistant.Engineering.Reurb;

using System;
using System.Globalization;
using System.Linq;
using Localization;
using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

/// <summary>A via PNG on the <see cref="ReurbConfrontantPreview"/> theme: the nearby lots and areas,
/// the via's segments in its color, the axes across it, the crossings and the segment tags.</summary>
public static class ReurbViaPreview
{
    /// <summary>The preview at <paramref name="pixelScale"/>× the logical size; strokes and text stay
    /// in the same logical units.</summary>
    public static byte[] Png(ReurbContext c, ReurbVia via, ulong selected,
        float width, float height, ReurbPreviewTheme? theme = null, float pixelScale = 1f)
    {
        var t = theme ?? ReurbConfrontantPreview.LightTheme;
        // Out-of-range factors are pinned, so a pixelScale of 10 on a 400x300 preview gives a
        // 1600x1200 bitmap instead of 4000x3000.
        var scale = Math.Clamp(pixelScale, 0.5f, 4f);
        // The Math.Max floor keeps the bitmap at least 1x1 when width or height rounds to zero.
        using var bitmap = new SKBitmap(Math.Max(1, (int)MathF.Round(width * scale)), Math.Max(1, (int)MathF.Round(height * scale)), false);
        using (var g = new SKCanvas(bitmap))
        {
            g.Clear(t.Paper);
            // Scaling the canvas here lets Draw use logical sizes while strokes and text grow with
            // the bitmap.
            g.Scale(scale);
            Draw(g, c, via, selected, width, height, t);
        }
        using var image = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return image.ToArray();
    }

    /// <summary>Draws the via onto <paramref name="canvas"/> within a width x height box.</summary>
    public static void Draw(SKCanvas canvas, ReurbContext c, ReurbVia via, ulong selected,
        float width, float height, ReurbPreviewTheme t)
    {
        // Segments whose outline is null are dropped; the rest keep their area paired with the
        // non-null outline.
        var segments = via.Segments.Select(s => (area: s, o: c.Outline(s))).Where(x => x.o is not null)
            .Select(x => (area: x.area, o: x.o!)).ToList();
        if (segments.Count == 0) return;
        // The via extent = its segments' extent.
        var all = segments.SelectMany(x => x.o.Densify(0.01)).ToList();
        var x0 = all.Min(d => d.X); var x1 = all.Max(d => d.X); var y0 = all.Min(d => d.Y); var y1 = all.Max(d => d.Y);
        // The margin is 12% of the longer side, with a tiny floor so a single-point extent does
        // not divide by zero below. An extent of 50x20 gives m = 6 and a 62x32 box.
        var m = Math.Max(Math.Max(x1 - x0, y1 - y0) * 0.12, 1e-6);
        x0 -= m; x1 += m; y0 -= m; y1 += m;
        // One scale for both axes keeps the shape undistorted, and the offsets centre the leftover
        // space. For a 400x300 box and a 62x32 extent, scale = min(6.45, 9.375) = 6.45, offX = 0
        // and offY = (300 - 206.4) / 2 = 46.8.
        var scale = Math.Min(width / (x1 - x0), height / (y1 - y0));
        var offX = (width - (x1 - x0) * scale) / 2;
        var offY = (height - (y1 - y0) * scale) / 2;
        canvas.Save();
        // The clip keeps outlines that only partly overlap the extent from painting past the box.
        canvas.ClipRect(new SKRect(0, 0, width, height), SKClipOperation.Intersect);
        var viaColor = ReurbConfrontantPreview.ColorOf(via.Name, ReurbSideStatus.Auto, new SingleItemList<string>(via.Name), t.Dark);
        using var ring = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = t.Dim.WithAlpha(110), IsAntialias = true };
        using var fill = new SKPaint { Style = SKPaintStyle.Fill, Color = viaColor.WithAlpha(60), IsAntialias = true };
        using var stroke = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1.25f, Color = viaColor, IsAntialias = true };
        using var strokeOpen = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 2.5f, Color = viaColor, IsAntialias = true };
        SKPath Trace(LotOutline o)
        {
            var p = new SKPath();
            var pts = o.Densify(0.01);
            p.MoveTo(map(pts[0]));
            foreach (var d in pts.Skip(1)) p.LineTo(map(d));
            p.Close();
            return p;
        }
        // Y is flipped because canvas Y grows downward while drawing Y grows upward.
        SKPoint map(Vector3d d) => new((float)(offX + (d.X - x0) * scale), (float)(height - offY - (d.Y - y0) * scale));
        // An outline counts as visible if any single vertex falls within the padded extent.
        bool Inside(LotOutline o) => o.Vertices.Any(d => d.X >= x0 && d.X <= x1 && d.Y >= y0 && d.Y <= y1);
        // The lots, then the other areas, then the via's segments.
        foreach (var lot in c.Lots)
        {
            var o = c.Outline(lot);
            if (o is null || !Inside(o)) continue;
            using var p = Trace(o);
            canvas.DrawPath(p, ring);
        }
        // Handles of the via's own segments are collected so the loop below neither rings them
        // again nor draws crossing areas.
        var viaMembership = segments.Select(s => ((JalteTia.Core.Entities.Entity)s.area.Polyline).Handle).ToHashSet();
        foreach (var area in c.Areas.Where(a => !viaMembership.Contains(((JalteTia.Core.Entities.Entity)a.Polyline).Handle) && !a.IsCrossing))
        {
            var o = c.Outline(area);
            if (o is null || !Inside(o)) continue;
            using var p = Trace(o);
            canvas.DrawPath(p, ring);
        }
        foreach (var (area, o) in segments)
        {
            using var p = Trace(o);
            canvas.DrawPath(p, fill);
            // The thicker stroke marks the selected segment only when there is more than one
            // segment to tell apart.
            canvas.DrawPath(p, ((JalteTia.Core.Entities.Entity)area.Polyline).Handle == selected && segments.Count > 1 ? strokeOpen : stroke);
        }
        // The axes across the via (thin dashed) + the crossings.
        using var axis = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = t.Ink.WithAlpha(150), IsAntialias = true,
            PathEffect = SKPathEffect.CreateDash([6, 3, 1.5f, 3], 0) };
        foreach (var a in c.Axes.Where(a => a.Key == via.Key))
        {
            using var p = new SKPath();
            p.MoveTo(map(a.Points[0]));
            foreach (var d in a.Points.Skip(1)) p.LineTo(map(d));
            canvas.DrawPath(p, axis);
        }
        using var xp = new SKPaint { Style = SKPaintStyle.Fill, Color = t.Ink, IsAntialias = true };
        // A crossing is dotted when the via is on either side of it, A or B.
        foreach (var x in ReurbStreets.Map(c).Crossings.Where(c => c.Data.A == via.Key || c.Data.B == via.Key))
            canvas.DrawCircle(map(x.At), 3.5f, xp);
        // The segment tags.
        using var label = new SKPaint { Color = t.Ink, IsAntialias = true, TextSize = 11, Typeface = DocLayout.Face(StringTable.GetString3733(), true, false) };
        using var chipFill = new SKPaint { Style = SKPaintStyle.Fill, Color = t.Paper.WithAlpha(230), IsAntialias = true };
        using var tagRing = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = viaColor, IsAntialias = true };
        var cr = CultureInfo.InvariantCulture;
        for (var i = 0; i < segments.Count; ++i)
        {
            var (area, o) = segments[i];
            // The tag uses the segment's own index when it has one, and otherwise its 1-based
            // position in the list.
            var tag = (area.Segment?.Index ?? i + 1).ToString(cr);
            var p = map(o.Pole().Item1);
            var w = label.MeasureText(tag);
            canvas.DrawCircle(p, 8.5f, chipFill);
            canvas.DrawCircle(p, 8.5f, tagRing);
            // Subtracting half the measured width centres the text horizontally in the chip, and
            // the +4 shifts the baseline down toward the chip's centre.
            canvas.DrawText(tag, p.X - w / 2, p.Y + 4, label);
        }
        // Restore removes the clip set after Save.
        canvas.Restore();
    }
}

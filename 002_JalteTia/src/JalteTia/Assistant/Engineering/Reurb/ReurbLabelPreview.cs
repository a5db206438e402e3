/*
 * Builds a sample of three adjoining lots, labels them with the lot-labelling engine under a given
 * label style, and rasterises the result to a PNG. Png clamps the pixel scale, clears a bitmap in
 * the theme's paper colour, then calls Build and Render. Build creates a fresh document, labels
 * all three blocks inside one transaction and returns the committed entities. Render fits the view
 * to the first block, so the neighbouring blocks may be cut off. It paints the block outlines,
 * then leaders, circles and the polylines of one layer, and draws the texts last so they sit on
 * top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Renders a ReURB lot label sample for a given label style.</summary>
public static class ReurbLabelPreview
{
    /// <summary>
    /// Quadrilaterals in model units. The first is the sample lot; the second shares its left edge
    /// (0,0)–(-.6,10.8) and the third its right edge (24.4,.5)–(23.8,11.4). Only the first sets the
    /// view.
    /// </summary>
    static readonly Vector3d[][] Blocks =
    [
        [new(0,0,0), new(24.4,.5,0), new(23.8,11.4,0), new(-.6,10.8,0)],
        [new(-22,-.4,0), new(0,0,0), new(-.6,10.8,0), new(-22.5,10.4,0)],
        [new(24.4,.5,0), new(46.5,.9,0), new(46,11.8,0), new(23.8,11.4,0)],
    ];

    /// <summary>
    /// Build picks one entry per block by index, so this array must be at least as long as Blocks.
    /// </summary>
    static readonly string[] Anchors =
        [StringTable.GetString11090(), StringTable.GetString11091(), StringTable.GetString11092()];

    public const double SampleScale = 600.0;
    public const string SampleOccupant = "Ocupante Fictício";

    public sealed record Sample(Document Document, Polyline Lot, IReadOnlyList<Text> Texts, IReadOnlyList<Circle> Circles, IReadOnlyList<Line> Leaders);

    public static Sample Build(ReurbLabelStyle style, JalteTia.Core.Text.ITextMeasurer measurer, string kind = null)
    {
        // Without a kind the style is used as it is; otherwise the style is switched to that kind.
        var itemStyle = kind is null ? style : style.WithKind(kind);
        var document = new Document { Settings = { Measurement = (int)JalteTia.Core.Model.Measurement.Metric, InsertionUnits = 6 } };
        var defaults = JalteTia.Core.Text.AnnotationHeights.Default;
        // Each text height falls back to the engine default when the style gives zero or a
        // negative value. Azimuth and quadra output are switched off for the sample.
        var settings = new JalteTia.Editor.Lots.LotLabelSettings(
            SampleScale,
            JalteTia.Editor.Lots.LotLabeling.Options(itemStyle.NumberMm > 0 ? itemStyle.NumberMm : defaults.LotNumber,
                itemStyle.AreaMm > 0 ? itemStyle.AreaMm : defaults.LotArea, itemStyle.SideMm > 0 ? itemStyle.SideMm : defaults.LotSides,
                azimuth: false, sharedOnce: itemStyle.SharedOnce, showQuadra: false, numberFormat: StringTable.aAy(), style: itemStyle.ToStyle()), Auto: true);
        // All labelling happens in this transaction, which is committed before the entities are
        // read back from model space.
        using var tx = document.StartTransaction(StringTable.GetString11088());
        // Each label is anchored at the midpoint of its block's first edge. For example, block 0
        // gives ((0+24.4)/2, (0+.5)/2) = (12.2, .25).
        var requests = Blocks.Select((points, index) => new JalteTia.Editor.Lots.LotLabelRequest(
                new JalteTia.Editor.Lots.LotOutline(points.ToArray(), null),
                null,
                Anchors[index],
                StringTable.aLH(),
                (points[0] + points[1]) * .5,
                null)
            {
                // The occupant line is only requested when the style enables it.
                Occupant = itemStyle.Occupant ? StringTable.Dgl() : null,
            }).ToList();
        var labels = JalteTia.Editor.Lots.LotLabeling.Label(
            document, tx, measurer, requests, settings, Array.Empty<JalteTia.Editor.Lots.LotStreet>());
        tx.Commit();
        // The first result belongs to Blocks[0], the framed lot. The text, circle and line lists
        // gather entities of all three blocks.
        var lot = labels[0].Lot;
        return new Sample(document, lot,
            [.. document.ModelSpace.Entities.OfType<Text>()],
            [.. document.ModelSpace.Entities.OfType<Circle>()],
            [.. document.ModelSpace.Entities.OfType<Line>()]);
    }

    // Fallback ACI by layer: 4 for the bold label layer, 7 (ink) for the second label layer, 8 (dim) otherwise
    internal static int LayerColorIndex(JalteTia.Core.Entities.Entity entity) =>
        entity.Layer.Name == StringTable.GetString11089() ? 4 : entity.Layer.Name == StringTable.GetString11093() ? 7 : 8;

    /// <summary>Renders the sample lots into a single PNG: the labelled block framed in ink, its neighbours dimmed.</summary>
    public static byte[] Png(ReurbLabelStyle style, JalteTia.Core.Text.ITextMeasurer measurer, float width, float height,
        ReurbPreviewTheme? theme = null, float pixelScale = 1f, string kind = null)
    {
        var palette = theme ?? ReurbConfrontantPreview.LightTheme;
        // Pixel scale is limited to .5–4 and multiplies the logical size, with each bitmap side at
        // least 1 pixel. canvas.Scale lets Render keep working in logical units.
        float scale = Math.Clamp(pixelScale, .5f, 4f);
        using var bitmap = new SkiaSharp.SKBitmap(Math.Max(1, (int)MathF.Round(width * scale)), Math.Max(1, (int)MathF.Round(height * scale)), false);
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            canvas.Clear(palette.Paper);
            canvas.Scale(scale);
            Render(canvas, Build(style, measurer, kind), width, height, palette);
        }
        using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    static void Render(SkiaSharp.SKCanvas canvas, Sample sample, float width, float height, ReurbPreviewTheme theme)
    {
        var block = Blocks[0];
        double minX = block.Min(point => point.X), maxX = block.Max(point => point.X), minY = block.Min(point => point.Y), maxY = block.Max(point => point.Y);
        const double fraction = .13; // margin on each side, as a fraction of the block extent
        // Fits the first block plus a 13% margin per side into the smaller of the two ratios. For
        // example, a 25 × 11.4 extent in a 400 × 200 view gives min(400/31.5, 200/14.364) ≈
        // min(12.70, 13.92) = 12.70.
        double scale = Math.Min(width / ((maxX - minX) * (1 + 2 * fraction)), height / ((maxY - minY) * (1 + 2 * fraction)));
        // Centres the block's extent in the view and negates Y, because model Y grows upward while
        // canvas Y grows downward.
        SkiaSharp.SKPoint Map(Vector3d point) => new((float)(width / 2 + (point.X - (minX + maxX) / 2) * scale), (float)(height / 2 - (point.Y - (minY + maxY) / 2) * scale));
        SkiaSharp.SKColor Color(Entity entity, int fallback)
        {
            // An entity's own indexed colour wins over the layer-based fallback. Indices 7 and 8
            // map straight to the theme's ink and dim colours.
            int aci = entity.Color.Method == JalteTia.Core.Colors.ColorMethod.Index ? entity.Color.Index : fallback;
            if (aci == 7) return theme.Ink;
            if (aci == 8) return theme.Dim;
            bool dark = theme.Dark;
            var rgb = JalteTia.Core.Colors.AciPalette.ToRgb(aci, dark);
            var color = new SkiaSharp.SKColor(rgb.R, rgb.G, rgb.B);
            if (dark) return color;
            // On the light theme chromatic colors get their luminance capped so they stay readable.
            color.ToHsl(out float hue, out float saturation, out float luminance);
            // For example, a colour with HSL luminance 50 is drawn at 36, while one at 30 is kept
            // as it is.
            return SkiaSharp.SKColor.FromHsl(hue, saturation, Math.Min(luminance, 36f));
        }

        // Neighbouring blocks in the dim color; only the sample block stays solid
        using (var innerPaint = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Stroke, StrokeWidth = 1, Color = theme.Dim.WithAlpha(150) })
            foreach (var points in Blocks.Skip(1))
                DrawClosed(canvas, points, Map, innerPaint);

        // Sample block frame in ink, drawn regardless of the underlying lot polyline style
        using (var framePaint = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Stroke, StrokeWidth = 1.4f, Color = theme.Ink })
            DrawClosed(canvas, block, Map, framePaint);

        // The width is raised to 1.2 in the circle loop and stays at 1.2 for the polylines, so
        // leaders have to be drawn first to keep width 1.
        using (var strokePaint = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Stroke, StrokeWidth = 1 })
        {
            foreach (var line in sample.Leaders)
            {
                strokePaint.Color = Color(line, LayerColorIndex(line));
                canvas.DrawLine(Map(line.Start), Map(line.End), strokePaint);
            }
            foreach (var circle in sample.Circles)
            {
                strokePaint.Color = Color(circle, 4);
                strokePaint.StrokeWidth = 1.2f;
                canvas.DrawCircle(Map(circle.Center), (float)(circle.Radius * scale), strokePaint);
            }
            // Only polylines on this one layer are redrawn, and each is closed here even if the
            // document polyline is open.
            foreach (var polyline in sample.Document.ModelSpace.Entities.OfType<Polyline>().Where(value => value.Layer.Name == Strings.A("äq5·")))
            {
                strokePaint.Color = Color(polyline, 4);
                strokePaint.StrokeWidth = 1.2f;
                DrawClosed(canvas, [.. polyline.Vertices.Select(vertex => vertex.Location)], Map, strokePaint);
            }
        }
        foreach (var text in sample.Texts)
        {
            // For example, a text height of 1.2 at scale 12.70 gives 15.24 / .72 ≈ 21.2 pixels.
            float pixels = (float)(text.Height * scale / 0.72); // the theoretical create height is the cap height; font sizes are EM
            using var paint = new SkiaSharp.SKPaint
            {
                IsAntialias = true,
                SubpixelText = true,
                Color = Color(text, LayerColorIndex(text)),
                TextSize = pixels,
                Typeface = DocLayout.Face(StringTable.aju(), text.Layer.Name == StringTable.GetString11089(), false),
            };
            // Texts with an alignment point are placed by it. Either way the point is treated as
            // the text's centre.
            var point = Map(text.UsesAlignmentPoint ? text.AlignmentPoint : text.InsertPoint);
            canvas.Save();
            canvas.Translate(point.X, point.Y);
            // The rotation is negated because of the Y flip and converted from radians to degrees.
            canvas.RotateDegrees((float)(-text.Rotation * 180d / Math.PI));
            // The text is centred horizontally by half its measured width. Its baseline is dropped
            // by .36 of the size, half of the .72 cap ratio, so the cap height is centred on the
            // point.
            canvas.DrawText(text.Value, -paint.MeasureText(text.Value) / 2f, pixels * .36f, paint);
            canvas.Restore();
        }
    }

    /// <summary>
    /// Needs at least one vertex, since vertices[0] is read before the loop. It closes the path
    /// back to the first vertex.
    /// </summary>
    static void DrawClosed(SkiaSharp.SKCanvas canvas, IReadOnlyList<Vector3d> vertices, Func<Vector3d, SkiaSharp.SKPoint> map, SkiaSharp.SKPaint paint)
    {
        using var path = new SkiaSharp.SKPath();
        path.MoveTo(map(vertices[0]));
        foreach (var vertex in vertices.Skip(1)) path.LineTo(map(vertex));
        path.Close();
        canvas.DrawPath(path, paint);
    }
}

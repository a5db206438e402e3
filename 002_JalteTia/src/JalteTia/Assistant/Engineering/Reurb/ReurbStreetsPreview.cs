/*
 * Draws a preview of the street fronts over the nucleus outline with SkiaSharp, either into PNG
 * bytes or onto a canvas the caller owns, and answers screen queries in the same projection. Each
 * public entry point builds a PreviewFrame from the nucleus envelope, the panel size and a view,
 * so Draw, Hit, Point and Around place a world point at the same pixel when they get the same
 * width, height and view. Draw paints in layers: obstacles, street vias, the nucleus outline,
 * dashed axes, the found front lines, and then numbered badges with optional names. Hit returns
 * the nearest front within a pixel tolerance. Around builds a zoomed view that frames one front.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NetTopologySuite.Geometries;
using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// A imagem de prévia das frentes com o fecho, na mesma visada do editor.
/// Duas superfícies, a mesma matemática: <c>Png</c>, para a janela, e
/// <c>Draw</c>, para o PDF. Não sai do mundo de Core + SkiaSharp.
/// </summary>
public static class ReurbStreetsPreview
{
    /// <summary>Escala da vista a partir da qual os nomes das ruas aparecem
    /// e a partir da qual muitos números ainda se leem.</summary>
    public const double NamesFrom = 2d;

    /// <summary>Extensão mínima, em metros, da caixa que <see cref="Around"/>
    /// enquadra.</summary>
    public const double MinSpan = 60d;

    /// <summary>PNG do mapa, na escala de pixels pedida.</summary>
    public static byte[] Png(ReurbStreetGenerator.Input input, ReurbStreetGenerator.Plan plan,
        IReadOnlySet<int> off, float width, float height, ReurbPreviewTheme? theme = null,
        float pixelScale = 1f, FormPictureView? view = null,
        int focus = -1, IReadOnlyList<string>? names = null)
    {
        // Without a theme the light theme is used; the pixel scale is held between 0.5 and 4, so a
        // 600×400 panel at scale 2 gives a 1200×800 bitmap, and Max(1, …) keeps each side at least
        // one pixel.
        var t = theme ?? ReurbConfrontantPreview.LightTheme;
        var scale = Math.Clamp(pixelScale, 0.5f, 4f);
        var dx = Math.Max(1, (int)MathF.Round(width * scale));
        var dy = Math.Max(1, (int)MathF.Round(height * scale));
        using var bitmap = new SKBitmap(dx, dy, false);
        // The canvas block closes before the pixels are read, so all drawing is finished when they
        // are encoded.
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(t.Paper);
            // Scaling the canvas lets Draw work in logical width and height units while the bitmap
            // holds physical pixels.
            canvas.Scale(scale);
            Draw(canvas, input, plan, off, width, height, t, view, focus, names);
        }

        using var peek = bitmap.PeekPixels();
        // Encodes to PNG with no row filter and zlib level 1.
        using var encoded = peek.Encode(new SKPngEncoderOptions(SKPngEncoderFilterFlags.None, 1));
        return encoded.ToArray();
    }

    // ------------------------------------------------------------------ canvas

    /// <summary>Desenha a prévia das frentes no canvas dado (a janela e o PDF).</summary>
    public static void Draw(SKCanvas canvas, ReurbStreetGenerator.Input input,
        ReurbStreetGenerator.Plan plan, IReadOnlySet<int> off,
        float width, float height, ReurbPreviewTheme t,
        FormPictureView? view = null,
        int focus = -1, IReadOnlyList<string>? names = null)
    {
        // With an empty or zero-sized nucleus envelope, or a non-positive panel, there is no frame
        // and nothing is drawn.
        var geo = PreviewFrame.TryCreate(input, width, height, view ?? FormPictureView.Fit);
        if (geo is not { } map)
            return;
        // The visible rectangle extends 2 units past each edge, so shapes and badges that sit
        // right on the border still count as visible.
        var visible = new SKRect(-2f, -2f, width + 2f, height + 2f);

        // Obstáculos do fecho, no cinza da prancha.
        using var hatch = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = 0.75f,
            Color = t.Dim.WithAlpha(110), IsAntialias = true
        };
        // Obstacles whose screen envelope misses the visible area are skipped before any path is
        // built.
        foreach (var ob in input.Obstacles)
            if (IsVisible(ob))
                using (var path = GeometryToPath(ob))
                    canvas.DrawPath(path, hatch);

        // The distinct via names are passed to ColorOf together with each via's own name.
        var streets = plan.Vias.Values.Select(v => v.Item2.Name).Distinct().ToList();
        // Switched-off fronts are turned into the same Key(name, 0) form used by the via keys, so
        // their vias can be skipped by lookup.
        var dimmed = plan.Found.Where(IsDimmed).Select(s => ReurbStreets.Key(s.Data.Name, 0)).ToHashSet(StringComparer.Ordinal);
        // A via da rua em curso sai mais opaca e com o traço por volta.
        var cue = focus >= 0 && focus < plan.Found.Count && !off.Contains(focus)
            ? ReurbStreets.Key(plan.Found[focus].Data.Name, 0) : null;

        // Vias das ruas desligadas ficam de fora.
        foreach (var (key, (geom, data)) in plan.Vias)
        {
            // Vias of switched-off streets and vias outside the visible area are skipped.
            if (dimmed.Contains(key) || !IsVisible(geom)) continue;
            var focused = key == cue;
            var color = ReurbConfrontantPreview.ColorOf(data.Name, ReurbSideStatus.Auto,
                streets, t.Dark, focused);
            // The focused via is filled at alpha 215, and every other via at 110.
            using var fill = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = color.WithAlpha(focused ? (byte)215 : (byte)110), IsAntialias = true
            };
            using (var path = GeometryToPath(geom))
            {
                canvas.DrawPath(path, fill);
                // Only the focused via also gets an ink outline on top of its fill.
                if (focused)
                    using (var edge = new SKPaint
                    {
                        Style = SKPaintStyle.Stroke, StrokeWidth = 1.25f,
                        Color = t.Ink, IsAntialias = true
                    })
                        canvas.DrawPath(path, edge);
            }
        }

        using var nucleusFill = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = 1.25f,
            Color = t.Ink.WithAlpha(170), IsAntialias = true
        };
        // The nucleus is stroked, not filled, so the vias and obstacles beneath it stay visible.
        using (var nucleus = GeometryToPath(input.Nucleus))
            canvas.DrawPath(nucleus, nucleusFill);

        using var centerLine = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = true,
            Color = t.Ink.WithAlpha(140),
            PathEffect = SKPathEffect.CreateDash(new float[] { 5f, 3f }, 0f)
        };
        // The axes are drawn as 5-on, 3-off dashed lines.
        foreach (var axis in input.Axes)
            Edge(canvas, axis.Points, ToScreen, centerLine);

        using var back = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true,
            Color = t.Ink
        };
        using var current = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = 3f, IsAntialias = true,
            Color = t.Ink, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round
        };
        using var noFront = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = true,
            Color = t.Dim, PathEffect = SKPathEffect.CreateDash(new float[] { 2f, 3f }, 0f)
        };
        // A switched-off front is drawn with the dotted dim paint even when it is the focus; the
        // focus gets the 3-unit round stroke and all other fronts get 1.5 units.
        for (var i = 0; i < plan.Found.Count; i++)
            Edge(canvas, plan.Found[i].Points, ToScreen, off.Contains(i) ? noFront : i == focus ? current : back);

        // A escala da vista decide se os números e os nomes se leem.
        var drawn = map.View.Scale;
        // Labels are readable with up to 120 fronts, or with more when the view scale is at least
        // NamesFrom; for example, 150 fronts at scale 1 are not readable.
        var legible = plan.Found.Count <= 120 || drawn >= NamesFrom;
        // When the labels are not readable, only a valid focus keeps going, and then it is the
        // only label drawn.
        if (plan.Found.Count == 0 || !legible && focus < 0) return;
        // The label font drops to 8 when there are more than 40 fronts and the view scale is below
        // 1.5.
        var font = plan.Found.Count > 40 && drawn < 1.5 ? 8f : 10f;

        using var label = new SKPaint
        {
            Color = t.Ink, IsAntialias = true, TextSize = font,
            Typeface = DocLayout.Face(DocAssistStrings.FontPrimary, true, false)
        };
        using var focusLabel = new SKPaint
        {
            Color = t.Paper, IsAntialias = true, TextSize = font + 1f,
            Typeface = DocLayout.Face(DocAssistStrings.FontPrimary, true, false)
        };
        using var caption = new SKPaint
        {
            Color = t.Ink, IsAntialias = true, TextSize = 10.5f,
            Typeface = DocLayout.Face(DocAssistStrings.FontPrimary, false, false)
        };
        using var badge = new SKPaint
        {
            Style = SKPaintStyle.Fill, Color = t.Paper.WithAlpha(235), IsAntialias = true
        };
        using var badgeFill = new SKPaint
        {
            Style = SKPaintStyle.Fill, Color = t.Ink, IsAntialias = true
        };
        using var badgeRim = new SKPaint
        {
            Style = SKPaintStyle.Stroke, StrokeWidth = 0.75f, Color = t.Ink, IsAntialias = true
        };

        // The focused label is skipped here so that it can be drawn last, above its neighbours.
        for (var i = 0; legible && i < plan.Found.Count; i++)
            if (i != focus) DrawLabel(i);
        // A da rua em curso por cima das vizinhas: na capa elas se tocam e o
        // círculo cheio é o que diz qual é.
        if (focus >= 0 && focus < plan.Found.Count) DrawLabel(focus);

        void DrawLabel(int index)
        {
            // The badge is anchored 30% of the way along the front's length.
            var point = Middle(plan.Found[index].Points, 0.3);
            var spot = ToScreen(point.X, point.Y);
            // Badges whose anchor falls outside the visible rectangle are not drawn.
            if (!visible.Contains(spot)) return;
            var isFocus = index == focus;
            var paint = isFocus ? focusLabel : label;
            var number = (index + 1).ToString(CultureInfo.InvariantCulture);
            var numberWidth = paint.MeasureText(number);
            // The radius is the larger of 0.75 times the text size and half the number width plus
            // 2, so at size 10 a short number gets 7.5 and a wide one grows to fit.
            var radius = Math.Max(paint.TextSize * 0.75f, numberWidth / 2f + 2f);
            canvas.DrawCircle(spot, radius, isFocus ? badgeFill : badge);
            canvas.DrawCircle(spot, radius, badgeRim);
            // The number is centred on the anchor horizontally, and its baseline is lowered by
            // 0.36 times the text size to centre the digits vertically.
            canvas.DrawText(number, spot.X - numberWidth / 2f, spot.Y + paint.TextSize * 0.36f, paint);

            // O nome só na rua em curso ou quando a escala da vista o deixa ler.
            var word = names is not null && index < names.Count ? names[index]
                : plan.Found[index].Data.Name;
            // The name is skipped when it is empty, when the front is off, or for a front that is
            // not the focus while the view scale is below NamesFrom.
            if (word.Length == 0 || off.Contains(index) || !isFocus && drawn < NamesFrom)
                return;

            var captionWidth = caption.MeasureText(word);
            var textX = spot.X + radius + 4f;
            // The caption moves to the left of the badge when it would run past the right edge and
            // there is room for it on the left.
            if (textX + captionWidth + 4f > width && spot.X - radius - 8f - captionWidth > 0f)
                textX = spot.X - radius - 8f - captionWidth;
            // The rounded box pads the caption by 3 units on each side around the text line.
            var captionBox = new SKRect(textX - 3f, spot.Y - 8f, textX + captionWidth + 3f, spot.Y + 7f);
            canvas.DrawRoundRect(captionBox, 3f, 3f, badge);
            canvas.DrawText(word, textX, spot.Y + 3.8f, caption);
        }

        SKPoint ToScreen(double x, double y) => map.ToScreen(x, y);

        SKPath GeometryToPath(Geometry geometry)
        {
            // The even-odd fill lets interior rings cut holes in their polygon.
            var path = new SKPath { FillType = SKPathFillType.EvenOdd };
            for (var n = 0; n < geometry.NumGeometries; n++)
            {
                // Only non-empty polygon parts are converted; any other geometry part adds nothing
                // to the path.
                if (geometry.GetGeometryN(n) is not NetTopologySuite.Geometries.Polygon polygon || polygon.IsEmpty)
                    continue;
                foreach (var ring in new NetTopologySuite.Geometries.LineString[] { polygon.ExteriorRing }
                             .Concat(polygon.InteriorRings))
                {
                    // Each ring is traced from its first coordinate and closed, whether exterior
                    // or interior.
                    var coordinates = ring.Coordinates;
                    path.MoveTo(ToScreen(coordinates[0].X, coordinates[0].Y));
                    for (var k = 1; k < coordinates.Length; k++)
                        path.LineTo(ToScreen(coordinates[k].X, coordinates[k].Y));
                    path.Close();
                }
            }
            return path;
        }

        bool IsVisible(Geometry geometry)
        {
            // An empty geometry has a null envelope and counts as not visible.
            var envelope = geometry.EnvelopeInternal;
            if (envelope.IsNull)
                return false;
            var low = ToScreen(envelope.MinX, envelope.MinY);
            var high = ToScreen(envelope.MaxX, envelope.MaxY);
            // Min and max are taken again because WorldToFrame flips Y, so the projected corners
            // can come out swapped.
            return visible.IntersectsWith(new SKRect(Math.Min(low.X, high.X), Math.Min(low.Y, high.Y),
                Math.Max(low.X, high.X), Math.Max(low.Y, high.Y)));
        }

        // Only the index decides here; the street argument is unused, because this overload of
        // Where passes the position.
        bool IsDimmed(ReurbStreetFinder.Street s, int index) => off.Contains(index);
    }

    // ------------------------------------------------------------------ tela

    public static int Hit(ReurbStreetGenerator.Input input, ReurbStreetGenerator.Plan plan,
        float width, float height, FormPictureView view, double x, double y)
    {
        // Returns -1 when no frame can be built, the same value as a miss.
        if (PreviewFrame.TryCreate(input, width, height, view) is not { } map)
            return -1;
        var best = double.MaxValue;
        var found = -1;
        for (var i = 0; i < plan.Found.Count; i++)
        {
            var line = plan.Found[i];
            // The tolerance is half the front's mean width in screen pixels, with a floor of 8:
            // MeanWidth 12 m, MetersPerUnit 1 and Scale 2 give 12 px.
            var slop = Math.Max(8, line.MeanWidth / 2 / input.MetersPerUnit * map.Scale);
            var points = line.Points;
            for (var s = 0; s + 1 < points.Count; s++)
            {
                var a = map.ToScreen(points[s].X, points[s].Y);
                var b = map.ToScreen(points[s + 1].X, points[s + 1].Y);
                var distance = Gap(x, y, a, b);
                // The closest segment across all fronts wins; on an exact tie the earlier front
                // keeps it.
                if (distance <= slop && distance < best) { best = distance; found = i; }
            }
        }
        return found;
    }

    /// <summary>Mundo → tela: onde um ponto do fecho cai na prancha.</summary>
    public static (double X, double Y)? Point(ReurbStreetGenerator.Input input,
        float width, float height, FormPictureView view, double x, double y)
    {
        // Returns null when the nucleus or the panel gives no frame.
        if (PreviewFrame.TryCreate(input, width, height, view) is not { } map) return null;
        var spot = map.ToScreen(x, y);
        return (spot.X, spot.Y);
    }

    /// <summary>Um endereço aberto a ponto de leitura (resume).</summary>
    public static FormPictureView Around(ReurbStreetGenerator.Input input,
        ReurbStreetGenerator.Plan plan, int index, float width, float height)
    {
        // An index out of range or a missing frame falls back to the fit view.
        if (index < 0 || index >= plan.Found.Count
            || PreviewFrame.TryCreate(input, width, height, FormPictureView.Fit) is not { } map)
            return FormPictureView.Fit;

        // Points are measured in frame pixels, which ignore the current view, because the zoom
        // that is built replaces that view.
        var points = plan.Found[index].Points.Select(p => map.WorldToFrame(p.X, p.Y)).ToList();
        var left = points.Min(p => p.X);
        var right = points.Max(p => p.X);
        var top = points.Min(p => p.Y);
        var bottom = points.Max(p => p.Y);
        // MinSpan in metres is converted to frame pixels; with MetersPerUnit 1 and UnitScale 3
        // that is 180 px, so a front 50 px wide is widened to 180 px around its centre.
        var needed = MinSpan / input.MetersPerUnit * map.UnitScale;
        if (right - left < needed)
        {
            var middle = (left + right) / 2;
            right = middle + needed / 2;
            left = middle - needed / 2;
        }
        if (bottom - top < needed)
        {
            var middle = (top + bottom) / 2;
            bottom = middle + needed / 2;
            top = middle - needed / 2;
        }
        // Só vale o zoom que de fato aproxima.
        var zoom = FormPictureView.Around(width, height, left, top, right, bottom, 0.6, 12d);
        // A zoom below 1.3 is treated as no real closer look, and the fit view is returned
        // instead.
        return zoom.Scale >= 1.3 ? zoom : FormPictureView.Fit;
    }

    /// <summary>Distância do ponto ao segmento, em pixels de tela.</summary>
    private static double Gap(double x, double y, SKPoint a, SKPoint b)
    {
        double dx = (double)b.X - a.X;
        double dy = (double)b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        // Along is the projection of the point onto the segment, held between 0 and 1; a
        // zero-length segment measures from point a.
        var along = lengthSquared <= 0 ? 0 : Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / lengthSquared, 0, 1);
        var px = a.X + along * dx;
        var py = a.Y + along * dy;
        return Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
    }

    private static void Edge(SKCanvas canvas, IReadOnlyList<Vector3d> points,
        Func<double, double, SKPoint> map, SKPaint paint)
    {
        // A polyline with fewer than two points draws nothing.
        if (points.Count < 2)
            return;
        using var path = new SKPath();
        path.MoveTo(map(points[0].X, points[0].Y));
        for (var i = 1; i < points.Count; i++)
            path.LineTo(map(points[i].X, points[i].Y));
        canvas.DrawPath(path, paint);
    }

    /// <summary>O ponto a uma fração do comprimento da polilinha.</summary>
    private static Vector3d Middle(IReadOnlyList<Vector3d> points, double fraction)
    {
        var total = 0d;
        for (var i = 0; i + 1 < points.Count; i++)
            total += (points[i + 1] - points[i]).Length;
        // For fraction 0.3 of a 100-unit polyline, the walk stops 30 units along, inside the
        // segment that contains that distance.
        var remaining = total * fraction;
        for (var i = 0; i + 1 < points.Count; i++)
        {
            var length = (points[i + 1] - points[i]).Length;
            // Zero-length segments are passed over, so a polyline with no length returns its last
            // point.
            if (remaining <= length && length > 0)
                return points[i] + (points[i + 1] - points[i]) * (remaining / length);
            remaining -= length;
        }
        return points[points.Count - 1];
    }

    // --------------------------------------------------------- mundo → tela

    /// <summary>A caixa do núcleo ajustada à prancha, com margem, e a vista do
    /// editor por cima.</summary>
    private readonly record struct PreviewFrame(double MinX, double MinY, double UnitScale,
        double OffsetX, double OffsetY, float Width, float Height, FormPictureView View)
    {
        public static PreviewFrame? TryCreate(ReurbStreetGenerator.Input input, float width, float height,
            FormPictureView view)
        {
            var frame = input.Nucleus.EnvelopeInternal;
            if (frame.IsNull || frame.Width <= 0 || frame.Height <= 0 || width <= 0 || height <= 0)
                return null;
            // The scale fits the envelope inside an 8-unit margin on each side; a 200×100 world in
            // a 416×216 panel gives k = 2 and offsets of 8 and 8.
            var k = Math.Min((width - 16) / frame.Width, (height - 16) / frame.Height);
            return new(frame.MinX, frame.MinY, k,
                (width - frame.Width * k) / 2, (height - frame.Height * k) / 2,
                width, height, view);
        }

        /// <summary>Pixels de tela por unidade do mundo, já com o zoom da vista.</summary>
        public double Scale => UnitScale * View.Scale;

        /// <summary>Fecho → prancha sem contar a vista, em pixels.</summary>
        public (double X, double Y) WorldToFrame(double x, double y)
            => (OffsetX + (x - MinX) * UnitScale, Height - OffsetY - (y - MinY) * UnitScale);

        /// <summary>Fecho → tela, do jeito que <see cref="Draw"/> usa e
        /// <see cref="Hit"/> mede.</summary>
        public SKPoint ToScreen(double x, double y)
        {
            // The frame step flips Y so that larger world Y appears higher, and then the view's
            // Map applies the editor's zoom and pan.
            var (frameX, frameY) = WorldToFrame(x, y);
            var (mapX, mapY) = View.Map(Width, Height, frameX, frameY);
            return new((float)mapX, (float)mapY);
        }
    }
}

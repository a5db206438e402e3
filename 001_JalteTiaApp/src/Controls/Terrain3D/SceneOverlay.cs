/*
 * Draws a passive 2D overlay on top of a 3D terrain view: callout labels, a profile polyline, a
 * two-point tape measure, a compass and a scale bar. Every world point goes through ToScreen,
 * which shifts it by Origin, stretches the height by Exaggeration and passes it to the Project
 * delegate, so nothing is drawn until Project is set. Label anchors take their height from the
 * Ground delegate, while profile and measure points carry their own Z. SetView supplies the camera
 * azimuth and the meters-per-pixel value that the compass and scale bar read during Render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using JalteTia.Rendering.Gpu.Terrain3D;

namespace JalteTia.App.Controls.Terrain3D;

/// <summary>Прозрачный для ввода слой поверх 3D-сцены: подписи, профильная линия, рулетка,
/// компас и масштабная линейка.</summary>
public sealed class SceneOverlay : Control
{
    /// <summary>
    /// Turning off hit testing lets pointer input pass through the overlay to the 3D scene
    /// underneath.
    /// </summary>
    public SceneOverlay() { IsHitTestVisible = false; }

    /// <summary>Проекция мировой точки (в метрах от <see cref="Origin"/>) в координаты контрола
    /// или null, если точка не проецируется.</summary>
    public System.Func<Vec3, (double X, double Y)?>? Project
    {
        get => project;
        set => project = value;
    }

    /// <summary>Отметка поверхности в точке плана — подпись ставится на эту отметку.</summary>
    public System.Func<double, double, double>? Ground
    {
        get => groundHeight;
        set => groundHeight = value;
    }

    /// <summary>Опорная точка, от которой считаются метры сцены (тот же origin, что в Project).</summary>
    public (double X, double Y, double Z) Origin
    {
        get => origin;
        set => origin = value;
    }

    /// <summary>
    /// Read only in ToScreen, where it multiplies the height offset from Origin.Z. MeasureText
    /// still reports the real, unscaled height difference.
    /// </summary>
    public double Exaggeration
    {
        get => exaggeration;
        set => exaggeration = value;
    }

    public bool ShowCompass
    {
        get => showCompass;
        set => showCompass = value;
    }

    /// <summary>Подписи сцены: сильные размещаются первыми, подписи вне экрана или
    /// пересекающиеся с уже размещёнными пропускаются.</summary>
    public IReadOnlyList<SceneLabel> Labels
    {
        get => labels;
        set { labels = value; InvalidateVisual(); }
    }

    /// <summary>Точки рулетки (X, Y, Z) в метрах; по первым двум рисуется отрезок с подписью
    /// горизонтального и наклонного расстояний, перепада высот и уклона в процентах.</summary>
    public IReadOnlyList<(double X, double Y, double Z)> MeasurePoints
    {
        get => measurePoints;
        set { measurePoints = value; InvalidateVisual(); }
    }

    /// <summary>Профильная линия по рельефу (X, Y, Z в метрах): ломаная с маркерами вершин,
    /// без подписей. Не зависит от MeasurePoints.</summary>
    public IReadOnlyList<(double X, double Y, double Z)> ProfileLine
    {
        get => profileLine;
        set { profileLine = value; InvalidateVisual(); }
    }

    /// <summary>Азимут камеры (°) и масштаб (метров плана на пиксель экрана) — для стрелки
    /// севера компаса и подписи масштаба.</summary>
    public void SetView(double azimuth, double metersPerPixel)
    {
        viewAzimuth = azimuth; viewMetersPerPixel = metersPerPixel;
        InvalidateVisual();
    }

    /// <summary>
    /// Works on world meters, not screen points, so the reported values do not depend on
    /// Exaggeration. For example, a=(0,0,0) and b=(30,40,5) give a horizontal distance of 50, a
    /// slant distance of √2525≈50.25, a height difference of 5 and a slope of 5/50·100=10%. The
    /// numbers are formatted with FormatCulture and joined with strings obtained from cpk.iqh.
    /// </summary>
    public static string MeasureText(
        (double X, double Y, double Z) a,
        (double X, double Y, double Z) b)
    {
        var dxy = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        var dz = b.Z - a.Z;
        // A purely vertical pair has no horizontal run, so the slope is reported as 0 rather than
        // dividing by zero.
        var slope = dxy > 1e-9 ? dz / dxy * 100 : 0;
        return string.Concat(
            cpk.iqh.asM(),
            dxy.ToString(cpk.iqh.Re(), FormatCulture),
            cpk.iqh.asm(),
            Math.Sqrt(dxy * dxy + dz * dz).ToString(cpk.iqh.Re(), FormatCulture),
            cpk.iqh.asN(),
            dz.ToString(cpk.iqh.asn(), FormatCulture),
            cpk.iqh.asO(),
            slope.ToString(cpk.iqh.aso(), FormatCulture),
            cpk.iqh.asP());
    }

    /// <summary>
    /// Rounds the span covered by maxPixels down to 1, 2 or 5 times a power of ten. For example,
    /// 3.7 m/px × 140 = 518; the power is 100 and 518/100 = 5.18 ≥ 5, so 500 m is chosen. Values of
    /// 1000 or more are labeled in thousands, so 1750 becomes 1000 and is printed as 1.
    /// </summary>
    public static (double Meters, string Label) NiceScale(
        double metersPerPixel,
        double maxPixels)
    {
        var raw = metersPerPixel * maxPixels;

        // A zero, negative, NaN or infinite scale gives (0, ""). Render reads that as "draw no
        // scale bar", and this also keeps Log10 away from non-positive input.
        if (raw <= 0 || !double.IsFinite(raw))
        {
            return (0, string.Empty);
        }

        var power = Math.Pow(
            10,
            Math.Floor(Math.Log10(raw)));

        var nice =
            raw / power >= 5 ? 5 * power :
            raw / power >= 2 ? 2 * power :
            power;

        return (
            nice,
            nice >= 1000
                ? string.Concat(
                    (nice / 1000).ToString(cpk.iqh.eT(), FormatCulture), cpk.iqh.asp())
                : string.Concat(
                    nice.ToString(cpk.iqh.eT(), FormatCulture), cpk.iqh.RX()));
    }

    public override void Render(DrawingContext context)
    {
        // Brushes are looked up again on every render, so a change of theme variant takes effect
        // on the next redraw.
        var mapBrush = ThemeBrush(cpk.iqh.aAp(), Brushes.Black);
        var textBrush = ThemeBrush(cpk.iqh.aeY(), Brushes.White);
        var lineBrush = ThemeBrush(cpk.iqh.rd(), Brushes.DodgerBlue);
        var axisBrush = ThemeBrush(cpk.iqh.rD(), Brushes.Gray);
        var accentBrush = ThemeBrush(cpk.iqh.aKf(), Brushes.Gold);
        var rendered = new List<Rect>();

        // Сильные подписи размещаются первыми; подписи вне экрана или пересекающиеся
        // с уже размещёнными пропускаются.
        foreach (var label in labels.OrderByDescending(l => l.Strong))
        {
            var ground = Ground?.Invoke(
                label.X,
                label.Y);

            // Labels are skipped when no Ground delegate is set or when it returns NaN for that
            // plan point.
            if (ground == null || double.IsNaN(ground.Value))
            {
                continue;
            }

            var screen =
                ToScreen(label.X, label.Y, ground.Value);

            // Anchors that lie exactly on a control edge still count as on screen; only anchors
            // strictly outside are dropped.
            if (screen == null ||
                screen.Value.X < 0 ||
                screen.Value.Y < 0 ||
                screen.Value.X > Bounds.Width ||
                screen.Value.Y > Bounds.Height)
            {
                continue;
            }

            var layout =
                MakeText(label.Text, textBrush,
                    label.Strong);

            // The box sits above the anchor with 4 px padding on each side. Its bottom is 7 px
            // above the anchor (−height−9+height+2), and that gap is bridged by the leader line
            // drawn below.
            var rect = new Rect(
                screen.Value.X - layout.Width / 2 - 4,
                screen.Value.Y - layout.Height - 9,
                layout.Width + 8,
                layout.Height + 2);

            if (rendered.Any(r => r.Intersects(rect)))
            {
                continue;
            }

            rendered.Add(rect);
            context.DrawRectangle(
                mapBrush,
                new Pen(
                    label.Strong ? accentBrush : axisBrush),
                rect, 3, 3);
            context.DrawText(
                layout,
                new Point(
                    rect.X + 4,
                    rect.Y + 1));
            context.DrawLine(
                new Pen(
                    label.Strong ? accentBrush : axisBrush),
                new Point(
                    screen.Value.X,
                    rect.Bottom),
                screen.Value);
        }

        {
            var measureScreen =
                profileLine
                    .Select(p => ToScreen(p.X, p.Y, p.Z))
                    .ToList();

            // A segment is drawn only when both of its ends project, so an unprojectable vertex
            // leaves a gap in the polyline instead of joining its neighbours.
            for (var i = 0;
                 i + 1 < measureScreen.Count;
                 i++)
            {
                if (measureScreen[i] is not { } a ||
                    measureScreen[i + 1] is not { } b)
                {
                    continue;
                }

                context.DrawLine(
                    new Pen(
                        lineBrush,
                        2.5),
                    a,
                    b);
            }

            // Vertex markers are drawn after all the segments so that they sit on top of the line.
            foreach (var p in measureScreen
                .Where(p => p != null)
                .Select(p => p!.Value))
            {
                context.DrawEllipse(
                    mapBrush,
                    new Pen(
                        lineBrush,
                        1.6),
                    p,
                    3.5,
                    3.5);
            }
        }

        {
            var points =
                measurePoints
                    .Select(p => ToScreen(p.X, p.Y, p.Z))
                    .ToList();

            // Рулетка: отрезок между первыми двумя точками с подписью замера.
            if (points.Count >= 2 &&
                points[0] is { } a &&
                points[1] is { } b)
            {
                context.DrawLine(
                    new Pen(
                        accentBrush,
                        2.0),
                    a,
                    b);

                var title =
                    MakeText(MeasureText(
                            measurePoints[0],
                            measurePoints[1]),
                        textBrush,
                        true);

                var midpoint =
                    new Point(
                        (a.X + b.X) / 2,
                        (a.Y + b.Y) / 2);

                // The caption box is centred horizontally on the segment's midpoint, and its
                // bottom sits 6 px above it.
                var rect = new Rect(
                    midpoint.X - title.Width / 2 - 5,
                    midpoint.Y - title.Height - 10,
                    title.Width + 10,
                    title.Height + 4);

                context.DrawRectangle(
                    mapBrush,
                    new Pen(accentBrush, 1.4),
                    rect,
                    3,
                    3);
                context.DrawText(
                    title,
                    new Point(
                        rect.X + 5,
                        rect.Y + 2));
            }

            foreach (var point in points)
            {
                if (point == null)
                {
                    continue;
                }

                context.DrawEllipse(
                    mapBrush,
                    new Pen(accentBrush, 1.8),
                    point.Value,
                    4,
                    4);
            }
        }

        // Returning here also skips the scale bar, so the scale bar appears only while ShowCompass
        // is true.
        if (!ShowCompass)
        {
            return;
        }

        var dial =
            new Point(
                Bounds.Width - 46,
                Bounds.Height - 50);

        // Turns a bearing into a point on the dial. The camera azimuth is subtracted so that north
        // turns against the view, and the cosine is negated because screen Y grows downward. With
        // azimuth 90, bearing 0 gives a=−90°, so north points to the left of the dial.
        Point P(double bearing, double radius)
        {
            var a = -viewAzimuth * Math.PI / 180 +
                    bearing * Math.PI / 180;

            return new Point(
                dial.X + radius * Math.Sin(a),
                dial.Y - radius * Math.Cos(a));
        }

        context.DrawEllipse(
            mapBrush,
            new Pen(axisBrush),
            dial,
            26,
            26);

        // Стрелка севера — треугольник от острия к хвосту.
        var arrow = new StreamGeometry();

        using (var ctx = arrow.Open())
        {
            // The tip is at radius 20 toward north. The two tail corners at ±150° and the notch
            // point at 180° close the shape into an arrowhead with a notch at the back.
            ctx.BeginFigure(P(0, 20), true);
            ctx.LineTo(P(150, 9));
            ctx.LineTo(P(180, 3));
            ctx.LineTo(P(210, 9));
            ctx.EndFigure(true);
        }

        context.DrawGeometry(
            lineBrush,
            null,
            arrow);
        context.DrawLine(
            new Pen(axisBrush),
            P(90, 16),
            P(270, 16));
        context.DrawLine(
            new Pen(axisBrush),
            P(180, 16),
            P(180, 4));
        var north = MakeText(cpk.iqh.Fv(), textBrush, true);
        // The letter sits at radius 34, outside the 26 px dial ring, and moves around it as the
        // azimuth changes.
        var northPos = P(0, 34);

        context.DrawText(
            north,
            new Point(
                northPos.X - north.Width / 2,
                northPos.Y - north.Height / 2));

            var (meters, caption) =
                NiceScale(viewMetersPerPixel, 140);

            // meters is positive only when viewMetersPerPixel is positive, which keeps the
            // division below safe. Before the first SetView the value is 0, so no bar is drawn.
            // With 3.7 m/px, 500 m gives a bar about 135 px wide.
            if (meters > 0)
            {
                var width = meters / viewMetersPerPixel;

                // The bar's right end is fixed at 96 px from the right edge, so it grows leftward
                // as the chosen length increases.
                var start =
                    new Point(
                        Bounds.Width - 96 - width,
                        Bounds.Height - 22);

                var layout =
                    MakeText(caption, textBrush, false);

                var box = new Rect(
                    start.X - 6,
                    start.Y - layout.Height - 4,
                    width + 12,
                    layout.Height + 14);

                context.DrawRectangle(
                    mapBrush,
                    new Pen(axisBrush),
                    box,
                    3,
                    3);

                var pen = new Pen(
                    textBrush,
                    1.4);

                context.DrawLine(
                    pen,
                    start,
                    new Point(
                        start.X + width,
                        start.Y));
                // The end ticks reach from 4 px above to 3 px below the bar, while the middle tick
                // rises only 3 px above it.
                context.DrawLine(
                    pen,
                    new Point(
                        start.X,
                        start.Y - 4),
                    new Point(
                        start.X,
                        start.Y + 3));
                context.DrawLine(
                    pen,
                    new Point(
                        start.X + width / 2,
                        start.Y - 3),
                    new Point(
                        start.X + width / 2,
                        start.Y));
                context.DrawLine(
                    pen,
                    new Point(
                        start.X + width,
                        start.Y - 4),
                    new Point(
                        start.X + width,
                        start.Y + 3));

                context.DrawText(
                    layout,
                    new Point(
                        start.X + width / 2 -
                        layout.Width / 2,
                        start.Y - layout.Height - 3));
            }
        }

    /// <summary>Текст шрифтом темы (Typeface.Default) размером 11, при bold — полужирный.</summary>
    private static FormattedText MakeText(string text, IBrush brush, bool bold)
    {
        // Layout uses the invariant culture, while the numbers inside the text are formatted
        // separately with FormatCulture.
        return new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            bold
                ? new Typeface(
                    Typeface.Default.FontFamily,
                    FontStyle.Normal,
                    FontWeight.SemiBold,
                    FontStretch.Normal)
                : Typeface.Default,
            11,
            brush);
    }

    /// <summary>
    /// Culture used for the numbers in MeasureText and NiceScale; its name is read once from
    /// cpk.iqh when the class is initialized.
    /// </summary>
    private readonly static CultureInfo FormatCulture = CultureInfo.GetCultureInfo(
        cpk.iqh.bR());

    private Point? ToScreen(
        double x,
        double y,
        double z)
    {
        // The result is null when Project is not set or when it returns null for the point.
        // Subtracting Origin before projecting keeps the values passed to Project as local
        // offsets. For example, with Exaggeration 2, a point 10 m above Origin.Z is passed with
        // z=20.
        var screen =
            Project?.Invoke(new Vec3(
                x - Origin.X,
                y - Origin.Y,
                (z - Origin.Z) * Exaggeration));

        return screen is { } s
            ? new Point(s.X, s.Y)
            : null;
    }

    /// <summary>Кисть по ключу ресурса активной темы или запасная, если ключа нет.</summary>
    private IBrush ThemeBrush(string key, IBrush fallback)
    {
        // Falls back when the key is missing or when the resource it finds is not a brush.
        return this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush
            ? brush
            : fallback;
    }

    /// <summary>
    /// Empty arrays rather than null let Render enumerate these lists before any setter has run.
    /// </summary>
    private IReadOnlyList<SceneLabel> labels =
        Array.Empty<SceneLabel>();

    private IReadOnlyList<(double X, double Y, double Z)> measurePoints =
        Array.Empty<(double X, double Y, double Z)>();
    private IReadOnlyList<(double X, double Y, double Z)> profileLine =
        Array.Empty<(double X, double Y, double Z)>();
    private double viewAzimuth;
    private double viewMetersPerPixel;
    private Func<Vec3, (double X, double Y)?>? project;
    private Func<double, double, double>? groundHeight;
    private (double X, double Y, double Z) origin;
    /// <summary>
    /// A default of 1 leaves heights unscaled until Exaggeration is set.
    /// </summary>
    private double exaggeration = 1;
    private bool showCompass = true;
}

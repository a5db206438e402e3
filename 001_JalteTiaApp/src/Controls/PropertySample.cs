/*
 * Draws a small preview of a property value, picked by the Kind of the PropertySampleInfo in Info:
 * a colour square or split marker, a six-slice colour wheel, or a horizontal line with a given
 * thickness or dash pattern. MeasureOverride asks for a box 13 pixels high whose width depends on
 * the kind. Render sends each kind to one drawing helper inside the arranged bounds. A new Info
 * re-measures and redraws the control, while Outline and the inherited foreground only redraw it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.ViewModels;
using JalteTia.Core.Colors;

namespace JalteTia.App.Controls;

// Desenha a prévia de um valor de propriedade que não é texto: a cor de uma
// layer ou de uma entidade, o pêso de linha e o tipo de linha.
public sealed class PropertySample : Control
{
    public const double SwatchSize = 13;
    public const double LineLength = 44;

    // Milímetros para pixels a 96 dpi.
    private const double PixelsPerMillimeter = 96 / 25.4;

    public static readonly StyledProperty<PropertySampleInfo?> InfoProperty =
        AvaloniaProperty.Register<PropertySample, PropertySampleInfo?>(nameof(Info));

    public static readonly StyledProperty<IBrush?> OutlineProperty =
        AvaloniaProperty.Register<PropertySample, IBrush?>(nameof(Outline));

    static PropertySample()
    {
        Visual.AffectsRender<PropertySample>(InfoProperty, OutlineProperty, TextElement.ForegroundProperty);
        Layoutable.AffectsMeasure<PropertySample>(InfoProperty);
    }

    public PropertySample()
    {
        // Pointer input passes through the sample to whatever lies under it.
        IsHitTestVisible = false;
        // Outline follows the theme resource, so the swatch border changes with the theme.
        Bind(OutlineProperty, this.GetResourceObservable("ThemeControlMidBrush"));
    }

    public PropertySampleInfo? Info { get => GetValue(InfoProperty); set => SetValue(InfoProperty, value); }
    public IBrush? Outline { get => GetValue(OutlineProperty); set => SetValue(OutlineProperty, value); }

    /// <summary>
    /// Rounds to whole pixels and keeps the result from 1 to 11: 0.25 mm gives 0.945, which becomes
    /// 1; 0.5 mm gives 1.89, which becomes 2; 3 mm gives 11.34, which is clamped to 11.
    /// </summary>
    public static double StrokePixels(double millimeters) =>
        Math.Clamp(Math.Round(millimeters * PixelsPerMillimeter), 1, 11);

    public static double WidthOf(PropertySampleKind kind) =>
        kind is PropertySampleKind.LineWeight or PropertySampleKind.LineType
            ? LineLength
            : SwatchSize;

    /// <summary>
    /// Line kinds ask for 44 by 13 pixels and colour kinds for 13 by 13; with no Info the control
    /// takes no space.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        Info is { } info ? new Size(WidthOf(info.Kind), SwatchSize) : default;

    public override void Render(DrawingContext context)
    {
        if (Info is not { } info)
        {
            return;
        }

        var bounds = new Rect(Bounds.Size);
        switch (info.Kind)
        {
            case PropertySampleKind.Color:
                DrawSwatch(context, info, bounds);
                break;
            case PropertySampleKind.ColorWheel:
                DrawWheel(context, bounds);
                break;
            case PropertySampleKind.LineWeight:
                DrawLine(context, bounds, StrokePixels(info.Millimeters), []);
                break;
            case PropertySampleKind.LineType:
                DrawLine(context, bounds, 1, info.Pattern);
                break;
        }
    }

    private void DrawSwatch(DrawingContext context, PropertySampleInfo info, Rect area)
    {
        // Moving in by half a pixel keeps the centred 1-pixel outline inside the bounds.
        var rect = area.Deflate(0.5);
        if (info.Split)
        {
            // O triângulo superior esquerdo é preto, o inferior direito é
            // branco: a marca de um valor de propriedade variável.
            context.FillRectangle(Brushes.White, rect);
            // The triangle through the top-left, top-right and bottom-left corners is painted
            // black over the white fill.
            var bottomRight = new StreamGeometry();
            using (var g = bottomRight.Open())
            {
                g.BeginFigure(rect.TopLeft, isFilled: true);
                g.LineTo(rect.TopRight);
                g.LineTo(rect.BottomLeft);
                g.EndFigure(isClosed: true);
            }
            context.DrawGeometry(Brushes.Black, null, bottomRight);
        }
        else
        {
            context.FillRectangle(new SolidColorBrush(info.Fill), rect);
        }

        if (Outline is { } outline)
        {
            context.DrawRectangle(null, new Pen(outline), rect);
        }
    }

    private static void DrawWheel(DrawingContext context, Rect area)
    {
        var center = area.Center;
        // The half-pixel margin keeps the anti-aliased arc edge inside the bounds.
        double radius = Math.Min(area.Width, area.Height) / 2 - 0.5;
        for (int slice = 0; slice < 6; slice++)
        {
            // Angles start at -90 degrees, the top in screen coordinates, and each slice spans 60
            // degrees clockwise; slice 0 runs from -90 to -30 degrees.
            double first = (-90 + slice * 60) * Math.PI / 180;
            double second = (-90 + (slice + 1) * 60) * Math.PI / 180;
            var fan = new StreamGeometry();
            using (var g = fan.Open())
            {
                g.BeginFigure(center, isFilled: true);
                g.LineTo(new Point(center.X + (radius * Math.Cos(first)), center.Y + (radius * Math.Sin(first))));
                g.ArcTo(
                    new Point(center.X + (radius * Math.Cos(second)), center.Y + (radius * Math.Sin(second))),
                    new Size(radius, radius),
                    rotationAngle: 0,
                    isLargeArc: false,
                    SweepDirection.Clockwise);
                g.EndFigure(isClosed: true);
            }

            // Slices 0 to 5 take palette indexes 1 to 6.
            var swatch = AciPalette.ToRgb(slice + 1);
            context.DrawGeometry(new SolidColorBrush(Color.FromRgb(swatch.R, swatch.G, swatch.B)), null, fan);
        }
    }

    private void DrawLine(
        DrawingContext context,
        Rect area,
        double height,
        IReadOnlyList<double> pattern)
    {
        var brush = TextElement.GetForeground(this) ?? Brushes.Gray;
        // Centres the stroke on a whole pixel: a height of 13 with a 2-pixel stroke gives 5.5,
        // floored to 5.
        double y = Math.Floor((area.Height - height) / 2);
        // Tipo sem traço sai como linha contínua.
        double total = pattern.Sum(Math.Abs);
        if (pattern.Count == 0 || total <= 0)
        {
            context.FillRectangle(brush, new Rect(0, y, area.Width, height));
            return;
        }

        // Oito pixels por elemento do padrão, entre 16 e 40.
        double scale = Math.Clamp(pattern.Count * 8, 16, 40) / total;
        double x = 0;
        while (x < area.Width)
        {
            foreach (double entry in pattern)
            {
                double length = Math.Abs(entry) * scale;
                // Non-negative entries are drawn as dashes or dots, and negative entries are gaps.
                if (entry >= 0)
                {
                    // Um ponto sai com 1,5 pixel.
                    double width = Math.Max(length, 1.5);
                    // The pass runs past the right edge, so this check and the Min clip stop
                    // drawing outside the area.
                    if (x < area.Width)
                    {
                        context.FillRectangle(brush, new Rect(x, y, Math.Min(width, area.Width - x), height));
                    }
                }

                // A zero entry still moves on 1.5 pixels, so dots in a row sit side by side
                // instead of on top of each other.
                x += Math.Max(length, entry == 0 ? 1.5 : 0);
            }

            // Padrão que não avança encerra o laço.
            if (x <= 0)
            {
                break;
            }
        }
    }
}

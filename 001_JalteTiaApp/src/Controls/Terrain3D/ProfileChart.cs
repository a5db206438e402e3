/*
 * Draws an elevation profile as a chart, plotting each sample's chainage along X and its Z up Y,
 * and builds a one-line text summary of the same samples. Setting Samples or moving the pointer
 * stores new state and calls InvalidateVisual, and Render then redraws everything from _samples
 * and _hoverX. Render fills a ChartLayout with the scale values, which ToScreen uses to map data
 * to pixels. Chainage 0 sits at the left axis. The hover lookup expects chainages in ascending
 * order.
 */
namespace JalteTia.App.Controls.Terrain3D;

public sealed class ProfileChart : Avalonia.Controls.Control
{
    /// <summary>
    /// The margins leave room for the elevation labels on the left and the chainage labels below
    /// the plot area.
    /// </summary>
    private const double LeftMargin = 52;
    private const double RightMargin = 10;
    private const double TopMargin = 8;
    private const double BottomMargin = 18;

    /// <summary>
    /// Number formatting in the labels and in Summary uses this culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo ProfileCulture = System.Globalization.CultureInfo.GetCultureInfo(cpk.iqh.bR());

    /// <summary>
    /// A NaN Z marks a sample with no elevation: it is left out of statistics and leaves a gap in
    /// the drawn line.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<(double Chainage, double Z)> _samples = System.Array.Empty<(double, double)>();
    /// <summary>
    /// Holds the pointer X in control coordinates, or null once the pointer has left the control.
    /// </summary>
    private double? _hoverX;

    /// <summary>
    /// Profilo
    /// </summary>
    /// <value>Stored in ProfileChart._samples.</value>
    /// <remarks>Assigning this property sets the field and requests a redraw through InvalidateVisual.</remarks>
    public System.Collections.Generic.IReadOnlyList<(double Chainage, double Z)> Samples
    {
        get
        {
            return _samples;
        }
        set
        {
            _samples = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Riepilogo
    /// </summary>
    /// <value>A line describing chainage, minimum, maximum, start and end elevation and overall average slope computed across the profile samples.</value>
    /// <remarks>Only samples whose elevation is a number are included in the elevations and the slope; the chainage comes from the last sample. When there are fewer than two valid samples the empty-state text is returned.</remarks>
    public string Summary
    {
        get
        {
            var valid = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_samples, static s => !double.IsNaN(s.Z)));
            if(valid.Count < 2)
            {
                return cpk.iqh.asQ();
            }

            var chainage = _samples[_samples.Count - 1].Chainage;
            // This is the percent grade from the first to the last valid sample. For example, Z
            // 100 at chainage 0 and Z 110 at chainage 200 gives 10 / 200 * 100 = 5. The Max floor
            // stops a division by zero when both samples share a chainage.
            var slope = (valid[valid.Count - 1].Z - valid[0].Z) / System.Math.Max(valid[valid.Count - 1].Chainage - valid[0].Chainage, 1e-09) * 100;
            var culture = ProfileCulture;
            // The two numbers are only capacity hints: 73 literal characters and 6 formatted
            // values.
            var handler = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(73, 6, culture);
            handler.AppendLiteral(cpk.iqh.asq());
            handler.AppendFormatted(chainage, cpk.iqh.aJa());
            handler.AppendLiteral(cpk.iqh.asR());
            handler.AppendFormatted(System.Linq.Enumerable.Min(valid, static s => s.Z), cpk.iqh.Re());
            handler.AppendLiteral(cpk.iqh.asr());
            handler.AppendFormatted(System.Linq.Enumerable.Max(valid, static s => s.Z), cpk.iqh.Re());
            handler.AppendLiteral(cpk.iqh.asS());
            handler.AppendFormatted(valid[0].Z, cpk.iqh.Re());
            handler.AppendLiteral(cpk.iqh.ass());
            handler.AppendFormatted(valid[valid.Count - 1].Z, cpk.iqh.Re());
            handler.AppendLiteral(cpk.iqh.asT());
            handler.AppendFormatted(slope, cpk.iqh.aso());
            handler.AppendLiteral(cpk.iqh.ast());
            return string.Create(culture, ref handler);
        }
    }

    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        _hoverX = e.GetPosition(this).X;
        InvalidateVisual();
    }

    protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _hoverX = null;
        InvalidateVisual();
    }

    private Avalonia.Media.IBrush ResolveBrush(string key, Avalonia.Media.IBrush fallback)
    {
        // The resource is looked up for the current theme variant, and the fallback is used if the
        // key is missing or does not hold a brush.
        return Avalonia.Controls.ResourceNodeExtensions.TryFindResource(this, key, ActualThemeVariant, out var resource) && resource is Avalonia.Media.IBrush brush ? brush : fallback;
    }

    public override void Render(Avalonia.Media.DrawingContext context)
    {
        var background = ResolveBrush(cpk.iqh.aAp(), Avalonia.Media.Brushes.Black);
        var foreground = ResolveBrush(cpk.iqh.aeY(), Avalonia.Media.Brushes.White);
        // If no muted brush is defined, muted text is drawn with the foreground brush.
        var muted = ResolveBrush(cpk.iqh.rS(), foreground);
        var accent = ResolveBrush(cpk.iqh.rd(), Avalonia.Media.Brushes.DodgerBlue);
        var border = ResolveBrush(cpk.iqh.rD(), Avalonia.Media.Brushes.Gray);
        // The frame is drawn before the early return, so an empty or invalid profile still shows
        // its background.
        context.DrawRectangle(background, new Avalonia.Media.Pen(border, 1), new Avalonia.Rect(Bounds.Size), 3, 3);
        var valid = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_samples, static s => !double.IsNaN(s.Z)));
        if(valid.Count < 2)
        {
            return;
        }

        var layout = new ChartLayout();
        // Flooring both plot sizes at 1 keeps the scale divisions in ToScreen and the hover
        // mapping finite when the control is very small.
        layout.PlotWidth = System.Math.Max(Bounds.Width - LeftMargin - RightMargin, 1);
        layout.PlotHeight = System.Math.Max(Bounds.Height - TopMargin - BottomMargin, 1);
        layout.MaxChainage = System.Math.Max(_samples[_samples.Count - 1].Chainage, 1e-09);
        var minZ = System.Linq.Enumerable.Min(valid, static s => s.Z);
        layout.MaxZ = System.Linq.Enumerable.Max(valid, static s => s.Z);
        // The floor keeps a flat profile finite: every point then has MaxZ - Z = 0 and is drawn
        // along the top edge.
        layout.ZRange = System.Math.Max(layout.MaxZ - minZ, 1e-06);
        var axisPen = new Avalonia.Media.Pen(border, 1);
        context.DrawLine(axisPen, new Avalonia.Point(LeftMargin, TopMargin), new Avalonia.Point(LeftMargin, TopMargin + layout.PlotHeight));
        context.DrawLine(axisPen, new Avalonia.Point(LeftMargin, TopMargin + layout.PlotHeight), new Avalonia.Point(LeftMargin + layout.PlotWidth, TopMargin + layout.PlotHeight));
        var maxLabel = CreateText(layout.MaxZ.ToString(cpk.iqh.aJa(), ProfileCulture), muted);
        var minLabel = CreateText(minZ.ToString(cpk.iqh.aJa(), ProfileCulture), muted);
        // Each label is right-aligned 4 pixels left of the vertical axis.
        context.DrawText(maxLabel, new Avalonia.Point(LeftMargin - maxLabel.Width - 4, 6));
        context.DrawText(minLabel, new Avalonia.Point(LeftMargin - minLabel.Width - 4, TopMargin + layout.PlotHeight - minLabel.Height + 2));
        var lengthLabel = CreateText(layout.MaxChainage.ToString(cpk.iqh.Fq(), ProfileCulture) + cpk.iqh.RX(), muted);
        context.DrawText(lengthLabel, new Avalonia.Point(LeftMargin + layout.PlotWidth - lengthLabel.Width, TopMargin + layout.PlotHeight + 2));
        context.DrawText(CreateText(cpk.iqh.K(), muted), new Avalonia.Point(LeftMargin, TopMargin + layout.PlotHeight + 2));
        var profilePen = new Avalonia.Media.Pen(accent, 1.6);
        // A segment is drawn only when both of its ends have an elevation, so NaN samples break
        // the line into pieces.
        for(var index = 0; index + 1 < _samples.Count; index++)
        {
            if(!double.IsNaN(_samples[index].Z) && !double.IsNaN(_samples[index + 1].Z))
            {
                context.DrawLine(profilePen, ToScreen(_samples[index], ref layout), ToScreen(_samples[index + 1], ref layout));
            }
        }

        var hoverX = _hoverX;
        if(hoverX.HasValue)
        {
            var pointerX = hoverX.GetValueOrDefault();
            if(pointerX >= LeftMargin && pointerX <= LeftMargin + layout.PlotWidth)
            {
                // This inverts the X mapping in ToScreen. For example, with PlotWidth 200 and
                // MaxChainage 1000, pointer X 152 gives (152 - 52) / 200 * 1000 = 500.
                var chainage = (pointerX - LeftMargin) / layout.PlotWidth * layout.MaxChainage;
                int segment;
                // The scan stops at the last segment, so segment + 1 is always a valid index.
                // Count is at least 2 here, because valid held at least two samples.
                for(segment = 0; segment + 2 < _samples.Count && _samples[segment + 1].Chainage < chainage; segment++)
                {
                }

                var start = _samples[segment];
                var end = _samples[segment + 1];
                // No marker is drawn when either end of the segment under the pointer has no
                // elevation.
                if(!double.IsNaN(start.Z) && !double.IsNaN(end.Z))
                {
                    var ratio = (chainage - start.Chainage) / System.Math.Max(end.Chainage - start.Chainage, 1e-09);
                    // Clamping the ratio keeps the elevation between the segment's endpoints. For
                    // example, with ends (400, 120) and (600, 140), chainage 500 gives ratio 0.5
                    // and elevation 130.
                    var elevation = start.Z + (end.Z - start.Z) * System.Math.Clamp(ratio, 0, 1);
                    var point = ToScreen((chainage, elevation), ref layout);
                    context.DrawLine(new Avalonia.Media.Pen(muted, 1, new Avalonia.Media.DashStyle([2d, 2d], 0)), new Avalonia.Point(point.X, TopMargin), new Avalonia.Point(point.X, TopMargin + layout.PlotHeight));
                    context.DrawEllipse(accent, null, point, 3, 3);
                    var culture = ProfileCulture;
                    var handler = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(10, 2, culture);
                    handler.AppendFormatted(chainage, cpk.iqh.aJa());
                    handler.AppendLiteral(cpk.iqh.asU());
                    handler.AppendFormatted(elevation, cpk.iqh.Re());
                    var hoverLabel = CreateText(string.Create(culture, ref handler), foreground);
                    // The label is moved left when needed so it never runs past the right edge of
                    // the plot.
                    context.DrawText(hoverLabel, new Avalonia.Point(System.Math.Min(point.X + 6, LeftMargin + layout.PlotWidth - hoverLabel.Width), TopMargin));
                }
            }
        }
    }

    internal static Avalonia.Media.FormattedText CreateText(string text, Avalonia.Media.IBrush brush)
    {
        // Every label uses the default typeface at size 10. Culture here only affects text
        // shaping, because numbers are formatted before this call.
        return new Avalonia.Media.FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, Avalonia.Media.FlowDirection.LeftToRight, Avalonia.Media.Typeface.Default, 10, brush);
    }

    private static Avalonia.Point ToScreen((double Chainage, double Z) sample, ref ChartLayout layout)
    {
        // Y is inverted, so MaxZ maps to TopMargin and lower elevations move down by the fraction
        // of ZRange they sit below it.
        return new Avalonia.Point(LeftMargin + sample.Chainage / layout.MaxChainage * layout.PlotWidth, TopMargin + (layout.MaxZ - sample.Z) / layout.ZRange * layout.PlotHeight);
    }

    /// <summary>
    /// Auto layout lets the runtime order the fields, and the struct is passed by ref so it is not
    /// copied on every ToScreen call.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct ChartLayout
    {
        public double MaxChainage;
        public double PlotWidth;
        public double MaxZ;
        public double ZRange;
        public double PlotHeight;
    }
}

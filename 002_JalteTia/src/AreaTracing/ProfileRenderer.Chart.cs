using SkiaSharp;
using JalteTia.Core.Terrain;

namespace AreaTracing;

internal static partial class ProfileRenderer
{
    /// <summary>
    /// Draws the ground profiles one panel under another, each named above its panel, with the
    /// stations marked every <paramref name="interval"/> when <paramref name="showLabels"/> is set,
    /// the caption on top and the legend at the foot. <paramref name="margin"/> is the border
    /// around the chart, <paramref name="offset"/> the gap between panels, and a positive
    /// <paramref name="mode"/> keeps that vertical exaggeration (metres of rise per station metre).
    /// </summary>
    private static void DrawProfileChart(SKCanvas canvas, float width, float height,
        IReadOnlyList<(string Label, IReadOnlyList<ProfileSample> Samples)> profiles, double interval, bool showLabels,
        double margin, double offset, int mode, string caption)
    {
        var ink = new SKColor(0x20, 0x20, 0x20);
        var dim = new SKColor(0x70, 0x70, 0x70);
        var m = (float)Math.Max(0, margin);
        var top = m;
        if (caption.Length > 0)
        {
            DrawText(canvas, caption, m, top + 10, ink, 11f);
            top += 18;
        }
        var shown = profiles
            .Select(p => (p.Label, Ground: (IReadOnlyList<(double X, double Z)>)[.. p.Samples.Where(s => double.IsFinite(s.Z)).Select(s => (s.Station, s.Z))]))
            .Where(p => p.Ground.Count >= 2)
            .ToList();
        var bottom = height - m - 16;
        if (shown.Count == 0 || bottom <= top) return;

        var gap = (float)Math.Max(0, offset);
        var panelHeight = (bottom - top - gap * (shown.Count - 1)) / shown.Count - 28;
        if (panelHeight < 8) return;
        var y = top;
        foreach (var (label, ground) in shown)
        {
            DrawText(canvas, label, m, y + 10, ink, 10.5f);
            var panel = new SKRect(m + 40, y + 16, width - m, y + 16 + panelHeight);
            var (toX, _) = DrawSectionPanel(canvas, panel, ground, null, ink, dim, metresPerStation: mode > 0 ? mode : 0);
            if (showLabels && interval > 0)
            {
                var first = ground.Min(p => p.X);
                var last = ground.Max(p => p.X);
                // At most 200 marks, so a tiny interval over a long line cannot stall the drawing.
                var step = Math.Max(interval, (last - first) / 200);
                for (var station = Math.Ceiling(first / step) * step; station <= last; station += step)
                    DrawText(canvas, station.ToString("0.##", Culture), toX(station), panel.Bottom + 11, dim, 9f, SKTextAlign.Center);
            }
            y += panelHeight + 28 + gap;
        }
        DrawLegend(canvas, m, height - m - 6, ink, false);
    }
}

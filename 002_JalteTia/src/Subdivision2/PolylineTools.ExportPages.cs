using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Model;
using SkiaSharp;
using Polyline = JalteTia.Core.Entities.Polyline;

namespace Subdivision2;

internal static partial class PolylineTools
{
    /// <summary>
    /// A PNG thumbnail of each paper page's polylines, keyed by the page name trimmed and
    /// upper-cased (the form plan alternative ids take). Pages without polylines are left out.
    /// </summary>
    internal static Dictionary<string, byte[]> ExportPages(Document document)
    {
        const float width = 320, height = 240, margin = 8;
        var pages = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var layout in document.OrderedLayouts.Where(l => l.Name != Layout.ModelName))
        {
            var lines = layout.Block.Entities.OfType<Polyline>().Where(p => p.Vertices.Count >= 2).ToList();
            if (lines.Count == 0)
                continue;
            var points = lines.SelectMany(p => p.Vertices.Select(v => v.Location)).ToList();
            double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            double scale = Math.Min((width - 2 * margin) / Math.Max(maxX - minX, 1e-9), (height - 2 * margin) / Math.Max(maxY - minY, 1e-9));
            pages[layout.Name.Trim().ToUpperInvariant()] = ReurbPlans.Png(new SKSize(width, height), 1f, canvas =>
            {
                using var paint = new SKPaint { Color = SKColors.Black, IsStroke = true, StrokeWidth = 1, IsAntialias = true };
                foreach (var line in lines)
                {
                    using var path = new SKPath();
                    // Y is flipped: drawing Y grows upwards, the picture's downwards.
                    path.AddPoly(line.Vertices.Select(v => new SKPoint(
                        margin + (float)((v.Location.X - minX) * scale),
                        height - margin - (float)((v.Location.Y - minY) * scale))).ToArray(), line.IsClosed);
                    canvas.DrawPath(path, paint);
                }
            });
        }
        return pages;
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using JalteTia.Core.Geometry;

namespace JalteTia.App.Controls;

/// <summary>
/// A hatch gallery tile: the pattern's line segments (in the unit square, see
/// <c>HatchSwatch.Segments</c>) drawn over the tile; a pattern without lines (solid, gradient) fills it.
/// </summary>
public sealed class HatchSwatchView : Control
{
    private static readonly IPen LinePen = new Pen(Brushes.Gray, 1);

    private readonly IReadOnlyList<(Vector3d A, Vector3d B)> _segments;

    public HatchSwatchView(string pattern, IReadOnlyList<(Vector3d A, Vector3d B)> segments)
    {
        Pattern = pattern;
        _segments = segments;
    }

    /// <summary>The pattern the tile shows.</summary>
    public string Pattern { get; }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        if (_segments.Count == 0)
        {
            context.FillRectangle(Brushes.Gray, new Rect(size));
            return;
        }
        using (context.PushClip(new Rect(size)))
        {
            // The unit square's y runs up; the tile's runs down.
            foreach (var (a, b) in _segments)
            {
                context.DrawLine(LinePen,
                    new Point(a.X * size.Width, (1 - a.Y) * size.Height),
                    new Point(b.X * size.Width, (1 - b.Y) * size.Height));
            }
        }
    }
}

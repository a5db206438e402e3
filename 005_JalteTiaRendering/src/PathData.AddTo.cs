/*
 * Replays a PathData into an SKPath with every point shifted by a fixed offset. It emits one open
 * polyline when there is no verb array, and otherwise goes verb by verb through FlatWalk.
 */
using SkiaSharp;

namespace JalteTia.Rendering;

public sealed partial class PathData
{
    /// <summary>
    /// Appends this path's contours to <paramref name="target"/>, shifted by
    /// (<paramref name="dx"/>, <paramref name="dy"/>). A path without verbs is one open polyline.
    /// </summary>
    private void AddTo(SKPath target, float dx, float dy)
    {
        if (vc == 0) return;
        var offset = new SKPoint(dx, dy);
        // Without verbs, every point after the first is joined by a line and nothing is closed.
        if (verbs == null)
        {
            target.MoveTo(this[0] + offset);
            for (int i = 1; i < vc; i++) target.LineTo(this[i] + offset);
            return;
        }

        FlatWalk walk = new(this);
        Span<SKPoint> p = stackalloc SKPoint[4];
        // Conic weights pass through unchanged, since a translation does not alter them.
        for (byte verb; (verb = walk.Next(p, out float weight)) != FlatWalk.Done;)
        {
            switch (verb)
            {
                case MoveVerb: target.MoveTo(p[0] + offset); break;
                case LineVerb: target.LineTo(p[1] + offset); break;
                case QuadVerb: target.QuadTo(p[1] + offset, p[2] + offset); break;
                case ConicVerb: target.ConicTo(p[1] + offset, p[2] + offset, weight); break;
                case CubicVerb: target.CubicTo(p[1] + offset, p[2] + offset, p[3] + offset); break;
                case CloseVerb: target.Close(); break;
            }
        }
    }
}

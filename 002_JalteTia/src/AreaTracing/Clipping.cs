/*
 * Defines drawable elements (polylines, filled polygons and text labels) that each carry a list of
 * clip regions and expose a reference point. Polylines and polygons take that point from the
 * centre of their bounding box via GetBoundsCenter, while labels use their anchor.
 */
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace AreaTracing
{
    internal sealed record ClipRegion(List<List<SKPoint>> Loops, SKRect Bounds);

    internal abstract record ClippedElement(IReadOnlyList<ClipRegion> Clips)
    {
        public abstract SKPoint Reference { get; }
    }

    internal sealed record Polyline2(List<SKPoint> Points, bool Closed, float Width, SKColor Color,
        IReadOnlyList<ClipRegion> Clips)
        : ClippedElement(Clips)
    {
        /// <summary>
        /// Averages the smallest and largest X and Y, so (0,0), (4,2), (1,3) gives (2, 1.5). The
        /// list must be non-empty, since Min and Max throw on an empty sequence.
        /// </summary>
        internal static SKPoint GetBoundsCenter(IReadOnlyList<SKPoint> source)
        {
            float left = source.Min(p => p.X);
            float bottom = source.Min(p => p.Y);
            float right = source.Max(p => p.X);
            float top = source.Max(p => p.Y);

            return new SKPoint((left + right) / 2.0f, (bottom + top) / 2.0f);
        }

        public override SKPoint Reference => GetBoundsCenter(Points);
    }

    internal sealed record FilledPolygon(List<List<SKPoint>> Loops, SKColor Color, IReadOnlyList<ClipRegion> Clips) 
        : ClippedElement(Clips)
    {
        public override SKPoint Reference
        {
            get
            {
                // Flattens every loop, inner ones included, into one list, so the centre is that
                // of the box around all loops together.
                var loops = new List<SKPoint>();
                loops.AddRange(Loops.SelectMany(l => l));
                return Polyline2.GetBoundsCenter(loops);
            }
        }
    }

    internal sealed record TextLabel(string Value, SKPoint Anchor, float Size, float Angle,
        bool Bold, bool Italic, SKColor Color, IReadOnlyList<ClipRegion> Clips) 
        : ClippedElement(Clips)
    {
        public override SKPoint Reference => Anchor;
    }
}

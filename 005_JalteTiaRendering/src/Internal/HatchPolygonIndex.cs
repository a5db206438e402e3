using SkiaSharp;
using JalteTia.Rendering;

namespace B;

/// <summary>Boundary helpers of filled areas.</summary>
internal static class Hatch
{
    /// <summary>
    /// Edges of a large boundary, flattened at a tolerance and bucketed into horizontal bands,
    /// so a containment or distance test visits only the edges of one band.
    /// </summary>
    internal sealed class PolygonIndex
    {
        private PolygonIndex(int sourcePointCount, float tolerance, float minY, float bandHeight, List<(SKPoint A, SKPoint B)>[] bands)
        {
            SourcePointCount = sourcePointCount;
            Tolerance = tolerance;
            MinY = minY;
            BandHeight = bandHeight;
            Bands = bands;
        }

        /// <summary>Point count of the stroke the index was built from.</summary>
        public int SourcePointCount { get; }
        public float Tolerance { get; }
        internal float MinY { get; }
        internal float BandHeight { get; }
        internal List<(SKPoint A, SKPoint B)>[] Bands { get; }

        public static PolygonIndex Create(PathData boundary, float tolerance)
        {
            var contours = boundary.Flatten(0, tolerance);
            float minY = float.MaxValue, maxY = float.MinValue;
            int edges = 0;
            foreach (var contour in contours)
                foreach (var p in contour)
                {
                    minY = Math.Min(minY, p.Y);
                    maxY = Math.Max(maxY, p.Y);
                    edges++;
                }
            // About eight edges per band on average.
            int count = Math.Clamp(edges / 8, 1, 4096);
            float height = Math.Max((maxY - minY) / count, 1e-6f);
            var bands = new List<(SKPoint, SKPoint)>[count];
            for (int i = 0; i < count; i++) bands[i] = new();
            foreach (var contour in contours)
                for (int i = 0; i < contour.Count; i++)
                {
                    var a = contour[i];
                    var b = contour[(i + 1) % contour.Count];
                    int first = Math.Clamp((int)((Math.Min(a.Y, b.Y) - minY) / height), 0, count - 1);
                    int last = Math.Clamp((int)((Math.Max(a.Y, b.Y) - minY) / height), 0, count - 1);
                    for (int band = first; band <= last; band++) bands[band].Add((a, b));
                }
            return new PolygonIndex(boundary.PointCount, tolerance, minY, height, bands);
        }
    }
}

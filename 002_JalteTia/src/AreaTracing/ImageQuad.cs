/*
 * Holds image bytes, pixel size, three corner points and clip regions, which are passed to the
 * ClippedElement base.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace AreaTracing
{
    internal sealed record ImageQuad(
        byte[] Bytes,
        int PixelWidth,
        int PixelHeight,
        SKPoint TopLeft,
        SKPoint TopRight,
        SKPoint BottomLeft,
        IReadOnlyList<ClipRegion> Clips) : ClippedElement(Clips)
    {
        /// <summary>
        /// Midpoint of the TopRight–BottomLeft diagonal, ignoring TopLeft; for example, corners
        /// (10,0) and (0,6) give (5,3).
        /// </summary>
        public override SKPoint Reference => new SKPoint(
            (TopRight.X + BottomLeft.X) / 2f,
            (TopRight.Y + BottomLeft.Y) / 2f);
    }
}

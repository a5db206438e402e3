/*
 * Holds the grid settings record and a mutable grid result: colors per column and row index,
 * colored line segments, two optional tint triples and a clip rectangle. The constructor sizes the
 * arrays and sets the clip to the whole area. Callers then fill and read everything through the
 * properties.
 */
using System.Collections.Generic;
using SkiaSharp;
using JalteTia.Core.Geometry;

namespace JalteTia.Rendering
{
    public sealed record GridSpec(
        double SpacingX, double SpacingY, int Major,
        double BaseX = 0d, double BaseY = 0d, double Angle = 0d,
        bool Adaptive = true, bool Subdivide = false,
        Rect2d? Limits = null, bool Isometric = false);

    /// <summary>Value of the grid geometry: endpoint lines, both-axis colors
    /// per pixel index, selection tints and the clip rectangle.</summary>

    public sealed class GridRaster
    {
        readonly int width;
        readonly int height;
        readonly SKColor[] columns;
        readonly SKColor[] rows;
        (int, int, int)? tintedColumn;
        (int, int, int)? tintedRow;
        readonly List<(float, float, float, float, SKColor)> lines;
        int left;
        int top;
        int right;
        int bottom;

        public GridRaster(int width, int height)
        {
            this.width = width;
            this.height = height;
            // Each array holds one color per index from 0 to the size inclusive, so a width of 100
            // gives 101 column entries. A size below -1 throws on allocation.
            columns = new SKColor[width + 1];
            rows = new SKColor[height + 1];
            lines = new List<(float, float, float, float, SKColor)>();
            // The clip starts as the whole raster, with left and top left at their default of
            // zero.
            right = width;
            bottom = height;
        }

        public int Width => width;
        public int Height => height;
        /// <summary>
        /// These return the arrays and list themselves, so callers write colors and lines in place
        /// and never work on copies.
        /// </summary>
        public SKColor[] Columns => columns;
        public SKColor[] Rows => rows;
        public (int, int, int)? TintedColumn { get => tintedColumn; set => tintedColumn = value; }
        public (int, int, int)? TintedRow { get => tintedRow; set => tintedRow = value; }
        public List<(float, float, float, float, SKColor)> Lines => lines;
        public int Left { get => left; set => left = value; }
        public int Top { get => top; set => top = value; }
        public int Right { get => right; set => right = value; }
        public int Bottom { get => bottom; set => bottom = value; }
    }
}

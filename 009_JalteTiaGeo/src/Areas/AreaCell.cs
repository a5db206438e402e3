using System;
using System.Collections.Generic;

namespace JalteTia.Geo.Areas
{
    /// <summary>
    /// One vector-area query tile: a place of the Web Mercator grid.
    /// </summary>
    /// <param name="Zoom">The zoom level, between <see cref="MinZ"/> and <see cref="MaxZ"/>.</param>
    /// <param name="Column">The horizontal place of the grid.</param>
    /// <param name="Row">The vertical place of the grid.</param>
    /// <threadsafety static="true" instance="true"/>
    public readonly record struct AreaCell(int Zoom, int Column, int Row)
    {
        /// <summary>The lowest zoom a cell is read at.</summary>
        public const int MinZ = 10;

        /// <summary>The highest zoom a cell is read at.</summary>
        public const int MaxZ = 16;

        /// <summary>The tile size, in pixels.</summary>
        private const double Span = 256d;

        /// <summary>The zoom of the cells for a view, two zooms behind it.</summary>
        /// <param name="viewZoom">The map's zoom level.</param>
        /// <returns>The zoom the cell is read at, between <see cref="MinZ"/> and <see cref="MaxZ"/>.</returns>
        public static int ZoomFor(int viewZoom) => Math.Clamp(viewZoom - 2, MinZ, MaxZ);

        /// <summary>The zoom level.</summary>
        public int Zoom { get; init; } = Zoom;

        /// <summary>The horizontal place of the grid.</summary>
        public int Column { get; init; } = Column;

        /// <summary>The vertical place of the grid.</summary>
        public int Row { get; init; } = Row;

        /// <summary>The edges of the cell, in degrees.</summary>
        public GeoBox Box
        {
            // The top-left pixel gives the north-west corner and the next cell's top-left the
            // south-east one, so neighbouring cells share edges.
            get
            {
                (double north, double west) = WebMercator.FromPixel(Column * Span, Row * Span, Zoom);
                (double south, double east) = WebMercator.FromPixel((Column + 1) * Span, (Row + 1) * Span, Zoom);
                return new GeoBox(west, south, east, north);
            }
        }

        /// <summary>Every cell a view touches, at the zoom <see cref="ZoomFor"/> picks.</summary>
        /// <remarks>Row by row from the north-west cell.</remarks>
        /// <param name="view">The view, in degrees.</param>
        /// <param name="viewZoom">The map's zoom level.</param>
        public static IReadOnlyList<AreaCell> Covering(GeoBox view, int viewZoom)
        {
            // Cells are read two zooms coarser than the view, clamped: view zoom 14 gives cells at
            // 12, view zoom 5 gives 10.
            int z = ZoomFor(viewZoom);
            (double px, double py) = WebMercator.ToPixel(view.North, view.West, z);
            (double qx, double qy) = WebMercator.ToPixel(view.South, view.East, z);

            // A view that ends exactly on a cell border must not take in the next cell,
            // so a tiny amount comes off the far edge first.
            const double inch = 1e-9;
            // Number of cells along each axis at zoom z: 1024 at zoom 10.
            int floor = 1 << z;
            List<AreaCell> all = [];
            // Rows and columns are clamped to the grid, so a view past the edge of the world
            // yields only the cells that exist, and a view wholly outside yields none.
            for (int y = Math.Max((int)Math.Floor(py / Span), 0); y <= Math.Min((int)Math.Floor((qy - inch) / Span), floor - 1); y++)
                for (int x = Math.Max((int)Math.Floor(px / Span), 0); x <= Math.Min((int)Math.Floor((qx - inch) / Span), floor - 1); x++)
                    all.Add(new AreaCell(z, x, y));
            return all;
        }

        /// <summary>
        /// The widest span, in degrees of longitude, a query should cover.
        /// </summary>
        /// <param name="minZoom">The zoom whose world size sets the span.</param>
        public static double MaxSpanDegrees(int minZoom = 12) =>
            360d * (Span * 4d) / WebMercator.WorldSize(minZoom);

        /// <summary>The parent on the coarser grid, or <c>null</c> at <see cref="MinZ"/>.</summary>
        public AreaCell? Parent =>
            Zoom <= MinZ ? null : new AreaCell(Zoom - 1, Column >> 1, Row >> 1);
    }
}

using System;
using System.Collections.Generic;
using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Drafting;

/// <summary>
/// XY-only bounds index for bulk OSNAP construction. Normal entities are put
/// in a fixed-cell grid sized from the actual entity count. Entities that
/// would cover too many cells go to a short linear list instead.
/// </summary>
internal sealed class SnapBoundsIndex
{
    // An entity spanning more cells than this is kept on the large list
    // instead of being registered in every cell it covers.
    private const int MaxCellsPerEntity = 64;
    // Upper bound on the number of grid columns and of grid rows.
    private const int MaxGridCells = 4096;

    private readonly double minX, minY, maxX, maxY, cellSize;
    private readonly int columns, rows;
    /// <summary>CSR: references of cell C start at cellStarts[C]; dense counts,
    /// so the per-query walk is two array reads and a sequential scan.</summary>
    private readonly int[] cellStarts;
    private readonly int[] cellRefs;
    private readonly int[] largeIds;
    private readonly Rect2d[] bounds;

    public SnapBoundsIndex(IReadOnlyList<OsnapEngine.SnapShape> entities)
    {
        bounds = new Rect2d[entities.Count];
        double loX = double.MaxValue, loY = double.MaxValue;
        double hiX = double.MinValue, hiY = double.MinValue;

        for (int i = 0; i < entities.Count; i++)
        {
            var r = BoundsOf(entities[i]);
            bounds[i] = r;
            loX = Math.Min(loX, r.MinX);
            loY = Math.Min(loY, r.MinY);
            hiX = Math.Max(hiX, r.MaxX);
            hiY = Math.Max(hiY, r.MaxY);
        }

        if (entities.Count == 0)
            loX = loY = hiX = hiY = 0;
        minX = loX; minY = loY; maxX = hiX; maxY = hiY;

        double width = hiX - loX;
        double height = hiY - loY;
        // About two entities per cell, spread two-dimensionally. The grid is
        // only offsets and some count arrays; no CAD geometry is stored per cell.
        int targetCells = Math.Max(entities.Count / 2, 1);
        // Example: 100 entities over 1000 × 500 give 50 target cells and size 100, so the grid has
        // 11 columns and 6 rows.
        double size = Math.Sqrt(width * height / targetCells);
        // A zero-area extent, such as collinear entities, falls back to a one-dimensional split.
        if (size <= 0 || double.IsNaN(size) || double.IsInfinity(size))
            size = Math.Max(width, height) / targetCells;
        // If every entity sits at one point, the width and height are zero and a unit cell is
        // used.
        if (size <= 0 || double.IsNaN(size) || double.IsInfinity(size))
            size = 1;

        // This keeps the columns and rows within MaxGridCells; the clamps below only guard
        // rounding.
        size = Math.Max(size, Math.Max(width, height) / MaxGridCells);
        cellSize = size;
        columns = Math.Clamp((int)(width / size) + 1, 1, MaxGridCells);
        rows = Math.Clamp((int)(height / size) + 1, 1, MaxGridCells);

        // The extra slot lets a cell's references end at cellStarts[cell + 1].
        var starts = new int[columns * rows + 1];
        var large = new List<int>();
        var isLarge = new bool[entities.Count];

        // Count pass over only the normal entities.
        for (int i = 0; i < bounds.Length; i++)
        {
            CellRange(bounds[i], out int col0, out int row0, out int col1, out int row1);
            // The count is a long so a wide range cannot overflow before it is compared.
            long cellCount = (long)(col1 - col0 + 1) * (row1 - row0 + 1);

            if (cellCount > MaxCellsPerEntity)
            {
                large.Add(i);
                isLarge[i] = true;
                continue;
            }

            for (int row = row0; row <= row1; row++)
                for (int col = col0; col <= col1; col++)
                    starts[row * columns + col + 1]++;
        }

        largeIds = large.ToArray();

        // After the prefix sum, starts[^1] is the total number of references.
        for (int i = 1; i < starts.Length; i++) starts[i] += starts[i - 1];
        cellStarts = starts;
        cellRefs = new int[starts[^1]];

        // This pass must repeat the count pass's CellRange and large test exactly, so every
        // reserved slot is filled once.
        var filled = new int[columns * rows];
        for (int i = 0; i < bounds.Length; i++)
        {
            if (isLarge[i]) continue;
            CellRange(bounds[i], out int col0, out int row0, out int col1, out int row1);
            for (int row = row0; row <= row1; row++)
                for (int col = col0; col <= col1; col++)
                {
                    int cell = row * columns + col;
                    cellRefs[cellStarts[cell] + filled[cell]++] = i;
                }
        }
    }

    public void Query(Rect2d b, List<int> c)
    {
        // An empty index or a query entirely outside the extent appends nothing.
        if (bounds.Length == 0 || b.MaxX < minX || b.MinX > maxX
                               || b.MaxY < minY || b.MinY > maxY)
            return;

        // Large entities are tested first; the common case has none.
        foreach (int i in largeIds)
            if (bounds[i].Intersects(b)) c.Add(i);

        CellRange(b, out int col0, out int row0, out int col1, out int row1);
        long rectCells = (long)(col1 - col0 + 1) * (row1 - row0 + 1);
        // This walk clears c, including the large hits just added, and then re-adds every match in
        // id order.
        if (rectCells >= bounds.Length)
        {
            // A query as large as a small index is a linear walk either way.
            c.Clear();
            for (int i = 0; i < bounds.Length; i++)
                if (bounds[i].Intersects(b)) c.Add(i);
            return;
        }

        for (int y = row0; y <= row1; y++)
        for (int x = col0; x <= col1; x++)
        {
            int cell = y * columns + x;
            for (int k = cellStarts[cell]; k < cellStarts[cell + 1]; k++)
            {
                int id = cellRefs[k];
                if (bounds[id].Intersects(b)) c.Add(id);
            }
        }

        // An entity covering several cells is added once per cell. Sorting and compacting leave
        // ascending unique ids, and any entries already in c take part too.
        c.Sort();
        int w = 0;
        for (int i = 0; i < c.Count; i++)
            if (w == 0 || c[i] != c[w - 1]) c[w++] = c[i];
        c.RemoveRange(w, c.Count - w);
    }

    /// <summary>
    /// The clamp maps coordinates outside the extent to the edge cells, so any query rectangle gets
    /// a valid range.
    /// </summary>
    private int Column(double x) => (int)Math.Clamp((x - minX) / cellSize, 0, columns - 1);
    private int Row(double y) => (int)Math.Clamp((y - minY) / cellSize, 0, rows - 1);

    private void CellRange(Rect2d b, out int col0, out int row0, out int col1, out int row1)
    {
        col0 = Column(b.MinX); col1 = Column(b.MaxX);
        row0 = Row(b.MinY); row1 = Row(b.MaxY);
    }

    internal static Rect2d BoundsOf(OsnapEngine.SnapShape b) => b switch
    {
        OsnapEngine.SnapSegment ln => new Rect2d(
            Math.Min(ln.Start.X, ln.End.X), Math.Min(ln.Start.Y, ln.End.Y),
            Math.Max(ln.Start.X, ln.End.X), Math.Max(ln.Start.Y, ln.End.Y)),
        OsnapEngine.SnapArc arc => ArcBounds(arc),
        _ => throw new InvalidOperationException(
            $"Cannot bound simplified OSNAP entity {b.GetType().Name}."),
    };

    private static Rect2d ArcBounds(OsnapEngine.SnapArc arc)
    {
        if (arc.Full) return Rect2d.Around(arc.Center.X, arc.Center.Y, arc.Radius);

        var startPoint = arc.PointAt(arc.Start);
        var endPoint = arc.PointAt(arc.End);
        double loX = Math.Min(startPoint.X, endPoint.X), loY = Math.Min(startPoint.Y, endPoint.Y);
        double hiX = Math.Max(startPoint.X, endPoint.X), hiY = Math.Max(startPoint.Y, endPoint.Y);
        // Include each axis extreme the arc sweeps through.
        for (int q = 0; q < 4; q++)
        {
            // These are the axis extremes at 0, 90, 180 and 270 degrees, included only where the
            // arc covers them.
            double angle = q * Math.PI / 2;
            if (!arc.Covers(OsnapEngine.NormalizeAngle(angle))) continue;
            var p = arc.PointAt(angle);
            loX = Math.Min(loX, p.X); loY = Math.Min(loY, p.Y);
            hiX = Math.Max(hiX, p.X); hiY = Math.Max(hiY, p.Y);
        }
        // Pad slightly so rounding at the bound cannot drop a hit arc.
        double pad = arc.Radius * 1e-9;
        return new Rect2d(loX - pad, loY - pad, hiX + pad, hiY + pad);
    }
}

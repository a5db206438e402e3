namespace JalteTia.Rendering.Gpu.Terrain3D;

using JalteTia.Core.Terrain;

/// <summary>
/// The terrain as a uniform heightfield sampler, split into a quadtree of fixed-size tile grids.
/// </summary>
public sealed class TerrainHeightfield
{
    // 128x128 cells per tile, plus one skirt ring per tile edge; the footprint is capped at 16384 finest cells across.
    public const int    TileCells = 128;
    /// <summary>
    /// Surface grid of 129x129 vertices, then four skirt rings of 129 each: 16641 + 516 = 17157
    /// vertices.
    /// </summary>
    public const int    TileVertices = (TileCells + 1) * (TileCells + 1) + 4 * (TileCells + 1);
    /// <summary>
    /// Two triangles per cell, plus two per cell along each of the four skirt walls: 32768 + 1024 =
    /// 33792.
    /// </summary>
    public const int    TileTriangles = TileCells * TileCells * 2 + 4 * TileCells * 2;
    public const double SkirtCells = 1.5;
    /// <summary>Flag given to vertices off the footprint.</summary>
    public const float  Outside = -1000f;
    /// <summary>
    /// Caps the finest grid so that the footprint spans at most this many cells across, whatever
    /// cell size is asked for.
    /// </summary>
    public const int    MaxFinestCells = 16384;

    private readonly Func<double, double, double> Height;

    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public double MinZ { get; }
    public double MaxZ { get; }
    public double Cell { get; }
    public int RootLevel { get; }
    public double CenterX => (MinX + MaxX) / 2;
    public double CenterY => (MinY + MaxY) / 2;
    public double BaseZ => MinZ;
    public double Radius { get; }
    public TileKey Root => new(RootLevel, 0, 0);

    private TerrainHeightfield(Func<double, double, double> height, SurfaceStatistics s, double cell)
    {
        Height = height;
        MinX = s.MinX; MinY = s.MinY; MaxX = s.MaxX; MaxY = s.MaxY;
        MinZ = s.MinZ; MaxZ = s.MaxZ;

        double extentX = Math.Max(MaxX - MinX, 1e-9);
        double extentY = Math.Max(MaxY - MinY, 1e-9);
        double extent = Math.Max(extentX, extentY);
        // The cell never goes below extent / MaxFinestCells; a 1000-unit footprint gives at least
        // about 0.061 per cell.
        Cell = Math.Max(cell, extent / MaxFinestCells);

        int level = 0;
        while (TileCells * Cell * (1 << level) < extent) level++;
        RootLevel = level;
        // Half the footprint diagonal, measured from the centre; the view uses it for its reach
        // and picking uses it for its give-up bound.
        Radius = Math.Sqrt(extentX * extentX + extentY * extentY) / 2;
    }

    /// <summary>Tile edge, model units.</summary>
    public double TileSize(int level) => TileCells * Cell * (1 << level);

    public double CellSize(int level) => Cell * (1 << level);

    public double HeightAt(double x, double y) => Height(x, y);

    /// <summary>Tile bounds in camera-local coordinates.</summary>
    public (double MinX, double MinY, double MaxX, double MaxY) LocalBounds(TileKey key)
    {
        double size = TileSize(key.Level);
        // Vertices are stored relative to the footprint centre, so float precision holds near the
        // camera even when model coordinates are large.
        double x = MinX + key.X * size - CenterX;
        double y = MinY + key.Y * size - CenterY;
        return (x, y, x + size, y + size);
    }

    public bool Touches(TileKey key)
    {
        // Tiles start at the footprint minimum corner, so a negative index never overlaps it.
        if (key.X < 0 || key.Y < 0) return false;
        double size = TileSize(key.Level);
        return MinX + key.X * size < MaxX && MinY + key.Y * size < MaxY;
    }

    public static TerrainHeightfield From(ISurfaceModel model)
    {
        var s = model.Statistics;
        double cell;
        if (model is GridModel grid) cell = grid.CellSize;
        else
        {
            // A triangle mesh has no intrinsic spacing — estimate it from the footprint.
            double area = s.Area2D > 0 ? s.Area2D : (s.MaxX - s.MinX) * (s.MaxY - s.MinY);
            // Half the mean point spacing: 10000 area over 100 points gives sqrt(100) * 0.5 = 5.
            cell = Math.Sqrt(Math.Max(area, 1e-9) / Math.Max(1, s.Points)) * 0.5;
        }
        return new TerrainHeightfield(model.ElevationAt, s, cell);
    }

    public static TerrainHeightfield From(Func<double, double, double> height, SurfaceStatistics statistics, double cell)
        => new(height, statistics, cell);

    /// <summary>Build one tile's vertex data: x and y on the ground, z height.</summary>
    public TileData Build(TileKey key)
    {
        double cell = CellSize(key.Level);
        double size = TileSize(key.Level);
        double x0 = MinX + key.X * size;
        double y0 = MinY + key.Y * size;

        // Height at tile-local grid coordinates, one cell wider than the tile on each side, so normals see across edges.
        const int G = TileCells + 3;
        // G = 131: the 129 tile vertices plus one ring outside, so At and Void can read c-1 and
        // c+1 on edge vertices without a bounds check.
        var h = new double[G * G];
        bool any = false;
        for (int j = 0; j < G; j++)
        {
            double y = y0 + (j - 1) * cell;
            for (int i = 0; i < G; i++)
            {
                double value = Sample(x0 + (i - 1) * cell, y, cell);
                h[j * G + i] = value;
                any |= !double.IsNaN(value);
            }
        }
        // An all-NaN tile returns no vertices and is marked Empty, so the LOD walk skips it
        // instead of asking for it again.
        if (!any)
            // No footprint over this tile: record it empty.
            return new TileData { Key = key, Vertices = [], MinZ = 0, MaxZ = 0, Empty = true };

        // Vertices just off the footprint are moved onto its edge where a covered neighbour allows.
        var edge = Edge(h, G, x0, y0, cell);

        var v = new float[TileVertices * 6];
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;

        for (int r = 0; r <= TileCells; r++)
            for (int c = 0; c <= TileCells; c++)
            {
                double z = h[(r + 1) * G + c + 1];
                double x = x0 + c * cell, y = y0 + r * cell;
                // Uncovered vertices with a covered neighbour move onto the footprint edge, so the
                // mesh ends at the true boundary and not at the cell lattice.
                if (double.IsNaN(z) && edge[r * (TileCells + 1) + c] is { } settled)
                    (x, y, z) = settled;
                bool onSurface = !double.IsNaN(z);
                // Vertices still uncovered sit at BaseZ and are flagged Outside, so the index
                // buffer stays fixed while the shader can discard them.
                double z2 = onSurface ? z : BaseZ;
                if (onSurface) { lo = Math.Min(lo, z2); hi = Math.Max(hi, z2); }
                int o = (r * (TileCells + 1) + c) * 6;
                v[o + 0] = (float)(x - CenterX);
                v[o + 1] = (float)(y - CenterY);
                v[o + 2] = (float)(z2 - BaseZ);
                // Central differences of height, with the vertex's own height standing in for
                // uncovered neighbours, so slopes stay finite beside voids.
                v[o + 3] = (float)((At(c + 1, r, z2) - At(c - 1, r, z2)) / (2 * cell));
                v[o + 4] = (float)((At(c, r + 1, z2) - At(c, r - 1, z2)) / (2 * cell));
                // Flag: 1 means on the surface, Outside means off the footprint; Skirt later sets
                // 2.
                v[o + 5] = onSurface ? 1 : Outside;
            }

        // Skirt hang just reaches the next coarser level's height between the sampled points.
        float skirts = (float)(cell * SkirtCells);
        const int Ring = (TileCells + 1) * (TileCells + 1);
        // Ring order is bottom row, top row, left column, right column; BuildIndices uses the same
        // order, so the two must change together.
        for (int c = 0; c <= TileCells; c++) Skirt(Ring + c, c, 0);
        for (int c = 0; c <= TileCells; c++) Skirt(Ring + (TileCells + 1) + c, c, TileCells);
        for (int r = 0; r <= TileCells; r++) Skirt(Ring + 2 * (TileCells + 1) + r, 0, r);
        for (int r = 0; r <= TileCells; r++) Skirt(Ring + 3 * (TileCells + 1) + r, TileCells, r);

        return new TileData { Key = key, Vertices = v, MinZ = (float)(lo - BaseZ), MaxZ = (float)(hi - BaseZ), Empty = false };

        // Height at a tile-local grid vertex, or the fallback where the footprint does not cover it.
        double At(int c, int r, double fallback)
        {
            double value = h[(r + 1) * G + c + 1];
            return double.IsNaN(value) ? fallback : value;
        }

        void Skirt(int index, int c, int r)
        {
            // Copy the surface vertex the skirt hangs from.
            int s = (r * (TileCells + 1) + c) * 6;
            int o = index * 6;
            Array.Copy(v, s, v, o, 6);
            // Hang the wall only where all four neighbours are covered; beside a void it stays at
            // the surface.
            if (!Void(-1, 0) && !Void(1, 0) && !Void(0, -1) && !Void(0, 1))
            {
                // The next coarser level's lattice sits between every fine one, so hang just
                // far enough to cover it — from first differences — floored at a small multiple
                // of the cell where both read flat.
                float slope = Math.Abs(v[s + 3]) + Math.Abs(v[s + 4]);
                // Slope is height change per unit, so slope * SkirtCells * cell is the drop over
                // 1.5 cells; the 0.02 floor keeps flat walls from having zero height; the total is
                // capped at 1.5 cells.
                v[o + 2] -= (float)Math.Min(skirts, cell * (slope * SkirtCells + 0.02));
            }
            // Skirt vertices of the surface carry their own flag.
            if (v[o + 5] > 0.5f) v[o + 5] = 2;

            // True where no footprint height covers the neighbouring grid vertex.
            bool Void(int dc, int dr) => double.IsNaN(h[(r + dr + 1) * G + c + dc + 1]);
        }
    }

    /// <summary>
    /// For each tile vertex the footprint does not cover: the point where the line towards its
    /// nearest covered neighbour leaves the footprint, with the height there. Null where no
    /// neighbour is covered.
    /// </summary>
    private (double X, double Y, double Z)?[] Edge(double[] h, int g, double x0, double y0, double cell)
    {
        var settled = new (double X, double Y, double Z)?[(TileCells + 1) * (TileCells + 1)];

        for (int r = 0; r <= TileCells; r++)
            for (int c = 0; c <= TileCells; c++)
            {
                // Only uncovered vertices are settled; covered ones keep their sampled height.
                if (!double.IsNaN(h[(r + 1) * g + c + 1])) continue;

                double x = x0 + c * cell, y = y0 + r * cell;
                (double X, double Y, double Z)? best = null;
                double nearest = double.PositiveInfinity;
                for (int dr = -1; dr <= 1; dr++)
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        // The centre is skipped because it is the uncovered vertex itself.
                        double z = dc == 0 && dr == 0 ? double.NaN : h[(r + dr + 1) * g + c + dc + 1];
                        if (double.IsNaN(z)) continue;
                        var p = Crossing(x, y, x + dc * cell, y + dr * cell, z, cell);
                        double d2 = (p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y);
                        // Of all eight neighbours, the nearest crossing wins, so the vertex moves
                        // the least distance.
                        if (d2 < nearest) { nearest = d2; best = p; }
                    }
                settled[r * (TileCells + 1) + c] = best;
            }

        return settled;
    }

    /// <summary>Bisects from a covered point towards an uncovered one; the last covered point and its height.</summary>
    private (double X, double Y, double Z) Crossing(double outX, double outY, double inX, double inY, double inZ, double cell)
    {
        double lo = 0, hi = 1, z = inZ;
        // Twenty halvings narrow the crossing to within about a millionth of the segment.
        for (int i = 0; i < 20; i++)
        {
            double t = (lo + hi) / 2;
            double value = Sample(inX + (outX - inX) * t, inY + (outY - inY) * t, cell);
            // z holds the height of the last covered point, so the returned height always comes
            // from inside the footprint.
            if (double.IsNaN(value)) hi = t;
            else { lo = t; z = value; }
        }
        return (inX + (outX - inX) * lo, inY + (outY - inY) * lo, z);
    }

    /// <summary>Height within the footprint bounds, a millionth of a cell of tolerance; NaN outside.</summary>
    private double Sample(double x, double y, double cell)
    {
        // The tolerance keeps vertices that fall exactly on MaxX or MaxY covered despite rounding
        // in x0 + c * cell.
        double tolerance = cell * 1e-6;
        if (x < MinX - tolerance || x > MaxX + tolerance || y < MinY - tolerance || y > MaxY + tolerance)
            return double.NaN;
        return Height(x, y);
    }

    /// <summary>Shared index buffer: the surface grid, then the four skirt walls.</summary>
    public static uint[] BuildIndices()
    {
        var d = new uint[TileTriangles * 3];
        int t = 0;
        for (int r = 0; r < TileCells; r++)
            for (int c = 0; c < TileCells; c++)
            {
                uint a = (uint)(r * (TileCells + 1) + c), b = a + 1, cw = a + (TileCells + 1), e = cw + 1;
                d[t++] = a; d[t++] = b; d[t++] = e;
                d[t++] = a; d[t++] = e; d[t++] = cw;
            }
        // Each skirt wall joins a tile edge to its hanging ring.
        const uint Ring = (TileCells + 1) * (TileCells + 1);
        uint n = (uint)(TileCells + 1);
        Wall(Ring, i => (uint)i, false);
        Wall(Ring + n, i => (uint)(TileCells * (TileCells + 1) + i), true);
        Wall(Ring + 2 * n, i => (uint)(i * (TileCells + 1)), true);
        Wall(Ring + 3 * n, i => (uint)(i * (TileCells + 1) + TileCells), false);
        return d;

        void Wall(uint ring, Func<int, uint> select, bool swap)
        {
            for (int i = 0; i < TileCells; i++)
            {
                uint a = select(i), b = select(i + 1);
                uint s = ring + (uint)i, e = s + 1;
                // Top and left walls are reversed so every wall winds the same way when seen from
                // outside the tile.
                if (swap) { d[t++] = b; d[t++] = e; d[t++] = s; d[t++] = b; d[t++] = s; d[t++] = a; }
                else { d[t++] = a; d[t++] = s; d[t++] = e; d[t++] = a; d[t++] = e; d[t++] = b; }
            }
        }
    }
}

/*
 * Holds a row-major float elevation raster of square cells anchored at MinX/MinY, with NaN marking
 * missing samples, and converts between linear indices, cell centres and world points. From
 * samples a surface model and FromFunction samples a height callback, both at cell centres. Range
 * and Flooded scan the stored heights and skip NaN cells.
 */
namespace JalteTia.Core.Terrain;

using JalteTia.Core.Work;

/// <summary>
/// A dense elevation raster for continuous hydrological analysis.
/// <para>
/// Water algorithms need neighbour access without allocating or retaining
/// polylines.  Missing samples remain NaN and act as open outlets.  A cell
/// centre's height is sampled, so this is a flow model rather than a cartographic
/// land/water boundary.
/// </para>
/// </summary>
public sealed class WaterGrid
{
    public const int DefaultMaxCells = 262_144;

    public WaterGrid(int columns, int rows, double cell, double minX, double minY, float[] z)
    {
        // Indexing as row * Columns + column needs exactly one value per cell; for example, 3
        // columns by 2 rows needs 6.
        if (z.Length != columns * rows)
            throw new ArgumentException("buffer length does not match the grid size", nameof(z));
        Columns = columns;
        Rows = rows;
        Cell = cell;
        MinX = minX;
        MinY = minY;
        Z = z;
    }

    public int Columns { get; }
    public int Rows { get; }
    public double Cell { get; }
    public double MinX { get; }
    public double MinY { get; }
    public float[] Z { get; }

    public double MaxX => MinX + Columns * Cell;
    public double MaxY => MinY + Rows * Cell;
    public double CellArea => Cell * Cell;
    public int Index(int column, int row) => row * Columns + column;
    /// <summary>
    /// With 3 columns, index 7 is column 1, row 2, so its centre is at (MinX + 1.5·Cell, MinY +
    /// 2.5·Cell).
    /// </summary>
    public (double X, double Y) Center(int index) =>
        (MinX + (index % Columns + 0.5) * Cell, MinY + (index / Columns + 0.5) * Cell);
    public bool IsValid(int index) => !float.IsNaN(Z[index]);

    public int CellAt(double x, double y)
    {
        // Floor, unlike truncation, keeps points just left of or below the grid negative, so they
        // return -1 rather than landing in column 0. A point exactly on MaxX or MaxY falls
        // outside.
        var column = (int)Math.Floor((x - MinX) / Cell);
        var row = (int)Math.Floor((y - MinY) / Cell);
        return column >= 0 && row >= 0 && column < Columns && row < Rows
            ? Index(column, row) : -1;
    }

    public (double Min, double Max) Range()
    {
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        foreach (var v in Z)
        {
            if (float.IsNaN(v)) continue;
            min = Math.Min(min, v);
            max = Math.Max(max, v);
        }
        // When the grid is empty or all NaN, min stays infinite and the result is (0, 0).
        return double.IsInfinity(min) ? (0, 0) : (min, max);
    }

    /// <summary>Samples an analytic/gridded surface without creating any tin faces.</summary>
    public static WaterGrid From(ISurfaceModel model, int maxCells = DefaultMaxCells,
        double minCell = 0, CancellationToken cancel = default)
    {
        var stats = model.Statistics;
        var width = Math.Max(stats.MaxX - stats.MinX, 1e-9);
        var height = Math.Max(stats.MaxY - stats.MinY, 1e-9);
        // Picks a square cell so that the bounding box holds about maxCells cells (at least 16),
        // never finer than minCell or a source grid's own cell size. Example: a 1000 by 1000
        // extent with 262,144 cells gives a cell of about 1.953, so 512 columns and 512 rows.
        var cell = Math.Max(Math.Sqrt(width * height / Math.Max(maxCells, 16)), minCell);
        if (model is GridModel grid)
            cell = Math.Max(cell, grid.CellSize);

        // The grid always has at least 2 columns and 2 rows. Because of the ceiling, its far edge
        // can reach past the model's maximum bound.
        var columns = Math.Max(2, (int)Math.Ceiling(width / cell));
        var rows = Math.Max(2, (int)Math.Ceiling(height / cell));
        var values = new float[columns * rows];
        var work = LongWork.Current;
        var done = 0;
        // Each row writes only its own slice of values, so the parallel rows need no locking. The
        // shared progress counter is advanced with Interlocked.
        Parallel.For(0, rows, new ParallelOptions { CancellationToken = cancel }, row =>
        {
            var y = stats.MinY + (row + 0.5) * cell;
            for (var column = 0; column < columns; column++)
                values[row * columns + column] =
                    (float)model.ElevationAt(stats.MinX + (column + 0.5) * cell, y);
            work?.Report(Interlocked.Increment(ref done), rows);
        });
        return new WaterGrid(columns, rows, cell, stats.MinX, stats.MinY, values);
    }

    /// <summary>Samples a height function at the same cell centres as <see cref="From"/>.</summary>
    public static WaterGrid FromFunction(
        Func<double, double, double> height, double minX, double minY,
        int columns, int rows, double cell)
    {
        var values = new float[columns * rows];
        for (var row = 0; row < rows; row++)
            for (var column = 0; column < columns; column++)
                values[row * columns + column] =
                    (float)height(minX + (column + 0.5) * cell, minY + (row + 0.5) * cell);
        return new WaterGrid(columns, rows, cell, minX, minY, values);
    }

    /// <summary>Original-terrain area and volume below a water level.</summary>
    public (double Area, double Volume) Flooded(double level)
    {
        double cells = 0, volume = 0;
        foreach (var z in Z)
        {
            // Only cells strictly below the level count. Each one adds its depth, and both totals
            // are scaled by the cell area at the end.
            if (float.IsNaN(z) || z >= level)
                continue;
            cells++;
            volume += level - z;
        }
        return (cells * CellArea, volume * CellArea);
    }
}

/*
 * Turns ditch polylines into straight segments with a trapezoidal cross-section and finds the
 * height of the ditch floor or side slope at any plan point. The constructor flattens every ditch
 * into parallel per-segment arrays and widens the overall bounds by each segment's reach. It then
 * lists each segment in every cell of a coarse bucket grid that its widened box overlaps. Reaches
 * and DitchZ search only the buckets that cover a query. Burn uses DitchZ together with a walk
 * along each centerline to lower a WaterGrid.
 */
namespace JalteTia.Core.Terrain;

/// <summary>Burns ditch trapezoids into terrain.</summary>
public sealed class DitchCarver
{
    /// <summary>
    /// Parallel arrays indexed by segment number: plan endpoints, centerline heights at each end,
    /// half the bottom width, side slope as horizontal run per unit of rise, the half-width the
    /// cross-section can reach, and whether the ditch is buried.
    /// </summary>
    private readonly double[] segmentStartX, segmentStartY, segmentEndX, segmentEndY;
    private readonly double[] startZ, endZ;
    private readonly double[] halfBottom, slope, maxHalfWidth;
    private readonly bool[] buried;
    private readonly double cellSize;
    private readonly int cellColumns, cellRows;
    /// <summary>
    /// Row-major bucket grid (row * cellColumns + column); a slot stays null until some segment's
    /// widened box covers it.
    /// </summary>
    private readonly List<int>?[] cells;
    private readonly int count;

    public DitchCarver(IReadOnlyList<DitchShape> ditches)
    {
        var segments = new List<(double, double, double, double, double, double, double, (double Slope, double Max, bool Buried))>();
        foreach (var ditch in ditches)
        {
            var rule = ditch.Options;
            var isBuried = rule.Kind == DitchKind.Buried;
            var bottom = isBuried ? rule.TrenchWidth : rule.BaseWidth;
            var halfBottom = bottom / 2;
            // The floor of 1e-6 keeps DitchZ from dividing by zero when a rule has a zero side
            // slope.
            var slope = Math.Max(rule.SideSlope, 1e-6);
            // Open sides run out slope * (depth + 0.5) past the bottom edge, so a 2-wide base with
            // slope 1.5 and depth 1 reaches 1 + 1.5 * 1.5 = 3.25; a buried trench reaches only its
            // half bottom.
            var reach = isBuried ? halfBottom : halfBottom + slope * (ditch.MaxDepth + .5);
            MaxDepth = Math.Max(MaxDepth, ditch.MaxDepth);
            // Each consecutive pair of points makes one segment, so a ditch with fewer than two
            // points adds none but still counts toward MaxDepth.
            for (var i = 0; i + 1 < ditch.Points.Count; i++)
            {
                var a = ditch.Points[i]; var b = ditch.Points[i + 1];
                segments.Add((a.X, a.Y, b.X, b.Y, a.Z, b.Z, halfBottom, (slope, reach, isBuried)));
            }
        }

        count = segments.Count;
        segmentStartX = new double[count]; segmentStartY = new double[count]; segmentEndX = new double[count]; segmentEndY = new double[count];
        startZ = new double[count]; endZ = new double[count]; halfBottom = new double[count]; slope = new double[count]; maxHalfWidth = new double[count];
        buried = new bool[count];
        // Bounds start at opposite infinities so the first segment sets them; with no segments
        // they stay inverted, and Touches guards that through Count.
        MinX = MinY = MinBottom = double.PositiveInfinity; MaxX = MaxY = double.NegativeInfinity; NarrowestBase = double.PositiveInfinity;
        var maxWidth = 0.0;
        for (var i = 0; i < count; i++)
        {
            var s = segments[i];
            segmentStartX[i] = s.Item1; segmentStartY[i] = s.Item2; segmentEndX[i] = s.Item3; segmentEndY[i] = s.Item4;
            startZ[i] = s.Item5; endZ[i] = s.Item6; halfBottom[i] = s.Item7;
            slope[i] = s.Item8.Slope; maxHalfWidth[i] = s.Item8.Max; buried[i] = s.Item8.Buried;
            MinX = Math.Min(MinX, Math.Min(s.Item1, s.Item3) - s.Item8.Max); MinY = Math.Min(MinY, Math.Min(s.Item2, s.Item4) - s.Item8.Max);
            MaxX = Math.Max(MaxX, Math.Max(s.Item1, s.Item3) + s.Item8.Max); MaxY = Math.Max(MaxY, Math.Max(s.Item2, s.Item4) + s.Item8.Max);
            MinBottom = Math.Min(MinBottom, Math.Min(s.Item5, s.Item6));
            maxWidth = Math.Max(maxWidth, s.Item8.Max);
            NarrowestBase = Math.Min(NarrowestBase, s.Item7 * 2);
        }

        // With no segments the grid stays unsized, and the queries return early on Count before
        // cells is indexed.
        if (count == 0) { cells = []; return; }
        var drawings = Math.Max(MaxX - MinX, MaxY - MinY);
        // Cells are at least as wide as the widest full footprint, and the longer side gets at
        // most about 128 cells: an extent of 640 with reach 1 gives a cell size of 5.
        cellSize = Math.Max(maxWidth * 2, drawings / 128);
        cellColumns = Math.Max(1, (int)Math.Ceiling((MaxX - MinX) / cellSize));
        cellRows = Math.Max(1, (int)Math.Ceiling((MaxY - MinY) / cellSize));
        cells = new List<int>?[cellColumns * cellRows];
        // Listing a segment in every cell its widened box overlaps lets DitchZ consult only the
        // single cell under a point.
        for (var i = 0; i < count; i++)
        {
            var minColumn = Cell(Math.Min(segmentStartX[i], segmentEndX[i]) - maxHalfWidth[i], MinX, cellColumns);
            var maxColumn = Cell(Math.Max(segmentStartX[i], segmentEndX[i]) + maxHalfWidth[i], MinX, cellColumns);
            var minRow = Cell(Math.Min(segmentStartY[i], segmentEndY[i]) - maxHalfWidth[i], MinY, cellRows);
            var maxRow = Cell(Math.Max(segmentStartY[i], segmentEndY[i]) + maxHalfWidth[i], MinY, cellRows);
            for (var row = minRow; row <= maxRow; row++)
                for (var column = minColumn; column <= maxColumn; column++)
                    (cells[row * cellColumns + column] ??= []).Add(i);
        }
    }

    /// <summary>
    /// Clamping puts coordinates beyond the bounds into the edge cells.
    /// </summary>
    private int Cell(double value, double origin, int max) => Math.Clamp((int)Math.Floor((value - origin) / cellSize), 0, max - 1);

    public int Count => count;
    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public double MinBottom { get; }
    public double MaxDepth { get; private set; }
    public double NarrowestBase { get; }

    public bool Touches(double minX, double minY, double maxX, double maxY) =>
        Count > 0 && maxX >= MinX && minX <= MaxX && maxY >= MinY && minY <= MaxY;

    /// <summary>
    /// Encloses the box in a circle about its centre and reports true when any listed segment's
    /// nearest point lies within that radius plus the segment's reach, so boxes that only come near
    /// a footprint can also pass.
    /// </summary>
    public bool Reaches(double minX, double minY, double maxX, double maxY)
    {
        if (!Touches(minX, minY, maxX, maxY)) return false;
        var cx = (minX + maxX) / 2; var cy = (minY + maxY) / 2;
        var areaRadius = Math.Sqrt(Math.Pow(maxX - minX, 2) + Math.Pow(maxY - minY, 2)) / 2;
        var minColumn = Cell(minX, MinX, cellColumns); var maxColumn = Cell(maxX, MinX, cellColumns);
        var minRow = Cell(minY, MinY, cellRows); var maxRow = Cell(maxY, MinY, cellRows);
        for (var row = minRow; row <= maxRow; row++)
            for (var column = minColumn; column <= maxColumn; column++)
            {
                var bucket = cells[row * cellColumns + column];
                if (bucket is null) continue;
                foreach (var i in bucket)
                {
                    var dx = segmentEndX[i] - segmentStartX[i]; var dy = segmentEndY[i] - segmentStartY[i];
                    var lengthSquared = dx * dx + dy * dy;
                    // t is the clamped projection onto the segment, 0 at the start and 1 at the
                    // end; a near-zero-length segment counts as its start point.
                    var t = lengthSquared <= 1e-18 ? 0 : Math.Clamp(((cx - segmentStartX[i]) * dx + (cy - segmentStartY[i]) * dy) / lengthSquared, 0, 1);
                    var px = segmentStartX[i] + t * dx; var py = segmentStartY[i] + t * dy;
                    if (Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)) <= maxHalfWidth[i] + areaRadius) return true;
                }
            }
        return false;
    }

    /// <summary>
    /// Returns the lowest ditch surface height at a point, or positive infinity where no
    /// cross-section covers it, so callers can take Math.Min with the terrain height.
    /// </summary>
    public double DitchZ(double x, double y)
    {
        if (Count == 0 || x < MinX || x > MaxX || y < MinY || y > MaxY)
            return double.PositiveInfinity;

        var columnValue = Cell(x, MinX, cellColumns);
        var rowValue = Cell(y, MinY, cellRows);
        // One cell is enough because every segment whose reach covers the point is listed in that
        // point's cell.
        var bucket = cells[rowValue * cellColumns + columnValue];
        if (bucket is null)
            return double.PositiveInfinity;

        var result = double.PositiveInfinity;
        foreach (var i in bucket)
        {
            var dx = segmentEndX[i] - segmentStartX[i];
            var dy = segmentEndY[i] - segmentStartY[i];
            var lengthSquared = dx * dx + dy * dy;
            var t = lengthSquared <= 1e-18 ? 0 : Math.Clamp(((x - segmentStartX[i]) * dx + (y - segmentStartY[i]) * dy) / lengthSquared, 0, 1);
            var px = segmentStartX[i] + t * dx;
            var py = segmentStartY[i] + t * dy;
            var distance = Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
            if (distance > maxHalfWidth[i]) continue;
            var centerlineZ = startZ[i] + (endZ[i] - startZ[i]) * t;
            double z;
            if (distance <= halfBottom[i]) z = centerlineZ;
            else
            {
                // A buried trench has vertical walls, so points past its bottom width are not
                // carved by that segment.
                if (buried[i]) continue;
                // With half bottom 1, slope 1.5 and centerline 10, a point 2.5 from the centerline
                // sits at 10 + 1.5 / 1.5 = 11.
                z = centerlineZ + (distance - halfBottom[i]) / slope[i];
            }
            result = Math.Min(result, z);
        }
        return result;
    }

    /// <summary>
    /// Returns a lowered copy in two passes: first each cell centre is clamped to the carved
    /// profile, then each centerline is walked so that ditches narrower than a cell still cut a
    /// path. NaN cells stay no-data.
    /// </summary>
    public WaterGrid Burn(WaterGrid before)
    {
        var headwall = (float[])before.Z.Clone();
        if (Count > 0)
        {
            for (var i = 0; i < headwall.Length; i++)
            {
                if (float.IsNaN(headwall[i])) continue;
                var (x, y) = before.Center(i);
                var carved = DitchZ(x, y);
                if (carved < headwall[i]) headwall[i] = (float)carved;
            }
            for (var d = 0; d < Count; d++)
            {
                var length = Math.Sqrt(Math.Pow(segmentEndX[d] - segmentStartX[d], 2) + Math.Pow(segmentEndY[d] - segmentStartY[d], 2));
                // Samples every third of a grid cell; a segment 10 long on 1-wide cells takes 30
                // steps and 31 samples.
                var steps = Math.Max(1, (int)Math.Ceiling(length / (before.Cell / 3)));
                var lastCell = -1;
                for (var s = 0; s <= steps; s++)
                {
                    var fraction = s / (double)steps;
                    var z = startZ[d] + (endZ[d] - startZ[d]) * fraction;
                    var cell = before.CellAt(segmentStartX[d] + (segmentEndX[d] - segmentStartX[d]) * fraction, segmentStartY[d] + (segmentEndY[d] - segmentStartY[d]) * fraction);
                    // A sample off the grid breaks the chain, so no link is made across the gap.
                    if (cell < 0) { lastCell = -1; continue; }
                    if (lastCell >= 0 && cell != lastCell)
                    {
                        var lastColumn = lastCell % before.Columns; var lastRow = lastCell / before.Columns;
                        var cellColumn = cell % before.Columns; var cellRow = cell / before.Columns;
                        // On a diagonal move the cell in the new column and the previous row is
                        // lowered too, so the path joins along an edge rather than only at a
                        // corner.
                        if (lastColumn != cellColumn && lastRow != cellRow) Lower(before.Index(cellColumn, lastRow), z);
                    }
                    Lower(cell, z); lastCell = cell;
                }
            }
        }
        return new WaterGrid(before.Columns, before.Rows, before.Cell, before.MinX, before.MinY, headwall);

        // Lowers only cells that are on the grid and hold data, and never raises a cell.
        void Lower(int index, double z) { if (index >= 0 && !float.IsNaN(headwall[index])) headwall[index] = Math.Min(headwall[index], (float)z); }
    }
}

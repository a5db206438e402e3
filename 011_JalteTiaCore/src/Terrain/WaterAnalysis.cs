namespace JalteTia.Core.Terrain;

using JalteTia.Core.Work;

/// <summary>
/// Continuous hydrological analysis for a gridded surface.
/// <para>
/// The model is the classic D8 case: every cell prefers one downslope neighbour and
/// contributes its entire catchment to that path.  A coarse grid makes this cheap and
/// keeps the persistent objects light.
/// </para>
/// <para>
/// Depressions are not culled by a fixed watershed cut-off.  Every enclosed minimum is
/// kept, together with the outlet chain that eventually connects it to an outlet.  A
/// cut-off may be applied by a renderer or placement layer later, but it is not baked into
/// the hydrology of the surface.
/// </para>
/// </summary>
public sealed class WaterAnalysis
{
    private double _maxAccumulation;

    private WaterAnalysis(
        WaterGrid grid,
        float[] filled,
        int[] downstream,
        float[] accumulation,
        float[] distance,
        int[] depressionOf,
        List<Depression> depressions)
    {
        Grid = grid;
        Filled = filled;
        Downstream = downstream;
        Accumulation = accumulation;
        DistanceToOutlet = distance;
        DepressionOf = depressionOf;
        Depressions = depressions;
    }

    public WaterGrid Grid { get; }
    /// <summary>Depression-filled elevation.  Equal to Grid.Z where water passes freely.</summary>
    public float[] Filled { get; }
    /// <summary>Receiving cell, -1 at an outlet and -2 for a missing sample.</summary>
    public int[] Downstream { get; }
    /// <summary>Upstream area in square units.</summary>
    public float[] Accumulation { get; }
    /// <summary>Downslope distance to the outlet, in world units.</summary>
    public float[] DistanceToOutlet { get; }
    /// <summary>1-based depression id of each cell; 0 for normal terrain.</summary>
    public int[] DepressionOf { get; }
    public IReadOnlyList<Depression> Depressions { get; }
    public double MaxAccumulation
    {
        get => _maxAccumulation;
        private set => _maxAccumulation = value;
    }

    // Priority-flood first: processing cells from the grid boundary inwards in height
    // order, every unvisited cell is raised to at least its neighbour's level.  This is
    // the minimal change that turns the surface into one whose water can always reach an
    // edge, and the watershed equals steepest descent on it.
    private static readonly (int X, int Y, double Distance)[] Neighbours =
    {
        (1, 0, 1), (-1, 0, 1), (0, 1, 1), (0, -1, 1),
        (1, 1, Math.Sqrt(2)), (-1, 1, Math.Sqrt(2)), (1, -1, Math.Sqrt(2)), (-1, -1, Math.Sqrt(2)),
    };

    public static WaterAnalysis Compute(WaterGrid grid, CancellationToken cancel = default)
    {
        var columns = grid.Columns;
        var rows = grid.Rows;
        var count = columns * rows;
        var source = grid.Z;
        var filled = new float[count];
        var downstream = new int[count];
        var order = new int[count];
        var visited = new bool[count];
        var processed = 0;
        var work = LongWork.Current;
        work?.Step("water flow", 0);

        // Ties in level are broken by insertion sequence, so cells at equal height leave the queue
        // first-in first-out and the flood order is deterministic.
        var queue = new PriorityQueue<int, (float Level, long Sequence)>();
        long sequence = 0;
        for (var i = 0; i < count; i++)
        {
            // Every cell starts as -2; only valid cells reached by the flood are given a receiver,
            // so NaN cells keep -2.
            downstream[i] = -2;
            if (float.IsNaN(source[i]))
            {
                filled[i] = float.NaN;
                continue;
            }

            var x = i % columns;
            var y = i / columns;
            var edge = x == 0 || y == 0 || x == columns - 1 || y == rows - 1;
            // Interior cells bordering a NaN sample are seeded as outlets too, so a hole in the
            // data drains like the grid edge. The bounds test is skipped here because only
            // interior cells reach this loop.
            for (var n = 0; n < 8 && !edge; n++)
                edge = float.IsNaN(source[(y + Neighbours[n].Y) * columns + x + Neighbours[n].X]);
            if (!edge)
                continue;

            visited[i] = true;
            filled[i] = source[i];
            downstream[i] = -1;
            queue.Enqueue(i, (source[i], sequence++));
        }

        int totalValid = 0;
        // Only valid samples are counted, so progress is reported against the number of cells the
        // flood can actually dequeue.
        foreach (var v in source) if (!float.IsNaN(v)) totalValid++;
        while (queue.TryDequeue(out var index, out _))
        {
            order[processed++] = index;
            // Cancellation and progress are checked once every 65,536 dequeued cells to keep the
            // loop cheap.
            if ((processed & 0xFFFF) == 0)
            {
                cancel.ThrowIfCancellationRequested();
                work?.Report(processed, totalValid);
            }
            var x = index % columns;
            var y = index / columns;
            for (var n = 0; n < 8; n++)
            {
                var nx = x + Neighbours[n].X;
                var ny = y + Neighbours[n].Y;
                if (nx < 0 || ny < 0 || nx >= columns || ny >= rows)
                    continue;
                var neighbour = ny * columns + nx;
                if (visited[neighbour] || float.IsNaN(source[neighbour]))
                    continue;

                visited[neighbour] = true;
                // A neighbour is never lowered, only raised to the level of the cell that reached
                // it. A pit at 3 reached from a rim at 5 becomes 5.
                filled[neighbour] = Math.Max(source[neighbour], filled[index]);
                // The flood parent is kept as a fallback receiver for flat filled areas where no
                // neighbour is strictly lower.
                downstream[neighbour] = index;
                queue.Enqueue(neighbour, (filled[neighbour], sequence++));
            }
        }
        work?.Step("water accumulate", 0);

        // Each cell moves to its steepest lower neighbour on the filled surface, or keeps
        // the receiver from the flood.  Rows are independent.
        Parallel.For(0, rows, new ParallelOptions { CancellationToken = cancel }, row =>
        {
            for (var column = 0; column < columns; column++)
            {
                var cell = row * columns + column;
                if (downstream[cell] == -2)
                    continue;

                var best = -1;
                // The drop must exceed this small threshold, so float noise on a flat filled
                // surface does not pick a receiver; those cells keep their flood parent.
                var bestDrop = 1e-7;
                for (var n = 0; n < 8; n++)
                {
                    var nx = column + Neighbours[n].X;
                    var ny = row + Neighbours[n].Y;
                    if (nx < 0 || ny < 0 || nx >= columns || ny >= rows)
                        continue;
                    var neighbour = ny * columns + nx;
                    if (float.IsNaN(filled[neighbour]))
                        continue;
                    // Drop is divided by the step length, so a diagonal neighbour 1.4 lower ties
                    // an orthogonal one 1 lower.
                    var drop = (filled[cell] - filled[neighbour]) / Neighbours[n].Distance;
                    if (drop > bestDrop)
                    {
                        bestDrop = drop;
                        best = neighbour;
                    }
                }
                // Outlet cells with no lower neighbour stay -1.
                if (best >= 0)
                    downstream[cell] = best;
            }
        });
        work?.Step("water totals", 0);

        // A higher cell never flows into a lower-numbered processed cell, so one reverse
        // pass accumulates all contributions before their donor is visited.
        var accumulation = new float[count];
        var cellArea = (float)grid.CellArea;
        // Only processed cells get their own area; NaN cells stay at zero accumulation.
        for (var i = 0; i < processed; i++)
            accumulation[order[i]] = cellArea;
        // Reverse flood order visits every donor before its receiver, so each total is complete
        // before it is passed on.
        for (var i = processed - 1; i >= 0; i--)
        {
            var cell = order[i];
            var target = downstream[cell];
            if (target >= 0)
                accumulation[target] += accumulation[cell];
        }

        var distance = new float[count];
        // Forward order guarantees the receiver's distance is final before it is extended by one
        // step.
        for (var i = 0; i < processed; i++)
        {
            var cell = order[i];
            var target = downstream[cell];
            if (target < 0)
                continue;
            // A diagonal step differs in both column and row and adds Cell times √2. With Cell 2,
            // that is about 2.83 instead of 2.
            var diagonal = cell % columns != target % columns && cell / columns != target / columns;
            distance[cell] = distance[target] + (float)(grid.Cell * (diagonal ? Math.Sqrt(2) : 1));
        }

        var (depressionOf, depressions) = IdentifyDepressions(
            grid, filled, downstream, cancel);

        var max = 0d;
        foreach (var value in accumulation)
            max = Math.Max(max, value);
        return new WaterAnalysis(grid, filled, downstream, accumulation, distance,
            depressionOf, depressions) { MaxAccumulation = max };
    }

    /// <summary>
    /// Groups the raised pits into depression basins: flood-fill over raised cells whose
    /// filled level is within a small epsilon of the basin's filled level.
    /// </summary>
    private static (int[] DepressionOf, List<Depression> Depressions) IdentifyDepressions(
        WaterGrid grid, float[] filled, int[] downstream, CancellationToken cancel)
    {
        var columns = grid.Columns;
        var rows = grid.Rows;
        var raw = grid.Z;
        var regionOf = new int[raw.Length];
        var list = new List<Depression>();
        var stack = new Stack<int>();
        var range = grid.Range();
        // The tolerance scales with relief and has a floor of 1e-3. With a range of 500, it is
        // max(1e-3, 0.005) = 0.005.
        var epsilon = (float)Math.Max(1e-3, (range.Max - range.Min) * 1e-5);

        for (var start = 0; start < raw.Length; start++)
        {
            if (regionOf[start] != 0 || float.IsNaN(raw[start]))
                continue;
            var raisedAt = filled[start];
            // Cells raised no more than epsilon count as ordinary terrain, not as pond.
            if (raisedAt - raw[start] <= epsilon)
                continue;
            cancel.ThrowIfCancellationRequested();

            var id = list.Count + 1;
            var level = raisedAt;
            var volume = 0d;
            var cells = 0;
            var bottom = start;
            regionOf[start] = id;
            stack.Push(start);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                cells++;
                volume += filled[current] - raw[current];
                if (raw[current] < raw[bottom])
                    bottom = current;

                var x = current % columns;
                var y = current / columns;
                for (var n = 0; n < Neighbours.Length; n++)
                {
                    var nx = x + Neighbours[n].X;
                    var ny = y + Neighbours[n].Y;
                    if (nx < 0 || ny < 0 || nx >= columns || ny >= rows)
                        continue;
                    var next = ny * columns + nx;
                    if (regionOf[next] != 0 || float.IsNaN(raw[next]))
                        continue;
                    // A neighbour joins the basin only if it was raised and sits at the same
                    // filled level. Two ponds with different spill levels therefore stay apart
                    // even when they touch.
                    if (filled[next] - raw[next] > epsilon && Math.Abs(filled[next] - level) <= epsilon)
                    {
                        regionOf[next] = id;
                        stack.Push(next);
                    }
                }
            }

            // Following the lowest cell's downstream chain out of the basin identifies
            // the spill cell.
            var spill = bottom;
            // The step cap bounds the walk even if the receiver chain were to cycle. The walk
            // stops at -1 or -2 if it leaves the grid's valid chain, and spill then holds that
            // negative value.
            for (var steps = 0; steps < raw.Length && spill >= 0 && regionOf[spill] == id; steps++)
                spill = downstream[spill];

            var (cx, cy) = grid.Center(bottom);
            list.Add(new Depression(
                id,
                cx,
                cy,
                raw[bottom],
                level,
                cells * grid.CellArea,
                volume * grid.CellArea,
                cells,
                bottom,
                spill));
        }

        // Largest volume first; ids are then reassigned in that order.
        var ordered = list.OrderByDescending(d => d.Volume).ToList();
        // Index 0 maps to 0, so normal terrain stays 0 after renumbering.
        var remap = new int[list.Count + 1];
        for (var i = 0; i < ordered.Count; i++)
        {
            remap[ordered[i].Id] = i + 1;
            // Records are immutable, so each one is replaced by a copy that carries its new id.
            ordered[i] = ordered[i] with { Id = i + 1 };
        }
        for (var i = 0; i < regionOf.Length; i++)
            regionOf[i] = remap[regionOf[i]];
        return (regionOf, ordered);
    }

    /// <summary>
    /// The main flow paths as polylines of world-space points, from each head
    /// down to the outlet or to a path already walked.  Only cells with at
    /// least <paramref name="minArea"/> upstream area are followed from.
    /// </summary>
    public List<(IReadOnlyList<(double X, double Y)> Points, double AreaM2)> MainPaths(double minArea)
    {
        var columns = Grid.Columns;
        var count = Accumulation.Length;
        var claimed = new bool[count];
        // A cell is marked when a qualifying cell flows into it. Unmarked qualifying cells then
        // have no qualifying donor.
        for (var i = 0; i < count; i++)
            if (Accumulation[i] >= minArea && Downstream[i] >= 0 && Accumulation[Downstream[i]] >= minArea)
                claimed[Downstream[i]] = true;

        // Heads are the upstream-most cells of that set: above the limit, with
        // nothing above the limit flowing in.  From each head the flow is
        // walked downhill, the head farthest from its outlet first.
        var starts = new List<int>();
        for (var i = 0; i < count; i++)
            if (Accumulation[i] >= minArea && !claimed[i])
                starts.Add(i);
        // Heads with the longest run are walked first, so the longest channels claim shared cells
        // before shorter tributaries.
        starts.Sort((a, b) => DistanceToOutlet[b].CompareTo(DistanceToOutlet[a]));

        var used = new bool[count];
        var paths = new List<(IReadOnlyList<(double X, double Y)>, double AreaM2)>();
        foreach (var start in starts)
        {
            var points = new List<(double, double)>();
            var largest = start;
            var cell = start;
            while (cell >= 0)
            {
                points.Add(Grid.Center(cell));
                largest = cell;
                // The junction cell is kept as the last point, so a tributary ends attached to the
                // path it joins.
                if (used[cell])
                    break;          // joined a path already walked
                used[cell] = true;
                cell = Downstream[cell];
            }
            // A head that joins an already walked path immediately would give a single point and
            // is dropped.
            if (points.Count >= 2)
                paths.Add((points, Accumulation[largest]));
        }
        return paths;
    }

    /// <summary>
    /// The steepest-descent path from a world point to the outlet, through the
    /// filled grid so a pond never stops the trace.  Empty when the point is
    /// off the grid.
    /// </summary>
    public List<(double X, double Y)> PathFrom(double x, double y)
    {
        var result = new List<(double, double)>();
        var start = Grid.CellAt(x, y);
        if (start < 0 || !Grid.IsValid(start))
            return result;
        // The exact query point comes first, followed by cell centres.
        result.Add((x, y));
        var cell = start;
        // The step count is capped at the cell count so a receiver cycle cannot loop forever.
        for (var steps = 0; steps < Accumulation.Length && cell >= 0; steps++)
        {
            result.Add(Grid.Center(cell));
            cell = Downstream[cell];
        }
        return result;
    }
}

/// <summary>
/// One enclosed minimum in the surface.
/// </summary>
/// <param name="Id">1-based id of the connected set of raised cells at this pit.</param>
/// <param name="X">X of the lowest cell's centre.</param>
/// <param name="Y">Y of the lowest cell's centre.</param>
/// <param name="BottomZ">Original elevation at that cell.</param>
/// <param name="SpillZ">Raised spill level; add an inundation depth for wetlands.</param>
/// <param name="Area">Filled footprint, square units.</param>
/// <param name="Volume">Extra water above the raw surface, cell-depth volume.</param>
/// <param name="BottomCell">Linear grid index of the lowest point.</param>
/// <param name="SpillCell">
/// The first non-member cell downstream of the bottom.  Where it exists, this is the
/// depression's inlet/outlet through which its hydrological chain continues.
/// </param>
public sealed record Depression(
    int Id,
    double X,
    double Y,
    double BottomZ,
    double SpillZ,
    double Area,
    double Volume,
    int Cells,
    int BottomCell,
    int SpillCell)
{
    public double Depth => SpillZ - BottomZ;
}

using System.Diagnostics;

namespace JalteTia.Core.Terrain;

/// <summary>
/// A rainfall simulation: how much of the rain on a ground model *stays* on it.
///
/// <para>Built on the <see cref="WaterGrid"/> surface, it resolves depths with
/// the local-inertial shallow-water equations (Bates et al. 2010) — fluxes between
/// wet cells, friction from the Manning coefficient.</para>
///
/// <para>Two things are applied over that flow, both of them water *balance*, never
/// pushed positions:</para>
/// <list type="bullet">
/// <item><description>Rain adds <see cref="RainSettings.RainMm"/> over
/// <see cref="RainSettings.DurationSeconds"/> on every cell with ground under it.</description></item>
/// <item><description>Infiltration sinks <see cref="RainSettings.InfiltrationMmPerHour"/>
/// from every wet cell, everywhere, every step — the ground is a sponge, and it is what
/// keeps an even rain from pooling by the rate at which the bare ground takes it.</description></item>
/// </list>
/// <para>Cells with no ground under them are skipped; water that flows towards them, or
/// over the edge of the grid, leaves the model.</para>
/// </summary>
public sealed class RainSimulation : IDisposable
{
    /// <summary>Gravitational acceleration (m/s²).</summary>
    public const double Gravity = 9.80665;

    /// <summary>Below this depth a cell is dry (m) — no flux is computed.</summary>
    public const double DryDepth = 1e-4;

    /// <summary>
    /// The accelerator used while its cost model says it is worth dispatching, else null —
    /// the simulation then runs on the CPU in its own thread loops. The desktop assembly,
    /// which knows the supported platforms, registers one; Core has no GPU dependency of its own.
    /// </summary>
    public static Func<WaterGrid, RainSettings, IRainAccelerator?>? AcceleratorFactory { get; set; }

    /// <summary>Builds a simulation, dispatching it to <see cref="AcceleratorFactory"/> when there is one.</summary>
    public static RainSimulation Create(WaterGrid grid, RainSettings settings)
    {
        IRainAccelerator? accelerator = null;
        // A factory that fails in an expected way leaves the run on the CPU rather than stopping
        // construction; any other exception propagates.
        try { accelerator = AcceleratorFactory?.Invoke(grid, settings); }
        catch (Exception exception) when (exception is RainAcceleratorException or InvalidOperationException or NotSupportedException)
        { accelerator = null; }
        return new(grid, settings, accelerator);
    }

    // Below this many cells the per-step work is dominated by task scheduling,
    // so the loops run inline instead of through Parallel.For.
    private const int ParallelThreshold = 8000;

    private readonly WaterGrid _grid;
    private readonly float[] _z;
    private readonly double[] _h;
    private readonly double[] _qx;          // discharge across the x faces, [rows x columns+1]
    private readonly double[] _qy;          // discharge across the y faces, [rows+1 x columns]
    private readonly double[] _alpha;       // per-cell shrink factors of the positivity rule
    private readonly bool[] _wet;           // the cell has ground under it
    private readonly int _columns;
    private readonly int _rows;
    private readonly double _cell;
    private readonly bool _parallel;
    private readonly double[] _rowRain;     // rain gained per row this step
    private readonly double[] _rowDrained;  // infiltration per row this step
    private readonly double[] _rowEdge;     // discharge leaving the grid per row this step
    private readonly double[] _rowDeepest;
    private double _water;                  // rain fallen so far, m³
    private double _drained;                // water gone over the edges, m³
    private double _infiltrated;            // water taken by the ground, m³
    private readonly RainSettings _settings;

    private IRainAccelerator? _accelerator;
    private readonly float[] _maxDepth;

    /// <summary>Creates a rainfall simulation over the given surface.</summary>
    public RainSimulation(WaterGrid grid, RainSettings settings, IRainAccelerator? accelerator = null)
    {
        _accelerator = accelerator;
        _grid = grid;
        _settings = settings;
        _columns = grid.Columns;
        _rows = grid.Rows;
        _cell = grid.Cell;
        _z = grid.Z;

        int cells = _columns * _rows;
        _parallel = cells >= ParallelThreshold;
        _h = new double[cells];
        _alpha = new double[cells];
        _wet = new bool[cells];
        _maxDepth = new float[cells];
        // NaN elevation marks a cell with no ground; such cells take no rain and act as outlets.
        for (int index = 0; index < cells; index++) _wet[index] = !float.IsNaN(_z[index]);

        _qx = new double[(_columns + 1) * _rows];
        _qy = new double[_columns * (_rows + 1)];
        _rowRain = new double[_rows];
        _rowDrained = new double[_rows];
        _rowEdge = new double[_rows];
        _rowDeepest = new double[_rows];
    }

    /// <summary>The settings the run was configured with.</summary>
    public RainSettings Settings => _settings;

    /// <summary>The surface on the water stands, dry or wet.</summary>
    public WaterGrid Grid => _grid;

    /// <summary>Seconds of the run so far.</summary>
    public double Time { get; private set; }

    /// <summary>Steps taken so far.</summary>
    public long Steps { get; private set; }

    /// <summary>The water depths, per cell, meters. Valid until the next <see cref="Advance"/>.</summary>
    public ReadOnlySpan<double> Depth => _h;

    /// <summary>The deepest each cell has _ever_ been around during this run (m).</summary>
    public float[] MaxDepth => _maxDepth;

    /// <summary>The deepest water anywhere right now (m).</summary>
    public double DeepestNow { get; private set; }

    /// <summary>Whether the rain is still falling.</summary>
    public bool Raining => Time < Settings.DurationSeconds;

    /// <summary>Which engine advances the water — the graphics device, or the CPU.</summary>
    public string Engine => _accelerator?.Name ?? "CPU";

    /// <summary>Whether the work was dispatched to an accelerating engine.</summary>
    public bool Accelerated => _accelerator != null;

    /// <summary>Releases the accelerator, if the work was offloaded.</summary>
    public void Dispose()
    {
        _accelerator?.Dispose();
        _accelerator = null;
    }

    /// <summary>
    /// Where the water has gone: the rain so far, what still stands, what drained over
    /// the edges and what the ground took.
    /// </summary>
    public WaterBalance Balance
    {
        get
        {
            // The accelerator's counters live on the device until read back (a readback is
            // synchronous) — asked here rather than per step, so the loop never waits for them.
            IRainAccelerator? accelerator = _accelerator;
            if (accelerator is not null)
            {
                // Each read replaces the managed totals with the device's running counts; if that
                // fails, the run continues on the CPU with the last values it had.
                try { (_drained, _infiltrated) = accelerator.Totals(); }
                catch (RainAcceleratorException) { DemoteToCpu(); }
            }
            double standing = 0;
            for (int index = 0; index < _h.Length; index++) standing += _h[index];
            return new WaterBalance(_water, standing * _grid.CellArea, _drained, _infiltrated);
        }
    }

    /// <summary>Adds water to a cell directly (used by tests and the settle scenarios).</summary>
    public void AddWater(int cell, double depth)
    {
        // Water added directly would not reach the device's copy of the state, so this is refused
        // while accelerated.
        if (_accelerator is not null) throw new NotSupportedException("Unavailable for an accelerated rain simulation");
        if (!_wet[cell] || depth <= 0) return;
        _h[cell] += depth;
        _water += depth * _grid.CellArea;
        DeepestNow = Math.Max(DeepestNow, _h[cell]);
    }

    /// <summary>Copies the current depths into a buffer.</summary>
    public void CopyDepth(float[] target)
    {
        for (int index = 0; index < _h.Length; index++) target[index] = (float)_h[index];
    }

    /// <summary>
    /// Advances the water by at least <paramref name="seconds"/> seconds, in time steps
    /// small enough for the CFL bound. <paramref name="budget"/> caps how long the call may
    /// take; the run then stops between steps, so it can <see cref="Advance"/> again later.
    /// </summary>
    public double Advance(double seconds, TimeSpan? budget = null, CancellationToken cancel = default)
    {
        // The accelerator writes depths and peak depths straight into the managed arrays, so when
        // a later failure hands the run back to the CPU, it carries on from that state.
        if (_accelerator is { } accelerator)
        {
            try
            {
                RainProgress progress = accelerator.Advance(seconds, Time, budget, cancel, _h, _maxDepth);
                Time += progress.Advanced;
                Steps += progress.Steps;
                _water += progress.Rain;
                DeepestNow = progress.Deepest;
                return progress.Advanced;
            }
            catch (RainAcceleratorException) { DemoteToCpu(); }
        }

        long start = Stopwatch.GetTimestamp();
        double advanced = 0;
        while (advanced < seconds - 1e-9 && !cancel.IsCancellationRequested)
        {
            // CFL limit: dt ≤ 0.7·cell/√(g·h), with h held at 0.01 m or more so dry starts still
            // take a finite step. Example: cell 1 m, deepest 0.1 m gives about 0.71 s.
            double dt = Math.Min(0.7 * _cell / Math.Sqrt(Gravity * Math.Max(DeepestNow, 0.01)), seconds - advanced);
            // Steps are cut at the moment the rain stops, so no step straddles both rainy and dry
            // time; the 1e-6 floor keeps dt from reaching zero at that boundary.
            if (Raining) dt = Math.Min(dt, Math.Max(Settings.DurationSeconds - Time, 1e-6));
            Step(dt);
            advanced += dt;
            // The budget is checked only after a whole step, so the call can overrun its limit by
            // up to one step's time.
            if (budget is { } limit && Stopwatch.GetElapsedTime(start) > limit) break;
        }
        return advanced;
    }

    /// <summary>Continues the run in managed memory, after the accelerator is gone.</summary>
    private void DemoteToCpu()
    {
        try { _accelerator?.Dispose(); }
        catch (RainAcceleratorException) { }
        _accelerator = null;

        double deepest = 0;                                   // and the deepest water now
        // The accelerator reported only its own deepest value, so it is recomputed from the
        // managed depths, which the CPU time-step bound depends on.
        foreach (double depth in _h) deepest = Math.Max(deepest, depth);
        DeepestNow = deepest;
    }

    private void ParallelFor(int iterations, Action<int> body)
    {
        if (_parallel) Parallel.For(0, iterations, body);
        else for (int index = 0; index < iterations; index++) body(index);
    }

    /// <summary>One local-inertial step over the substance, of set length.</summary>
    private void Step(double dt)
    {
        double area = _grid.CellArea;

        // Rain, and the infiltration — every cell, before the fluxes move anything.
        // Both run per row, so the same row sums go to the volume balance.
        int columns = _columns, rows = _rows;
        double manning2 = Settings.Manning * Settings.Manning;
        double rain = Raining && Settings.DurationSeconds > 0
            ? Settings.RainMm / 1000.0 / Settings.DurationSeconds * dt : 0;
        double infiltration = Settings.InfiltrationMmPerHour / 1000.0 / 3600.0 * dt;
        bool rainOrInfiltration = rain > 0 || infiltration > 0;
        if (rainOrInfiltration)
        {
            ParallelFor(rows, rowIndex =>
            {
                double rainFlux = 0, drainFlux = 0;
                for (int index = rowIndex * columns; index < (rowIndex + 1) * columns; index++)
                {
                    if (!_wet[index]) continue;
                    _h[index] += rain;
                    rainFlux += rain;
                    if (infiltration > 0 && _h[index] > 0)
                    {
                        // Infiltration takes at most what the cell holds, so the ground never
                        // drives the depth below zero.
                        double drained = Math.Min(infiltration, _h[index]);
                        _h[index] -= drained;
                        drainFlux += drained;
                    }
                }
                // Per-row sums let rows run in parallel without shared accumulators; they are
                // totalled afterwards on one thread, so the balance adds up the same way on every
                // run.
                _rowRain[rowIndex] = rainFlux;
                _rowDrained[rowIndex] = drainFlux;
            });
            for (int rowIndex = 0; rowIndex < rows; rowIndex++)
            {
                _infiltrated += _rowDrained[rowIndex] * area;
                _water += _rowRain[rowIndex] * area;
            }
        }

        // Discharge across every face, from the surface's free water face.
        ParallelFor(rows, rowIndex =>
        {
            for (int face = 0; face <= columns; face++)
            {
                int west = face > 0 ? rowIndex * columns + face - 1 : -1;
                int east = face < columns ? rowIndex * columns + face : -1;
                _qx[rowIndex * (columns + 1) + face] = Flux(west, east, _qx[rowIndex * (columns + 1) + face], dt, manning2);
            }
        });
        ParallelFor(rows + 1, faceRow =>
        {
            for (int column = 0; column < columns; column++)
            {
                int north = faceRow > 0 ? (faceRow - 1) * columns + column : -1;
                int south = faceRow < rows ? faceRow * columns + column : -1;
                _qy[faceRow * columns + column] = Flux(north, south, _qy[faceRow * columns + column], dt, manning2);
            }
        });

        // How much each cell's outflow would take, against what it holds — contiguous per row.
        ParallelFor(rows, rowIndex =>
        {
            for (int column = 0; column < columns; column++)
            {
                int index = rowIndex * columns + column;
                if (!_wet[index]) { _alpha[index] = 0; continue; }

                double outflow = Math.Max(-_qx[rowIndex * (columns + 1) + column], 0)        // west face out
                               + Math.Max(_qx[rowIndex * (columns + 1) + column + 1], 0)    // east face out
                               + Math.Max(-_qy[rowIndex * columns + column], 0)             // north face out
                               + Math.Max(_qy[(rowIndex + 1) * columns + column], 0);       // south face out
                double demanded = outflow * dt / _cell;
                // The positivity rule: when the outflows over one step would take more than the
                // cell holds, every outgoing face of the cell is scaled by h/demanded, so the cell
                // empties to zero at most. Example: h 0.01, demanded 0.04 gives a factor of 0.25.
                _alpha[index] = demanded > _h[index] && demanded > 0 ? _h[index] / demanded : 1;
            }
        });

        // Shrink every outflowing face by its driver's factor.
        ParallelFor(rows, rowIndex =>
        {
            for (int face = 0; face <= columns; face++)
            {
                double value = _qx[rowIndex * (columns + 1) + face];
                if (value == 0) continue;
                // The driver is the cell the water leaves, west for positive flow and east for
                // negative; a face whose driver lies outside the grid carries no flow.
                int driver = value > 0 ? (face > 0 ? rowIndex * columns + face - 1 : -1) : (face < columns ? rowIndex * columns + face : -1);
                _qx[rowIndex * (columns + 1) + face] = driver >= 0 ? value * _alpha[driver] : 0;
            }
        });
        ParallelFor(rows + 1, faceRow =>
        {
            for (int column = 0; column < columns; column++)
            {
                double value = _qy[faceRow * columns + column];
                if (value == 0) continue;
                int driver = value > 0 ? (faceRow > 0 ? (faceRow - 1) * columns + column : -1) : (faceRow < rows ? faceRow * columns + column : -1);
                _qy[faceRow * columns + column] = driver >= 0 ? value * _alpha[driver] : 0;
            }
        });

        // Update every row, and count what leaves at the grid edge — per row too.
        ParallelFor(rows, rowIndex =>
        {
            double drain = 0;
            double deepest = 0;
            for (int column = 0; column < columns; column++)
            {
                int index = rowIndex * columns + column;
                if (!_wet[index]) continue;
                double delta = (_qx[rowIndex * (columns + 1) + column] - _qx[rowIndex * (columns + 1) + column + 1]
                              + _qy[rowIndex * columns + column] - _qy[(rowIndex + 1) * columns + column]) * dt / _cell;
                double updated = _h[index] + delta;
                // Even after the alpha scaling, floating-point round-off can leave a depth
                // slightly negative; the clamp keeps h at zero or above.
                if (updated < 0) updated = 0;                     // round-off only — no negative water
                _h[index] = updated;
                if (updated > MaxDepth[index]) MaxDepth[index] = (float)updated;
                if (updated > deepest) deepest = updated;

                // Discharge crossing a face out of the grid leaves with the water.
                if (_qx[rowIndex * (columns + 1) + column] < 0 && (column == 0 || !_wet[index - 1])) drain -= _qx[rowIndex * (columns + 1) + column];
                if (_qx[rowIndex * (columns + 1) + column + 1] > 0 && (column == columns - 1 || !_wet[index + 1])) drain += _qx[rowIndex * (columns + 1) + column + 1];
                if (_qy[rowIndex * columns + column] < 0 && (rowIndex == 0 || !_wet[index - columns])) drain -= _qy[rowIndex * columns + column];
                if (_qy[(rowIndex + 1) * columns + column] > 0 && (rowIndex == rows - 1 || !_wet[index + columns])) drain += _qy[(rowIndex + 1) * columns + column];
            }
            _rowEdge[rowIndex] = drain;
            _rowDeepest[rowIndex] = deepest;
        });

        double edge = 0, rowDeepest = 0;
        for (int rowIndex = 0; rowIndex < rows; rowIndex++)
        {
            edge += _rowEdge[rowIndex];
            rowDeepest = Math.Max(rowDeepest, _rowDeepest[rowIndex]);
        }
        // Edge counters are unit discharges (m²/s); multiplying by dt and the face width (the cell
        // size) turns them into m³.
        _drained += edge * dt * _cell;
        DeepestNow = rowDeepest;
        Time += dt;
        Steps++;
    }

    /// <summary>Unit discharge across one face, from the two cells either side (0 for a wall).</summary>
    private double Flux(int left, int right, double previous, double dt, double manning2)
    {
        bool l = left >= 0 && _wet[left];
        bool r = right >= 0 && _wet[right];
        if (!l && !r) return 0;

        // A boundary face: the one wet cell behind it falls straight out.
        if (!l || !r)
        {
            double depth0 = _h[l ? left : right];
            if (depth0 <= DryDepth) return 0;
            double cube = Math.Cbrt(depth0);
            // Outflow at a boundary face follows depth^(5/3) / n, Manning's form with 0.1 standing
            // in for the root of the bed slope; Cbrt taken once and raised to the fifth gives
            // h^(5/3). Example: depth 0.008 m, n 0.04 gives 0.032·0.1/0.04 = 0.08 m²/s.
            double gone = cube * cube * cube * cube * cube * 0.1 / Math.Sqrt(manning2);
            return l ? gone : -gone;
        }

        double h0 = _h[left], h1 = _h[right];
        if (h0 <= DryDepth && h1 <= DryDepth) return 0;

        // The free water face — never `_z[face]` alone, so a depression reads as pooled water.
        double floor0 = _z[left], floor1 = _z[right];
        double wa0 = floor0 + h0;
        double wa1 = floor1 + h1;
        // The depth that drives flow is measured above the higher of the two floors, so water
        // cannot be drawn up a step from a cell whose surface sits below the neighbour's ground.
        double drive = Math.Max(wa0, wa1) - Math.Max(floor0, floor1);   // the depth that drives flow
        if (drive <= DryDepth) return 0;                                // water but no head: no flux

        double slope = (wa1 - wa0) / _cell;                             // positive slope drives flow into `left`
        double wet13 = Math.Cbrt(drive);
        double wet23 = wet13 * wet13;
        double wet43 = wet23 * wet23;
        double wet103 = wet43 * wet43 * wet23;
        // One semi-implicit update: next flux = dt·g·D·S over one plus what friction takes.
        double next = (previous - Gravity * drive * dt * slope) / (1 + Gravity * drive * dt * manning2 * Math.Abs(previous) / wet103);
        // Caps the unit discharge at drive·√(g·drive), critical flow for that depth, so a large
        // slope or a tiny friction term cannot produce an unbounded flux.
        double cap = drive * Math.Sqrt(Gravity * drive);
        return Math.Clamp(next, -cap, cap);
    }
}

/// <summary>
/// Joins a model's segments into whole runs. The chain's own vertices are the
/// analyser's coordinates of the snapped rows, exactly, so endpoints are
/// matched on a rounded key rather than by proximity.
/// </summary>
public static class SegmentChainer
{
    /// <summary>A chain of the joined runs.</summary>
    /// <param name="Points">The chain's coordinates, in order.</param>
    /// <param name="Closed">Whether the run came back to where it began.</param>
    public sealed record Chain(List<(double X, double Y)> Points, bool Closed);

    /// <summary>Endpoint coordinates rounded to keep duplicates equal.</summary>
    public readonly record struct Key(long A, long B);

    /// <summary>Joins segments into chains, each following its segments in order.</summary>
    public static List<Chain> Join(IReadOnlyList<(Key A, Key B, (double X, double Y) PA, (double X, double Y) PB)> segments)
    {
        // Which segments meet at each endpoint.
        var byEndpoint = new Dictionary<Key, (int First, int Second)>();
        void Attach(Key key, int index)
        {
            if (byEndpoint.TryGetValue(key, out (int First, int Second) attached))
                byEndpoint[key] = attached.Second < 0 ? (attached.First, index) : attached;
            else
                byEndpoint[key] = (index, -1);
        }

        for (int index = 0; index < segments.Count; index++)
        {
            Attach(segments[index].A, index);
            Attach(segments[index].B, index);
        }

        var used = new bool[segments.Count];
        var chains = new List<Chain>();

        // Prefer starting at a segment with a free end — a dead end before a loop.
        int Touches(int index) => byEndpoint[segments[index].A].Second >= 0 && byEndpoint[segments[index].B].Second >= 0 ? 1 : 0;
        foreach (int start in Enumerable.Range(0, segments.Count).OrderBy(Touches))
        {
            if (used[start]) continue;
            used[start] = true;

            var (from, into, pa, pb) = segments[start];
            (Key first, Key head, (double X, double Y) source, (double X, double Y) step) = byEndpoint[into].Second >= 0 || byEndpoint[from].Second < 0
                ? (from, into, pa, pb)
                : (into, from, pb, pa);
            var points = new List<(double X, double Y)> { source, step };
            int current = start;
            Key tail = head;
            bool closed = false;
            while (true)
            {
                // Reaching the start key again closes the loop; the repeated last point is dropped
                // so a closed chain lists each vertex once.
                if (tail.Equals(first)) { closed = true; points.RemoveAt(points.Count - 1); break; }
                int index = Other(tail, current);
                if (index < 0 || used[index]) break;
                used[index] = true;
                var (a, b, ca, cb) = segments[index];
                if (a.Equals(tail)) { points.Add(cb); tail = b; }
                else { points.Add(ca); tail = a; }
                current = index;
            }
            chains.Add(new(points, closed));
        }

        return chains;

        int Other(Key key, int except)
        {
            (int first, int second) = byEndpoint[key];
            // Returns the segment at the key other than the current one; -1 means the end is free.
            return first != except ? first : second;
        }
    }
}

/// <summary>
/// One vertex of a surface shape: a point on the model at a depth.
/// Immutable.
/// </summary>
/// <param name="X">Model X (easting), in meters.</param>
/// <param name="Y">Model Y (northing), in meters.</param>
/// <param name="Z">Depth at the vertex, in meters.</param>
public readonly record struct SurfacePoint(double X, double Y, double Z);

/// <summary>
/// One station of a section's profile view: the distance along the profile
/// and the point it came from. Immutable.
/// </summary>
/// <param name="Station">Distance along the profile, in meters.</param>
/// <param name="X">Model X (easting), in meters.</param>
/// <param name="Y">Model Y (northing), in meters.</param>
/// <param name="Z">Depth at the station, in meters.</param>
public readonly record struct ProfileSample(double Station, double X, double Y, double Z);

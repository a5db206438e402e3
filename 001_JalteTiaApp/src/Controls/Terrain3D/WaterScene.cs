using System.Diagnostics;
using JalteTia.Core.Terrain;
using JalteTia.Core.Work;
using JalteTia.Rendering.Gpu.Terrain3D;

namespace JalteTia.App.Controls.Terrain3D;

/// <summary>Rain over a finished surface: wraps a water analysis, lays
/// its flow paths into a terrain water layer and animates a storm over
/// it.</summary>
public sealed class WaterScene : IDisposable
{
    /// <summary>Whether the GPU rain accelerator is used when one can be
    /// created.</summary>
    public static bool UseGpuRain
    {
        get => useGpuRain;
        set => useGpuRain = value;
    }

    /// <summary>Installs the GPU accelerator factory for rain runs, unless
    /// one is already installed.</summary>
    public static void EnableGpuRain()
    {
        // Only set when nothing is installed, so an existing factory is kept; the flag is read on
        // every run, so toggling it later still applies.
        RainSimulation.AcceleratorFactory ??=
            (grid, settings) => UseGpuRain
                ? GpuRain.TryCreate(grid, settings)
                : null;
    }

    public const int GridCells = 147456;

    const double FrameInterval = 0.012;

    readonly object gate = new();
    readonly WaterAnalysis waterAnalysis;
    readonly TerrainWater waterLayer;
    RainSimulation? simulation;
    CancellationTokenSource? loopCancel;
    Task loopTask = Task.CompletedTask;
    double speed = 60;
    bool running;

    /// <summary>The moving depths of the rain heads, and the run's own
    /// depths kept beside them while those are set.</summary>
    float[]? drop;
    float[]? rawDepth;

    /// <summary>A still water display (if any) shown while no storm runs
    /// (see <see cref="ShowStill"/>).</summary>
    float[]? stillDepth;

    public const double ConvergenceCells = 3;

    public static Task<WaterScene> CreateAsync(ISurfaceModel model, CancellationToken cancel = default) =>
        Task.Run(
            () =>
            {
                using WorkItem work = LongWork.Begin("<title>");
                work.Step("<step>");

                var grid = WaterGrid.From(model, GridCells, 0, cancel);
                return new WaterScene(WaterAnalysis.Compute(grid, cancel));
            },
            cancel);

    /// <summary>Takes a grid and computes its analysis.</summary>
    public static WaterScene From(WaterGrid grid) => new(WaterAnalysis.Compute(grid));

    WaterScene(WaterAnalysis analysis)
    {
        waterAnalysis = analysis;
        WaterGrid grid = analysis.Grid;
        int cells = grid.Columns * grid.Rows;
        (double floor, double top) = grid.Range();
        // The longer side of the grid sets the dash length, so dashes scale with the site.
        double span = Math.Max(grid.MaxX - grid.MinX, grid.MaxY - grid.MinY);
        waterLayer = new TerrainWater
        {
            Columns = grid.Columns,
            Rows = grid.Rows,
            MinX = grid.MinX,
            MinY = grid.MinY,
            Cell = grid.Cell,
            Depth = new float[cells],
            Path = PathStrength(analysis),
            Distance = analysis.DistanceToOutlet,
            // Dashes: a 45th of the surface's longer side, not a fixed pitch.
            DashLength = span / 45,
            DeepDepth = Math.Max((top - floor) * 0.02, 0.3),
        };
    }

    /// <summary>The finished analysis the scene wraps.</summary>
    public WaterAnalysis Analysis => waterAnalysis;

    public WaterGrid Grid => Analysis.Grid;
    public TerrainWater Layer => waterLayer;
    public RainSimulation? Rain => simulation;
    public bool Running => running;

    /// <summary>Target simulated seconds per wall second, clamped to
    /// 0.1–100,000; <see cref="ActualSpeed"/> is what the machine
    /// managed.</summary>
    public double Speed
    {
        get => speed;
        set => speed = Math.Clamp(value, 0.1, 100_000);
    }

    double actualSpeed;
    public double ActualSpeed
    {
        get => actualSpeed;
        private set => actualSpeed = value;
    }

    public event Action? Changed;

    /// <summary>
    /// Longest chain of upstream cells feeding each cell, in topological order from the sources; a
    /// negative receiver marks an outlet. Cells on a cycle never reach zero pending and keep
    /// whatever length they had by then.
    /// </summary>
    static int[] UpstreamLengths(int[] receiver)
    {
        int count = receiver.Length;
        var pending = new int[count];
        for (int i = 0; i < count; i++)
        {
            if (receiver[i] >= 0)
                pending[receiver[i]]++;
        }

        var order = new int[count];
        var queue = new Queue<int>();
        for (int i = 0; i < count; i++)
        {
            if (pending[i] == 0)
                queue.Enqueue(i);
        }

        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            int r = receiver[i];
            if (r < 0)
                continue;
            // A receiver takes one more than its longest feeder, e.g. feeders of length 0 and 3
            // give it 4.
            order[r] = Math.Max(order[r], order[i] + 1);
            if (--pending[r] == 0)
                queue.Enqueue(r);
        }
        return order;
    }

    static bool useGpuRain = true;

    /// <summary>Per-cell strength of the flow paths, 0.35–1 on a log scale
    /// of the accumulated drainage, widened around the strongest.</summary>
    public static float[] PathStrength(WaterAnalysis analysis)
    {
        WaterGrid grid = analysis.Grid;
        int cells = grid.Columns * grid.Rows;
        var strength = new float[cells];
        // Paths start at the larger of 0.3% of the peak drainage and 30 cells' area, so tiny grids
        // still get a floor.
        double onset = Math.Max(
            analysis.MaxAccumulation * 0.003,
            grid.CellArea * 30);
        // The 1.01 keeps the log range positive when the peak drainage is at or below the onset.
        double range = Math.Log(Math.Max(analysis.MaxAccumulation, onset * 1.01) / onset);
        int[] heights = UpstreamLengths(analysis.Downstream);
        for (int i = 0; i < cells; i++)
        {
            float drainage = analysis.Accumulation[i];
            // Also skips cells whose drainage is small for how far upstream they reach, thinning
            // long weak tails.
            if (drainage < onset || drainage < 3 * (heights[i] + 1) * grid.CellArea)
                continue;
            // Maps the onset to 0.35 and the peak to 1 on a log scale; for example, drainage at
            // the square root of onset times peak gives about 0.68.
            strength[i] = (float)(0.35 + 0.65 * Math.Clamp(
                Math.Log(drainage / onset) / range, 0, 1));
        }
        // Widening reads the unwidened strengths and writes to a copy, so it does not cascade
        // along a path.
        var widened = (float[])strength.Clone();
        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                float s = strength[(row * grid.Columns) + column];
                // Only strong paths spread: above 0.85 by two cells, above 0.6 by one; neighbours
                // get 80% of the strength in the first ring and 50% in the second.
                int reach = s > 0.85 ? 2 : s > 0.6 ? 1 : 0;
                for (int dy = -reach; dy <= reach; dy++)
                {
                    int neighbour = row + dy;
                    if (neighbour < 0 || neighbour >= grid.Rows)
                        continue;
                    for (int dx = -reach; dx <= reach; dx++)
                    {
                        if (dx == 0 && dy == 0)
                            continue;
                        int nx = column + dx;
                        if (nx < 0 || nx >= grid.Columns)
                            continue;
                        int n = (neighbour * grid.Columns) + nx;
                        widened[n] = Math.Max(
                            widened[n],
                            s * (Math.Max(Math.Abs(dx), Math.Abs(dy)) == 1 ? 0.8f : 0.5f));
                    }
                }
            }
        }
        return widened;
    }

    /// <summary>Depths subtracted from the run's own before they are
    /// shown; ignored unless it matches the grid's cell count.</summary>
    public float[]? Drop
    {
        get => drop;
        set
        {
            lock (gate)
            {
                // A drop of the wrong length is discarded; a raw buffer exists exactly when a drop
                // does.
                drop = value is not null && value.Length == Layer.Depth.Length ? value : null;
                rawDepth = drop is null ? null : new float[Layer.Depth.Length];
            }
        }
    }

    /// <summary>The run's own depths before <see cref="Drop"/> is taken
    /// off; without a drop, the layer's depth itself.</summary>
    public float[] RawDepth => rawDepth ?? Layer.Depth;

    void CopyRain(RainSimulation rain)
    {
        float[]? under = rawDepth;
        float[]? overHeads = drop;
        // Reads both fields once, so a concurrent Drop change cannot leave them mismatched partway
        // through.
        if (under is null || overHeads is null)
        {
            rain.CopyDepth(Layer.Depth);
        }
        else
        {
            rain.CopyDepth(under);
            float[] depth = Layer.Depth;
            for (int i = 0; i < depth.Length; i++)
                depth[i] = Math.Max(under[i] - overHeads[i], 0f);
        }
        // The version bump tells the renderer the depth buffer changed.
        this.Layer.Version++;
    }

    /// <summary>Starts a storm. The grid is cleared first, then the run
    /// is resumed.</summary>
    public void StartRain(RainSettings settings)
    {
        // Waits for the loop first, so it cannot touch the simulation that is about to be
        // replaced.
        Stop();
        lock (gate)
        {
            simulation?.Dispose();
            simulation = RainSimulation.Create(Grid, settings);
            Array.Clear(Layer.Depth);
            float[]? raw = rawDepth;
            if (raw is not null)
                Array.Clear(raw);
            this.Layer.Version++;
        }
        Resume();
    }

    /// <summary>Pauses the run; the water stays where it was.</summary>
    public void Pause()
    {
        running = false;
        Stop();
    }

    /// <summary>Continues a paused run on a background loop.</summary>
    public void Resume()
    {
        // A second Resume while running would start a second loop over the same run.
        if (simulation is null || running)
            return;
        running = true;
        loopCancel = new CancellationTokenSource();
        CancellationToken token = loopCancel.Token;
        loopTask = Task.Run(() => RunLoop(token), token);
    }

    /// <summary>Stops and discards the run, falling back to the still
    /// display (if any).</summary>
    public void ClearRain()
    {
        // The loop must stop before the simulation is disposed under the lock.
        Pause();
        lock (gate)
        {
            simulation?.Dispose();
            simulation = null;
            LayStill();
        }
        Changed?.Invoke();
    }

    /// <summary>Keeps a still depth display to show while no storm runs;
    /// with a storm in the scene the figure is left as it is.</summary>
    public void ShowStill(float[]? still)
    {
        lock (gate)
        {
            stillDepth = still;
            // While a storm exists, the new still display is only stored, and is laid down when
            // the rain is cleared.
            if (simulation is null)
                LayStill();
        }
        Changed?.Invoke();
    }

    void LayStill()
    {
        float[]? still = stillDepth;
        if (still is not null && still.Length == Layer.Depth.Length)
            Array.Copy(still, Layer.Depth, still.Length);
        else
            Array.Clear(Layer.Depth);
        float[]? raw = rawDepth;
        if (raw is not null)
            Array.Clear(raw);
        this.Layer.Version++;
    }

    /// <summary>Advances the run by <paramref name="seconds"/> of
    /// simulated time on the <b>calling thread</b> — no task, no
    /// cancellation source, no wall-clock pacing.</summary>
    public void AdvanceRain(double seconds)
    {
        // Read outside the lock; the lock then serialises this step against the background loop.
        RainSimulation? rain = simulation;
        if (rain is null)
            return;
        lock (gate)
        {
            rain.Advance(seconds);
            CopyRain(rain);
        }
    }

    void RunLoop(CancellationToken cancel)
    {
        var wall = Stopwatch.StartNew();
        double previous = wall.Elapsed.TotalSeconds;
        while (!cancel.IsCancellationRequested)
        {
            // The run can be cleared while this frame runs; the loop then
            // exits on the null check.
            RainSimulation? rain = simulation;
            if (rain is null)
                break;
            double now = wall.Elapsed.TotalSeconds;
            // Caps a single frame at 0.1 s, so a stall does not ask the run for a huge step.
            double elapsed = Math.Min(now - previous, 0.1);
            previous = now;
            double wanted = elapsed * speed;

            double simulated;
            lock (gate)
            {
                // The step is limited by a wall-time budget, so the simulated time may fall short
                // of what was wanted; ActualSpeed reports what was really simulated.
                TimeSpan budget = rain.Accelerated ? AcceleratedBudget : FallbackBudget;
                simulated = rain.Advance(wanted, budget, cancel);
                CopyRain(rain);
            }
            // Guards against dividing by a near-zero frame time.
            ActualSpeed = elapsed > 1e-6 ? simulated / elapsed : 0;
            Changed?.Invoke();

            double used = wall.Elapsed.TotalSeconds - now;
            // Paces frames to about 12 ms, sleeping only for what the step left over.
            if (used < FrameInterval)
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(FrameInterval - used));
        }
    }

    void Stop()
    {
        loopCancel?.Cancel();
        try
        {
            // Waits at most two seconds; after that the loop may still be running.
            loopTask.Wait(2000);
        }
        catch (AggregateException)
        {
            // The loop observing its own cancellation is not an error.
        }
        loopCancel?.Dispose();
        loopCancel = null;
        running = false;
    }

    public void Dispose()
    {
        Stop();
        lock (gate)
            simulation?.Dispose();
    }

    static readonly TimeSpan FallbackBudget = TimeSpan.FromMilliseconds(12);
    static readonly TimeSpan AcceleratedBudget = TimeSpan.FromMilliseconds(8);
}

using JalteTia.Core.Geometry;
using JalteTia.Core.Work;

namespace JalteTia.Core.Terrain;

/// <summary>
/// Runs the same storm twice over the same ground — once as it is, once with the connections carved — and reports what each
/// well-defined depression held and for how long.
/// </summary>
/// <remarks>
/// When asked to stop early, a run ends once the rain is over and every watched depression has held its volume for five minutes.
/// </remarks>
public sealed record DrainageComparison
{
    public required IReadOnlyList<AccumulationRain> Items { get; init; }

    public required RainSettings Settings { get; init; }

    public double Simulated { get; init; }

    public WaterBalance Before { get; init; }

    public WaterBalance After { get; init; }

    /// <summary>Size of a grid cell in metres on the grid the comparison ran on, which may be coarser than the terrain's own to keep the runtime bounded.</summary>
    public double Cell { get; init; }

    /// <summary>Simulated time in seconds at which the run before carving ended.</summary>
    public double RanBefore { get; init; }

    public double RanAfter { get; init; }

    /// <summary>The length of time in seconds a depression's volume must hold steady before the run is called settled.</summary>
    public const double SettleWindow = 300;

    /// <summary>How far a depression's volume may still drift within <see cref="SettleWindow"/> and still count as settled — as a fraction of the most water it has held.</summary>
    public const double SettleTolerance = 0.001;

    /// <summary>Estimated amount of work above which the grid is coarsened before the run.</summary>
    public const double DefaultBudget = 1_500_000_000;

    public static DrainageComparison Run(
        DrainageStudy study, DitchCarver carver, RainSettings settings, IReadOnlyList<int> ids, double horizon,
        CancellationToken cancel = default, double budget = DefaultBudget, Action<double>? progress = null, bool accelerated = false,
        BeforeRain? remembered = null, bool stopEarly = false)
    {
        var grid = study.Grid;
        var simulated = settings.DurationSeconds + Math.Max(horizon, 0);
        var work = LongWork.Current;
        // Deepest expected water, used as the wave-speed depth in the cost estimate; the 0.1 m
        // floor keeps the step finite when no depression is found or all depths are zero.
        var extent = Math.Max(0.1, (ids.Select(id => study.Find(id)?.Depth ?? 0).DefaultIfEmpty(0).Max()) + carver.MaxDepth);

        RainSimulation? runtime = null;
        if (accelerated)
        {
            runtime = RainSimulation.Create(grid, settings);
            if (!runtime.Accelerated)
            {
                runtime.Dispose();
                runtime = null;
            }
        }

        var columns = 1;
        while (runtime == null && columns < 16 && Cost(columns) > budget) columns++;
        var g = columns == 1 ? grid : Coarsen(grid, columns);
        var depression = study.Analysis.DepressionOf;

        var members = ids.ToDictionary(id => id, _ => new List<int>());
        if (columns == 1)
        {
            for (var i = 0; i < depression.Length; i++)
                if (depression[i] > 0 && members.TryGetValue(depression[i], out var list)) list.Add(i);
        }
        else
        {
            var tally = new Dictionary<(int Cell, int Id), int>();
            for (var i = 0; i < depression.Length; i++)
            {
                if (depression[i] <= 0 || !members.ContainsKey(depression[i])) continue;
                // Maps a fine cell to the coarse cell containing it: column is i % Columns, row is
                // i / Columns, each divided by the block size; with factor 4, fine column 10 row 7
                // lands in coarse column 2 row 1.
                var c = g.Index(i % grid.Columns / columns, i / grid.Columns / columns);
                var slot = (c, depression[i]);
                tally[slot] = tally.GetValueOrDefault(slot) + 1;
            }
            foreach (var ((c, id), n) in tally)
                if (n * 4 >= columns * columns) members[id].Add(c);

            // Adds the coarse cell under each depression's own point, so a depression too small to
            // reach the quarter share still has at least one watched cell.
            foreach (var id in ids)
            {
                var item = study.Find(id);
                if (item == null) continue;
                var c = g.CellAt(item.X, item.Y);
                if (c >= 0 && !members[id].Contains(c)) members[id].Add(c);
            }
        }

        var carved = carver.Burn(g);
        // From here the flag means the accelerated runtime was actually obtained, so the cache key
        // and the after run follow what ran rather than what was asked.
        accelerated = runtime != null;
        // The early-stop suffix keeps full and shortened runs apart in the cache, since they end
        // at different times; ids are sorted so their order does not matter.
        var key = (grid, settings, simulated, columns, accelerated, string.Join(",", ids.Order()) + (stopEarly ? "-early" : string.Empty));
        var ranBefore = 0.5;
        Dictionary<int, Was> before;
        WaterBalance beforeBalance;
        double beforeTime;
        var hit = remembered?.Get(key);
        if (hit != null)
        {
            (before, beforeBalance, beforeTime) = hit.Value;
            // The after run always builds its own runtime on the carved grid, so this one would
            // otherwise be left open.
            runtime?.Dispose();
            // With the before run reused, the whole progress range goes to the after run; the
            // runtime created for the before run is released unused.
            ranBefore = 0;
        }
        else
        {
            work?.Step("Before the channel is dug", 0);
            (before, beforeBalance, beforeTime) = Run(g, settings, simulated, members, cancel, t => { work?.Report(t * 0.5); progress?.Invoke(t * 0.5); }, runtime, stopEarly);
            remembered?.Put(key, before, beforeBalance, beforeTime);
        }

        work?.Step("After the channel is dug", ranBefore);
        (var after, var afterBalance, var afterTime) = Run(
            carved, settings, simulated, members, cancel, t => { work?.Report(ranBefore + t * (1 - ranBefore)); progress?.Invoke(ranBefore + t * (1 - ranBefore)); },
            accelerated ? RainSimulation.Create(carved, settings) : null, stopEarly);

        var items = ids.Select(id => new AccumulationRain
        {
            Id = id,
            VolumeBefore = before[id].MaxVolume,
            VolumeAfter = after[id].MaxVolume,
            AreaBefore = before[id].MaxArea,
            AreaAfter = after[id].MaxArea,
            DepthBefore = before[id].MaxDepth,
            DepthAfter = after[id].MaxDepth,
            EmptyBefore = before[id].EmptyAt,
            EmptyAfter = after[id].EmptyAt,
            LeftBefore = before[id].LastVolume,
            LeftAfter = after[id].LastVolume
        }).ToList();
        return new DrainageComparison
        {
            Items = items,
            Settings = settings,
            Simulated = simulated,
            Before = beforeBalance,
            After = afterBalance,
            Cell = g.Cell,
            RanBefore = beforeTime,
            RanAfter = afterTime
        };

        double Cost(int factor) =>
            2 * ((double)grid.Z.Length / (factor * factor)) * (simulated / (0.7 * grid.Cell * factor / Math.Sqrt(9.80665 * extent)));
    }

    /// <summary>Averages each <paramref name="factor"/> × <paramref name="factor"/> block into one cell, leaving it empty unless at least half of the block has ground.</summary>
    public static WaterGrid Coarsen(WaterGrid fine, int factor)
    {
        var columns = (fine.Columns + factor - 1) / factor;
        var rows = (fine.Rows + factor - 1) / factor;
        var z = new float[columns * rows];
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < columns; c++)
            {
                double total = 0;
                var wet = 0;
                var count = 0;
                for (var dr = 0; dr < factor; dr++)
                    for (var dc = 0; dc < factor; dc++)
                    {
                        var cc = c * factor + dc;
                        var rr = r * factor + dr;
                        if (cc >= fine.Columns || rr >= fine.Rows) continue;
                        count++;
                        var v = fine.Z[fine.Index(cc, rr)];
                        if (float.IsNaN(v)) continue;
                        total += v;
                        wet++;
                    }

                // A block becomes ground only if at least half of the cells inside the grid have
                // elevation; edge blocks count only their in-grid cells, so 2 of 3 real cells is
                // enough.
                z[r * columns + c] = wet * 2 >= count && wet > 0 ? (float)(total / wet) : float.NaN;
            }

        return new WaterGrid(columns, rows, fine.Cell * factor, fine.MinX, fine.MinY, z);
    }

    private static (Dictionary<int, Was> States, WaterBalance Balance, double Time) Run(
        WaterGrid grid, RainSettings settings, double simulated, Dictionary<int, List<int>> members, CancellationToken cancel, Action<double> progress,
        RainSimulation? given = null, bool stopEarly = false)
    {
        using var simulation = given ?? new RainSimulation(grid, settings);
        var states = members.Keys.ToDictionary(k => k, _ => new Was());
        var cell = grid.CellArea;
        const int samples = 400;
        // Depressions are sampled 400 times over the run, so peak values and the emptying time are
        // only as fine as simulated / 400 seconds.
        var step = simulated / samples;
        // How far back each depression's recent behaviour is remembered — long enough to tell a depression that has settled apart from one that is still filling or emptying slowly.
        var history = new Queue<(double Time, Dictionary<int, double> Volumes)>();
        for (var s = 0; s < samples; s++)
        {
            cancel.ThrowIfCancellationRequested();
            simulation.Advance(step, null, cancel);
            var depth = simulation.Depth;
            foreach (var (id, cells) in members)
            {
                double volume = 0, area = 0, deepest = 0;
                foreach (var c in cells)
                {
                    var d = depth[c];
                    volume += d;
                    // Only cells at least 1 cm deep count toward the flooded area, so a thin film
                    // does not inflate it.
                    if (d >= 0.01) area += cell;
                    deepest = Math.Max(deepest, d);
                }

                volume *= cell;
                var state = states[id];
                state.MaxVolume = Math.Max(state.MaxVolume, volume);
                state.MaxArea = Math.Max(state.MaxArea, area);
                state.MaxDepth = Math.Max(state.MaxDepth, deepest);
                state.LastVolume = volume;
                // Emptying is judged only after the rain stops, and is reported from the end of
                // the rain; a depression counts as empty at 5% of its peak or 1 m³, whichever is
                // larger, and a depression that never held water never gets a time.
                if (simulation.Time > settings.DurationSeconds
                    && state.EmptyAt == null
                    && state.MaxVolume > 0
                    && volume <= Math.Max(state.MaxVolume * 0.05, 1))
                    state.EmptyAt = simulation.Time - settings.DurationSeconds;
            }

            progress((s + 1.0) / samples);
            // The settled check runs only after the rain, so the history starts then and a full
            // window must pass after the rain before an early stop.
            if (stopEarly && simulation.Time > settings.DurationSeconds && Settled(history, simulation.Time, states)) { progress(1); break; }
        }

        return (states, simulation.Balance, simulation.Time);
    }

    /// <summary>True once every watched depression that has not emptied has held its volume, within <see cref="SettleTolerance"/>, over the last <see cref="SettleWindow"/> seconds.</summary>
    private static bool Settled(Queue<(double Time, Dictionary<int, double> Volumes)> history, double now, Dictionary<int, Was> states)
    {
        history.Enqueue((now, states.ToDictionary(s => s.Key, s => s.Value.LastVolume)));
        while (history.Count > 1 && history.ElementAt(1).Time <= now - SettleWindow) history.Dequeue();
        var oldest = history.Peek();
        var settled = oldest.Time <= now - SettleWindow;
        foreach (var (id, state) in states)
        {
            // A depression that has already emptied counts as settled.
            if (state.EmptyAt != null) continue;
            // Tolerance scales with each depression's peak; a depression that never held water has
            // zero tolerance and settles only at no change.
            if (!settled || Math.Abs(state.LastVolume - oldest.Volumes[id]) > SettleTolerance * state.MaxVolume) return false;
        }

        return true;
    }

    internal sealed class Was
    {
        public double MaxVolume;
        public double MaxArea;
        public double MaxDepth;
        public double? EmptyAt;
        public double LastVolume;
    }

    /// <summary>Remembers the run before carving, so a later comparison on the same grid, settings and depressions can reuse it instead of running it again.</summary>
    public sealed class BeforeRain
    {
        /// <summary>
        /// Reads and writes are locked so one instance can be shared by comparisons on different
        /// threads.
        /// </summary>
        private readonly object gate = new();
        /// <summary>
        /// Holds a single entry; each new store replaces the one before.
        /// </summary>
        private (WaterGrid Grid, RainSettings Settings, double Simulated, int Columns, bool Accelerated, string Id)? key;
        private Dictionary<int, Was>? states;
        private WaterBalance balance;
        private double time;
        private int hits;

        public int Hits
        {
            get { return hits; }

            private set { hits = value; }
        }

        internal (Dictionary<int, Was> States, WaterBalance Balance, double Time)? Get((WaterGrid Grid, RainSettings Settings, double Simulated, int Columns, bool Accelerated, string Id) key)
        {
            lock (gate)
            {
                // The grid is compared by reference, so a grid with equal contents but a different
                // instance misses; only the last stored run is kept.
                if (states == null || (object)this.key!.Value.Grid != key.Grid || this.key.Value.Settings != key.Settings || this.key.Value.Simulated != key.Simulated || this.key.Value.Columns != key.Columns || this.key.Value.Accelerated != key.Accelerated || this.key.Value.Id != key.Id) return null;
                Hits++;
                return (states, balance, time);
            }
        }

        internal void Put((WaterGrid Grid, RainSettings Settings, double Simulated, int Columns, bool Accelerated, string Id) key, Dictionary<int, Was> states, WaterBalance balance, double time)
        {
            lock (gate) (this.key, this.states, this.balance, this.time) = (key, states, balance, time);
        }
    }
}

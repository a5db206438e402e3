namespace JalteTia.Core.Terrain;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>A calculated drain, plus where it will end up once its level is known.</summary>
/// <remarks>
/// <para>
/// The route — where the drain runs, at what fall, and which other routes join
/// it on the way down — is decided once the plan is laid out, from the
/// <b>designed</b> surface. It never changes afterwards: the drains are dug into
/// the level that was never built, so building them in no way alters the route
/// they follow.
/// </para>
/// <para>
/// The height a drain settles at is the level where it empties into a lower one,
/// and that is worked out last. It depends on which drains join it and on where
/// they are put, so it is held here beside the route rather than inside it —
/// otherwise evaluating the ground would have to run twice.
/// </para>
/// </remarks>
public sealed record DrainagePlanRoute
{
    /// <summary>The drain's number.</summary>
    public required int Number { get; init; }
    /// <summary>Where it runs, in model space and in order.</summary>
    public required IReadOnlyList<(double X, double Y)> Points { get; init; }
    /// <summary>The options it was routed with.</summary>
    public required DitchOptions Options { get; init; }
    /// <summary>The invert it settles at at the head, once its level is known.</summary>
    public double StartBottom { get; init; } = double.NaN;
    /// <summary>How many drains empty into it at its far end. Zero is the end of the line.</summary>
    public int Joins { get; init; }
    /// <summary>Where those drains are put, <c>NaN</c> where no drain joins this one.</summary>
    public double PondX { get; init; } = double.NaN;
    /// <summary>See <see cref="PondX"/>.</summary>
    public double PondY { get; init; } = double.NaN;
    /// <summary>Where it ends: the main drain when one was wanted, otherwise the sump.</summary>
    public string Destination { get; init; } = string.Empty;
}

/// <summary>
/// A calculated drain, with the state it is in and what it joins.
/// </summary>
public sealed record DrainageNetworkRoute
{
    /// <summary>The route as it was laid out, which its level was worked out against.</summary>
    public required DrainagePlanRoute Plan { get; init; }

    /// <summary>The same drain, after its level was raised to be dug into the ground.</summary>
    public required DrainageRoute Route { get; init; }

    /// <summary>The drain's number, as the plan labels it.</summary>
    public int Number => Plan.Number;

    /// <summary>The name the plan gives this drain.</summary>
    public string Name => $"W{Plan.Number}";

    /// <summary>How many drains empty into this one at its far end, zero where the drain ends.</summary>
    public int Joins => Plan.Joins;

    /// <summary>
    /// How far along this drain the other drains join it; zero where the drain
    /// stops. <b>Not</b> the height they arrive at — a drain's level is one, over
    /// its whole length, and the network only raises it to where it ends.
    /// </summary>
    public double JoinStation { get; init; } = double.NaN;

    /// <summary>
    /// The level the main drain settles on, where this drain joins it.
    /// <c>NaN</c> where this drain is its own outfall.
    /// </summary>
    public double DrainLevel { get; init; } = double.NaN;

    /// <summary>
    /// The height this drain's own waters arrive at where it ends: their own level
    /// there, and higher again where they are joining a drain that is rising into
    /// them. This is what its <see cref="Route.Bottom"/> is raised to where one of
    /// its branches turns out not to fit; a branch's topwater can only be higher
    /// than this, and so is never given away.
    /// </summary>
    public double Left { get; init; }

    /// <summary>How many of the drains that should have joined this one turned out not to fit it.</summary>
    public int Missed { get; init; }

    /// <summary>The state the drain is in, at the moment it was built.</summary>
    public DrainageFlowStatus Flow { get; init; }

    /// <summary>Why, in a sentence, where <see cref="Flow"/> is not <see cref="DrainageFlowStatus.Ok"/>.</summary>
    public string FlowReason { get; init; } = string.Empty;

    /// <summary>The catchment, by label, where a single drain collects <b>all</b> of its water.</summary>
    public int AccumulationId => Route.AccumulationId;

    /// <summary>The drain that joins it, in words, where it has one.</summary>
    public string JoinsText
    {
        get
        {
            // With no joins, the text names the plan's destination when it has one, and otherwise
            // just calls this the drain's end.
            if (Joins == 0)
                return Plan.Destination.Length > 0 ? "collects the outfalls at " + Plan.Destination
                                        : "the drain's end";
            // The label comes from JoinStation, which is NaN unless it was set.
            return $"W{Joins} drains join it at {DrainageRouter.StationLabel(JoinStation)}";
        }
    }

    /// <summary>The level this drain's own waters carry on past a station, over and joining ones.</summary>
    public double LevelAfter(double station)
    {
        // The search starts from After, which is negative infinity unless set, so the result is
        // the highest sample bottom at or beyond the station.
        var level = After;
        foreach (var sample in Route.Samples)
        {
            // The 1e-6 tolerance keeps a sample sitting exactly on the asked station from being
            // lost to rounding.
            if (sample.Station >= station - 1.0e-6)
                level = Math.Max(level, sample.Bottom);
        }

        // Past the last sample, nothing is counted and the result is After alone.
        return level;
    }

    /// <summary>Where it runs at or above its invert, before it is raised.</summary>
    public double After { get; init; } = double.NegativeInfinity;

    /// <summary>Whether the ground is too high for the whole of it.</summary>
    public bool EndFails { get; init; }

    /// <summary>The length of the stretch that is always dug, at either end.</summary>
    public double EndStretch => Math.Min(Math.Max(2.0, Route.Length * 0.05), Route.Length);

    /// <summary>How it looks at a station, bringing in where the ground is too high for it.</summary>
    public DitchState StateAt(double station)
    {
        // A rising state from the route itself always wins; the end-failure test can only add
        // Rising, never remove it.
        var state = Route.StateAt(station);
        //  Its last stretch is always dug, whether or not the ground is too high
        //  for the rest of it; only the head is ever too high even then.
        if (state == DitchState.Rising || (EndFails && station < Route.Length - EndStretch - 1.0e-6))
            return DitchState.Rising;
        //  And one that will never move is dug whatever the ground is doing: no
        //  amount of raising its level will start it.
        return state != DitchState.Slow && Flow == DrainageFlowStatus.Ok ? DitchState.Flows : DitchState.Slow;
    }

    /// <summary>The same drain, split where the state changes and where the ground
    /// is too high for it to reach.</summary>
    /// <remarks>
    /// Every other stretch boundary comes from the drain's own water level catching
    /// its ground, which the state itself handles. The head is not one: there the
    /// water is already higher than the ground, so the two agree and the state
    /// never changes at all, and nothing would split the stretch where the drain
    /// turns up.
    /// </remarks>
    public IReadOnlyList<DitchStretch> StateRuns()
    {
        var stretches = new List<DitchStretch>();
        var samples = Route.Samples;
        for (var i = 0; i + 1 < samples.Count; i++)
        {
            // Each sample interval takes the state at its midpoint, so a change that falls exactly
            // on a sample goes to the interval after it.
            var state = StateAt((samples[i].Station + samples[i + 1].Station) / 2.0);
            if (stretches.Count > 0)
            {
                var last = stretches[stretches.Count - 1];
                // Neighbouring intervals in the same state merge into one stretch, so no two
                // consecutive stretches ever share a state.
                if (last.State == state)
                {
                    stretches[stretches.Count - 1] = last with { To = samples[i + 1].Station };
                    continue;
                }
            }

            stretches.Add(new DitchStretch(samples[i].Station, samples[i + 1].Station, state));
        }

        // Fewer than two samples give an empty list.
        return stretches;
    }

    /// <summary>Where its worst stretch is, for putting a warning against.</summary>
    public double ProblemStation
    {
        get
        {
            if (Route.Stretches.Count > 0)
            {
                //  Where it goes wrong, which is where it is worst.
                var worst = Route.Stretches.OrderByDescending(s => s.State).ThenBy(s => s.From).First();
                return (worst.From + worst.To) / 2.0;
            }

            // With no stretches, the warning goes at the far end when the end fails, otherwise
            // mid-way along.
            return !EndFails ? Route.Length / 2.0 : Route.Length;
        }
    }
}

/// <summary>
/// The drainage network that was laid out and calculated, with what each drain
/// will end up at once the drains settle into the ground.
/// </summary>
/// <remarks>
/// Each drain's route and slope comes from the plan, which was laid out from the
/// <b>designed</b> surface. The level a drain settles at is worked out from its
/// <b>outfall</b> upstream: where the drain's water is carried all the way to the
/// main drain that drain is lowered to reach it; where the main drain is not
/// reached the drains are stacked, each lowered until its fall catches the
/// ground it has collected rather than stopping the way the plan left them. The
/// network is the same either way — the drains are dug into the level that was
/// never built.
/// </remarks>
public sealed record DrainageNetwork
{
    /// <summary>Every drain, with the state it will be at.</summary>
    /// <remarks>Which branches each one joins and where is on the plan route.</remarks>
    public required IReadOnlyList<DrainageNetworkRoute> Routes { get; init; }

    /// <summary>How those waters leave the network: a pond to hold them (or let infiltration clear it), a throat to hold them on, or nothing.</summary>
    public IReadOnlyList<DrainageOutlet> Outlets { get; init; } = Array.Empty<DrainageOutlet>();

    /// <summary>The ground moved, every drain dug to the level it settles at, and the spoil spread down from its banks.</summary>
    public double TotalExcavation => Routes.Sum(r => r.Route.Excavation);

    /// <summary>Things that could not be laid out at all, for putting against the map.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>Whether the search was stopped by its budget before it had looked at everywhere.</summary>
    public bool TimedOut { get; init; }
}

/// <summary>
/// Remembers evaluated drains, so that the same question is not worked out twice.
/// </summary>
public sealed class DrainageEvaluationCache
{
    /// <summary>Enough to keep every drain in a large catchment, with its alternatives.</summary>
    public const int Capacity = 512;

    public int Misses { get; private set; }

    private readonly Dictionary<(ulong A, ulong B), DrainageRoute> _cache = new();

    /// <summary>Evaluates a route, or returns the one already evaluated for the same inputs.</summary>
    public DrainageRoute Evaluate(ISurfaceModel model, IReadOnlyList<(double X, double Y)> points, DitchOptions options, double? startBottom, IReadOnlyList<DitchInflow> inflows)
    {
        var key = Key(points, options, startBottom, inflows);
        if (_cache.TryGetValue(key, out var hit))
            return hit;

        // When full, the whole cache is dropped rather than single entries, so a run past 512
        // distinct routes starts from empty again.
        if (_cache.Count >= Capacity)
            _cache.Clear();

        // Misses counts the evaluations actually run, which makes the cache's hit rate visible.
        Misses++;
        return _cache[key] = DrainageRouter.Evaluate(model, points, options, startBottom, inflows);
    }

    /// <summary>
    /// The answer to a question depends on every one of these, each to the last bit:
    /// a rounded key would return one drain's result for a throat nine millimetres
    /// from what was asked about.
    /// </summary>
    /// <remarks>
    /// It is two checksums rather than the vertices themselves, because that is what
    /// fits in a key and compares by value: a dictionary keyed on a list would hash
    /// and compare every vertex of every lookup, which is what this cache is there
    /// to avoid. Two independent ones, so that a question asked with the 64-bit
    /// answer wrong — a roughly 1 in 2^64 chance — is the only way it comes out
    /// wrong: collision there would send the search somewhere and hand back a
    /// throat it did not measure.
    /// </remarks>
    private static (ulong A, ulong B) Key(IReadOnlyList<(double X, double Y)> points, DitchOptions options, double? startBottom, IReadOnlyList<DitchInflow> inflows)
    {
        // Both hashes start from fixed seeds, so the same inputs always give the same key.
        ulong a = 1469598103934665603, b = 0x9E3779B97F4A7C15;   //  arbitrary seeds
        foreach (var (x, y) in points)
        {
            Mix(x, ref a, ref b);
            Mix(y, ref a, ref b);
        }

        // A NaN marker closes the point list, so the last points of one route cannot be read as
        // the first inflows of another with the same numbers.
        Mix(double.NaN, ref a, ref b);
        // A missing start level is hashed as positive infinity, so it stays apart from every
        // finite start level that could be passed.
        Mix(startBottom ?? double.PositiveInfinity, ref a, ref b);
        foreach (var inflow in inflows)
        {
            Mix(inflow.Station, ref a, ref b);
            Mix(inflow.Bottom, ref a, ref b);
        }

        // A second marker keeps the inflow list apart from the options that follow.
        Mix(double.NaN, ref a, ref b);
        Mix(options.MinSlope, ref a, ref b);
        Mix(options.MaxDepth, ref a, ref b);
        Mix(options.MinDepth, ref a, ref b);
        Mix(options.StripWidth, ref a, ref b);
        Mix(options.BaseWidth, ref a, ref b);
        Mix(options.SideSlope, ref a, ref b);
        Mix(options.TrenchWidth, ref a, ref b);
        // The kind goes in by its numeric value, so two options differing only in kind get
        // different keys.
        Mix((double)options.Kind, ref a, ref b);
        return (a, b);
    }

    private static void Mix(double value, ref ulong hash, ref ulong alternate)
    {
        // The raw bit pattern is hashed, so values that compare equal can still give different
        // keys, such as 0.0 and -0.0, and only exactly identical inputs share an entry.
        var bits = unchecked((ulong)BitConverter.DoubleToInt64Bits(value));
        // 0x100000001B3 is the 64-bit FNV prime; xor then multiply is the FNV-1a step, here over a
        // whole double at a time rather than a byte.
        hash = unchecked((hash ^ bits) * 0x100000001B3);                 //  FNV-1a
        // The second hash rotates by 7 bits and mixes in the value multiplied by a different odd
        // constant, so its collisions do not line up with those of the first.
        alternate = unchecked((alternate << 7 | alternate >> 57) ^ bits * 14029467366897019727);
    }
}

namespace JalteTia.Rendering.Live;

/// <summary>Flattens a planned command into ordered drawing actions with deterministic timing.</summary>
public static class LiveTimeline
{
    public const int SkipFrom = 5;

    public static double ItemMs(LiveItem item, LiveSettings s)
        => item.Kind == LiveKind.Fade
            ? s.FadeMs
            : Math.Clamp(item.LengthPx / Math.Max(s.StrokeSpeed, 1) * 1000, s.ItemFloorMs, s.ItemCeilingMs);

    public static LivePlan Plan(IReadOnlyList<LiveItem> items, LiveSettings s)
    {
        if (items.Count == 0) return LivePlan.Empty;
        if (items.Count > s.OneByOneLimit) return Waves(items, s);

        var ms = items.Select(i => ItemMs(i, s)).ToArray();
        var sum = ms.Sum();
        if (sum > s.CallCapMs)
        {
            // Every item shrinks by the same ratio so relative durations survive, e.g. 3000 ms
            // against a 1500 ms cap halves each one.
            var factor = s.CallCapMs / sum;
            for (var i = 0; i < ms.Length; i++) ms[i] = Math.Max(ms[i] * factor, s.ItemHardFloorMs);
            // Near 50+ items the floors themselves overshoot the cap.
            if (ms.Sum() > s.CallCapMs * 1.25) return Waves(items, s);
        }

        var steps = new List<LiveStep>(items.Count);
        var at = 0d;
        for (var i = 0; i < items.Count; i++)
        {
            steps.Add(new([i], at, ms[i], items[i].Kind));
            at += ms[i];
        }

        return new(steps, false);
    }

    private static LivePlan Waves(IReadOnlyList<LiveItem> items, LiveSettings s)
    {
        // A layer is a wave when the layer count supports that; otherwise the items fall
        // through to even slices.
        var layers = new Dictionary<int, List<int>>();
        var layerRuns = new List<List<int>>();
        for (var i = 0; i < items.Count; i++)
        {
            if (!layers.TryGetValue(items[i].Group, out var slice))
            {
                layers[items[i].Group] = slice = [];
                // Runs keep first-seen layer order, so waves follow item order rather than layer
                // id.
                layerRuns.Add(slice);
            }

            slice.Add(i);
        }

        // A cap at or under one keeps the setting's meaning instead of building a second division.
        var maxWaves = Math.Max(1, s.MaxWaves);
        if (layerRuns.Count < 2 || layerRuns.Count > maxWaves)
        {
            // Aim for about eight items per wave, at least three waves (or fewer if MaxWaves is
            // lower), never over MaxWaves; e.g. 40 items with a cap of 6 gives 5 waves of 8.
            var count = Math.Clamp((int)Math.Ceiling(items.Count / 8d), Math.Min(3, maxWaves), maxWaves);
            var chunk = (int)Math.Ceiling(items.Count / (double)count);
            layerRuns = Enumerable.Range(0, items.Count).Chunk(chunk).Select(r => r.ToList()).ToList();
        }

        var wave = s.WaveMs;
        var stagger = s.WaveStaggerMs;
        // The last wave ends one stagger per earlier wave plus its own length; scaling wave and
        // stagger by the same factor keeps their ratio.
        var last = stagger * (layerRuns.Count - 1) + wave;
        if (last > s.WaveCapMs)
        {
            var factor = s.WaveCapMs / last;
            wave *= factor;
            stagger *= factor;
        }

        var steps = new List<LiveStep>(layerRuns.Count);
        for (var k = 0; k < layerRuns.Count; k++) steps.Add(new(layerRuns[k], k * stagger, wave, LiveKind.Fade));

        return new(steps, true);
    }

    /// <summary>Catches up sooner so a large pasted drawing does not stay on screen for seconds.</summary>
    public static double Rate(int waiting) => waiting > 2 ? 4.0 : waiting > 1 ? 2.4 : waiting > 0 ? 1.6 : 1.0;

    public static double Ease(double k)
    {
        k = Math.Clamp(k, 0, 1);
        // Cubic ease-in-out: slow start and end, reaching 0.5 at the midpoint.
        return k < 0.5 ? 4 * k * k * k : 1 - Math.Pow(-2 * k + 2, 3) / 2;
    }

    public static double EaseOut(double k)
    {
        k = Math.Clamp(k, 0, 1);
        return 1 - (1 - k) * (1 - k);
    }
}

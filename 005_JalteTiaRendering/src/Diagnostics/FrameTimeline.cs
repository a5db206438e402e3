using System.Globalization;
using System.Linq;

namespace JalteTia.Rendering.Diagnostics;

/// <summary>
/// Turns the three records the fluidity harness keeps apart into one answer
/// about motion: every input, every frame that was painted, and what that
/// frame showed the user. Latency is measured between the first two;
/// smoothness is read off the third.
/// </summary>
public static class FrameTimeline
{
    /// <summary>
    /// Joins inputs to the frames that painted them. An input belongs to the
    /// first frame whose processing ended at or after it was processed, and
    /// its latency runs from when it was sampled to when that frame reached
    /// the screen. Frames without a measured display time are passed over.
    /// </summary>
    public static FluidityStats Analyze(
        ScenarioWindow window,
        IReadOnlyList<InputSample> inputs,
        IReadOnlyList<PresentedFrame> frames,
        long frequency,
        double refreshMs)
    {
        var byCpu = frames.OrderBy(f => f.CpuStart).ToArray();
        // The end of each frame's CPU work in QPC ticks. At a frequency of 10,000,000 and a
        // CPUBusy of 2.5 ms, this adds 25,000 ticks to CpuStart.
        long[] ends = byCpu.Select(f => f.CpuStart + (long)(f.CpuBusyMs * frequency / 1000.0)).ToArray();
        double TicksToMs(long t) => t * 1000.0 / frequency;
        // Display time is CpuStart plus DisplayLatency converted to ticks. It is null when the CSV
        // gave no parseable latency, and such frames count as never shown.
        long? DisplayTicks(int i) => byCpu[i].DisplayLatencyMs is { } ms
            ? byCpu[i].CpuStart + (long)(ms * frequency / 1000.0)
            : null;

        var latencies = new List<double>();
        var scenarioInputs = inputs.Where(i => i.Scenario == window.Name).ToList();
        foreach (var input in scenarioInputs)
        {
            int at = FirstAtOrAfter(ends, input.Processed);
            // A frame that never reached the screen cannot carry the input, so the input moves to
            // the next frame that did.
            while (at < byCpu.Length && DisplayTicks(at) is null)
                at++;
            // An input with no displayed frame at or after it adds no latency sample, so P50, P95
            // and Max describe only inputs that were seen.
            if (at < byCpu.Length && DisplayTicks(at) is { } t)
                latencies.Add(TicksToMs(t - input.Sampled));
        }

        // Frames are picked by CPU start, and both window bounds are inclusive.
        var inWindow = Enumerable.Range(0, byCpu.Length)
            .Where(i => byCpu[i].CpuStart >= window.Start && byCpu[i].CpuStart <= window.End)
            .ToList();

        // Pacing is measured on display times, not CPU start times. Every displayed frame is
        // passed in, and MeasurePacing trims them to the window itself.
        var pacing = MeasurePacing(
            Enumerable.Range(0, byCpu.Length).Select(i => DisplayTicks(i)).OfType<long>(),
            window, frequency, refreshMs);

        string? dominantMode = inWindow
            .GroupBy(i => byCpu[i].PresentMode)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();

        return new FluidityStats(
            window.Name,
            Inputs: scenarioInputs.Count,
            DisplayedFrames: pacing.Frames,
            Fps: pacing.Fps,
            LatencyP50Ms: Percentile(latencies, 0.50),
            LatencyP95Ms: Percentile(latencies, 0.95),
            LatencyMaxMs: latencies.Count > 0 ? latencies.Max() : 0,
            IntervalMeanMs: pacing.MeanMs,
            IntervalP95Ms: pacing.P95Ms,
            IntervalMaxMs: pacing.MaxMs,
            NotDisplayed: inWindow.Count(i => !byCpu[i].DisplayLatencyMs.HasValue),
            Repeated: pacing.Repeated,
            CpuBusyMedianMs: Percentile(inWindow.Select(i => byCpu[i].CpuBusyMs).ToList(), 0.50),
            PresentMode: dominantMode ?? "unknown");
    }

    /// <summary>
    /// Interval statistics for presentation times. A frame that takes twice as
    /// long as the others stands out as a single interval near or above one
    /// refresh, which is the closest proxy CPU-side data offers for stutter.
    /// </summary>
    public static FramePacing MeasurePacing(
        IEnumerable<long> times,
        ScenarioWindow window,
        long frequency,
        double refreshMs)
    {
        var inRange = times
            .Where(t => t >= window.Start && t <= window.End)
            .Order()
            .ToList();

        // Each gap is the time between two neighbouring presents, in milliseconds. N frames give
        // N-1 gaps, so one frame gives none and every gap statistic is 0.
        var gaps = inRange.Zip(inRange.Skip(1), (a, b) => (b - a) * 1000.0 / frequency).ToList();

        // The window length in seconds. A window of zero or negative length reports 0 fps instead
        // of dividing by zero.
        double seconds = (window.End - window.Start) * 1000.0 / frequency / 1000.0;
        return new FramePacing(
            Frames: inRange.Count,
            Fps: seconds > 0 ? inRange.Count / seconds : 0,
            MeanMs: gaps.Count > 0 ? gaps.Average() : 0,
            P95Ms: Percentile(gaps, 0.95),
            MaxMs: gaps.Count > 0 ? gaps.Max() : 0,
            Repeated: gaps.Sum(g => Math.Max(0, (int)Math.Round(g / refreshMs) - 1)));
    }

    /// <summary>
    /// Reads the CSV that PresentMon writes, one row per completed
    /// presentation. Column names have moved around between versions, so the
    /// ones used here are looked up by name and only the timing columns the
    /// analysis needs are required.
    ///
    /// When the capture targets an executable rather than a process, the rows
    /// name the process that presented — which is not our process if the exe
    /// was already running. Pass <paramref name="processId"/> to keep only
    /// frames that process actually painted.
    /// </summary>
    public static List<PresentedFrame> ParsePresentMon(TextReader csv, int? processId = null)
    {
        var result = new List<PresentedFrame>();
        string[]? header = csv.ReadLine()?.Split(',');
        if (header is null)
            return result;

        // The lookup trims spaces and ignores case, and it returns -1 for a missing column. That
        // is why the optional columns are range-checked before use.
        int Col(string name) => Array.FindIndex(header, h =>
            string.Equals(h.Trim(), name, StringComparison.OrdinalIgnoreCase));

        int start = Col("CPUStartQpc");
        int busy = Col("CPUBusy");
        int display = Col("DisplayLatency");
        int mode = Col("PresentMode");
        int pid = Col("ProcessID");
        if (start < 0 || busy < 0 || display < 0)
            throw new FormatException("PresentMon CSV is missing CPUStartQpc, DisplayLatency or CPUBusy");

        var culture = CultureInfo.InvariantCulture;
        string? line;
        while ((line = csv.ReadLine()) is not null)
        {
            var fields = line.Split(',');
            // A row too short to hold every required column is skipped, not rejected.
            if (fields.Length <= Math.Max(start, Math.Max(busy, display)))
                continue;
            // A row whose start time is not an integer cannot be placed on the timeline, so it is
            // dropped.
            if (!long.TryParse(fields[start], NumberStyles.Integer, culture, out long cpuStart))
                continue;
            if (processId is int wanted)
            {
                // A row without a ProcessID cannot be attributed, so it is not
                // kept: guessing would mix our frames with someone else's.
                if (pid < 0 || pid >= fields.Length || fields[pid] != wanted.ToString(culture))
                    continue;
            }
            // An unparseable CPUBusy is left at 0 and the row is kept.
            double.TryParse(fields[busy], NumberStyles.Float, culture, out double busyMs);
            result.Add(new PresentedFrame(
                CpuStart: cpuStart,
                CpuBusyMs: busyMs,
                DisplayLatencyMs: double.TryParse(fields[display], NumberStyles.Float, culture, out double d) ? d : null,
                PresentMode: mode >= 0 && mode < fields.Length ? fields[mode] : "unknown"));
        }
        return result;
    }

    /// <summary>Linear-interpolation percentile over an unsorted list.</summary>
    public static double Percentile(IReadOnlyList<double> values, double p)
    {
        if (values.Count == 0)
            return 0;
        double[] sorted = values.Order().ToArray();
        // With 5 values and p = 0.95, rank is 3.8. The result lies 80% of the way from sorted[3]
        // to sorted[4]. When rank is whole, lo equals hi.
        double rank = p * (sorted.Length - 1);
        int lo = (int)Math.Floor(rank), hi = (int)Math.Ceiling(rank);
        return sorted[lo] + (sorted[hi] - sorted[lo]) * (rank - lo);
    }

    /// <summary>First index whose value is <c>&gt;=</c> <paramref name="value"/>.</summary>
    static int FirstAtOrAfter(long[] sorted, long value)
    {
        int lo = 0, hi = sorted.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (sorted[mid] < value)
                lo = mid + 1;
            else
                hi = mid;
        }
        // When every value is below the target, this returns sorted.Length, which callers treat as
        // no frame.
        return lo;
    }
}

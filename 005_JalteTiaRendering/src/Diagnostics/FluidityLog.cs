using System.Collections.Concurrent;

namespace JalteTia.Rendering.Diagnostics;

/// <summary>What actually reached the screen: when a frame appeared, how long it waited, how busy the thread was.</summary>
public readonly record struct PresentedFrame(
    long CpuStart,
    double CpuBusyMs,
    double? DisplayLatencyMs,
    string PresentMode);

/// <summary>One input the wall watcher saw and whether the app went on to handle it.</summary>
public readonly record struct InputSample(string Scenario, long Sampled, long Processed);

/// <summary>A timed span of the run during which inputs are expected.</summary>
public sealed record ScenarioWindow(string Name, long Start, long End);

/// <summary>Per-window numbers derived from what reached the screen and what was typed.</summary>
public sealed record FluidityStats(
    string Scenario, int Inputs, int DisplayedFrames, double Fps,
    double LatencyP50Ms, double LatencyP95Ms, double LatencyMaxMs,
    double IntervalMeanMs, double IntervalP95Ms, double IntervalMaxMs,
    int NotDisplayed, int Repeated, double CpuBusyMedianMs, string PresentMode);

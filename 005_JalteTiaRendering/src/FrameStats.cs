using System;

namespace JalteTia.Rendering;

/// <summary>Performance telemetry from the last rendered frame.</summary>
public readonly record struct FrameStats(
    int BatchesDrawn,
    int BatchesCulled,
    int PointsDrawn,
    TimeSpan DrawTime);

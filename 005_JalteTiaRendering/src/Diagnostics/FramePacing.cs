namespace JalteTia.Rendering.Diagnostics;

/// <summary>
/// One summary of how evenly frames were delivered (a dropped or late frame
/// shows up as a single long interval between two others).
/// </summary>
public sealed record FramePacing(int Frames, double Fps, double MeanMs, double P95Ms, double MaxMs, int Repeated);

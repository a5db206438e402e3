/*
 * Carries one batch's curve segments, fill vertices, fill rule and bounds in a get-only object,
 * while BatchRange records where such a batch sits in shared segment and vertex buffers as offsets
 * and counts.
 */
using SkiaSharp;

namespace JalteTia.Rendering.Gpu;

/// <summary>
/// 一批几何数据。
/// 包含曲线段与填充顶点，以及元数据（版本、带、是否含曲线等）。
/// </summary>
public sealed class BatchGeometry
{
    /// <summary>
    /// Stores the arrays as passed, without copying, so later changes the caller makes to segments
    /// or fill show through these properties.
    /// </summary>
    public BatchGeometry(int version, int band, bool hasCurves,
        GpuSegment[] segments, GpuFillVertex[] fill, bool evenOdd, SKRect bounds)
    {
        Version = version;
        Band = band;
        HasCurves = hasCurves;
        Segments = segments;
        Fill = fill;
        EvenOdd = evenOdd;
        Bounds = bounds;
    }

    /// <summary>批次版本号。</summary>
    public int Version { get; }

    /// <summary>带索引。</summary>
    public int Band { get; }

    /// <summary>
    /// Taken from the caller rather than worked out from Segments, so it can disagree with them.
    /// </summary>
    public bool HasCurves { get; }
    public GpuSegment[] Segments { get; }
    public GpuFillVertex[] Fill { get; }
    public bool EvenOdd { get; }
    public SKRect Bounds { get; }
}

/// <summary>
/// 渲染批次范围。
/// </summary>
/// <param name="SegmentFirst">该批次在段缓冲区中的起始偏移（单位：GpuSegment）。</param>
/// <param name="SegmentCount">该批次的曲线段数。</param>
/// <param name="FillFirst">该批次在顶点缓冲区中的起始偏移（单位：GpuFillVertex）。</param>
/// <param name="FillCount">该批次的顶点数。</param>
/// <param name="DashSlot">dash 槽索引。</param>
/// <param name="EvenOdd">填充规则是否为 even-odd。</param>
/// <param name="Bounds">该批次覆盖的包围盒。</param>
public readonly record struct BatchRange(
    int SegmentFirst, int SegmentCount,
    int FillFirst, int FillCount,
    int DashSlot, bool EvenOdd, SKRect Bounds);

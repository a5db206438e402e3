using System;

namespace JalteTia.Rendering.Gpu;

/// <summary>
/// Per-frame statistics for the GPU backend, so an embedding app can show
/// them.
/// </summary>
public readonly record struct GpuFrameInfo(
    int DrawCalls,
    int Segments,
    int FillVertices,
    int MeshBand,
    bool RebuildPending,
    TimeSpan LastMeshTime);

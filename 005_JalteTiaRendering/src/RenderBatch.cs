using System;
using System.Linq;
using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Rendering;

/// <summary>
/// One renderable draw record: a uniform-state <see cref="SKPath"/> shared by its member entities,
/// with the tile and origin it belongs to, its sort keys, colour, dash pattern and line weight.
/// <para>
/// <b>Disposal contract:</b> <see cref="Path"/> and <see cref="DashEffect"/> are disposable native
/// handles released by <see cref="Dispose"/>.
/// </para>
/// <para>
/// <b>Dash phase:</b> the dash effect is created with phase 0.
/// </para>
/// </summary>
public sealed class RenderBatch : IDisposable
{
    internal RenderBatch(long band, BatchKind kind, VisibilityKey visibility, ResolvedColor color,
                         float[]? dash, float worldWidth, LineWeight lineWeight, TileCoord tile,
                         Vector3d origin, long firstOrder = 0)
    {
        Tile = tile;
        Origin = origin;
        Band = band;
        FirstOrder = firstOrder;
        Kind = kind;
        Visibility = visibility;
        Color = color;
        Dash = dash;
        // One full dash cycle length, e.g. {6, 2, 1, 2} gives 11; 0 marks a solid batch.
        DashPeriod = dash != null ? dash.Sum() : 0f;
        WorldWidth = worldWidth;
        LineWeight = lineWeight;
        if (dash != null)
        {
            // Built once per batch; solid batches keep a null effect, which Dispose tolerates
            // through the null-conditional call.
            DashEffect = SKPathEffect.CreateDash(dash, phase: 0f);
        }
    }

    /// <summary>The 2D tile this batch belongs to.</summary>
    public TileCoord Tile { get; }
    public Vector3d Origin { get; }

    /// <summary>Band key for this shape's display-order band.</summary>
    public long Band { get; internal set; }
    /// <summary>Min insertion order over member entities — the sort tie-break after Band.</summary>
    public long FirstOrder { get; internal set; }

    public BatchKind Kind { get; }
    public VisibilityKey Visibility { get; }
    /// <summary>The draw-frame color.</summary>
    public ResolvedColor Color { get; }

    public float[]? Dash { get; }
    public float DashPeriod { get; }
    /// <summary>The dash effect built from <see cref="Dash"/>, or null for solid batches.</summary>
    public SKPathEffect? DashEffect { get; }

    public float WorldWidth { get; }
    public LineWeight LineWeight { get; }

    /// <summary>
    /// Each batch owns its own native path, released only in Dispose.
    /// </summary>
    public SKPath Path { get; } = new SKPath();
    public int EntityCount { get; internal set; }

    /// <summary>Lifecycle version.</summary>
    public int Version { get; internal set; }

    /// <summary>
    /// Reference equality keeps two distinct entities with equal values as separate members, so
    /// membership never depends on EntityGeometry's own Equals.
    /// </summary>
    internal System.Collections.Generic.HashSet<EntityGeometry> Members { get; } =
        new System.Collections.Generic.HashSet<EntityGeometry>(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Frees only the native handles; Members, Dash and the other managed state are left for the
    /// garbage collector.
    /// </summary>
    public void Dispose()
    {
        Path.Dispose();
        DashEffect?.Dispose();
    }
}

/// <summary>
/// A same-VisibilityKey run of point primitives with their member entities.
/// </summary>
public sealed class PointBatch
{
    /// <summary>
    /// Holds no native handles, so unlike RenderBatch it is not disposable.
    /// </summary>
    internal PointBatch(VisibilityKey visibility, ResolvedColor color)
    {
        Visibility = visibility;
        Color = color;
    }
    public VisibilityKey Visibility { get; }
    public ResolvedColor Color { get; }
    public System.Collections.Generic.List<Vector3d> Points { get; } = new System.Collections.Generic.List<Vector3d>();
    internal System.Collections.Generic.HashSet<EntityGeometry> Members { get; } =
        new System.Collections.Generic.HashSet<EntityGeometry>(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);
}

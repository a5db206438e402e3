using System.Collections.Generic;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Input;

/// <summary>What a click would hit: the entity, vertex or edge, points on it, an outline to show, and a tip.</summary>
public sealed record PickHit(string Tip)
{
    public Entity Entity
    {
        get;
        init;
    }

    /// <summary>The vertex or segment index (0-based), or -1.</summary>
    public int Index
    {
        get;
        init;
    } = -1;

    public Vector3d? From
    {
        get;
        init;
    }

    public Vector3d? To
    {
        get;
        init;
    }

    public Vector3d? Point
    {
        get;
        init;
    }

    public IReadOnlyList<Vector3d> Outline
    {
        get;
        init;
    }

    /// <summary>Whether the other hit is on the same entity, at the same index, with the same tip.</summary>
    public bool SameAs(PickHit other) =>
        ReferenceEquals(Entity, other.Entity) && Index == other.Index && Tip == other.Tip;

    public object Tag
    {
        get;
        init;
    }
}

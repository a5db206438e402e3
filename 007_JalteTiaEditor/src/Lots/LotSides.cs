namespace JalteTia.Editor.Lots;

using JalteTia.Core.Civil.Topology;
using JalteTia.Core.Civil.LandXml;
using JalteTia.Core.App;
using JalteTia.Core.Commands;
using JalteTia.Core.Geometry;
using JalteTia.Core.Civil.Plan;
using JalteTia.Rendering;
using SkiaSharp;

/// <summary>
/// A street centreline: the street's name and the polyline of its axis.
/// </summary>
public sealed record LotStreet(
    string Name,
    System.Collections.Generic.IReadOnlyList<Vector3d> Axis);

/// <summary>
/// One side of a lot: its index and name within the lot and the edge that forms it.
/// </summary>
public sealed record LotSide(int Index, string Name, LotEdge Edge)
{
    /// <summary>
    /// Delegates to Edge, so it always matches the edge.
    /// </summary>
    public double Length => this.Edge.Length;

    /// <summary>
    /// Read from the edge's chord azimuth on each access, never stored.
    /// </summary>
    public double Azimuth => this.Edge.ChordAzimuth;
}

/// <summary>
/// The neighbouring lots of a lot side and the street they share, with the text
/// shown for them.
/// </summary>
public sealed record LotNeighbor(System.Collections.Generic.IReadOnlyList<string> Lots, string Street)
{
    /// <summary>
    /// Recomputed on every read from Lots and Street. Record equality compares the Lots list by
    /// reference, so two neighbours with equal names in separate lists are not equal.
    /// </summary>
    public string Text => LotSides.NeighborText(this.Lots, this.Street);
}

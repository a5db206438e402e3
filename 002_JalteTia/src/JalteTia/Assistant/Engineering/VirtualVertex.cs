/*
 * Immutable record types for a virtual vertex, with its position, type, method, optional height,
 * sigmas and references, and for results built from such vertices: a created entry with its
 * Insert, a placement with areas before and after, and parallel borders split into pieces. They
 * hold data only and do no computing or checking.
 */
namespace JalteTia.Assistant.Engineering;

using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Geo.Points;

public sealed record VirtualVertex(
    Vector3d Position,
    SigefVertexType Type,
    string Method,
    double? Height,
    double SigmaE,
    double SigmaN,
    double? SigmaH,
    IReadOnlyList<string> References)
{
    /// <summary>
    /// These text fields default to empty strings, so callers need no null checks, and they are set
    /// through object initializers or with expressions.
    /// </summary>
    public string Justification { get; init; } = string.Empty;
    public string Confrontante { get; init; } = string.Empty;
    public string Limit { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
}

public sealed record VirtualCreated(
    string Name,
    VirtualVertex Vertex,
    Insert Insert);

public sealed record VirtualPlaced(
    string Name,
    string Gleba,
    string Previous,
    string Next,
    bool OnSide,
    double AreaBefore,
    double AreaAfter);

/// <summary>
/// Pieces holds one vertex list per piece, so a single border may span several separate runs.
/// </summary>
public sealed record ParallelBorder(
    string Side,
    string Cardinal,
    double DistanceM,
    IReadOnlyList<IReadOnlyList<VirtualVertex>> Pieces);

public sealed record ParallelResult(
    IReadOnlyList<ParallelBorder> Borders,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Created and Polylines default to empty arrays when an initializer leaves them unset.
    /// </summary>
    public IReadOnlyList<VirtualCreated> Created { get; init; } = Array.Empty<VirtualCreated>();
    public IReadOnlyList<Polyline> Polylines { get; init; } = Array.Empty<Polyline>();
}

using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Mcp.Tools;

/// <summary>
/// A candidate variation of a loteamento. Carries the args needed to re-run the deterministic
/// regularization pipeline, plus a shape signature used to dedupe and a score for ranking.
/// </summary>
public sealed record LoteamentoOption(
    string Id,
    string Title,
    System.Text.Json.Nodes.JsonObject Args,
    LoteamentoOptionShape Shape,
    int Lots, int Quadras, double LotsPct, double GreenPct, double InstitutionalPct, double RoadPct,
    double AverageLot,
    double Score)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it stays 0 unless an object initializer
    /// sets it.
    /// </summary>
    public int CommercialLots { get; init; }
    public double LeftoverPct { get; init; }
    /// <summary>
    /// Internal and nullable: options built without a seed layout leave this null, so readers must
    /// handle that.
    /// </summary>
    internal Subdivision2.LotLayout? Seed { get; init; }
}

/// <summary>
/// Comparison key for a layout: identical keys imply identical shapes, so duplicates can be dropped.
/// </summary>
public sealed record LoteamentoOptionShape(
    IReadOnlyList<Vector3d> Gleba,
    IReadOnlyList<IReadOnlyList<Vector3d>> Axes,
    IReadOnlyList<IReadOnlyList<Vector3d>> Quadras,
    IReadOnlyList<IReadOnlyList<Vector3d>> Lots,
    IReadOnlyList<(string Label, IReadOnlyList<Vector3d> Boundary)> Zones,
    double StreetWidth)
{
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate curbs even when no
    /// initializer sets them.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Vector3d>> Curbs { get; init; } = Array.Empty<IReadOnlyList<Vector3d>>();
    public IReadOnlyList<IReadOnlyList<Vector3d>> Islands { get; init; } = Array.Empty<IReadOnlyList<Vector3d>>();
}

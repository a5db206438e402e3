using NetTopologySuite.Geometries;

namespace Subdivision2;

/// <summary>
/// Preview do parcelamento: as peças em coordenadas absolutas,
/// classificadas para desenho.
/// </summary>
internal sealed record LotLayout(
    Polygon Gleba,
    IReadOnlyList<Polygon> Blocks,
    IReadOnlyList<(string Patio, Polygon Polygon)> Movable,
    IReadOnlyList<(string Patio, Polygon Polygon)> Fixed,
    IReadOnlyList<NetTopologySuite.Geometries.Geometry> Axes,
    PlanningParameters Params);

using NetTopologySuite.Geometries;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;

namespace Subdivision2;

/// <summary>What the subdivision check measures against: the drawing and its text measurer, the
/// parcel rules, the site outline, the lots, the blocks (quadras), the zones, and the usable
/// street area found per outline so far.</summary>
internal sealed record MeasureContext(
    Document D,
    ITextMeasurer Measurer,
    PlanningParameters P,
    Polygon? Gleba,
    List<(Polyline, List<Vector3d>, Polygon)> Lots,
    List<(Polyline, Polygon)> Quadras,
    List<(string, Entity, Geometry)> Zones,
    Dictionary<Entity, Geometry> Streets)
{
    public Document Document => D;
}

using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Geometry;
using Localization;
using Coordinate = NetTopologySuite.Geometries.Coordinate;
using Geometry = NetTopologySuite.Geometries.Geometry;
using Polygon = NetTopologySuite.Geometries.Polygon;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    /// <summary>The lot arguments ApplyLotArguments reads; any one of them stands in for a preset.</summary>
    private static readonly string[] ParameterKeys =
    [
        StringTable.GetString3947(), StringTable.GetString3948(), StringTable.GetString2863(), StringTable.GetString3949(),
        StringTable.GetString3950(), StringTable.GetString3951(), StringTable.GetString3952(), StringTable.GetString3953(),
        StringTable.GetString3954(), StringTable.GetString3955(), StringTable.GetString3956(), StringTable.GetString3957(),
    ];

    /// <summary>A curve on the street-axis layer: what the street tools take as an axis.</summary>
    private static bool IsStreetAxis(Entity entity) =>
        entity.Layer.Name.Equals(StringTable.AxisLayer(), StringComparison.OrdinalIgnoreCase) && PlanarCurve.From(entity) is not null;

    /// <summary>An axis as its handle and its line.</summary>
    private static (string Label, Geometry Geometry) ToHandleGeometryPair(Entity entity) =>
        (Schemas.JsonExtensions.ToInvariantString(entity.Handle), CoordinateTransformTool.ToLineGeometry(entity));

    private sealed partial class DelegateCache
    {
        internal Vector3d CoordinateToVector(Coordinate c) => new(c.X, c.Y, 0);

        internal Vector3d CoordinateToVector3(Coordinate c) => new(c.X, c.Y, 0);

        internal bool IsPolygonalShape(Geometry g) => g is Polygon { IsEmpty: false };

        internal double RegionAreaOf(AllocationLine line) => line.Area;

        /// <summary>The polygons of one zone's geometry.</summary>
        internal IEnumerable<Geometry> ExplodeGeometry((string, Entity, Geometry) zone) => FlattenGeometries(zone.Item3);

        internal Geometry PolylineToSurface(Polyline polyline) => ToPolygon(polyline);

        internal List<Vector3d>? GetVertices(Entity entity) => PolygonMath.TessellateEntity(entity);

        /// <summary>A quadra's polygon.</summary>
        internal Geometry QuadraPolygon((Polyline, Polygon) quadra) => quadra.Item2;

        /// <summary>A label whose text box can cover a dimension: not an MText with a background mask.</summary>
        internal bool IsUnmaskedLabel((Entity ln, string lbl, List<Vector3d> pts) t) => t.ln is not MText mText || mText.Background == default;
    }
}

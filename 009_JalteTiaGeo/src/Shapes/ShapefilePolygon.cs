using JalteTia.Core.Geometry;

namespace JalteTia.Geo.Shapes;

/// <summary>One polygon ring of a shapefile, with the DBF attributes of its record.</summary>
public sealed record ShapefilePolygon(IReadOnlyList<Vector3d> Ring, IReadOnlyDictionary<string, string> Attributes);

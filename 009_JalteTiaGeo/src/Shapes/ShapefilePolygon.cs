namespace JalteTia.Geo.Shapes;

public sealed record ShapefilePolygon
{
}

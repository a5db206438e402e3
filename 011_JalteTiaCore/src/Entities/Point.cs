/*
 * Models an entity that sits at one location. BuildGeometry emits that location as a point after
 * the caller's toWorld transform. The location is also its only grip, TransformBy overwrites it
 * with the transformed position, and GetProperties reports it as one formatted entry.
 */
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities;

/// <summary>
/// A single-location point.
/// </summary>
public sealed class Point : Entity
{
    public Point(Layer layer, Vector3d location) : base(layer)
    {
        Location = location;
    }

    public Vector3d Location { get; set; }

    public override string DxfName => wa.aab.pK();
    public override string DisplayName => wa.aab.pk();

    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
    {
        sink.AddPoint(toWorld.Transform(Location));
    }

    public override IEnumerable<Vector3d> GetGripPoints()
    {
        yield return Location;
    }

    public override void TransformBy(Matrix3d m)
    {
        Location = m.Transform(Location);
    }

    public override IEnumerable<EntityProperty> GetProperties()
    {
        yield return new EntityProperty(wa.aab.Pb(), wa.aab.pL(), Entity.F(Location));
    }
}

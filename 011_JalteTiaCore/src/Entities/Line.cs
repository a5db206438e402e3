/*
 * Represents a straight segment between two points. It is drawn as a two-point path, edited
 * through three grips and transformed by mapping both endpoints.
 */
using JalteTia.Core.Commands;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities;

public sealed class Line : Entity
{
    private Vector3d _start;
    private Vector3d _end;

    public Line(Layer layer, Vector3d start, Vector3d end) : base(layer)
    {
        Start = start;
        End = end;
    }

    public Vector3d Start { get => _start; set => _start = value; }
    public Vector3d End { get => _end; set => _end = value; }

    /// <summary>
    /// Length is computed from the endpoints on each read, so it follows any change to Start or
    /// End.
    /// </summary>
    public double Length => Vector3d.Distance(Start, End);

    public override string DxfName => AcadObjectIds.EntityLine;
    public override string DisplayName => CadCommands.Line;

    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
    {
        var path = new CurvePath(toWorld.Transform(Start));
        path.LineTo(toWorld.Transform(End));
        sink.AddPath(path);
    }

    /// <summary>
    /// The middle grip is the midpoint: for Start (0,0,0) and End (2,4,0) it is (1,2,0).
    /// </summary>
    public override IEnumerable<Vector3d> GetGripPoints()
        => new[] { Start, Vector3d.Lerp(Start, End, 0.5), End };

    public override void TransformBy(Matrix3d m)
    {
        // Both endpoints go straight through m; unlike the entities above, there is no normal or
        // OCS to update.
        Start = m.Transform(Start);
        End = m.Transform(End);
    }

    public override IEnumerable<EntityProperty> GetProperties()
    {
        return new[]
        {
            new EntityProperty(AcadPropertyCategories.Geometry, AcadPropertyNames.StartPoint, F(Start)),
            new EntityProperty(AcadPropertyCategories.Geometry, AcadPropertyNames.EndPoint, F(End)),
            new EntityProperty(AcadPropertyCategories.Geometry, AcadPropertyNames.Length, F(Length)),
        };
    }
}

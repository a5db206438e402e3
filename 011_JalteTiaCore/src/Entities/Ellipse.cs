/*
 * Represents an ellipse or elliptic arc by its center, major-axis vector, minor-to-major radius
 * ratio, normal, and a parameter range that defaults to the full 0 to 2π. ToArc turns these fields
 * into an EllipticArc that drawing and grip listing both build on. TransformBy updates the fields
 * and, on reflections, reverses the parameter range.
 */
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities;

/// <summary>An ellipse entity. The parameter range defines an open elliptic arc.</summary>
public sealed class Ellipse : Entity
{
    private Vector3d _center;
    private Vector3d _majorAxis;
    private double _radiusRatio;
    private Vector3d _normal = Vector3d.UnitZ;
    private double _startParameter;
    private double _endParameter = 2 * Math.PI;

    public Ellipse(Layer layer, Vector3d center, Vector3d majorAxis, double ratio)
        : base(layer)
    {
        Center = center;
        MajorAxis = majorAxis;
        RadiusRatio = ratio;
    }

    public Vector3d Center { get => _center; set => _center = value; }
    public Vector3d MajorAxis { get => _majorAxis; set => _majorAxis = value; }
    public double RadiusRatio { get => _radiusRatio; set => _radiusRatio = value; }
    public Vector3d Normal { get => _normal; set => _normal = value; }
    public double StartParameter { get => _startParameter; set => _startParameter = value; }
    public double EndParameter { get => _endParameter; set => _endParameter = value; }
    public override string DxfName => "ELLIPSE";
    public override string DisplayName => "Ellipse";

    public EllipticArc ToArc()
    {
        Vector3d normal = Normal.Normalize();
        // The minor axis is perpendicular to the normal and the major axis, scaled by the ratio;
        // major (10,0,0), normal Z and ratio 0.5 give (0,5,0).
        Vector3d minorAxis = Vector3d.Cross(normal, MajorAxis) * RadiusRatio;
        // The C# remainder keeps the dividend's sign, so start 5 and end 1 give -4 and then 2π-4,
        // while the range 0 to 2π gives 0 and becomes a full 2π sweep.
        double sweep = (EndParameter - StartParameter) % (2 * Math.PI);
        if (sweep <= 1e-14)
            sweep += 2 * Math.PI;
        return new EllipticArc(Center, MajorAxis, minorAxis, StartParameter, sweep);
    }

    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
    {
        sink.AddPath(CurvePath.FromArc(ToArc().Transform(toWorld)), 0);
    }

    public override void TransformBy(Matrix3d m)
    {
        Center = m.Transform(Center);
        MajorAxis = m.TransformVector(MajorAxis);
        Normal = PlanarTransform.TransformNormal(Normal, m);
        // The check reads the arc built from the already transformed center, axis and normal.
        if (PlanarTransform.IsReflection(m))
        {
            // A mirror is a rotational inversion: the radius ratio is untouched
            // and the parameter range reverses sense.
            if (!ToArc().IsFull)
            {
                // Negating and swapping keeps the sweep length: the range 0.5 to 1.5 becomes the
                // wrapped values of -1.5 and -0.5.
                double start = PlanarTransform.NormalizeAngle(-EndParameter);
                double end = PlanarTransform.NormalizeAngle(-StartParameter);
                StartParameter = start;
                EndParameter = end;
            }
            else
            {
                // A full ellipse is reset to the plain 0 to 2π range.
                double end = 2 * Math.PI;
                StartParameter = 0;
                EndParameter = end;
            }
        }
    }

    public override IEnumerable<Vector3d> GetGripPoints()
    {
        EllipticArc arc = ToArc();
        // Grips are produced lazily, center first.
        yield return Center;
        if (arc.IsFull)
        {
            for (int quarter = 0; quarter < 4; quarter++)
                yield return arc.PointAt(quarter * Math.PI / 2);
        }
        else
        {
            yield return arc.StartPoint;
            yield return arc.EndPoint;
        }
    }

    public override IEnumerable<EntityProperty> GetProperties()
    {
        // The minor radius is derived: a major length of 10 with ratio 0.5 lists as 5.
        return new[]
        {
            new EntityProperty("Endpoint", "Center", F(Center)),
            new EntityProperty("Endpoint", "Major Radius", F(MajorAxis.Length)),
            new EntityProperty("Endpoint", "Minor Radius", F(MajorAxis.Length * RadiusRatio)),
            new EntityProperty("Endpoint", "Ratio", F(RadiusRatio))
        };
    }
}

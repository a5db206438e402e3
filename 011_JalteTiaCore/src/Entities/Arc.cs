using System.Collections.Generic;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities;

/// <summary>Arc de cercle : l'angle initial et l'angle final sont mesurés en radians dans le plan du cercle.</summary>
public sealed class Arc : Circle
{
    public Arc(Layer layer, Vector3d center, double radius, double startAngle, double endAngle) : base(layer, center, radius)
    {
        StartAngle = startAngle;
        EndAngle = endAngle;
    }

    /// <summary> Angle de départ de l'arc exprimé en radians. </summary>
    public double StartAngle { get; set; }
    /// <summary> Angle de fin de l'arc exprimé en radians. </summary>
    public double EndAngle { get; set; }

    /// <summary> Amplitude de l'arc dans le sens trigonométrique, comprise entre zéro et 2π. </summary>
    public double Sweep
    {
        get
        {
            // The C# % keeps the sign of the dividend, so a negative difference stays negative
            // here; the +2π below brings it back into range.
            double sweep = (EndAngle - StartAngle) % (2 * Math.PI);
            // A sweep of zero, or almost zero, is read as a full circle. For example, start 1 and
            // end 1 give 2π, not 0.
            return sweep <= 1e-14 ? sweep + 2 * Math.PI : sweep;
        }
    }

    public override string DxfName => DxfNames.Arc;
    public override string DisplayName => UiStrings.ArcName;

    public override EllipticArc ToArc()
        => EllipticArc.FromCircle(Center, Radius, StartAngle, Sweep, Normal);

    public override void TransformBy(Matrix3d m)
    {
        // The centre, radius and normal are updated by the base class before the angles are mapped
        // through the returned frame.
        var frame = TransformFrame(m);
        // En miroir, l'orientation de parcours est inversée; la conserver imposerait de conserver
        // un sweep négatif qui, au rechargement, serait interverti (les angles étant normalisés à
        // Sweep positif) et ferait sortir la miroir de l'arc.
        double start = PlanarTransform.TransformAngle(StartAngle, frame);
        double end = PlanarTransform.TransformAngle(EndAngle, frame);
        (StartAngle, EndAngle) = frame.IsMirroredInPlan ? (end, start) : (start, end);
    }

    public override IEnumerable<Vector3d> GetGripPoints()
    {
        var a = ToArc();
        // The middle grip sits at half the sweep, so it stays on the arc even when the angles wrap
        // past 2π.
        return new[] { a.StartPoint, a.PointAt(a.Start + a.Sweep / 2), a.EndPoint, a.Center };
    }

    public override IEnumerable<EntityProperty> GetProperties()
    {
        var arc = ToArc();
        return new[] 
        {
            new EntityProperty(UiStrings.Geometry, UiStrings.Center, F(CenterWcs)),
            new EntityProperty(UiStrings.Geometry, UiStrings.Radius, F(Radius)),
            new EntityProperty(UiStrings.Geometry, UiStrings.StartAngle, Deg(StartAngle)),
            new EntityProperty(UiStrings.Geometry, UiStrings.EndAngle, Deg(EndAngle)),
            new EntityProperty(UiStrings.Geometry, UiStrings.StartPoint, F(arc.StartPoint)),
            new EntityProperty(UiStrings.Geometry, UiStrings.EndPoint, F(arc.EndPoint))
        };
    }
}

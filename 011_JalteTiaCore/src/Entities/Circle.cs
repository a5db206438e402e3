using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities;

/// <summary>Cercle défini par son centre exprimé en coordonnées ECS, son rayon et son vecteur d'extrusion.</summary>
public class Circle : Entity
{
    public Circle(Layer layer, Vector3d center, double radius) : base(layer)
    {
        Center = center;
        Radius = radius;
    }

    /// <summary> Centre du cercle exprimé dans le plan de l'entité. </summary>
    public Vector3d Center { get; set; }
    /// <summary> Rayon du cercle exprimé en unités du dessin. </summary>
    public double Radius { get; set; }
    /// <summary> Vecteur d'extrusion unitaire perpendiculaire au plan du cercle. </summary>
    public Vector3d Normal { get; set; } = Vector3d.UnitZ;

    /// <summary>
    /// Center is stored in the entity's own plane, so world coordinates need the frame built from
    /// Normal.
    /// </summary>
    public Vector3d CenterWcs => Ocs.ToWorld(Normal).Transform(Center);

    public override string DxfName => DxfNames.Circle;
    public override string DisplayName => UiStrings.CircleName;

    public virtual EllipticArc ToArc() => EllipticArc.FromCircle(Center, Radius, 0, Math.PI * 2, Normal);

    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
        => sink.AddPath(CurvePath.FromArc(ToArc().Transform(toWorld)));

    /// <summary>
    /// The frame returned by TransformFrame is ignored for a circle, because it has no angles to
    /// map.
    /// </summary>
    public override void TransformBy(Matrix3d m) => TransformFrame(m);

    protected Matrix3d TransformFrame(Matrix3d m)
    {
        // The new normal is computed first, since OcsToOcs needs both the old and the new normal.
        var n = PlanarTransform.TransformNormal(Normal, m);
        var toWorld = PlanarTransform.OcsToOcs(Normal, m, n);
        Center = toWorld.Transform(Center);
        // Only a uniform scale factor is applied, so the result stays a circle.
        Radius *= PlanarTransform.UniformScale(m);
        Normal = n;
        return toWorld;
    }

    public override IEnumerable<Vector3d> GetGripPoints()
    {
        var arc = ToArc();
        yield return arc.Center;
        // The four quadrant grips lie at 0, π/2, π and 3π/2 in the circle's plane.
        for (int i = 0; i < 4; i++) yield return arc.PointAt(i * Math.PI / 2);
    }

    public override IEnumerable<EntityProperty> GetProperties()
        => new[] 
        { 
            new EntityProperty(UiStrings.Geometry, UiStrings.Center, F(CenterWcs)), 
            new EntityProperty(UiStrings.Geometry, UiStrings.Radius, F(Radius)), 
            new EntityProperty(UiStrings.Geometry, UiStrings.Diameter, F(Radius * 2)) 
        };
}

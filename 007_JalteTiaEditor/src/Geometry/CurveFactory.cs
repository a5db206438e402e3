/*
 * Turns a list of line and arc segments back into a drawing entity, and copies edited geometry
 * onto existing entities. Build picks the simplest fitting entity: one open segment becomes a Line
 * or Arc, one full-turn arc becomes a Circle, and anything else, or any polyline template, becomes
 * a polyline rebuilt from segment starts and bulges. CopyCommon carries style over from the
 * template. TryApply writes a built entity's geometry into a target of the same kind and keeps the
 * target object itself.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using Arc = JalteTia.Core.Entities.Arc;

namespace JalteTia.Editor.Geometry;

/// <summary>
/// Rebuild an entity from geometry.
/// </summary>
public static class CurveFactory
{
    public static Entity Build(Entity template, IReadOnlyList<Seg> segs, bool closed)
    {
        // A polyline template stays a polyline even when only one segment remains.
        if (template is not Polyline && segs.Count == 1 && !closed)
        {
            switch (segs[0])
            {
                case LineSeg l:
                    return CopyCommon(template, new Line(template.Layer!, l.A, l.B));
                case ArcSeg a when !a.IsFull:
                    return CopyCommon(template, ToArc(template.Layer!, a));
            }
        }
        // This is reached for a full-turn arc whatever the closed flag says.
        if (template is not Polyline && segs.Count == 1 && segs[0] is ArcSeg f && f.IsFull)
            return CopyCommon(template, new Circle(template.Layer!, f.Center, f.Radius));

        var pl = template is Polyline p ? (Polyline)p.Clone() : CopyCommon(template, new Polyline(template.Layer!));
        // Both handles are zeroed on the clone, so it does not carry the template's handles.
        pl.Handle = 0;
        pl.SourceHandle = 0;
        pl.Vertices.Clear();
        pl.IsClosed = closed;
        if (pl.Is3D)
        {
            // One vertex per segment start: bulges are not representable in 3D polylines.
            foreach (var s in segs)
                pl.Vertices.Add(new PolylineVertex(s.Start, 0, 0, 0));
            // An open path needs one extra vertex for its last end point. Three open segments give
            // four vertices, while three closed ones give three, with the last edge wrapping back
            // to the first vertex.
            if (!closed) pl.Vertices.Add(new PolylineVertex(segs[^1].End, 0, 0, 0));
            return pl;
        }

        pl.Normal = Vector3d.UnitZ;
        // The plane height comes from the first segment's start Z, and vertices are stored at Z =
        // 0. An empty list gives elevation 0.
        pl.Elevation = segs.Count > 0 ? segs[0].Start.Z : 0;
        foreach (var s in segs)
        {
            var l = s.Start;
            // Each arc's bulge, tan(sweep/4), sits on its start vertex. A counter-clockwise
            // quarter turn gives tan(π/8) ≈ 0.414, and a clockwise one gives a negative bulge.
            pl.Vertices.Add(new PolylineVertex(new Vector3d(l.X, l.Y, 0), s is ArcSeg a ? a.Bulge : 0, 0, 0));
        }
        if (!closed && segs.Count > 0)
        {
            var l = segs[^1].End;
            pl.Vertices.Add(new PolylineVertex(new Vector3d(l.X, l.Y, 0), 0, 0, 0));
        }
        return pl;
    }

    /// <summary>A clockwise sweep is reversed first, so the entity runs from start to end angle counter-clockwise.</summary>
    public static Arc ToArc(Layer layer, ArcSeg a)
    {
        // For example, start 0 with sweep −π/2 reverses to start −π/2 with sweep π/2, giving an
        // Arc from 3π/2 to 0.
        var s = a.Sweep >= 0 ? a : (ArcSeg)a.Reversed();
        return new Arc(layer, s.Center, s.Radius, NormalizeAngle(s.StartAngle), NormalizeAngle(s.StartAngle + s.Sweep));
    }

    /// <summary>
    /// Maps any angle into [0, 2π): −π/2 becomes 3π/2 and 5π becomes π.
    /// </summary>
    public static double NormalizeAngle(double a) { a %= Math.PI * 2; return a < 0 ? a + Math.PI * 2 : a; }

    /// <summary>Style properties template→built.</summary>
    public static T CopyCommon<T>(Entity from, T to) where T : Entity
    {
        to.Layer = from.Layer;
        to.Color = from.Color;
        to.LineTypeName = from.LineTypeName;
        to.LineWeight = from.LineWeight;
        to.LineTypeScale = from.LineTypeScale;
        to.IsInvisible = from.IsInvisible;
        // The built entity never inherits the template's SourceHandle.
        to.SourceHandle = 0;
        return to;
    }

    /// <summary>
    /// Copy geometry from <paramref name="built"/> into the existing <paramref name="target"/>
    /// (same handle and layer). Returns false where the two are not of the same kind.
    /// </summary>
    public static bool TryApply(Entity target, Entity built)
    {
        switch (target)
        {
            case Line l when built is Line b:
                l.Start = b.Start; l.End = b.End;
                return true;
            case Arc a when built is Arc b:
                a.Center = b.Center; a.Radius = b.Radius; a.StartAngle = b.StartAngle; a.EndAngle = b.EndAngle;
                return true;
            // Arc is matched first and then excluded here, because the type tests treat an Arc as
            // also a Circle. A circle and an arc never exchange geometry.
            case Circle c when c is not Arc && built is Circle d && d is not Arc:
                c.Center = d.Center; c.Radius = d.Radius;
                return true;
            case Polyline pl when built is Polyline b && pl.Is3D == b.Is3D:
                pl.Vertices.Clear();
                // The built polyline's vertex objects are added as they are. Closure, elevation
                // and normal follow them, but other properties of the target stay.
                pl.Vertices.AddRange(b.Vertices);
                pl.IsClosed = b.IsClosed; pl.Elevation = b.Elevation; pl.Normal = b.Normal;
                return true;
        }
        // Mismatched kinds, such as a Line target with a built Polyline, leave the target
        // unchanged.
        return false;
    }
}

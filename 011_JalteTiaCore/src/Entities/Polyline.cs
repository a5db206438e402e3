/*
 * Models a polyline as a list of vertices, each carrying a bulge and start and end widths. Planar
 * kinds store x/y in the OCS of Normal, with the shared Elevation as z, while the 3D kind stores
 * full coordinates and ignores bulges. BuildLocalPath turns the vertices into a path of lines and
 * bulge arcs. BuildGeometry maps that path to world coordinates and passes it to the sink with a
 * ribbon width. Grips, midpoints and listed vertices go through the same OCS-to-world mapping, and
 * TransformBy rewrites the vertices, normal, elevation and widths together.
 */
using System.Globalization;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities;

/// <summary>A single vertex of a polyline.</summary>
/// <param name="Location">OCS x/y (elevation holds z)</param>
/// <param name="Bulge">tan(θ/4) of the segment leaving this vertex</param>
/// <param name="StartWidth">per-vertex start width</param>
/// <param name="EndWidth">per-vertex end width</param>
public readonly record struct PolylineVertex(Vector3d Location, double Bulge = 0, double StartWidth = 0, double EndWidth = 0);

/// <summary>
/// A planar polyline (lightweight) or 3D polyline.
/// </summary>
public sealed class Polyline : Entity
{
    private List<PolylineVertex> _vertices = new();

    public Polyline(Layer layer, PolylineKind kind = PolylineKind.Lightweight) : base(layer)
    {
        Kind = kind;
        // Uses the active defaults when there are any, and false when EntityDefaults.Active is
        // null.
        LineTypeGeneration = EntityDefaults.Active?.PolylineLineTypeGeneration ?? false;
    }

    public PolylineKind Kind { get; set; }
    public List<PolylineVertex> Vertices
    {
        get => _vertices;
        // Private so that only CloneCollections can swap in a new list.
        private set => _vertices = value;
    }
    public bool IsClosed { get; set; }
    /// <summary>Generate the linetype continuously through the vertices.</summary>
    public bool LineTypeGeneration { get; set; }
    public double ConstantWidth { get; set; }
    /// <summary>Z of every OCS vertex.</summary>
    public double Elevation { get; set; }
    public Vector3d Normal { get; set; } = Vector3d.UnitZ;

    public bool Is3D => Kind == PolylineKind.Polyline3D;

    public override string DxfName => Kind == PolylineKind.Lightweight ? wa.aab.pM() : wa.aab.pl();
    public override string DisplayName => Is3D ? wa.aab.pN() : wa.aab.pm();

    /// <summary>
    /// Ribbon width applied to the centreline: ConstantWidth, else the mean
    /// vertex width when any vertex has a width, else 0.
    /// </summary>
    public double EffectiveWidth
    {
        get
        {
            if (ConstantWidth > 0) return ConstantWidth;
            if (Vertices.Count == 0) return 0;
            // Example: ConstantWidth 0, vertex widths (2,4) and (0,0): the max is 4, so the result
            // is the average of 3 and 0, which is 1.5; if every width is 0 the result is 0.
            double max = Vertices.Max(v => Math.Max(v.StartWidth, v.EndWidth));
            return max > 0 ? Vertices.Average(v => (v.StartWidth + v.EndWidth) / 2) : 0;
        }
    }

    /// <summary>
    /// Returns coordinates in the polyline's own space: the stored location for 3D, or OCS x/y with
    /// Elevation as z for planar kinds.
    /// </summary>
    private Vector3d VertexWorld(int i)
    {
        return Is3D
            ? Vertices[i].Location
            : new Vector3d(Vertices[i].Location.X, Vertices[i].Location.Y, Elevation);
    }

    public IEnumerable<Vector3d> GetVerticesWcs()
    {
        // The 3D kind needs no mapping because its locations are already world coordinates.
        Matrix3d toWorld = Is3D ? Matrix3d.Identity : Ocs.ToWorld(Normal);
        foreach (PolylineVertex v in Vertices)
        {
            yield return toWorld.Transform(Is3D
                ? v.Location
                : new Vector3d(v.Location.X, v.Location.Y, Elevation));
        }
    }

    /// <summary>The polyline's own path in object-local coordinates.</summary>
    public CurvePath BuildLocalPath()
    {
        // Returns null for an empty list, and callers must check for it, as BuildGeometry does.
        if (Vertices.Count == 0) return null;
        var path = new CurvePath(VertexWorld(0)) { IsClosed = IsClosed };
        int n = Vertices.Count;
        // Closing adds a wrap-around segment through the modulo below: 4 open vertices give 3
        // segments, while closed gives 4, the last running from vertex 3 back to 0.
        int segs = IsClosed ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            Vector3d from = VertexWorld(i);
            Vector3d to = VertexWorld((i + 1) % n);
            double bulge = Is3D ? 0 : Vertices[i].Bulge;
            // Coincident endpoints are drawn as a line so that Bulge.ToArc is never given a
            // zero-length chord.
            if (Bulge.IsStraight(bulge) || from.IsAlmostEqualTo(to, 1e-12))
                path.LineTo(to);
            else
                path.ArcTo(Bulge.ToArc(from, to, bulge));
        }
        return path;
    }

    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
    {
        CurvePath local = BuildLocalPath();
        if (local is null) return;

        // A planar path is in OCS, so the OCS-to-world mapping is combined with the caller's
        // transform.
        Matrix3d worldFromLocal = Is3D ? toWorld : toWorld * Ocs.ToWorld(Normal);
        if (local.Segments.Count == 0)
        {
            // A single vertex: degenerate, but still a real point.
            sink.AddPoint(worldFromLocal.Transform(local.Start));
            return;
        }

        // The width is scaled by the plan scale of the combined matrix, and linetype generation
        // applies only to planar kinds.
        sink.AddPolylinePath(local.Transform(worldFromLocal),
            EffectiveWidth * worldFromLocal.PlanScale,
            LineTypeGeneration && !Is3D);
    }

    public override IEnumerable<Vector3d> GetGripPoints()
    {
        if (Is3D)
        {
            foreach (Vector3d v in GetVerticesWcs()) yield return v;
            yield break;
        }
        // Planar: vertices plus segment midpoints.
        foreach (Vector3d v in GetVerticesWcs()) yield return v;
        foreach (Vector3d m in GetMidpointsWcs()) yield return m;
    }

    /// <summary>
    /// Fewer than 2 vertices give 0 segments, even when IsClosed is set.
    /// </summary>
    public int SegmentCount => Vertices.Count < 2 ? 0 : (IsClosed ? Vertices.Count : Vertices.Count - 1);

    /// <summary>
    /// Midpoint of segment <paramref name="index"/> in vertex coordinates —
    /// the arc midpoint over a bulged segment.
    /// </summary>
    public Vector3d SegmentMidpoint(int index)
    {
        // Works in stored vertex coordinates, leaving elevation and OCS mapping to the caller. The
        // modulo wraps the closing segment back to vertex 0.
        Vector3d from = Vertices[index].Location;
        Vector3d to = Vertices[(index + 1) % Vertices.Count].Location;
        Vector3d chord = (from + to) * 0.5;
        double bulge = Is3D ? 0 : Vertices[index].Bulge;
        if (Bulge.IsStraight(bulge)) return chord;

        // Shifts the chord midpoint perpendicular to the chord by bulge times half the chord
        // length. Example: from (0,0) to (2,0) with bulge 1 gives (1,-1).
        var direction = to - from;
        return new Vector3d(
            chord.X + direction.Y * bulge / 2,
            chord.Y - direction.X * bulge / 2,
            chord.Z);
    }

    public IEnumerable<Vector3d> GetMidpointsWcs()
    {
        Matrix3d toWorld = Is3D ? Matrix3d.Identity : Ocs.ToWorld(Normal);
        for (int i = 0; i < SegmentCount; i++)
        {
            Vector3d m = SegmentMidpoint(i);
            // A 3D midpoint is kept as computed, while a planar one gets Elevation as z before the
            // OCS mapping.
            yield return toWorld.Transform(Is3D ? m : new Vector3d(m.X, m.Y, Elevation));
        }
    }

    /// <summary>
    /// Copies the vertex list so that a clone's edits do not reach the source list.
    /// </summary>
    protected override void CloneCollections() => Vertices = Vertices.ToList();

    public override void TransformBy(Matrix3d m)
    {
        if (Is3D)
        {
            // For 3D, each location goes through the full transform, and bulges and widths stay as
            // they are.
            for (int i = 0; i < Vertices.Count; i++)
                Vertices[i] = Vertices[i] with { Location = m.Transform(Vertices[i].Location) };
            return;
        }

        // Planar: the normal moves with the linear part of the transform, the
        // vertices go through the full transform and are then re-expressed in
        // the new normal's OCS.
        Vector3d newNormal = PlanarTransform.TransformNormal(Normal, m);
        Matrix3d ocsToOcs = PlanarTransform.OcsToOcs(Normal, m, newNormal);
        // A mirrored plan reverses arc direction, so each bulge's sign is negated.
        bool mirrored = ocsToOcs.IsMirroredInPlan;
        double scale = PlanarTransform.UniformScale(m);

        double? newElevation = null;
        for (int i = 0; i < Vertices.Count; i++)
        {
            PolylineVertex v = Vertices[i];
            Vector3d world = ocsToOcs.Transform(new Vector3d(v.Location.X, v.Location.Y, Elevation));
            // The first vertex's new z becomes the elevation, and each stored vertex keeps z 0.
            newElevation ??= world.Z;
            Vertices[i] = new PolylineVertex(
                new Vector3d(world.X, world.Y, 0),
                mirrored ? -v.Bulge : v.Bulge,
                v.StartWidth * scale,
                v.EndWidth * scale);
        }
        // With no vertices, the elevation comes from transforming the OCS point (0, 0, Elevation).
        Elevation = newElevation ?? ocsToOcs.Transform(new Vector3d(0, 0, Elevation)).Z;
        // The constant width and the per-vertex widths all scale by the same uniform factor taken
        // from m.
        ConstantWidth *= scale;
        Normal = newNormal;
    }

    public override IEnumerable<EntityProperty> GetProperties()
    {
        var props = new List<EntityProperty>
        {
            new(wa.aab.Pb(), wa.aab.Pz(), Vertices.Count.ToString(CultureInfo.InvariantCulture)),
            new(wa.aab.Pb(), wa.aab.pn(), IsClosed ? wa.aab.pB() : wa.aab.pa()),
            new(wa.aab.Pb(), wa.aab.pO(), Entity.F(ConstantWidth)),
        };
        // Linetype generation and elevation are listed only for planar kinds.
        if (!Is3D)
        {
            props.Add(new EntityProperty(wa.aab.Pb(), wa.aab.po(), LineTypeGeneration ? wa.aab.pp() : wa.aab.pP()));
        }
        if (!Is3D)
        {
            props.Add(new EntityProperty(wa.aab.Pb(), wa.aab.pQ(), Entity.F(Elevation)));
        }

        int i = 0;
        // Lists at most 50 vertices, in world coordinates and numbered from 1.
        foreach (Vector3d v in GetVerticesWcs().Take(50))
        {
            props.Add(new EntityProperty(wa.aab.Pz(), $"{wa.aab.pq()}{++i}", Entity.F(v)));
        }
        return props;
    }
}

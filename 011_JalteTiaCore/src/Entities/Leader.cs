/*
 * Models a leader as OCS vertices drawn as a polyline, with an optional filled arrowhead at the
 * first vertex and layout data for its annotation. The arrow size comes from the named dimension
 * style, or from the document's current style as a fallback, and both drawing and HasHookLine
 * depend on it. TransformBy maps vertices as points and the direction and offset as vectors.
 */
using System.Globalization;

using JalteTia.Core.Commands;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities;

/// <summary>
/// A leader (LEADER or MLEADER). Vertices are OCS points.
/// </summary>
public sealed class Leader : Entity
{
    /// <summary>
    /// AnnotationType value that counts as no annotation. It is also the default, and HasHookLine
    /// returns false for it.
    /// </summary>
    private const int NoAnnotation = 3;

    private List<Vector3d> _vertices = new();
    private bool _hasArrow = true;
    private bool _isSpline;
    private int _type = NoAnnotation;
    private double _textHeight;
    private double _textWidth;
    private Vector3d _horizontalDirection = Vector3d.UnitX;
    private Vector3d _annotationOffset;
    private string _styleName = AcadNames.Standard;
    private Entity _annotation;
    private Vector3d _normal = Vector3d.UnitZ;

    public Leader(Layer layer) : base(layer) { }

    public List<Vector3d> Vertices => _vertices;
    public bool HasArrow { get => _hasArrow; set => _hasArrow = value; }
    public bool IsSpline { get => _isSpline; set => _isSpline = value; }
    public int AnnotationType { get => _type; set => _type = value; }
    /// <summary>Height of the annotation (MLEADER).</summary>
    public double TextHeight { get => _textHeight; set => _textHeight = value; }
    /// <summary>Width of the annotation (MLEADER).</summary>
    public double TextWidth { get => _textWidth; set => _textWidth = value; }
    /// <summary>Direction of the annotation/hook horizontal (MLEADER).</summary>
    public Vector3d HorizontalDirection { get => _horizontalDirection; set => _horizontalDirection = value; }
    /// <summary>Offset from the last vertex to the annotation's insert (MLEADER).</summary>
    public Vector3d AnnotationOffset { get => _annotationOffset; set => _annotationOffset = value; }
    public string StyleName { get => _styleName; set => _styleName = value; }
    public Entity Annotation { get => _annotation; set => _annotation = value; }
    public Vector3d Normal { get => _normal; set => _normal = value; }

    public override string DxfName => AcadObjectIds.EntityLeader;
    public override string DisplayName => CadCommands.Leader;

    /// <summary>Arrowhead size scaled by the leader's dimension style.</summary>
    public double ArrowSize(Document document)
    {
        // A null lookup for StyleName falls back to the current style. For example, arrow size
        // 0.18 at scale 10 gives 1.8.
        var style = document.DimensionStyles[StyleName] ?? document.CurrentDimensionStyle;
        return style.ArrowSize * style.Scale;
    }

    /// <summary>Whether the last segment is a hook along the horizontal direction with arrow-size length.</summary>
    public bool HasHookLine(Document document)
    {
        if (_vertices.Count < 2 || AnnotationType == NoAnnotation)
            return false;
        // The cross product uses the unnormalized last segment, so the parallel tolerance grows
        // with its length, and opposite directions also pass. For example, vertices (0,0), (5,5),
        // (6.8,5) with horizontal X and arrow size 1.8 give a last segment of (1.8,0): the cross
        // product is zero and the length is 1.8, so it is a hook.
        var last = _vertices[^1] - _vertices[^2];
        var direction = HorizontalDirection.Normalize();
        return Math.Abs(Vector3d.Cross(last, direction).Length) <= 1e-9
            && Math.Abs(last.Length - ArrowSize(document)) <= 1e-6;
    }

    protected override void CloneCollections()
    {
        // Copies the vertex list so that the clone and the original do not share it.
        _vertices = [.. _vertices];
    }

    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
    {
        // With fewer than two vertices nothing is drawn, not even the arrow.
        if (_vertices.Count < 2)
            return;
        var path = new CurvePath(toWorld.Transform(_vertices[0]));
        foreach (var v in _vertices.Skip(1))
            path.LineTo(toWorld.Transform(v));
        sink.AddPath(path);

        if (HasArrow)
        {
            double arrowSize = ArrowSize(context.Document);
            var first = _vertices[1] - _vertices[0];
            // The arrow is drawn only when the first segment is at least twice the arrow size.
            // Vertex 0 is the apex, and a base of half-width arrowSize/6 is centred at the point
            // named tip, computed in the OCS XY plane. For arrow size 1.8 along +X from the
            // origin, the corners are (1.8,0.3), (1.8,-0.3) and (0,0).
            if (arrowSize > 0 && first.Length >= arrowSize * 2)
            {
                var direction = first.Normalize();
                var perpendicular = new Vector3d(-direction.Y, direction.X, 0) * (arrowSize / 6);
                var tip = _vertices[0] + direction * arrowSize;
                sink.AddFill([CurvePath.FromPoints([toWorld.Transform(tip + perpendicular), toWorld.Transform(tip - perpendicular), toWorld.Transform(_vertices[0])], closed: true)], FillKind.Solid);
            }
        }
    }

    /// <summary>
    /// Returns the vertex list itself, not a copy.
    /// </summary>
    public override IEnumerable<Vector3d> GetGripPoints() => _vertices;

    public override void TransformBy(Matrix3d m)
    {
        for (int i = 0; i < _vertices.Count; i++)
            _vertices[i] = m.Transform(_vertices[i]);
        var direction = m.TransformVector(HorizontalDirection);
        // A direction that m collapses to near zero is replaced by the X axis instead of staying
        // at zero length.
        HorizontalDirection = direction.Length > 1e-12 ? direction.Normalize() : Vector3d.UnitX;
        // The offset is transformed as a vector, so the translation part of m does not move it.
        AnnotationOffset = m.TransformVector(AnnotationOffset);
        Normal = PlanarTransform.TransformNormal(Normal, m);
    }

    public override IEnumerable<EntityProperty> GetProperties()
    {
        return new[]
        {
            new EntityProperty(CadCommands.Leader, AcadPropertyNames.StyleName, StyleName),
            new EntityProperty(CadCommands.Leader, AcadPropertyNames.VertexCount, _vertices.Count.ToString(CultureInfo.InvariantCulture)),
            new EntityProperty(CadCommands.Leader, AcadPropertyNames.Arrowhead, HasArrow ? AcadPropertyValues.On : AcadPropertyValues.Off),
        };
    }
}

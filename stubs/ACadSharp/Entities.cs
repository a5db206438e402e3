// Stands in for ACadSharp.Entities: the graphical objects of a drawing with the properties 010 reads and writes.
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>Base of every graphical object.</summary>
public abstract class Entity : CadObject
{
    public Layer Layer { get; set; }
    public Color Color { get; set; } = Color.ByLayer;
    public LineType LineType { get; set; }
    public LineWeightType LineWeight { get; set; } = LineWeightType.ByLayer;
    public double LineTypeScale { get; set; } = 1;
    public bool IsInvisible { get; set; }
    public Transparency Transparency { get; set; } = Transparency.ByLayer;
    public Material Material { get; set; }
    /// <summary>Colour-book colour, if one is used.</summary>
    public BookColor BookColor { get; set; }
    /// <summary>The entity carries proxy graphics.</summary>
    public bool HasProxyGeometries { get; set; }

    /// <summary>Moves, turns and scales the entity's points by the transform.</summary>
    public virtual void ApplyTransform(Transform transform) { }

    public override CadObject Clone()
    {
        Entity clone = (Entity)base.Clone();
        return clone;
    }
}

public class Line : Entity
{
    public override string ObjectName => "LINE";
    public XYZ StartPoint { get; set; }
    public XYZ EndPoint { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public double Thickness { get; set; }
    public override void ApplyTransform(Transform t) { StartPoint = t.ApplyTransform(StartPoint); EndPoint = t.ApplyTransform(EndPoint); }
}

public class Point : Entity
{
    public override string ObjectName => "POINT";
    public XYZ Location { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public double Thickness { get; set; }
    public double Rotation { get; set; }
    public override void ApplyTransform(Transform t) => Location = t.ApplyTransform(Location);
}

public class Circle : Entity
{
    public override string ObjectName => "CIRCLE";
    public XYZ Center { get; set; }
    public double Radius { get; set; } = 1;
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public double Thickness { get; set; }
    public override void ApplyTransform(Transform t)
    {
        Center = t.ApplyTransform(Center);
        XYZ r = t.ApplyRotation(new XYZ(Radius, 0, 0));
        Radius = Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z);
    }
}

public class Arc : Circle
{
    public override string ObjectName => "ARC";
    public double StartAngle { get; set; }
    public double EndAngle { get; set; } = Math.PI;
}

public class Ellipse : Entity
{
    public override string ObjectName => "ELLIPSE";
    public XYZ Center { get; set; }
    public XYZ MajorAxisEndPoint { get; set; } = new(1, 0, 0);
    public double RadiusRatio { get; set; } = 1;
    public double StartParameter { get; set; }
    public double EndParameter { get; set; } = 2 * Math.PI;
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public override void ApplyTransform(Transform t) { Center = t.ApplyTransform(Center); MajorAxisEndPoint = t.ApplyRotation(MajorAxisEndPoint); }
}

[Flags]
public enum LwPolylineFlags : short
{
    Default = 0,
    Closed = 1,
    Plinegen = 128,
}

public class LwPolyline : Entity
{
    public override string ObjectName => "LWPOLYLINE";
    public LwPolylineFlags Flags { get; set; }
    public bool IsClosed
    {
        get => Flags.HasFlag(LwPolylineFlags.Closed);
        set => Flags = value ? Flags | LwPolylineFlags.Closed : Flags & ~LwPolylineFlags.Closed;
    }
    public double ConstantWidth { get; set; }
    public double Elevation { get; set; }
    public double Thickness { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public List<Vertex> Vertices { get; private set; } = new();

    public override CadObject Clone()
    {
        LwPolyline clone = (LwPolyline)base.Clone();
        clone.Vertices = Vertices.Select(v => new Vertex(v.Location) { Bulge = v.Bulge, StartWidth = v.StartWidth, EndWidth = v.EndWidth, CurveTangent = v.CurveTangent, Flags = v.Flags, Id = v.Id }).ToList();
        return clone;
    }

    public override void ApplyTransform(Transform t)
    {
        foreach (Vertex v in Vertices)
        {
            XYZ p = t.ApplyTransform(new XYZ(v.Location.X, v.Location.Y, Elevation));
            v.Location = new XY(p.X, p.Y);
        }
    }

    public class Vertex
    {
        public Vertex() { }
        public Vertex(XY location) { Location = location; }
        public Vertex(double x, double y) { Location = new XY(x, y); }
        public double CurveTangent { get; set; }
        public VertexFlags Flags { get; set; }
        public int Id { get; set; }
        public XY Location { get; set; }
        public double Bulge { get; set; }
        public double StartWidth { get; set; }
        public double EndWidth { get; set; }
    }
}

[Flags]
public enum PolylineFlags : short
{
    Default = 0,
    ClosedPolylineOrClosedPolygonMeshInM = 1,
    CurveFit = 2,
    SplineFit = 4,
    Polyline3D = 8,
    PolygonMesh = 16,
    ClosedPolygonMeshInN = 32,
    PolyfaceMesh = 64,
    ContinuousLinetypePattern = 128,
}

[Flags]
public enum VertexFlags : short
{
    Default = 0,
    CurveFittingExtraVertex = 1,
    CurveFitTangent = 2,
    SplineVertexFromSplineFitting = 8,
    SplineFrameControlPoint = 16,
    PolylineVertex3D = 32,
    PolygonMesh3D = 64,
    PolyfaceMeshVertex = 128,
}

/// <summary>One vertex of a POLYLINE.</summary>
public abstract class Vertex : Entity
{
    public override string ObjectName => "VERTEX";
    public XYZ Location { get; set; }
    public double Bulge { get; set; }
    public double StartWidth { get; set; }
    public double EndWidth { get; set; }
    public VertexFlags Flags { get; set; }
    public override void ApplyTransform(Transform t) => Location = t.ApplyTransform(Location);
}

public class Vertex2D : Vertex
{
    public Vertex2D() { }
    public Vertex2D(XYZ location) { Location = location; }
}

public class Vertex3D : Vertex
{
    public Vertex3D() { Flags = VertexFlags.PolylineVertex3D; }
    public Vertex3D(XYZ location) : this() { Location = location; }
}

/// <summary>Old-style POLYLINE with VERTEX children.</summary>
public abstract class Polyline : Entity
{
    public override string ObjectName => "POLYLINE";
    public PolylineFlags Flags { get; set; }
    public bool IsClosed
    {
        get => Flags.HasFlag(PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM);
        set => Flags = value ? Flags | PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM : Flags & ~PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM;
    }
    public double Elevation { get; set; }
    public double Thickness { get; set; }
    public double StartWidth { get; set; }
    public double EndWidth { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public CadObjectCollection<Vertex> Vertices { get; private set; }
    /// <summary>Gives the polyline and every vertex the same start and end width.</summary>
    public void SetConstantWidth(double width)
    {
        StartWidth = width;
        EndWidth = width;
        foreach (Vertex v in Vertices) { v.StartWidth = width; v.EndWidth = width; }
    }
    protected Polyline() { Vertices = new CadObjectCollection<Vertex>(this); }

    public override CadObject Clone()
    {
        Polyline clone = (Polyline)base.Clone();
        clone.Vertices = new CadObjectCollection<Vertex>(clone);
        foreach (Vertex v in Vertices) clone.Vertices.Add((Vertex)v.Clone());
        return clone;
    }

    public override void ApplyTransform(Transform t)
    {
        foreach (Vertex v in Vertices) v.ApplyTransform(t);
    }

    internal override IEnumerable<CadObject> Children() => base.Children().Concat(Vertices);
}

public class Polyline2D : Polyline { }

public class Polyline3D : Polyline
{
    public Polyline3D() { Flags = PolylineFlags.Polyline3D; }
}

public class Spline : Entity
{
    public override string ObjectName => "SPLINE";
    public int Degree { get; set; } = 3;
    public bool IsClosed { get; set; }
    public bool IsPeriodic { get; set; }
    public bool IsRational { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public List<XYZ> ControlPoints { get; private set; } = new();
    public List<double> Knots { get; private set; } = new();
    public List<double> Weights { get; private set; } = new();
    public List<XYZ> FitPoints { get; private set; } = new();

    public override CadObject Clone()
    {
        Spline clone = (Spline)base.Clone();
        clone.ControlPoints = [.. ControlPoints];
        clone.Knots = [.. Knots];
        clone.Weights = [.. Weights];
        clone.FitPoints = [.. FitPoints];
        return clone;
    }

    public override void ApplyTransform(Transform t)
    {
        ControlPoints = ControlPoints.Select(t.ApplyTransform).ToList();
        FitPoints = FitPoints.Select(t.ApplyTransform).ToList();
    }
}

public class Solid : Entity
{
    public override string ObjectName => "SOLID";
    public XYZ FirstCorner { get; set; }
    public XYZ SecondCorner { get; set; }
    public XYZ ThirdCorner { get; set; }
    public XYZ FourthCorner { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public double Thickness { get; set; }
    public override void ApplyTransform(Transform t)
    {
        FirstCorner = t.ApplyTransform(FirstCorner); SecondCorner = t.ApplyTransform(SecondCorner);
        ThirdCorner = t.ApplyTransform(ThirdCorner); FourthCorner = t.ApplyTransform(FourthCorner);
    }
}

[Flags]
public enum TextMirrorFlag : short
{
    None = 0,
    Backward = 2,
    UpsideDown = 4,
}

public enum TextHorizontalAlignment : short
{
    Left = 0,
    Center = 1,
    Right = 2,
    Aligned = 3,
    Middle = 4,
    Fit = 5,
}

public enum TextVerticalAlignmentType : short
{
    Baseline = 0,
    Bottom = 1,
    Middle = 2,
    Top = 3,
}

/// <summary>Single-line TEXT.</summary>
public class TextEntity : Entity
{
    public override string ObjectName => "TEXT";
    public string Value { get; set; } = string.Empty;
    public XYZ InsertPoint { get; set; }
    public XYZ AlignmentPoint { get; set; }
    public double Height { get; set; } = 1;
    public double Rotation { get; set; }
    public double WidthFactor { get; set; } = 1;
    public double ObliqueAngle { get; set; }
    public double Thickness { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public TextStyle Style { get; set; }
    public TextMirrorFlag Mirror { get; set; }
    public TextHorizontalAlignment HorizontalAlignment { get; set; }
    public virtual TextVerticalAlignmentType VerticalAlignment { get; set; }
    public override void ApplyTransform(Transform t) { InsertPoint = t.ApplyTransform(InsertPoint); AlignmentPoint = t.ApplyTransform(AlignmentPoint); }
}

[Flags]
public enum AttributeFlags : short
{
    None = 0,
    Hidden = 1,
    Constant = 2,
    Verify = 4,
    Preset = 8,
}

public enum AttributeType
{
    SingleLine = 1,
    MultiLine = 2,
    ConstantMultiLine = 4,
}

/// <summary>Common part of ATTDEF and ATTRIB.</summary>
public abstract class AttributeBase : TextEntity
{
    public string Tag { get; set; } = string.Empty;
    public AttributeFlags Flags { get; set; }
    public bool IsLocked { get; set; }
    public AttributeType AttributeType { get; set; } = AttributeType.SingleLine;
    /// <summary>The multi-line text of a multi-line attribute.</summary>
    public MText MText { get; set; }
}

public class AttributeDefinition : AttributeBase
{
    public override string ObjectName => "ATTDEF";
    public string Prompt { get; set; } = string.Empty;
}

public class AttributeEntity : AttributeBase
{
    public AttributeEntity() { }
    /// <summary>An attribute taking its tag, text and place from a definition.</summary>
    public AttributeEntity(AttributeDefinition definition)
    {
        Tag = definition.Tag; Value = definition.Value; InsertPoint = definition.InsertPoint; AlignmentPoint = definition.AlignmentPoint;
        Height = definition.Height; Rotation = definition.Rotation; WidthFactor = definition.WidthFactor; ObliqueAngle = definition.ObliqueAngle;
        Style = definition.Style; Flags = definition.Flags; HorizontalAlignment = definition.HorizontalAlignment;
        VerticalAlignment = definition.VerticalAlignment; Layer = definition.Layer; Normal = definition.Normal;
    }
    public override string ObjectName => "ATTRIB";
}

public enum AttachmentPointType : short
{
    TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
    BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
}

public enum LineSpacingStyleType : short
{
    None = 0,
    AtLeast = 1,
    Exact = 2,
}

[Flags]
public enum BackgroundFillFlags : short
{
    None = 0,
    UseBackgroundFillColor = 1,
    UseDrawingWindowColor = 2,
    TextFrame = 16,
}

public enum ColumnType : short
{
    NoColumns = 0,
    StaticColumns = 1,
    DynamicColumns = 2,
}

public enum DrawingDirectionType : short
{
    LeftToRight = 1,
    TopToBottom = 3,
    ByStyle = 5,
}

public class MText : Entity
{
    public override string ObjectName => "MTEXT";
    public string Value { get; set; } = string.Empty;
    public XYZ InsertPoint { get; set; }
    /// <summary>X-axis direction (group 11).</summary>
    public XYZ AlignmentPoint { get; set; } = new(1, 0, 0);
    public double Height { get; set; } = 1;
    public double RectangleWidth { get; set; }
    public double RectangleHeight { get; set; }
    public double Rotation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.TopLeft;
    public DrawingDirectionType DrawingDirection { get; set; } = DrawingDirectionType.ByStyle;
    public double LineSpacing { get; set; } = 1;
    public LineSpacingStyleType LineSpacingStyle { get; set; } = LineSpacingStyleType.AtLeast;
    public TextStyle Style { get; set; }
    public BackgroundFillFlags BackgroundFillFlags { get; set; }
    public Color BackgroundColor { get; set; } = new Color(256);
    public double BackgroundScale { get; set; } = 1.5;
    public Transparency BackgroundTransparency { get; set; }
    public TextColumnData ColumnData { get; private set; } = new();

    public override CadObject Clone()
    {
        MText clone = (MText)base.Clone();
        clone.ColumnData = new TextColumnData
        {
            ColumnType = ColumnData.ColumnType, ColumnCount = ColumnData.ColumnCount, AutoHeight = ColumnData.AutoHeight,
            Width = ColumnData.Width, Gutter = ColumnData.Gutter, FlowReversed = ColumnData.FlowReversed,
        };
        clone.ColumnData.Heights.AddRange(ColumnData.Heights);
        return clone;
    }

    public override void ApplyTransform(Transform t) { InsertPoint = t.ApplyTransform(InsertPoint); AlignmentPoint = t.ApplyRotation(AlignmentPoint); }

    public class TextColumnData
    {
        public ColumnType ColumnType { get; set; }
        public int ColumnCount { get; set; }
        public bool AutoHeight { get; set; }
        public bool FlowReversed { get; set; }
        public double Width { get; set; }
        public double Gutter { get; set; }
        public List<double> Heights { get; } = new();
    }
}

/// <summary>A block reference.</summary>
public class Insert : Entity
{
    /// <summary>
    /// Unlike ACadSharp, whose constructor adds one attribute for each attribute definition of the
    /// block, this stub leaves the attribute collection empty, so HasAttributes stays false until
    /// attributes are added by hand.
    /// </summary>
    public Insert(BlockRecord block)
    {
        Block = block;
        Attributes = new CadObjectCollection<AttributeEntity>(this);
    }

    public override string ObjectName => "INSERT";
    public BlockRecord Block { get; set; }
    public XYZ InsertPoint { get; set; }
    public double XScale { get; set; } = 1;
    public double YScale { get; set; } = 1;
    public double ZScale { get; set; } = 1;
    public double Rotation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public int ColumnCount { get; set; } = 1;
    public int RowCount { get; set; } = 1;
    public double ColumnSpacing { get; set; }
    public double RowSpacing { get; set; }
    public bool IsMultiple => ColumnCount > 1 || RowCount > 1;
    public bool HasAttributes => Attributes.Count > 0;
    public CadObjectCollection<AttributeEntity> Attributes { get; private set; }

    public override CadObject Clone()
    {
        Insert clone = (Insert)base.Clone();
        clone.Attributes = new CadObjectCollection<AttributeEntity>(clone);
        foreach (AttributeEntity a in Attributes) clone.Attributes.Add((AttributeEntity)a.Clone());
        return clone;
    }

    public override void ApplyTransform(Transform t)
    {
        InsertPoint = t.ApplyTransform(InsertPoint);
        foreach (AttributeEntity a in Attributes) a.ApplyTransform(t);
    }

    internal override IEnumerable<CadObject> Children() => base.Children().Concat(Attributes);
}

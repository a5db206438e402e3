// Stands in for ACadSharp.Entities (continued): dimensions, hatches, leaders, viewports, raster images
// and the entity kinds 010 only recognises (proxies, solids, bodies...).
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>Base of the DIMENSION kinds.</summary>
public abstract class Dimension : Entity
{
    public override string ObjectName => "DIMENSION";
    public BlockRecord Block { get; set; }
    public DimensionStyle Style { get; set; }
    public XYZ DefinitionPoint { get; set; }
    public XYZ TextMiddlePoint { get; set; }
    public XYZ InsertionPoint { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public string Text { get; set; } = string.Empty;
    public double TextRotation { get; set; }
    public double HorizontalDirection { get; set; }
    public bool IsTextUserDefinedLocation { get; set; }
    public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.MiddleCenter;
    public double LineSpacingFactor { get; set; } = 1;
    public LineSpacingStyleType LineSpacingStyle { get; set; } = LineSpacingStyleType.AtLeast;
    /// <summary>DXF group 70 type number of the kind (0 linear ... 6 ordinate).</summary>
    public abstract int DimensionTypeCode { get; }
    /// <summary>The measured value: a length or an angle.</summary>
    public abstract double Measurement { get; }

    public override void ApplyTransform(Transform t)
    {
        DefinitionPoint = t.ApplyTransform(DefinitionPoint);
        TextMiddlePoint = t.ApplyTransform(TextMiddlePoint);
    }

    protected static double Distance(XYZ a, XYZ b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

    protected static double AngleBetween(XYZ v1, XYZ v2)
    {
        double a = Math.Atan2(v2.Y, v2.X) - Math.Atan2(v1.Y, v1.X);
        a = Math.Abs(a) % (2 * Math.PI);
        return a > Math.PI ? 2 * Math.PI - a : a;
    }
}

public class DimensionAligned : Dimension
{
    public XYZ FirstPoint { get; set; }
    public XYZ SecondPoint { get; set; }
    public double ExtLineRotation { get; set; }
    public override int DimensionTypeCode => 1;
    public override double Measurement => Distance(FirstPoint, SecondPoint);
    public override void ApplyTransform(Transform t) { base.ApplyTransform(t); FirstPoint = t.ApplyTransform(FirstPoint); SecondPoint = t.ApplyTransform(SecondPoint); }
}

public class DimensionLinear : DimensionAligned
{
    public double Rotation { get; set; }
    public override int DimensionTypeCode => 0;
    public override double Measurement
    {
        get
        {
            XYZ d = SecondPoint - FirstPoint;
            return Math.Abs(d.X * Math.Cos(Rotation) + d.Y * Math.Sin(Rotation));
        }
    }
}

public class DimensionRadius : Dimension
{
    public XYZ AngleVertex { get; set; }
    public double LeaderLength { get; set; }
    public override int DimensionTypeCode => 4;
    public override double Measurement => Distance(DefinitionPoint, AngleVertex);
    public override void ApplyTransform(Transform t) { base.ApplyTransform(t); AngleVertex = t.ApplyTransform(AngleVertex); }
}

public class DimensionDiameter : Dimension
{
    public XYZ AngleVertex { get; set; }
    public double LeaderLength { get; set; }
    public override int DimensionTypeCode => 3;
    public override double Measurement => Distance(DefinitionPoint, AngleVertex);
    public override void ApplyTransform(Transform t) { base.ApplyTransform(t); AngleVertex = t.ApplyTransform(AngleVertex); }
}

public class DimensionAngular2Line : Dimension
{
    public XYZ FirstPoint { get; set; }
    public XYZ SecondPoint { get; set; }
    public XYZ AngleVertex { get; set; }
    public XYZ DimensionArc { get; set; }
    public override int DimensionTypeCode => 2;
    public override double Measurement => AngleBetween(SecondPoint - FirstPoint, DefinitionPoint - AngleVertex);
    public override void ApplyTransform(Transform t)
    {
        base.ApplyTransform(t);
        FirstPoint = t.ApplyTransform(FirstPoint); SecondPoint = t.ApplyTransform(SecondPoint);
        AngleVertex = t.ApplyTransform(AngleVertex); DimensionArc = t.ApplyTransform(DimensionArc);
    }
}

public class DimensionAngular3Pt : Dimension
{
    public XYZ FirstPoint { get; set; }
    public XYZ SecondPoint { get; set; }
    public XYZ AngleVertex { get; set; }
    public override int DimensionTypeCode => 5;
    public override double Measurement => AngleBetween(FirstPoint - AngleVertex, SecondPoint - AngleVertex);
    public override void ApplyTransform(Transform t)
    {
        base.ApplyTransform(t);
        FirstPoint = t.ApplyTransform(FirstPoint); SecondPoint = t.ApplyTransform(SecondPoint); AngleVertex = t.ApplyTransform(AngleVertex);
    }
}

public class DimensionOrdinate : Dimension
{
    public XYZ FeatureLocation { get; set; }
    public XYZ LeaderEndpoint { get; set; }
    public bool IsOrdinateTypeX { get; set; }
    public override int DimensionTypeCode => 6;
    public override double Measurement => IsOrdinateTypeX ? FeatureLocation.X - DefinitionPoint.X : FeatureLocation.Y - DefinitionPoint.Y;
    public override void ApplyTransform(Transform t) { base.ApplyTransform(t); FeatureLocation = t.ApplyTransform(FeatureLocation); LeaderEndpoint = t.ApplyTransform(LeaderEndpoint); }
}

public enum HatchPatternType : short
{
    UserDefined = 0,
    PatternFill = 1,
    Custom = 2,
}

public enum HatchStyleType : short
{
    Normal = 0,
    Outer = 1,
    Ignore = 2,
}

[Flags]
public enum BoundaryPathFlags
{
    Default = 0,
    External = 1,
    Polyline = 2,
    Derived = 4,
    Textbox = 8,
    Outermost = 16,
}

/// <summary>A hatch pattern: named set of pattern lines.</summary>
public class HatchPattern
{
    public HatchPattern(string name) { Name = name; }
    public static HatchPattern Solid => new("SOLID");
    public string Name { get; set; }
    public string Description { get; set; }
    public List<Line> Lines { get; set; } = new();

    public HatchPattern Clone()
    {
        HatchPattern clone = (HatchPattern)MemberwiseClone();
        clone.Lines = Lines.Select(l => new Line { Angle = l.Angle, BasePoint = l.BasePoint, Offset = l.Offset, DashLengths = [.. l.DashLengths] }).ToList();
        return clone;
    }

    public class Line
    {
        public double Angle { get; set; }
        public XY BasePoint { get; set; }
        public XY Offset { get; set; }
        public List<double> DashLengths { get; set; } = new();
    }
}

/// <summary>Gradient fill of a hatch.</summary>
public class HatchGradientPattern
{
    public HatchGradientPattern() { }
    public HatchGradientPattern(string name) { Name = name; }
    public bool Enabled { get; set; }
    public string Name { get; set; } = string.Empty;
    public double Angle { get; set; }
    public double Shift { get; set; }
    public bool IsSingleColorGradient { get; set; }
    public double ColorTint { get; set; }
    public int Reserved { get; set; }
    public List<GradientColor> Colors { get; set; } = new();
}

/// <summary>One colour stop of a gradient.</summary>
public class GradientColor
{
    public double Value { get; set; }
    public Color Color { get; set; }
}

public class Hatch : Entity
{
    public override string ObjectName => "HATCH";
    public double Elevation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public HatchPattern Pattern { get; set; } = HatchPattern.Solid;
    public bool IsSolid { get; set; } = true;
    public bool IsAssociative { get; set; }
    public HatchPatternType PatternType { get; set; } = HatchPatternType.PatternFill;
    public double PatternAngle { get; set; }
    public double PatternScale { get; set; } = 1;
    public bool IsDouble { get; set; }
    public HatchStyleType Style { get; set; }
    public double PixelSize { get; set; }
    public List<XY> SeedPoints { get; set; } = new();
    public HatchGradientPattern GradientColor { get; set; } = new();
    public List<BoundaryPath> Paths { get; set; } = new();

    public override CadObject Clone()
    {
        Hatch clone = (Hatch)base.Clone();
        clone.Pattern = Pattern?.Clone();
        clone.SeedPoints = [.. SeedPoints];
        clone.Paths = Paths.Select(p => p.Clone()).ToList();
        clone.GradientColor = GradientColor is null ? null : new HatchGradientPattern
        {
            Enabled = GradientColor.Enabled, Name = GradientColor.Name, Angle = GradientColor.Angle, Shift = GradientColor.Shift,
            IsSingleColorGradient = GradientColor.IsSingleColorGradient, ColorTint = GradientColor.ColorTint,
            Colors = GradientColor.Colors.Select(c => new ACadSharp.Entities.GradientColor { Value = c.Value, Color = c.Color }).ToList(),
        };
        return clone;
    }

    /// <summary>One boundary loop: edges, or one polyline edge, and the entities it follows.</summary>
    public class BoundaryPath
    {
        public BoundaryPath() { }
        public BoundaryPathFlags Flags { get; set; }
        public List<Edge> Edges { get; set; } = new();
        public List<Entity> Entities { get; set; } = new();
        public bool IsPolyline => Edges.OfType<Polyline>().Any();

        public BoundaryPath Clone() => new() { Flags = Flags, Edges = Edges.Select(e => e.Clone()).ToList(), Entities = [.. Entities] };

        public enum EdgeType
        {
            Polyline = 0,
            Line = 1,
            CircularArc = 2,
            EllipticArc = 3,
            Spline = 4,
        }

        public abstract class Edge
        {
            public abstract EdgeType Type { get; }
            /// <summary>The 2D box around the edge (arcs and ellipses by their full circle).</summary>
            public abstract BoundingBox GetBoundingBox();
            public virtual Edge Clone() => (Edge)MemberwiseClone();
        }

        public class Polyline : Edge
        {
            public Polyline() { }
            public Polyline(IEnumerable<XYZ> vertices, bool isClosed) { Vertices = [.. vertices]; IsClosed = isClosed; HasBulge = Vertices.Any(v => v.Z != 0); }
            public override EdgeType Type => EdgeType.Polyline;
            public override BoundingBox GetBoundingBox() => BoundingBox.FromPoints(Vertices.Select(v => new XYZ(v.X, v.Y, 0)));
            public bool HasBulge { get; set; }
            public bool IsClosed { get; set; } = true;
            /// <summary>X, Y and the bulge in Z.</summary>
            public List<XYZ> Vertices { get; set; } = new();
            public List<double> Bulges => Vertices.Select(v => v.Z).ToList();
            public override Edge Clone() => new Polyline { HasBulge = HasBulge, IsClosed = IsClosed, Vertices = [.. Vertices] };
        }

        public class Line : Edge
        {
            public override EdgeType Type => EdgeType.Line;
            public override BoundingBox GetBoundingBox() => BoundingBox.FromPoints([new XYZ(Start.X, Start.Y, 0), new XYZ(End.X, End.Y, 0)]);
            public XY Start { get; set; }
            public XY End { get; set; }
        }

        public class Arc : Edge
        {
            public override EdgeType Type => EdgeType.CircularArc;
            public override BoundingBox GetBoundingBox() => BoundingBox.FromPoints([new XYZ(Center.X - Radius, Center.Y - Radius, 0), new XYZ(Center.X + Radius, Center.Y + Radius, 0)]);
            public XY Center { get; set; }
            public double Radius { get; set; }
            public double StartAngle { get; set; }
            public double EndAngle { get; set; }
            public bool CounterClockWise { get; set; } = true;
        }

        public class Ellipse : Edge
        {
            public override EdgeType Type => EdgeType.EllipticArc;
            public override BoundingBox GetBoundingBox()
            {
                double r = Math.Sqrt(MajorAxisEndPoint.X * MajorAxisEndPoint.X + MajorAxisEndPoint.Y * MajorAxisEndPoint.Y);
                return BoundingBox.FromPoints([new XYZ(Center.X - r, Center.Y - r, 0), new XYZ(Center.X + r, Center.Y + r, 0)]);
            }
            public XY Center { get; set; }
            public XY MajorAxisEndPoint { get; set; }
            public double RadiusRatio { get; set; }
            public double StartAngle { get; set; }
            public double EndAngle { get; set; }
            public bool CounterClockWise { get; set; } = true;
        }

        public class Spline : Edge
        {
            public override EdgeType Type => EdgeType.Spline;
            public override BoundingBox GetBoundingBox() => BoundingBox.FromPoints(ControlPoints.Select(p => new XYZ(p.X, p.Y, 0)));
            public int Degree { get; set; } = 3;
            public bool Rational { get; set; }
            public bool Periodic { get; set; }
            public List<double> Knots { get; set; } = new();
            /// <summary>X, Y and the weight in Z.</summary>
            public List<XYZ> ControlPoints { get; set; } = new();
            public List<double> Weights => ControlPoints.Select(p => Rational ? p.Z : 1.0).ToList();
            public List<XY> FitPoints { get; set; } = new();
            public XY StartTangent { get; set; }
            public XY EndTangent { get; set; }
            public override Edge Clone() => new Spline
            {
                Degree = Degree, Rational = Rational, Periodic = Periodic, Knots = [.. Knots], ControlPoints = [.. ControlPoints],
                FitPoints = [.. FitPoints], StartTangent = StartTangent, EndTangent = EndTangent,
            };
        }
    }
}

public enum LeaderPathType : short
{
    StraightLineSegments = 0,
    Spline = 1,
}

public enum LeaderCreationType : short
{
    CreatedWithTextAnnotation = 0,
    CreatedWithToleranceAnnotation = 1,
    CreatedWithBlockReferenceAnnotation = 2,
    CreatedWithoutAnnotation = 3,
}

public enum HookLineDirection : short
{
    Opposite = 0,
    Same = 1,
}

public class Leader : Entity
{
    public override string ObjectName => "LEADER";
    public DimensionStyle Style { get; set; }
    public bool ArrowHeadEnabled { get; set; } = true;
    public LeaderPathType PathType { get; set; }
    public LeaderCreationType CreationType { get; set; } = LeaderCreationType.CreatedWithoutAnnotation;
    public HookLineDirection HookLineDirection { get; set; }
    public bool HasHookline { get; set; }
    public double TextHeight { get; set; }
    public double TextWidth { get; set; }
    public List<XYZ> Vertices { get; set; } = new();
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public XYZ HorizontalDirection { get; set; } = new(1, 0, 0);
    public XYZ BlockOffset { get; set; }
    public XYZ AnnotationOffset { get; set; }
    /// <summary>The text, tolerance or insert the leader points at.</summary>
    public Entity AssociatedAnnotation { get; internal set; }

    public override CadObject Clone()
    {
        Leader clone = (Leader)base.Clone();
        clone.Vertices = [.. Vertices];
        return clone;
    }

    public override void ApplyTransform(Transform t) => Vertices = Vertices.Select(t.ApplyTransform).ToList();
}

[Flags]
public enum ViewportFlags
{
    None = 0,
    PerspectiveMode = 1,
    FrontClipping = 2,
    BackClipping = 4,
    UcsFollow = 8,
    FrontClippingZ = 16,
    UcsIconVisibility = 32,
    UcsIconAtOrigin = 64,
    FastZoom = 128,
    SnapMode = 256,
    GridMode = 512,
    IsometricSnapStyle = 1024,
    HidePlot = 2048,
    KIsoPairTop = 4096,
    KIsoPairRight = 8192,
    ViewportZoomLocking = 16384,
    UnUsed = 32768,
    NonRectangularClipping = 65536,
    ViewportOff = 131072,
    DisplayGridBeyondDrawingLimits = 262144,
    AdaptiveGridDisplay = 524288,
    SubdivisionGridBelowSpacing = 1048576,
    GridFollowsWorkplane = 2097152,
}

public class Viewport : Entity
{
    public override string ObjectName => "VIEWPORT";
    public XYZ Center { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public short Id { get; set; }
    public XYZ ViewTarget { get; set; }
    public XYZ ViewDirection { get; set; } = XYZ.AxisZ;
    public XY ViewCenter { get; set; }
    public double ViewHeight { get; set; }
    public double TwistAngle { get; set; }
    public ViewportFlags Status { get; set; }
    public List<Layer> FrozenLayers { get; set; } = new();
    /// <summary>Clip boundary entity for a non-rectangular viewport.</summary>
    public Entity Boundary { get; set; }

    public override CadObject Clone()
    {
        Viewport clone = (Viewport)base.Clone();
        clone.FrozenLayers = [.. FrozenLayers];
        return clone;
    }

    public override void ApplyTransform(Transform t) => Center = t.ApplyTransform(Center);
}

[Flags]
public enum ImageDisplayFlags : short
{
    None = 0,
    ShowImage = 1,
    ShowNotAlignedImage = 2,
    UseClippingBoundary = 4,
    TransparencyOn = 8,
}

public enum ClipMode : short
{
    Outside = 0,
    Inside = 1,
}

public enum ClipType : short
{
    Rectangular = 1,
    Polygonal = 2,
}

public class RasterImage : Entity
{
    public RasterImage(ImageDefinition definition) { Definition = definition; }
    public override string ObjectName => "IMAGE";
    public ImageDefinition Definition { get; set; }
    public XYZ InsertPoint { get; set; }
    public XYZ UVector { get; set; } = new(1, 0, 0);
    public XYZ VVector { get; set; } = new(0, 1, 0);
    public XY Size { get; set; }
    public ImageDisplayFlags Flags { get; set; }
    public bool ClippingState { get; set; }
    public ClipMode ClipMode { get; set; }
    public ClipType ClipType { get; set; } = ClipType.Rectangular;
    public byte Brightness { get; set; } = 50;
    public byte Contrast { get; set; } = 50;
    public byte Fade { get; set; }
    public List<XY> ClipBoundaryVertices { get; set; } = new();

    public override CadObject Clone()
    {
        RasterImage clone = (RasterImage)base.Clone();
        clone.ClipBoundaryVertices = [.. ClipBoundaryVertices];
        return clone;
    }

    public override void ApplyTransform(Transform t) { InsertPoint = t.ApplyTransform(InsertPoint); UVector = t.ApplyRotation(UVector); VVector = t.ApplyRotation(VVector); }
}

/// <summary>An entity of a kind this library does not model; kept as read.</summary>
public class UnknownEntity : Entity
{
    public UnknownEntity(string name) { DxfName = name; }
    public string DxfName { get; }
    public override string ObjectName => DxfName;
}

/// <summary>A proxy entity written by an application that is not present.</summary>
public class ProxyEntity : Entity
{
    public override string ObjectName => "ACAD_PROXY_ENTITY";
}

/// <summary>A modeller body (ACIS data).</summary>
public class CadBody : Entity
{
    public override string ObjectName => "BODY";
}

public class Solid3D : CadBody
{
    public override string ObjectName => "3DSOLID";
}

public class Region : CadBody
{
    public override string ObjectName => "REGION";
}

public class Shape : Entity
{
    public override string ObjectName => "SHAPE";
}

/// <summary>A TABLE entity.</summary>
public class TableEntity : Insert
{
    public TableEntity() : base(null) { }
    public override string ObjectName => "ACAD_TABLE";
}

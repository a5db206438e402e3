// Stands in for ACadSharp.Header: the drawing header variables ($XXX) that 010 reads and writes.
using ACadSharp.Tables;
using ACadSharp.Types;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp.Header;

public enum MeasurementUnits : short
{
    English = 0,
    Metric = 1,
}

public enum SpaceLineTypeScaling : short
{
    Viewport = 0,
    Normal = 1,
}

public enum AttributeVisibilityMode : short
{
    None = 0,
    Normal = 1,
    All = 2,
}

/// <summary>The header section of a drawing.</summary>
public class CadHeader
{
    public CadHeader() { }
    public CadHeader(CadDocument document) { Document = document; }

    public CadDocument Document { get; internal set; }
    public ACadVersion Version { get; set; } = ACadVersion.AC1032;
    /// <summary>$HANDSEED: the next free handle.</summary>
    public ulong HandleSeed { get; set; } = 1;
    public string CodePage { get; set; } = "ANSI_1252";
    public XYZ ModelSpaceInsertionBase { get; set; }
    public XYZ ModelSpaceExtMin { get; set; } = new(1e20, 1e20, 1e20);
    public XYZ ModelSpaceExtMax { get; set; } = new(-1e20, -1e20, -1e20);
    public XY ModelSpaceLimitsMin { get; set; }
    public XY ModelSpaceLimitsMax { get; set; } = new(12, 9);
    public bool MirrorText { get; set; }
    public double TextHeightDefault { get; set; } = 0.2;
    public double FilletRadius { get; set; }
    public double ChamferDistance1 { get; set; }
    public double ChamferDistance2 { get; set; }
    public double ChamferLength { get; set; }
    public double ChamferAngle { get; set; }
    public AttributeVisibilityMode AttributeVisibility { get; set; } = AttributeVisibilityMode.Normal;
    public AngularDirection AngularDirection { get; set; }
    public double AngleBase { get; set; }
    public UnitsType InsUnits { get; set; }
    public LinearUnitFormat LinearUnitFormat { get; set; } = LinearUnitFormat.Decimal;
    public AngularUnitFormat AngularUnit { get; set; }
    public short LinearUnitPrecision { get; set; } = 4;
    public short AngularUnitPrecision { get; set; }
    public short UnitMode { get; set; }
    public double LineTypeScale { get; set; } = 1;
    public double CurrentEntityLinetypeScale { get; set; } = 1;
    public SpaceLineTypeScaling PaperSpaceLineTypeScaling { get; set; } = SpaceLineTypeScaling.Normal;
    public bool PolylineLineTypeGeneration { get; set; }
    public string CurrentLineTypeName { get; set; } = LineType.ByLayerName;
    public string CurrentLayerName { get; set; } = Layer.DefaultName;
    public string CurrentTextStyleName { get; set; } = TextStyle.DefaultName;
    public string CurrentDimensionStyleName { get; set; } = DimensionStyle.DefaultName;
    public Color CurrentEntityColor { get; set; } = Color.ByLayer;
    public LineWeightType CurrentEntityLineWeight { get; set; } = LineWeightType.ByLayer;
    public double ThicknessDefault { get; set; }
    public short PointDisplayMode { get; set; }
    public double PointDisplaySize { get; set; }
    public MeasurementUnits MeasurementUnits { get; set; }
    public bool ShowModelSpace { get; set; } = true;
    public DateTime CreateDateTime { get; set; }
    public DateTime UpdateDateTime { get; set; }
    public TimeSpan TotalEditingTime { get; set; }
    public DimensionAssociation DimensionAssociativity { get; set; } = DimensionAssociation.CreateAssociativeDimensions;
    /// <summary>The header's dimension variables, held as a style.</summary>
    public DimensionStyle DimensionstyleOverrides { get; } = new("*HEADER");
    public string DimensionTextStyleName { get; set; } = TextStyle.DefaultName;
    public string DimensionLineType { get; set; } = string.Empty;
    public string DimensionTex1 { get; set; } = string.Empty;
    public string DimensionTex2 { get; set; } = string.Empty;
    public double DimensionAltMzf { get; set; } = 100;
    public string DimensionAltMzs { get; set; } = string.Empty;
    public double DimensionMzf { get; set; } = 100;
    public string DimensionMzs { get; set; } = string.Empty;
}

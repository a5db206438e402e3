using JalteTia.Core.Entities;
using JalteTia.Core.Hatching;
using JalteTia.Editor.Input;

namespace JalteTia.Editor;

/// <summary>
/// Holds only the last values each command was given, so the next run can offer them again; nothing
/// here checks ranges or ties one setting to another.
/// </summary>
public sealed class CommandDefaults {
    /// <summary>The circle CIRCLE was last placed with.</summary>
    public double CircleRadius { get; set; }
    /// <summary>The polyline POLYLINE was last drawn at.</summary>
    public double PolylineWidth { get; set; }
    /// <summary>The angle input.</summary>
    public double RotateAngle { get; set; }
    /// <summary>
    /// Kept apart from TextRotation, so a dimension angle and a text angle are remembered each on
    /// its own.
    /// </summary>
    public double DimensionRotation { get; set; }
    public JalteTia.Core.Entities.Dimension? LastDimension { get; set; }
    /// <summary>
    /// RotateReference and RotateNewAngle start at zero, so a first reference rotation offers no
    /// turn until both are given.
    /// </summary>
    public double RotateReference { get; set; }
    public double RotateNewAngle { get; set; }
    /// <summary>The reference length SCALE was last measured at.</summary>
    public double ScaleReference { get; set; } = 1;
    /// <summary>The new length SCALE was last scaled to.</summary>
    public double ScaleNewLength { get; set; } = 1;
    /// <summary>The last displacement used.</summary>
    public JalteTia.Core.Geometry.Vector3d Displacement { get; set; }
    /// <summary>
    /// Null leaves the trim mode unset rather than forcing true or false, which a plain bool cannot
    /// express.
    /// </summary>
    public System.Nullable<bool> TrimQuickMode { get; set; }
    /// <summary>
    /// Starts at 1 rather than zero, so the first trim or extend uses mode 1.
    /// </summary>
    public int ProjectionMode { get; set; } = 1;
    public bool ExtendEdges { get; set; }
    /// <summary>The offset distance OFFSET last offset at.</summary>
    public double OffsetDistance { get; set; } = -1;
    /// <summary>Whether OFFSET erases the source object.</summary>
    public bool OffsetErase { get; set; }
    public bool OffsetCurrentLayer { get; set; }
    /// <summary>
    /// Zero until OFFSET stores a gap type, the same as the default value of an int.
    /// </summary>
    public int OffsetGapType { get; set; }
    /// <summary>The Trim/Extend mode TRIM/EXTEND last ran in.</summary>
    public bool TrimMode { get; set; } = true;
    /// <summary>Whether CHAMFER and FILLET last worked off a segment + angle
    /// rather than two distances.</summary>
    public bool ChamferByAngle { get; set; }
    /// <summary>The array type ARRAY last created.</summary>
    public int ArrayType { get; set; }
    /// <summary>
    /// Starts true, so a path array aligns items to the path until the user turns it off.
    /// </summary>
    public bool ArrayPathAlign { get; set; } = true;
    public AttributeModes AttributeModes { get; set; }
    public bool AttributeLockPosition { get; set; } = true;
    public bool AttributeRequest { get; set; } = true;
    public bool AttributeDialog { get; set; }
    public double TextRotation { get; set; }
    public Text? LastText { get; set; }
    /// <summary>Whether DDEDIT chains into another selection.</summary>
    public bool TextEditMultiple { get; set; } = true;
    /// <summary>
    /// Empty until INSERT names a block, so no earlier name is offered on the first run.
    /// </summary>
    public string InsertName { get; set; } = string.Empty;
    /// <summary>
    /// Each hatch setting starts from the same defaults the hatch classes use, so an unused session
    /// matches a fresh hatch.
    /// </summary>
    public string HatchName { get; set; } = HatchPattern.Default;
    public HatchPatternType HatchType { get; set; } = HatchPatternType.Predefined;
    public bool HatchSolid { get; set; }
    /// <summary>The scale HATCH last laid at.</summary>
    public double HatchScale { get; set; } = 1;
    /// <summary>The angle HATCH last angled at.</summary>
    public double HatchAngle { get; set; }
    public double HatchSpacing { get; set; } = 1;
    public bool HatchDouble { get; set; }
    public HatchStyle HatchStyle { get; set; } = HatchStyle.Normal;
    public bool HatchIslandDetection { get; set; } = true;
    public bool HatchAssociative { get; set; } = true;
    public bool HatchRetainBoundary { get; set; }
    public bool HatchSeparate { get; set; }
    public HatchDrawOrder HatchDrawOrder { get; set; } = HatchDrawOrder.BehindBoundary;
    public bool HatchInheritSourceOrigin { get; set; }
    public double HatchGapTolerance { get; set; }
    public JalteTia.Core.Geometry.Vector3d HatchOrigin { get; set; }
    public bool HatchStoreOrigin { get; set; }
    public string HatchOriginCorner { get; set; } = HatchOriginOrientation.BottomLeft;
    public HatchGradient HatchGradient { get; set; } = HatchGradient.Default;
    public bool HatchGradientActive { get; set; }
    /// <summary>
    /// Transparency, colour, background and layer are kept as strings so the ByLayer value can sit
    /// beside explicit ones.
    /// </summary>
    public string HatchTransparency { get; set; } = "ByLayer";
    public string HatchColor { get; set; } = "ByLayer";
    public string HatchBackground { get; set; } = "ByLayer";
    public string HatchLayer { get; set; } = "ByLayer";
    /// <summary>
    /// Set to 2 rather than zero, so the first HATCH uses dialog mode 2.
    /// </summary>
    public int HatchDialogMode { get; set; } = 2;
    public bool HatchQuickPreview { get; set; } = true;
    public int HatchQuickPreviewTimeout { get; set; } = 2;
    public int PickStyle { get; set; } = 1;
}

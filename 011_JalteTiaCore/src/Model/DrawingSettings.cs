using System;
using System.Collections.Generic;
using System.Globalization;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Core.Model
{
    /// <summary>
    /// Grid and snap settings of a drawing.
    /// </summary>
    public sealed class GridSnapSettings
    {
        /// <summary>
        /// Copied along with every other property in GridSnapSettings.CopyFrom.
        /// </summary>
        public bool FromFile { get; set; }
        public bool GridMode { get; set; }
        /// <summary>
        /// Grid and snap spacing both default to 10 drawing units on each axis.
        /// </summary>
        public double GridX { get; set; } = 10.0;
        public double GridY { get; set; } = 10.0;
        public int GridMajor { get; set; } = 5;
        public int GridDisplay { get; set; } = 3;
        public bool SnapMode { get; set; }
        public double SnapX { get; set; } = 10.0;
        public double SnapY { get; set; } = 10.0;
        public double SnapBaseX { get; set; }
        public double SnapBaseY { get; set; }
        public double SnapAngle { get; set; }
        public bool IsometricSnap { get; set; }
        public int IsoPlane { get; set; }
        public double ViewTwist { get; set; }
        public Vector3d ViewCenter { get; set; }
        public double ViewHeight { get; set; }

        /// <summary>
        /// Copies every property, including the view values. ViewCenter is assigned as a value, so
        /// later changes to the source never reach this copy.
        /// </summary>
        public void CopyFrom(GridSnapSettings other)
        {
            ViewTwist = other.ViewTwist;
            ViewCenter = other.ViewCenter;
            ViewHeight = other.ViewHeight;
            FromFile = other.FromFile;
            GridMode = other.GridMode;
            GridX = other.GridX;
            GridY = other.GridY;
            GridMajor = other.GridMajor;
            GridDisplay = other.GridDisplay;
            SnapMode = other.SnapMode;
            SnapX = other.SnapX;
            SnapY = other.SnapY;
            SnapBaseX = other.SnapBaseX;
            SnapBaseY = other.SnapBaseY;
            SnapAngle = other.SnapAngle;
            IsometricSnap = other.IsometricSnap;
            IsoPlane = other.IsoPlane;
        }
    }

    /// <summary>
    /// Per-drawing settings: system variables, current style names, display
    /// flags, image options and the current layer/color/linetype.
    /// </summary>
    public sealed class DrawingSettings
    {
        /// <summary>LTSCALE.</summary>
        public double LineTypeScale { get; set; } = 1.0;

        /// <summary>CELTYPE — current linetype name.</summary>
        public string CurrentLineTypeName { get; set; } = SystemVariables.iT();

        /// <summary>CELTSCALE — linetype scale new objects get.</summary>
        public double CurrentLineTypeScale { get; set; } = 1.0;

        /// <summary>PSLTSCALE.</summary>
        public bool PaperSpaceLineTypeScale { get; set; } = true;

        /// <summary>PLINEGEN.</summary>
        public bool PolylineLineTypeGeneration { get; set; }

        /// <summary>PDMODE.</summary>
        public int PointDisplayMode { get; set; }

        /// <summary>PDSIZE.</summary>
        public double PointDisplaySize { get; set; }

        /// <summary>INSUNITS.</summary>
        public int InsertionUnits { get; set; }

        /// <summary>LUPREC.</summary>
        public int LinearUnitPrecision { get; set; } = 4;
        /// <summary>LUNITS.</summary>
        public int LinearUnits { get; set; } = 2;
        /// <summary>AUNITS.</summary>
        public int AngularUnits { get; set; }
        /// <summary>UNITMODE.</summary>
        public bool UnitMode { get; set; }
        /// <summary>AUPREC.</summary>
        public int AngularUnitPrecision { get; set; }
        /// <summary>ANGBASE.</summary>
        public double AngleBase { get; set; }
        /// <summary>ANGDIR (clockwise).</summary>
        public bool AngleClockwise { get; set; }
        /// <summary>MIRRTEXT.</summary>
        public bool MirrorText { get; set; }
        /// <summary>IMAGEHLT — show image frame lines.</summary>
        public bool ImageFrame { get; set; } = true;
        /// <summary>RASTERPREVIEW — image quality high (smooth).</summary>
        public bool ImageQualityHigh { get; set; } = true;
        /// <summary>Names of unloaded images.</summary>
        public HashSet<string> UnloadedImages { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>TEXTSIZE — the default height for new text.</summary>
        public double TextSize { get; set; } = 2.5;
        /// <summary>FILLETRAD — last fillet radius.</summary>
        public double FilletRadius { get; set; }
        /// <summary>CHAMFERA — first chamfer distance.</summary>
        public double ChamferA { get; set; }
        /// <summary>CHAMFERB — second chamfer distance.</summary>
        public double ChamferB { get; set; }
        /// <summary>CHAMFERC — chamfer length for the length/angle method.</summary>
        public double ChamferLength { get; set; }
        /// <summary>CHAMFERD — chamfer angle for the length/angle method.</summary>
        public double ChamferAngle { get; set; }
        /// <summary>TEXTSTYLE — the current text style name.</summary>
        public string CurrentTextStyleName { get; set; } = SystemVariables.iL();
        /// <summary>DIMSTYLE — the current dimension style name.</summary>
        public string CurrentDimensionStyleName { get; set; } = SystemVariables.iL();
        /// <summary>Current DIMVAR overrides (name -> value).</summary>
        public Dictionary<string, object> DimensionOverrides { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>DIMASSOC.</summary>
        public int DimensionAssociativity { get; set; } = 2;
        /// <summary>ATTDISPLAY.</summary>
        public AttributeDisplay AttributeDisplay { get; set; } = AttributeDisplay.Normal;
        /// <summary>INSBASE.</summary>
        public Vector3d InsertionBase { get; set; }
        /// <summary>TDCREATE.</summary>
        public DateTime Created { get; set; } = DateTime.Now;
        /// <summary>TDUPDATE.</summary>
        public DateTime Updated { get; set; } = DateTime.Now;
        /// <summary>TDINDWG.</summary>
        public TimeSpan EditingTime { get; set; }
        /// <summary>Start of the running editing-time session.</summary>
        public DateTime SessionStart { get; set; } = DateTime.Now;
        /// <summary>USRTIMER — the user elapsed timer.</summary>
        public bool UserTimerOn { get; set; } = true;
        /// <summary>TDUSRTIMER.</summary>
        public TimeSpan UserTimerElapsed { get; set; }
        /// <summary>Start of the running user timer.</summary>
        public DateTime UserTimerStart { get; set; } = DateTime.Now;
        /// <summary>LIMMIN.</summary>
        public Vector3d LimitsMin { get; set; }

        /// <summary>
        /// Null until a value is set, so the getter can choose a default based on the current
        /// Measurement.
        /// </summary>
        Vector3d? limitsMax;
        /// <summary>LIMMAX (unset -> 12x9 imperial, 420x297 metric).</summary>
        public Vector3d LimitsMax
        {
            // The default is read on each access, so changing Measurement changes the default
            // limits until a value is set. With Measurement 1 the default is 420×297, otherwise
            // 12×9.
            get => limitsMax ?? (Measurement == 1 ? new Vector3d(420.0, 297.0, 0.0) : new Vector3d(12.0, 9.0, 0.0));
            set => limitsMax = value;
        }

        /// <summary>MEASUREMENT — 0 imperial, 1 metric.</summary>
        public int Measurement { get; set; }
        /// <summary>Current layer name (CLAYER).</summary>
        public string CurrentLayerName { get; set; } = SystemVariables.aq();
        /// <summary>Current color (CECOLOR).</summary>
        public CadColor CurrentColor { get; set; } = CadColor.ByLayer;
        /// <summary>Current lineweight (CELWEIGHT).</summary>
        public LineWeight CurrentLineWeight { get; set; } = LineWeight.ByLayer;
        /// <summary>CETRANSPARENCY.</summary>
        public string CurrentTransparency { get; set; } = SystemVariables.iT();
        /// <summary>TRANSPARENCYDISPLAY.</summary>
        public bool TransparencyDisplay { get; set; } = true;
        /// <summary>THICKNESS — subsequent extrusion (0 in 2D).</summary>
        public double Thickness { get; set; }
        /// <summary>CMLEADERSTYLE.</summary>
        public string CurrentMLeaderStyleName { get; set; } = SystemVariables.iL();
        /// <summary>CTABLESTYLE.</summary>
        public string CurrentTableStyleName { get; set; } = SystemVariables.iL();
        /// <summary>CANNOSCALE.</summary>
        public string AnnotationScale
        {
            get
            {
                // Read from Project on each access, so the value follows the current project data.
                // Assigning a new Project changes what this returns.
                var den = Project.ScaleDenominator;
                // A denominator of zero or less gives the fixed fallback text. Otherwise the
                // prefix is joined to the denominator written in invariant culture, for example a
                // denominator of 50 becomes the prefix followed by "50".
                return den > 0 ? SystemVariables.@is() + den.ToString(CultureInfo.InvariantCulture) : SystemVariables.iS();
            }
        }

        /// <summary>EXTMIN/EXTMAX of the drawing.</summary>
        public BoundingBox3d SavedExtents { get; set; } = BoundingBox3d.Empty;

        /// <summary>Grid and snap settings.</summary>
        public GridSnapSettings GridSnap { get; } = new GridSnapSettings();

        /// <summary>Geographic location; null when unset.</summary>
        public GeoLocation? Geo { get; set; }

        /// <summary>
        /// Always starts as a new ProjectData instance, so AnnotationScale can read it straight
        /// away. The setter accepts any value the caller assigns.
        /// </summary>
        public ProjectData Project { get; set; } = new ProjectData();

        /// <summary>Geo marker visibility.</summary>
        public bool GeoMarkerVisible { get; set; }

        /// <summary>Geomap display mode.</summary>
        public int GeoMapMode { get; set; }

        /// <summary>Reference underlay clipping.</summary>
        public XClipSettings XClip { get; } = new();
        /// <summary>The observation points tracked in the drawing, in the order they were set.</summary>
        public List<Vector3d> OPTracking { get; } = [];

        /// <summary>An observation point that replaces the tracked ones while set.</summary>
        public Vector3d? OPOverride { get; set; }
        /// <summary>The grid size the status bar shows (GRIDSIZE).</summary>
        public int GridSize { get; set; }

        /// <summary>How much a save keeps (0, 1 or 2; the status bar's saving menu).</summary>
        public int SaveDepth { get; set; }
    }
}

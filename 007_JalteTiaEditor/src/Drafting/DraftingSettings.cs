using System.Linq;

namespace JalteTia.Editor.Drafting;

/// <summary>Drafting aids of a drawing: object snap modes (OSMODE), ortho, polar and object
/// tracking, dynamic input, tooltips, grid and snap. Changed fires on every effective change.</summary>
public sealed class DraftingSettings
{
    public event System.EventHandler? Changed;

    private void Set<T>(ref T field, T value)
    {
        if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            Changed?.Invoke(this, System.EventArgs.Empty);
        }
    }

    /// <summary>
    /// Bit 15 and above are masked off; bit 14 (0x4000 = 16384) is the OSNAP-off flag and the lower
    /// 14 bits are the mode switches.
    /// </summary>
    public int OsMode { get => _os; set => Set(ref _os, value & 0x7FFF); }
    /// <summary>The modes in effect: None while the OSNAP-off bit (16384) is set.</summary>
    public OsnapModes ActiveOsnapModes =>
        (OsMode & 16384) == 0 ? (OsnapModes)(OsMode & 0x3FFF) : OsnapModes.None;
    /// <summary>The individual mode switches, independent of the OSNAP-off bit.</summary>
    public OsnapModes SelectedOsnapModes
    {
        get => (OsnapModes)(OsMode & 0x3FFF);
        // Keeps the current OSNAP-off bit and replaces only the mode bits.
        set => OsMode = (OsMode & 0x4000) | ((int)value & 0x3FFF);
    }
    public bool OsnapOn { get => (OsMode & 0x4000) == 0;
                          // Clearing bit 14 turns object snap on; the mode selection is left as it
                          // is.
                          set => OsMode = value ? OsMode & ~0x4000 : OsMode | 0x4000; }
    /// <summary>Switches one mode bit, keeping the OSNAP-off bit.</summary>
    public void SetOsnapMode(OsnapModes mode, bool on)
        => SelectedOsnapModes = on
            ? SelectedOsnapModes | mode
            : SelectedOsnapModes & ~mode;

    /// <summary>Ortho per drawing.</summary>
    public bool OrthoMode { get => _ortho; set => Set(ref _ortho, value); }

    /// <summary>AUTOSNAP bits: 8 polar tracking, 16 object snap tracking. Default 63.</summary>
    public int AutoSnap { get => _autoSnap; set => Set(ref _autoSnap, value); }
    /// <summary>Polar angle increment in degrees (POLARANG).</summary>
    public double PolarAngle { get => _polarAng; set => Set(ref _polarAng, value); }
    public bool PolarOn { get => (AutoSnap & 8) != 0;
                          set => AutoSnap = value ? AutoSnap | 8 : AutoSnap & ~8; }
    /// <summary>AUTOSNAP bit 16: object snap tracking.</summary>
    public bool ObjectTrackingOn { get => (AutoSnap & 16) != 0;
                                   set => AutoSnap = value ? AutoSnap | 16 : AutoSnap & ~16; }
    /// <summary>POLARMODE bit 2: object tracking uses the polar angles; clear = orthogonal only.</summary>
    public bool ObjectTrackingUsesPolar { get => (PolarMode & 2) != 0;
                                          set => PolarMode = value ? PolarMode | 2 : PolarMode & ~2; }
    public int PolarMode { get => _polarMode; set => Set(ref _polarMode, value); }
    public bool UseAdditionalPolarAngles { get => (PolarMode & 4) != 0;
                                           set => PolarMode = value ? PolarMode | 4 : PolarMode & ~4; }
    /// <summary>POLARADDANG: additional tracking angles in degrees (distinct).</summary>
    public System.Collections.Generic.IReadOnlyList<double> PolarAdditionalAngles
    {
        get => _addAngles;
        set
        {
            // Duplicates are dropped in first-seen order; a list equal in order to the current one
            // raises no Changed.
            var distinct = value.Distinct().ToArray();
            if (!distinct.SequenceEqual(_addAngles)) { _addAngles = distinct; Changed?.Invoke(this, System.EventArgs.Empty); }
        }
    }
    /// <summary>Aperture size in pixels.</summary>
    public int Aperture { get => _aperture; set => Set(ref _aperture, value); }

    // Dynamic input sysvars: DYNMODE, DYNPICOORDS, DYNPIFORMAT, DYNPROMPT, DYNINFOTIPS,
    // DYNPIVIS/DYNDIVIS (0..2), DYNDIGRIP (0..31), DYNTOOLTIPS; each clamped to its range.
    public int DynMode { get => _dynMode; set => Set(ref _dynMode, value); }
    public int DynPiCoords { get => _dynPiCoords; set => Set(ref _dynPiCoords, System.Math.Clamp(value, 0, 1)); }
    public int DynPiFormat { get => _dynPiFormat; set => Set(ref _dynPiFormat, System.Math.Clamp(value, 0, 1)); }
    public int DynPrompt { get => _dynPrompt; set => Set(ref _dynPrompt, System.Math.Clamp(value, 0, 1)); }
    public int DynInfoTips { get => _dynInfoTips; set => Set(ref _dynInfoTips, System.Math.Clamp(value, 0, 1)); }
    public int DynPiVis { get => _dynPiVis; set => Set(ref _dynPiVis, System.Math.Clamp(value, 0, 2)); }
    public int DynDiVis { get => _dynDiVis; set => Set(ref _dynDiVis, System.Math.Clamp(value, 0, 2)); }
    public int DynDiGrip { get => _dynDiGrip; set => Set(ref _dynDiGrip, System.Math.Clamp(value, 0, 31)); }
    public int DynToolTips { get => _dynToolTips; set => Set(ref _dynToolTips, System.Math.Clamp(value, 0, 1)); }
    // Range per AutoCAD: TOOLTIPSIZE -3..6, TOOLTIPTRANSPARENCY 0..100.
    public int TooltipSize { get => _tooltipSize; set => Set(ref _tooltipSize, System.Math.Clamp(value, -3, 6)); }
    public int TooltipTransparency { get => _tooltipTransparency; set => Set(ref _tooltipTransparency, System.Math.Clamp(value, 0, 100)); }

    /// <summary>Copy mode; like every other property a change raises Changed.</summary>
    public int CopyMode { get => _copy; set => Set(ref _copy, value); }

    public bool GridMode { get => _grid; set => Set(ref _grid, value); }
    public bool SnapMode { get => _snap; set => Set(ref _snap, value); }
    /// <summary>
    /// Zero and negative values are ignored and the old spacing is kept, so SnapUnit stays positive
    /// and the division in ApplySnap is valid.
    /// </summary>
    public double GridUnit { get => _gridu; set => Set(ref _gridu, value > 0 ? value : _gridu); }
    public double SnapUnit { get => _snapu; set => Set(ref _snapu, value > 0 ? value : _snapu); }
    public int GridMajor { get => _grmaj; set => Set(ref _grmaj, System.Math.Clamp(value, 1, 100)); }

    /// <summary>Vertical grid/snap spacing: 0 (default) means Y equals X.</summary>
    public double GridUnitY { get => _gridvy; set => Set(ref _gridvy, value >= 0 ? value : _gridvy); }
    /// <summary>
    /// Unlike the X spacing, 0 is accepted here and means "same as X"; only negatives are ignored.
    /// </summary>
    public double SnapUnitY { get => _snapvy; set => Set(ref _snapvy, value >= 0 ? value : _snapvy); }
    public Core.Geometry.Vector3d SnapBase { get => _snapBase; set => Set(ref _snapBase, value); }
    public double SnapAngle { get => _snapAngle; set => Set(ref _snapAngle, value); }
    public int GridDisplay { get => _gridDisplay; set => Set(ref _gridDisplay, value & 15); }
    /// <summary>GRIDDISPLAY bit 0: grid beyond the limits.</summary>
    public bool GridBeyondLimits { get => (GridDisplay & 1) != 0;
                                   set => GridDisplay = value ? GridDisplay | 1 : GridDisplay & ~1; }
    /// <summary>GRIDDISPLAY bit 1: adaptive grid. Clearing it also clears subdivision.</summary>
    public bool GridAdaptive { get => (GridDisplay & 2) != 0;
                               // Clearing adaptive also clears bit 2 (mask 6), since subdivision
                               // requires adaptive.
                               set => GridDisplay = value ? GridDisplay | 2 : GridDisplay & ~6; }
    /// <summary>GRIDDISPLAY bit 3: the grid follows a dynamic UCS.</summary>
    public bool GridFollowDynamicUcs { get => (GridDisplay & 8) != 0;
                                       set => GridDisplay = value ? GridDisplay | 8 : GridDisplay & ~8; }
    /// <summary>GRIDDISPLAY bit 2: grid subdivision. Setting it also sets the adaptive bit.</summary>
    public bool GridSubdivide { get => (GridDisplay & 4) != 0;
                                // Setting subdivision also sets adaptive (mask 6) to keep the same
                                // rule.
                                set => GridDisplay = value ? GridDisplay | 6 : GridDisplay & ~4; }
    /// <summary>SNAPTYPE: 0 = grid snap, 1 = polar snap; any other value is stored as 0.</summary>
    public int SnapType { get => _snapType; set => Set(ref _snapType, value == 1 ? 1 : 0); }
    /// <summary>True when SNAPTYPE is polar.</summary>
    public bool PolarSnap => SnapType == 1;
    /// <summary>POLARDIST: polar snap distance; 0 follows the snap size.</summary>
    public double PolarDistance { get => _polarDist; set => Set(ref _polarDist, value >= 0 ? value : _polarDist); }
    /// <summary>SNAPGRIDLEGACY flag.</summary>
    public bool SnapGridLegacy { get => _snapGridLegacy; set => Set(ref _snapGridLegacy, value); }
    /// <summary>Off = rectangular snap; on = isometric lattice (see ApplySnap).</summary>
    public bool IsometricSnap { get => _isoSnap; set => Set(ref _isoSnap, value); }
    /// <summary>ISOPLANE 0..2: left / top / right iso plane.</summary>
    public int IsoPlane { get => _isoPlane; set => Set(ref _isoPlane, System.Math.Clamp(value, 0, 2)); }

    /// <summary>The effective vertical spacing: 0 = follow the horizontal one.</summary>
    public double EffectiveSnapY => _snapvy > 0 ? _snapvy : SnapUnit;
    public double EffectiveGridY => _gridvy > 0 ? _gridvy : GridUnit;

    /// <summary>Grid snap: rounds the point in the snap frame (origin SnapBase, rotated by
    /// SnapAngle) to the rectangular or isometric lattice. The point is returned unchanged
    /// when snap is off or polar snap is selected.</summary>
    public Core.Geometry.Vector3d ApplySnap(Core.Geometry.Vector3d p)
    {
        // Snap applies only when grid snap is on and SNAPTYPE is not polar; polar snapping is done
        // by ApplyPolarSnap.
        if (!SnapMode || PolarSnap) return p;
        double cos = System.Math.Cos(SnapAngle), sin = System.Math.Sin(SnapAngle);
        // coordinates along the rotated snap axes
        double u = p.X - SnapBase.X, v = p.Y - SnapBase.Y;
        double a = cos, b = sin;
        // Rotates (u, v) by -SnapAngle into the snap frame; the return maps back by +SnapAngle, so
        // with SnapAngle 0 the point is just offset from SnapBase and rounded.
        double x = u * a + v * b, y = -u * b + v * a, X, Y;
        if (IsometricSnap)
        {
            // isometric: the nearest lattice site whose index sum is even
            double sqrt3half = System.Math.Sqrt(3) / 2d;
            // The isometric lattice uses only the vertical snap spacing: with EffectiveSnapY 10,
            // columns are 8.66 apart and rows 5 apart, and the even-sum sites form equilateral
            // triangles of side 10.
            double sx = EffectiveSnapY * sqrt3half; // horizontal spacing
            double sy = EffectiveSnapY / 2d;        // vertical spacing
            // Floor of x and y gives the lower-left cell; the nearest even-sum site lies within
            // columns r1..r1+1 and rows r2-1..r2+2, so only these eight candidates are tested.
            double r1 = System.Math.Floor(x / sx), r2 = System.Math.Floor(y / sy);
            double bestX = x, bestY = y, best = double.MaxValue;
            for (double a1 = r1; a1 <= r1 + 1; a1++)
                for (double b2 = r2 - 1; b2 <= r2 + 2; b2++)
                {
                    // Math.Abs keeps the parity test correct for negative indices, where % returns
                    // a negative remainder.
                    if ((System.Math.Abs(a1 + b2) % 2) != 0) continue;
                    double h = a1 * sx, w = b2 * sy;
                    double d2 = (h - x) * (h - x) + (w - y) * (w - y);
                    // Strict < keeps the first of two equally near sites, so ties resolve to the
                    // lower column and row.
                    if (d2 < best) { best = d2; bestY = w; bestX = h; }
                }
            X = bestX; Y = bestY;
        }
        else
        {
            // Rectangular snap rounds each axis separately; Math.Round uses banker's rounding, so
            // a point exactly halfway, e.g. x 15 with spacing 10, goes to the even multiple 20.
            X = System.Math.Round(x / SnapUnit) * SnapUnit;
            Y = System.Math.Round(y / EffectiveSnapY) * EffectiveSnapY;
        }
        // Z is passed through unchanged; snapping is planar.
        return new Core.Geometry.Vector3d(
            SnapBase.X + X * a - Y * b, SnapBase.Y + X * b + Y * a, p.Z);
    }

    /// <summary>Polar snap: distance steps along the track ray, clamped to ≥1 step
    /// (no snap distance ever creates a zero-length segment).</summary>
    public Core.Geometry.Vector3d ApplyPolarSnap(Core.Geometry.Vector3d basePoint, Core.Geometry.Vector3d onRay)
    {
        // Only active when snap is on and SNAPTYPE is polar; otherwise the tracked point is
        // returned as is.
        if (!SnapMode || !PolarSnap) return onRay;
        // POLARDIST 0 falls back to the snap size: with SnapUnit 10 and a ray length of 23, the
        // result lies 20 along the ray.
        double step = PolarDistance > 0 ? PolarDistance : SnapUnit;
        var d = onRay - basePoint;
        double len = System.Math.Sqrt(d.X * d.X + d.Y * d.Y);
        // A zero-length ray has no direction to scale along, so the point is left unsnapped.
        if (len < 1e-12 || step <= 0) return onRay;
        // Max(1, …) keeps a short ray at one full step: a length of 3 with step 10 becomes 10,
        // never 0.
        double snapped = System.Math.Max(1, System.Math.Round(len / step)) * step;
        // Only X and Y are measured and scaled; Z comes from onRay.
        return new Core.Geometry.Vector3d(basePoint.X + d.X / len * snapped, basePoint.Y + d.Y / len * snapped, onRay.Z);
    }

    /// <summary>Copies the document's grid and snap settings into these properties.</summary>
    public void LoadGridSnap(Core.Model.GridSnapSettings g)
    {
        GridMode = g.GridMode;
        SnapMode = g.SnapMode;
        SnapUnit = g.SnapX;
        // Equal X and Y snap spacing is stored here as SnapUnitY 0, meaning Y follows X.
        SnapUnitY = g.SnapY == g.SnapX ? 0 : g.SnapY;
        // GridX 0 follows the snap spacing.
        GridUnit = g.GridX > 0 ? g.GridX : g.SnapX;
        // A GridX of 0 makes the grid follow snap in both axes, so the Y spacing is copied from
        // the value SnapUnitY was just given.
        GridUnitY = g.GridX > 0 ? (g.GridY == g.GridX ? 0 : g.GridY) : SnapUnitY;
        GridMajor = g.GridMajor;
        // GridDisplay masks the value to its four bits, so extra bits from the document are
        // dropped.
        GridDisplay = g.GridDisplay;
        SnapBase = new(g.SnapBaseX, g.SnapBaseY, 0);
        SnapAngle = g.SnapAngle;
        IsometricSnap = g.IsometricSnap;
        IsoPlane = g.IsoPlane;
    }

    /// <summary>
    /// Writes these settings back to the document. GridX is only written when the grid is already
    /// explicit or differs from snap, so a grid that follows snap keeps GridX 0.
    /// </summary>
    public void StoreGridSnap(Core.Model.GridSnapSettings g)
    {
        g.GridMode = GridMode; g.SnapMode = SnapMode;
        if (g.GridX > 0 || GridUnit != SnapUnit || EffectiveGridY != EffectiveSnapY)
        { g.GridX = GridUnit; g.GridY = EffectiveGridY; }
        // Y values are written out in full; the "0 means same as X" form exists only in this
        // class.
        g.SnapX = SnapUnit; g.SnapY = EffectiveSnapY;
        g.GridMajor = GridMajor;
        g.GridDisplay = GridDisplay;
        g.SnapBaseX = SnapBase.X; g.SnapBaseY = SnapBase.Y;
        g.SnapAngle = SnapAngle;
        g.IsometricSnap = IsometricSnap; g.IsoPlane = IsoPlane;
    }

    /// <summary>Polar tracking set: POLARANG increments from 0 plus the POLARADDANG
    /// extras normalized to 0..360, deduplicated; 0 = no increments, extras only.</summary>
    public System.Collections.Generic.IReadOnlyList<double> PolarTrackingAngles()
    {
        // Angles are in degrees; a step that does not divide 360 evenly stops short of 360, e.g.
        // 25 gives 0..350.
        var set = new System.Collections.Generic.List<double>();
        if (PolarAngle > 0)
            for (double a = 0; a < 360 - 1e-9; a += PolarAngle) set.Add(a);
        // Double modulo keeps negatives in range: -30 becomes 330.
        if (UseAdditionalPolarAngles) set.AddRange(PolarAdditionalAngles.Select(x => ((x % 360) + 360) % 360));
        // Distinct compares exact doubles, so values that differ only by rounding both remain.
        return set.Distinct().ToList();
    }

    /// <summary>Object-track set honouring the orthogonal-only switch.</summary>
    public System.Collections.Generic.IReadOnlyList<double> ObjectTrackingAngles()
        => ObjectTrackingUsesPolar ? PolarTrackingAngles() : [0, 90, 180, 270];

    /// <summary>
    /// Each assignment goes through its setter, so clamps apply again and Changed can fire once per
    /// property that differs.
    /// </summary>
    public void CopyFrom(DraftingSettings other)
    {
        OsMode = other.OsMode; OrthoMode = other.OrthoMode; AutoSnap = other.AutoSnap;
        PolarAngle = other.PolarAngle; PolarMode = other.PolarMode;
        // Passing the other instance's list is fine; the setter builds its own distinct array.
        PolarAdditionalAngles = other.PolarAdditionalAngles;
        Aperture = other.Aperture;
        DynMode = other.DynMode; DynPiCoords = other.DynPiCoords; DynPiFormat = other.DynPiFormat;
        DynPrompt = other.DynPrompt; DynInfoTips = other.DynInfoTips; DynPiVis = other.DynPiVis;
        DynDiVis = other.DynDiVis; DynDiGrip = other.DynDiGrip; DynToolTips = other.DynToolTips;
        TooltipSize = other.TooltipSize; TooltipTransparency = other.TooltipTransparency;
        CopyMode = other.CopyMode;
        GridMode = other.GridMode; SnapMode = other.SnapMode;
        GridUnit = other.GridUnit; SnapUnit = other.SnapUnit;
        GridMajor = other.GridMajor;
        // The raw Y values are copied, keeping 0 as "follow X" rather than the effective spacing.
        GridUnitY = other.GridUnitY; SnapUnitY = other.SnapUnitY;
        SnapBase = other.SnapBase; SnapAngle = other.SnapAngle;
        GridDisplay = other.GridDisplay;
        SnapType = other.SnapType; PolarDistance = other.PolarDistance;
        SnapGridLegacy = other.SnapGridLegacy;
        IsometricSnap = other.IsometricSnap; IsoPlane = other.IsoPlane;
    }

    /// <summary>
    /// 4133 is the default set of OSNAP mode bits with the off bit clear.
    /// </summary>
    private int _os = 4133;
    private bool _ortho;
    private int _autoSnap = 63;
    private double _polarAng = 90;
    private int _polarMode;
    private System.Collections.Generic.IReadOnlyList<double> _addAngles = System.Array.Empty<double>();
    private int _aperture = 10;
    private int _dynMode = 3, _dynPiCoords, _dynPiFormat, _dynPrompt = 1, _dynInfoTips = 1;
    private int _dynPiVis = 1, _dynDiVis = 1, _dynDiGrip = 31, _dynToolTips = 1;
    private int _tooltipSize, _tooltipTransparency;
    private int _copy;
    private bool _grid, _snap;
    private double _gridu = 10, _snapu = 10;
    private int _grmaj = 5;
    private double _gridvy, _snapvy;
    private Core.Geometry.Vector3d _snapBase;
    private double _snapAngle;
    private int _gridDisplay = 3;
    private int _snapType;
    private double _polarDist;
    private bool _snapGridLegacy;
    private bool _isoSnap;
    private int _isoPlane;
}

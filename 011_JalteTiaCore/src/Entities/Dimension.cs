/*
 * Holds the definition of a dimension annotation: its kind, defining points, angles, measured
 * value, style name with per-dimension overrides, associations, and the flags and offset for its
 * generated block. TransformBy moves the stored points, turns the reading rotation and measured
 * arc, scales lengths and folds the transform into BlockOffset. MoveGrip shifts the one point
 * picked by a grip index and marks the block stale. GetGripPoints and MoveGrip share one grip
 * order per dimension type, so an index handed out by the first reaches the matching point in the
 * second. EffectiveStyle resolves the named style against a Document and layers the overrides on
 * top.
 */
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities;

/// <summary>
/// A dimension entity: rotated, aligned, etc.
/// </summary>
public sealed class Dimension : Entity
{
    private BlockDefinition _block;
    private DimensionType _type;
    private Vector3d _definitionPoint;
    private Vector3d _textMiddlePoint;
    private Vector3d _firstPoint;
    private Vector3d _secondPoint;
    private Vector3d _chordPoint;
    private Vector3d _arcPoint;
    private double _rotation;
    private double _obliqueAngle;
    private double _textRotation;
    private double _leaderLength;
    private Vector3d? _textLocation;
    private (double Start, double End)? _measuredArc;
    private bool _isOrdinateX;
    private bool _isTextUserPositioned;
    private double _measurement;
    private string _textOverride = string.Empty;
    private string _styleName = StandardNames.Style;
    /// <summary>
    /// Override keys compare case-insensitively, so keys that differ only in case address the same
    /// override; EffectiveStyle applies them to the resolved style.
    /// </summary>
    private Dictionary<string, object> _overrides = new(StringComparer.OrdinalIgnoreCase);
    private List<DimensionAssociation> _associations = new();
    /// <summary>
    /// MoveGrip sets this after it moves any point; nothing in this class clears it.
    /// </summary>
    private bool _isBlockStale;
    private bool _isBlockGenerated;
    private Vector3d _normal = Vector3d.UnitZ;
    /// <summary>
    /// Starts as identity; TransformBy accumulates each applied matrix into it, and BlockTransform
    /// follows it with the OCS-to-world matrix.
    /// </summary>
    private Matrix3d _blockOffset = Matrix3d.Identity;

    public Dimension(Layer layer) : base(layer) { }

    public BlockDefinition Block { get => _block; set => _block = value; }
    public DimensionType Type { get => _type; set => _type = value; }

    public string Kind
    {
        // Any type value without its own arm reads as "Arc Length", ArcLength included.
        get => Type switch
        {
            DimensionType.Rotated => "Rotated",
            DimensionType.Aligned => "Aligned",
            DimensionType.Angular => "Angular",
            DimensionType.Diameter => "Diameter",
            DimensionType.Radius => "Radius",
            DimensionType.Angular3Point => "Angular 3-Point",
            DimensionType.Ordinate => "Ordinate",
            _ => "Arc Length"
        };
        // Matching is exact and case-sensitive, so "aligned" in lower case and any unknown string
        // fall to Rotated; "Angular 3-Point" maps back to Angular3Point, so each string the getter
        // produces maps back to its type.
        set => Type = value switch
        {
            "Aligned" => DimensionType.Aligned,
            "Angular" => DimensionType.Angular,
            "Diameter" => DimensionType.Diameter,
            "Radius" => DimensionType.Radius,
            "Angular 3-Point" => DimensionType.Angular3Point,
            "Ordinate" => DimensionType.Ordinate,
            "Arc Length" => DimensionType.ArcLength,
            _ => DimensionType.Rotated
        };
    }

    public Vector3d DefinitionPoint { get => _definitionPoint; set => _definitionPoint = value; }
    public Vector3d TextMiddlePoint { get => _textMiddlePoint; set => _textMiddlePoint = value; }
    public Vector3d FirstPoint { get => _firstPoint; set => _firstPoint = value; }
    public Vector3d SecondPoint { get => _secondPoint; set => _secondPoint = value; }
    public Vector3d ChordPoint { get => _chordPoint; set => _chordPoint = value; }
    public Vector3d ArcPoint { get => _arcPoint; set => _arcPoint = value; }
    public double Rotation { get => _rotation; set => _rotation = value; }
    public double ObliqueAngle { get => _obliqueAngle; set => _obliqueAngle = value; }
    public double TextRotation { get => _textRotation; set => _textRotation = value; }
    public double LeaderLength { get => _leaderLength; set => _leaderLength = value; }
    public Vector3d? TextLocation { get => _textLocation; set => _textLocation = value; }
    public (double Start, double End)? MeasuredArc { get => _measuredArc; set => _measuredArc = value; }
    public bool IsOrdinateX { get => _isOrdinateX; set => _isOrdinateX = value; }
    public bool IsTextUserPositioned { get => _isTextUserPositioned; set => _isTextUserPositioned = value; }
    public double Measurement { get => _measurement; set => _measurement = value; }
    public string TextOverride { get => _textOverride; set => _textOverride = value; }
    public string StyleName { get => _styleName; set => _styleName = value; }
    public Dictionary<string, object> Overrides => _overrides;
    public List<DimensionAssociation> Associations => _associations;
    public bool IsBlockStale { get => _isBlockStale; set => _isBlockStale = value; }
    public bool IsBlockGenerated { get => _isBlockGenerated; set => _isBlockGenerated = value; }
    public Vector3d Normal { get => _normal; set => _normal = value; }

    /// <summary>
    /// Arc-length dimensions carry their own DXF name; every other type shares DIMENSION.
    /// </summary>
    public override string DxfName => Type == DimensionType.ArcLength ? "ARC_DIMENSION" : "DIMENSION";
    public override string DisplayName => "Dimension";

    /// <summary>The block occurrence transform.</summary>
    public Matrix3d BlockOffset { get => _blockOffset; set => _blockOffset = value; }

    /// <summary>The OCS occurrence placement: offset, then dimension-OCS to world.</summary>
    public Matrix3d BlockTransform => _blockOffset * Ocs.ToWorld(Normal);

    /// <summary>The dimension's style with its per-dimension overrides applied.</summary>
    public DimensionStyle EffectiveStyle(Document document)
    {
        // If the lookup by StyleName yields null, the document's current style stands in, so a
        // dimension naming a missing style still resolves to a style.
        DimensionStyle style = document.DimensionStyles[StyleName] ?? document.CurrentDimensionStyle;
        return style.With(_overrides);
    }

    protected override void CloneCollections()
    {
        // Replaces the dictionary and list with fresh copies holding the same entries, so later
        // edits do not reach another Dimension still holding the old instances; the copy keeps the
        // case-insensitive comparer.
        _overrides = new Dictionary<string, object>(_overrides, StringComparer.OrdinalIgnoreCase);
        _associations = _associations.ToList();
    }

    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
    {
    }

    public override void TransformBy(Matrix3d m)
    {
        // TextMiddlePoint is held in the dimension's OCS, so only it is lifted to world with the
        // OCS of the current Normal, transformed, and brought back by the inverse; the other
        // points are transformed directly.
        Matrix3d toWorld = Ocs.ToWorld(Normal);
        DefinitionPoint = m.Transform(DefinitionPoint);
        Matrix3d toOcs = toWorld.Inverse();
        TextMiddlePoint = toOcs.Transform(m.Transform(toWorld.Transform(TextMiddlePoint)));
        FirstPoint = m.Transform(FirstPoint);
        SecondPoint = m.Transform(SecondPoint);
        ChordPoint = m.Transform(ChordPoint);
        ArcPoint = m.Transform(ArcPoint);
        if (TextLocation is { } tl)
            TextLocation = m.Transform(tl);
        // The direction the dimension reads along.
        Vector3d reading = m.TransformVector(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0));
        Rotation = Math.Atan2(reading.Y, reading.X);
        if (MeasuredArc is { } arc)
        {
            // A negative Z in the cross product of the transformed axes means m flips handedness;
            // mirroring across the Y axis sends X to (-1,0,0) and keeps Y, giving Z = -1.
            bool mirrored = Vector3d.Cross(
                m.TransformVector(Vector3d.UnitX), m.TransformVector(Vector3d.UnitY)).Z < 0;
            // The world bearing of an angle measured in the plane's local axes.
            double Bearing(double angle)
            {
                Vector3d d = m.TransformVector(
                    new Vector3d(Math.Cos(angle), Math.Sin(angle), 0));
                return Math.Atan2(d.Y, d.X);
            }
            // Each arc end is turned into a world bearing the same way as the reading rotation.
            double start = Bearing(arc.Start);
            double end = Bearing(arc.End);
            // A mirror reverses the rotational sense: start and end trade places.
            MeasuredArc = mirrored ? (end, start) : (start, end);
        }
        // Lengths scale by the uniform factor that PlanarTransform reports for m.
        double factor = PlanarTransform.UniformScale(m);
        // Angular measurements are angles and stay put under scaling; a linear measurement of 5
        // under a factor of 2 becomes 10.
        if (Type is not (DimensionType.Angular or DimensionType.Angular3Point))
            Measurement *= factor;
        LeaderLength *= factor;
        // Folds m into the block offset so the generated block keeps following the entity.
        BlockOffset = m * BlockOffset;
    }

    public override IEnumerable<Vector3d> GetGripPoints()
    {
        // Each type's grip order here is mirrored by the role table in MoveGrip; types without an
        // arm expose only the definition point and text midpoint.
        return Type switch
        {
            DimensionType.Rotated or DimensionType.Aligned =>
                new[] { FirstPoint, SecondPoint, DefinitionPoint, TextMiddlePoint },
            DimensionType.Diameter or DimensionType.Radius =>
                new[] { DefinitionPoint, ChordPoint, TextMiddlePoint },
            DimensionType.Angular3Point =>
                new[] { ChordPoint, FirstPoint, SecondPoint, ArcPoint, TextMiddlePoint },
            DimensionType.Angular =>
                new[] { FirstPoint, SecondPoint, ChordPoint, DefinitionPoint, ArcPoint, TextMiddlePoint },
            DimensionType.Ordinate =>
                new[] { DefinitionPoint, FirstPoint, SecondPoint, TextMiddlePoint },
            DimensionType.ArcLength =>
                new[] { FirstPoint, SecondPoint, ArcPoint, TextMiddlePoint },
            _ => new[] { DefinitionPoint, TextMiddlePoint }
        };
    }

    public void MoveGrip(int index, Vector3d delta)
    {
        // Must stay index-for-index with GetGripPoints for every dimension Type.
        int[] roles = Type switch
        {
            DimensionType.Rotated or DimensionType.Aligned => new[] { 13, 14, 10, 11 },
            DimensionType.Diameter or DimensionType.Radius => new[] { 10, 15, 11 },
            DimensionType.Angular3Point => new[] { 15, 13, 14, 16, 11 },
            DimensionType.Angular => new[] { 13, 14, 15, 10, 16, 11 },
            DimensionType.Ordinate => new[] { 10, 13, 14, 11 },
            DimensionType.ArcLength => new[] { 13, 14, 16, 11 },
            _ => new[] { 10, 11 }
        };
        // An index outside the current type's grip list is ignored, and IsBlockStale is then left
        // unchanged.
        if (index < 0 || index >= roles.Length)
            return;
        // A role code only selects which property the switch below moves; for Ordinate, index 1
        // gives role 13 and moves FirstPoint.
        int role = roles[index];
        switch (role)
        {
            case 10: DefinitionPoint += delta; break;
            case 11:
                // Moving the text grip also shifts an explicit TextLocation; when none is set, the
                // text is flagged as user-positioned instead.
                TextMiddlePoint += delta;
                if (TextLocation is { } tl)
                    TextLocation = tl + delta;
                else
                    IsTextUserPositioned = true;
                break;
            case 13: FirstPoint += delta; break;
            case 14: SecondPoint += delta; break;
            case 15: ChordPoint += delta; break;
            case 16: ArcPoint += delta; break;
        }
        // Any moved point leaves the generated block out of date.
        IsBlockStale = true;
    }

    public override IEnumerable<EntityProperty> GetProperties()
    {
        // Lists four entries: kind, measurement, definition point and text midpoint.
        return new[]
        {
            new EntityProperty("Dimension", "Kind", Kind),
            new EntityProperty("Dimension", "Measurement", F(Measurement)),
            new EntityProperty("Endpoint", "Definition point", F(DefinitionPoint)),
            new EntityProperty("Endpoint", "Text midpoint", F(TextMiddlePoint))
        };
    }
}

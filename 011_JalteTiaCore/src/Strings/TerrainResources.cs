// Getters the callers use and no table holds; each returns its own name.
namespace JalteTia.Core;

/// <summary>
/// Apart from the two format strings and the culture name, each value is the constant's own name.
/// </summary>
internal static class TerrainResources
{
    public const string SpotStoneWithoutPointsPrefix = nameof(SpotStoneWithoutPointsPrefix);
    public const string SpotStoneWithoutPointsSuffix = nameof(SpotStoneWithoutPointsSuffix);
    public const string ConflictingBreaklineElevations = nameof(ConflictingBreaklineElevations);
    public const string BreaklineCrossingsCut = nameof(BreaklineCrossingsCut);
    public const string ApplyingBreaklinesStep = nameof(ApplyingBreaklinesStep);
    public const string BreaklineConstraintsFailed = nameof(BreaklineConstraintsFailed);
    public const string FlatAreasMinimized = nameof(FlatAreasMinimized);
    public const string ApplyingBoundariesStep = nameof(ApplyingBoundariesStep);
    public const string BoundaryConstraintsFailed = nameof(BoundaryConstraintsFailed);
    public const string DuplicatePointPrefix = nameof(DuplicatePointPrefix);
    /// <summary>
    /// Three decimals: 12.3456 formats as "12.346".
    /// </summary>
    public const string ElevationFormat = "0.000";
    public const string DuplicatePointSeparator = nameof(DuplicatePointSeparator);
    public const string DuplicatePointSuffix = nameof(DuplicatePointSuffix);
    public const string DuplicatePointsMerged = nameof(DuplicatePointsMerged);
    /// <summary>
    /// With the N0 format under this culture, 1234567 reads "1.234.567", with dots as group
    /// separators and no decimals.
    /// </summary>
    public const string ProgressCulture = "pt-BR";
    public const string TriangulatingPrefix = nameof(TriangulatingPrefix);
    public const string CountFormat = "N0";
    public const string TriangulatingSuffix = nameof(TriangulatingSuffix);
    public const string PointsSkipped = nameof(PointsSkipped);
}

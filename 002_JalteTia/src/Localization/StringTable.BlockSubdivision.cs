// Getters the BlockSubdivisionTool files use and no table holds; each returns its own name.
namespace Localization;

internal partial class StringTable
{
    /// <summary>
    /// nameof is fixed at compile time, so renaming a getter also changes the text it returns; this
    /// one labels the lots line of CalculateBreakdown.
    /// </summary>
    public static string BreakdownLotsLine() => nameof(BreakdownLotsLine);
    public static string BreakdownStreetsLine() => nameof(BreakdownStreetsLine);
    /// <summary>
    /// These three prefixes begin CalculateBreakdown's warnings, each followed by the percentage
    /// reached and the required minimum.
    /// </summary>
    public static string BreakdownPublicShort() => nameof(BreakdownPublicShort);
    public static string BreakdownGreenShort() => nameof(BreakdownGreenShort);
    public static string BreakdownInstitutionalShort() => nameof(BreakdownInstitutionalShort);
    public static string GeneratedGroupName() => nameof(GeneratedGroupName);
    public static string StyledLotsKey() => nameof(StyledLotsKey);
    public static string StyledLotsInfix() => nameof(StyledLotsInfix);
    public static string StyledLotsSuffix() => nameof(StyledLotsSuffix);
}

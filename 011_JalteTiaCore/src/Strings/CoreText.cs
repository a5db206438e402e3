// Getters the callers use and no table holds; each returns its own name.
namespace JalteTia.Core;

/// <summary>
/// Each getter returns its own method name, so DitchOptionsMemberMinSlope() gives
/// "DitchOptionsMemberMinSlope". Renaming a method changes its text. Being methods, not constants,
/// they cannot appear in switch case labels or attribute arguments.
/// </summary>
internal static class CoreText
{
    public static string DitchOptionsRecord() => nameof(DitchOptionsRecord);
    public static string RecordOpen() => nameof(RecordOpen);
    public static string DitchOptionsMemberMinSlope() => nameof(DitchOptionsMemberMinSlope);
    public static string DitchOptionsMemberMaxDepth() => nameof(DitchOptionsMemberMaxDepth);
    public static string DitchOptionsMemberMinDepth() => nameof(DitchOptionsMemberMinDepth);
    public static string DitchOptionsMemberStripWidth() => nameof(DitchOptionsMemberStripWidth);
    public static string DitchOptionsMemberBaseWidth() => nameof(DitchOptionsMemberBaseWidth);
    public static string DitchOptionsMemberSideSlope() => nameof(DitchOptionsMemberSideSlope);
    public static string DitchOptionsMemberKind() => nameof(DitchOptionsMemberKind);
    public static string DitchOptionsMemberTrenchWidth() => nameof(DitchOptionsMemberTrenchWidth);
    public static string DitchOptionsMemberDeepestAllowed() => nameof(DitchOptionsMemberDeepestAllowed);
    public static string DitchDrainageDescribeNatural() => nameof(DitchDrainageDescribeNatural);
    public static string DitchDrainageDescribeEdge() => nameof(DitchDrainageDescribeEdge);
    public static string DitchDrainageDescribeLargerAny() => nameof(DitchDrainageDescribeLargerAny);
    public static string DitchDrainageDescribeLargerNamed() => nameof(DitchDrainageDescribeLargerNamed);
    public static string DitchDrainageDescribePoint() => nameof(DitchDrainageDescribePoint);
    public static string DitchDrainageDescribeUnknown() => nameof(DitchDrainageDescribeUnknown);
    public static string DitchDrainageDescribeRecord() => nameof(DitchDrainageDescribeRecord);
    public static string DitchDrainageMemberKind() => nameof(DitchDrainageMemberKind);
    public static string DitchDrainageMemberAccumulationName() => nameof(DitchDrainageMemberAccumulationName);
    public static string DitchDrainageMemberX() => nameof(DitchDrainageMemberX);
    public static string DitchDrainageMemberY() => nameof(DitchDrainageMemberY);
}

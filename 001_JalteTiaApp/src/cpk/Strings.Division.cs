namespace JalteTia.Localization;

// Texts of the division session that no table holds: each returns its own name; no text is decoded here.
internal static partial class Strings
{
    public static string ChipClean => nameof(ChipClean);
    public static string ChipRevisar => nameof(ChipRevisar);
    public static string DivisionClickEnd => nameof(DivisionClickEnd);
    public static string DivisionClickFreePivot => nameof(DivisionClickFreePivot);
    public static string DivisionClickLockPivot => nameof(DivisionClickLockPivot);
    public static string DivisionClickUnlockPivot => nameof(DivisionClickUnlockPivot);
    public static string DivisionError => nameof(DivisionError);
    public static string DivisionSearching => nameof(DivisionSearching);
    public static string DivisionClickPoint(int point, string parcel) => nameof(DivisionClickPoint);
    public static string DivisionMethodsCount(int count) => nameof(DivisionMethodsCount);
}

namespace JalteTia.App;

// Text getters the terrain viewer uses and no table holds; each returns its own name.
internal static partial class UiText
{
    /// <summary>
    /// Text built from these shows the bare names. RoutesPrefix() gives "RoutesPrefix" and
    /// WarningSeparator() gives "WarningSeparator", not punctuation. Renaming a method changes its
    /// text.
    /// </summary>
    public static string CancelledNotice() => nameof(CancelledNotice);
    public static string CancelledStatus() => nameof(CancelledStatus);
    public static string DecisionUndo() => nameof(DecisionUndo);
    public static string GeneratingNotice() => nameof(GeneratingNotice);
    public static string GeneratingStatus() => nameof(GeneratingStatus);
    public static string NoPits() => nameof(NoPits);
    public static string NoRoutesStatus() => nameof(NoRoutesStatus);
    public static string OutletsInfix() => nameof(OutletsInfix);
    public static string PitCountSuffix() => nameof(PitCountSuffix);
    public static string PitVolumeSuffix() => nameof(PitVolumeSuffix);
    public static string RouteUndo() => nameof(RouteUndo);
    public static string RoutesPrefix() => nameof(RoutesPrefix);
    public static string RoutesSuffix() => nameof(RoutesSuffix);
    public static string WarningSeparator() => nameof(WarningSeparator);
}

namespace JalteTia.App;

// The layout tab strip's texts and style classes (read as Resources.X, which inside a window names its
// resource dictionary): no table holds them, so each returns its own name; no text is decoded here.
internal static partial class LayoutResources
{
    public static string CustomScaleMenuHeader => nameof(CustomScaleMenuHeader);
    public static string CustomScaleName => nameof(CustomScaleName);
    public static string LayoutCreateCommand => nameof(LayoutCreateCommand);
    public static string LayoutTabClass => nameof(LayoutTabClass);
    public static string LayoutTabMarkerClass => nameof(LayoutTabMarkerClass);
    public static string LayoutTabsMenuHeader => nameof(LayoutTabsMenuHeader);
    public static string LockedMainViewportSuffix => nameof(LockedMainViewportSuffix);
    public static string ModelMenuHeader => nameof(ModelMenuHeader);
    public static string ModelTabName => nameof(ModelTabName);
    public static string NewLayoutName => nameof(NewLayoutName);
    public static string PaperTabName => nameof(PaperTabName);
    public static string ScaleNumberFormat => nameof(ScaleNumberFormat);
    public static string ScaleRatioPrefix => nameof(ScaleRatioPrefix);
    public static string ScaleRatioSuffix => nameof(ScaleRatioSuffix);
    public static string UnlockedMainViewportSuffix => nameof(UnlockedMainViewportSuffix);
    public static string ViewportScaleCommand => nameof(ViewportScaleCommand);
}

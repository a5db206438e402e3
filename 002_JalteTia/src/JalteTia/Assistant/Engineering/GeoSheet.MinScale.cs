namespace JalteTia.Assistant.Engineering;

public static partial class GeoSheet
{
    /// <summary>The smallest scale denominator a saved sheet-scale list may hold.</summary>
    public const int MinScale = 1;
}

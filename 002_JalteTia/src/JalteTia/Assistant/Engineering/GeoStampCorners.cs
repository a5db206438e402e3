/*
 * Flags for which corners of a stamp box are rounded; bits 1, 2, 4 and 8 combine, so All = 15 sets
 * every corner.
 */
namespace JalteTia.Assistant.Engineering;

/// <summary>Cantos arredondados (combináveis por soma).</summary>
[System.Flags]
public enum GeoStampCorners
{
    None = 0, TopLeft = 1, TopRight = 2, BottomRight = 4, BottomLeft = 8,
    Top = TopLeft | TopRight, Right = TopRight | BottomRight,
    Bottom = BottomLeft | BottomRight, Left = TopLeft | BottomLeft, All = 15
}

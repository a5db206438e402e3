/*
 * Gives the scheme's colour-element constants a second set of names. Each constant here copies a
 * WindowColorScheme constant, so both names hold one value, and a lookup by either finds the same
 * entry. The values are fixed when this code compiles.
 */
using JalteTia.Rendering;

namespace JalteTia.App;

/// <summary>The colour elements of <see cref="WindowColorScheme"/> under the names MainWindow reads them by.</summary>
internal static class WindowColorRole
{
    public const string Background = WindowColorScheme.Background;
    public const string CrosshairCross = WindowColorScheme.Crosshair;
    public const string GridMajor = WindowColorScheme.GridMajor;
    public const string GridMinor = WindowColorScheme.GridMinor;
    public const string GridAxis = WindowColorScheme.GridAxis;
    public const string AutoTrack = WindowColorScheme.AutoTrack;
    public const string SnapMarkers = WindowColorScheme.AutoSnap;
    public const string TipBackground = WindowColorScheme.TipBackground;
    public const string TipBorder = WindowColorScheme.TipBorder;
    public const string TipText = WindowColorScheme.TipText;
    public const string SelectWindowArea = WindowColorScheme.WindowSelection;
    public const string SelectCrossingArea = WindowColorScheme.CrossingSelection;
    public const string Paper = WindowColorScheme.Paper;
    public const string PaperShadow = WindowColorScheme.PaperShadow;
    public const string PrintableArea = WindowColorScheme.PrintableArea;
    public const string CommandLineText = WindowColorScheme.Text;
    /// <summary>
    /// The three grip names map in order: unselected to GripCold, hover to GripHover, and selected
    /// to GripHot.
    /// </summary>
    public const string GripUnselected = WindowColorScheme.GripCold;
    public const string GripHover = WindowColorScheme.GripHover;
    public const string GripSelected = WindowColorScheme.GripHot;
}

using JalteTia.Core.Geometry;
using SkiaSharp;

namespace JalteTia.App;

/// <summary>What a point of the window is over, for the drawn title bar: the client area, the caption
/// (drag), the maximize button, or one of the resize borders and corners.</summary>
public enum TitleBarHit { Nowhere, Client, Caption, MaxButton, Left, Right, Top, Bottom, TopLeft, TopRight, BottomLeft, BottomRight }

/// <summary>A cached map tile: its image, when it arrived (the fade-in counts from then), the mesh that
/// places it under the current georeference, and the map epoch it was last drawn in.</summary>
internal sealed class GeoTile(SKImage image, long loaded)
{
    public SKImage Image { get; } = image;
    public long Loaded { get; } = loaded;
    /// <summary>Built lazily per georeference; <see langword="null"/> after the reference changes.</summary>
    public Vector3d[]? Mesh { get; set; }
    public int LastUsed { get; set; }
}

/// <summary>The layouts a new drawing starts with: the model and the first paper layout.</summary>
internal static class LayoutNames
{
    public const string Model = JalteTia.Core.Model.Layout.ModelName;
    public const string Layout1 = nameof(Layout1);
}

/// <summary>What a layout was left at: the paper view, and whether a viewport was active (model space
/// through it) — so coming back restores it instead of fitting the sheet again.</summary>
internal sealed class LayoutVisit
{
    public (double X, double Y, double Scale)? PaperView { get; set; }
    public bool InModelSpace { get; set; }
}

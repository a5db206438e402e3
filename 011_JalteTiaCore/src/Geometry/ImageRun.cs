namespace JalteTia.Core.Geometry;

/// <summary>
/// Pixel counts and boundary vectors are kept apart, so one model-space pixel step is U divided by
/// PixelWidth, and V divided by PixelHeight.
/// </summary>
public sealed record ImageRun (
    string FilePath,
    Vector3d TopLeft,
    // boundary-path edge vectors; the origin edge is the bottom-left *model* corner. U spans along
    // boundary edge 2 (2→3), V along edge 1 (1→2). So `TopLeft` paints image (0,0) — the top-left.
    Vector3d U,
    Vector3d V,
    double PixelWidth,
    double PixelHeight,
    IReadOnlyList<Vector3d> Clip,
    bool Transparent,
    int Brightness,
    int Contrast,
    int Fade
)
{
    // the boundary is hidden ('show boundary' off) — the image covers its whole extent
    public bool Hidden { get; init; }

    // the hatch's outer loop traced along the image, offset 8px outward — the solid-fill
    // background that hides whatever is behind (model CCW to match the anchor corners)
    public IReadOnlyList<Vector3d>? InvertedOuter { get; init; }
}

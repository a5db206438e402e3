using B;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using SkiaSharp;

namespace JalteTia.Rendering;

/// <summary>
/// One pixel image or gradient placed in the scene. Stores the raster and its placement
/// transform rather than a copied scaled bitmap.
///
/// The placement matrix maps image-pixel space to the entity's local space.
/// <see cref="Origin"/> and <see cref="Band"/> come from the owning <see cref="EntityGeometry"/>.
/// </summary>
public sealed class ImageItem : IDisposable
{
    /// <summary>
    /// Origin and Band are read through the owner on each access, so they track later changes to
    /// the entity geometry.
    /// </summary>
    private readonly EntityGeometry _root;
    private readonly VisibilityKey _visibility;
    private readonly ImageRun? _run;
    private readonly GradientRun? _gradient;
    private readonly ResolvedColor _gradientColor;
    private readonly SKMatrix _pixelToLocal;
    private readonly SKPath _clip;

    /// <summary>
    /// Pixel-image placement: the matrix maps raster pixels into entity-local space, and the
    /// gradient fields stay default.
    /// </summary>
    internal ImageItem(EntityGeometry root, VisibilityKey visibility, ImageRun run, SKMatrix pixelToLocal, SKPath clip)
    { _root = root; _visibility = visibility; _run = run; _pixelToLocal = pixelToLocal; _clip = clip; }

    /// <summary>
    /// Gradient placement: no raster run, and the pixel-to-local matrix stays at its default value.
    /// </summary>
    internal ImageItem(EntityGeometry root, VisibilityKey visibility, GradientRun run, ResolvedColor color, SKPath clip)
    { _root = root; _visibility = visibility; _gradient = run; _gradientColor = color; _clip = clip; }

    internal EntityGeometry Root => _root;
    public Vector3d Origin => _root.Origin;
    public long Band => _root.Band;
    public VisibilityKey Visibility => _visibility;
    public ImageRun? Run => _run;
    public GradientRun? Gradient => _gradient;
    public ResolvedColor GradientColor => _gradientColor;
    public SKMatrix PixelToLocal => _pixelToLocal;
    public SKPath Clip => _clip;

    /// <summary>
    /// The item owns its clip path and releases it here; the run and gradient data are not
    /// disposed.
    /// </summary>
    public void Dispose() => _clip.Dispose();
}

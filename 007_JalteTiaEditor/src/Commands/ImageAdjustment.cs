using JalteTia.Core.Entities;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands;

/// <summary>
/// The raster image adjustment bundle: brightness, contrast, and fade.
/// </summary>
public sealed record ImageAdjustment(int Brightness, int Contrast, int Fade)
{
    /// <summary>
    /// The neutral adjustment: mid brightness and contrast, no fade.
    /// </summary>
    public static readonly ImageAdjustment Neutral = new(50, 50, 0);

    /// <summary>
    /// Capture the current values of a raster image.
    /// </summary>
    public static ImageAdjustment Of(RasterImage image) =>
        new(image.Brightness, image.Contrast, image.Fade);
}

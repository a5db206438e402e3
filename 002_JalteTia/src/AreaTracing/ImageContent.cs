using JalteTia.Core.Geometry;

namespace AreaTracing;

/// <summary>
/// An image placed inside the frame at a world-space position.
/// </summary>
/// <param name="Path">Image file path.</param>
/// <param name="Origin">World position of the image.</param>
/// <param name="Scale">World units per image pixel.</param>
/// <param name="PixelWidth">Width in pixels.</param>
/// <param name="PixelHeight">Height in pixels.</param>
internal sealed record ImageContent(
    string Path,
    Vector3d Origin,
    double Scale,
    int PixelWidth,
    int PixelHeight);

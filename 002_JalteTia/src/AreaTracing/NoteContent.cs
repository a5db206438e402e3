using JalteTia.Core.Geometry;

namespace AreaTracing;

/// <summary>
/// A line of text inside the frame with a world-space anchor.
/// </summary>
/// <param name="Text">The characters to draw.</param>
/// <param name="At">World-space anchor.</param>
/// <param name="Height">Text height in map units.</param>
internal sealed record NoteContent(
    string Text,
    Vector3d At,
    double Height);

using System.Collections.Generic;
using System.IO;

namespace JalteTia.App.Controls;

/// <summary>One filled and/or stroked path of a brand drawing, in the drawing's coordinates.</summary>
public sealed record BrandShape(string Data, string? Fill, string? Stroke, double StrokeWidth, double[] Matrix, string? Clip);

/// <summary>A brand drawing: its size and the shapes painted in order.</summary>
public sealed record BrandDrawing(double Width, double Height, IReadOnlyList<BrandShape> Shapes);

/// <summary>
/// The brand art by kind. The art is not in the repository: every kind is a blank placeholder
/// drawing, and there is no window icon file to open.
/// </summary>
public static class BrandIcons
{
    private static readonly BrandDrawing Blank = new(16, 16, []);

    /// <summary>The drawing of a kind, in its small form when <paramref name="small"/>.</summary>
    public static BrandDrawing Drawing(string kind, bool small) => Blank;

    /// <summary>Opens the icon file of a kind; none is shipped, so this fails as a missing file.</summary>
    public static Stream Open(string kind) =>
        throw new FileNotFoundException("No brand icon file is shipped.", kind + ".ico");
}

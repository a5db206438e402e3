using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace JalteTia.App.Controls;

// A drawing font: either a stroke-rendered .shx font or a system font family.
// A .shx font's display name carries a suffix marking it as such.
public sealed record EditorFont(string Name, bool IsShx)
{
    /// <summary>
    /// The suffix is added only for display; Name stays bare for lookups.
    /// </summary>
    public override string ToString() =>
        IsShx ? Name + US.C3748101e : Name;
}

// Where and how an in-place text editor opens: its position, the text's pixel
// height, the style's font and the fonts to choose from, plus the box size and
// the screen's scale factor.
public sealed record InPlaceEditOptions(Point Position, double PixelHeight, EditorFont StyleFont, IReadOnlyList<EditorFont> Fonts)
{
    /// <summary>
    /// Width and box height default to zero unless set; Scale defaults to 1, meaning no screen
    /// scaling.
    /// </summary>
    public double PixelWidth { get; init; }

    public double PixelBoxHeight { get; init; }

    public double Scale { get; init; } = 1;
}

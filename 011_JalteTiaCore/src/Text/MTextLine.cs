namespace JalteTia.Core.Text;

/// <summary>
/// One measured line from an MTEXT paragraph measurement — the joined text of
/// its placed runs, its y baseline, and its horizontal extents.
/// </summary>
/// <param name="Text">The concatenated text of this line's runs.</param>
/// <param name="Baseline">The baseline y in drawing space.</param>
/// <param name="Left">The left edge of the text on the baseline.</param>
/// <param name="Width">The advance width of the line.</param>
/// <param name="Height">The line box height.</param>
public sealed record MTextLine(
    string Text,
    double Baseline,
    double Left,
    double Width,
    double Height);

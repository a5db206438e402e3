using JalteTia.Core.Colors;

namespace JalteTia.Core.Text;
/// <summary>
/// A line segment drawn with an MTEXT run's resolved color, produced for
/// underline, overline, and strikethrough spans.
/// </summary>
/// <param name="X1">The start x coordinate.</param>
/// <param name="Y1">The start y coordinate.</param>
/// <param name="X2">The end x coordinate.</param>
/// <param name="Y2">The end y coordinate.</param>
/// <param name="Color">The color, or <see langword="null"/> when none is set.</param>
public sealed record MTextDecoration(
    double X1,
    double Y1,
    double X2,
    double Y2,
    CadColor? Color);

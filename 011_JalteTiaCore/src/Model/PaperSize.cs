namespace JalteTia.Core.Model;

/// <summary>
/// A paper size in millimetres.
/// </summary>
/// <param name="Name">Stable identifier (e.g. "A4").</param>
/// <param name="DisplayName">Human-readable label.</param>
/// <param name="Width">Width in millimetres.</param>
/// <param name="Height">Height in millimetres.</param>
/// <param name="MarginLeft">Fixed non-printable margin at the left edge, in millimetres.</param>
/// <param name="MarginBottom">Fixed non-printable margin at the bottom edge, in millimetres.</param>
/// <param name="MarginRight">Fixed non-printable margin at the right edge, in millimetres.</param>
/// <param name="MarginTop">Fixed non-printable margin at the top edge, in millimetres.</param>
public sealed record PaperSize(
    string Name,
    string DisplayName,
    double Width,
    double Height,
    double MarginLeft = 0,
    double MarginBottom = 0,
    double MarginRight = 0,
    double MarginTop = 0)
{
    /// <summary>
    /// True when any edge has a fixed non-printable margin.
    /// </summary>
    public bool HasMargins => MarginLeft > 0 || MarginBottom > 0 || MarginRight > 0 || MarginTop > 0;
}

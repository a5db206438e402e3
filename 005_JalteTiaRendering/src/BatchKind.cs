/*
 * Kinds of draw batch; MaskFill is set to -1, so SolidFill starts at zero.
 */
namespace JalteTia.Rendering;

public enum BatchKind
{
    MaskFill = -1,
    SolidFill,
    PatternFill,
    Stroke,
    WideStroke,
    Text
}

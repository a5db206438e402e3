/*
 * Identifies which of three SHX font layouts a font uses, which decides how GlyphCompiler reads
 * subshape numbers.
 */
namespace JalteTia.Fonts.Shx;
public enum ShxFontKind {
    Shapes,
    Unifont,
    BigFont
}

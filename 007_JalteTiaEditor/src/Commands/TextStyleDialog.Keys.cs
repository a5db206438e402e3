namespace JalteTia.Editor.Commands;

public static partial class TextStyleDialog
{
    // Form field keys and font-list key prefixes; no table holds them, so each is its own name.
    private const string DescPref = nameof(DescPref);
    private const string DescPrefixTt = nameof(DescPrefixTt);
    private const string FieldBold = nameof(FieldBold);
    private const string FieldFont = nameof(FieldFont);
    private const string FieldHeight = nameof(FieldHeight);
    private const string FieldItalic = nameof(FieldItalic);
    private const string FieldName = nameof(FieldName);
    private const string FieldOblique = nameof(FieldOblique);
    private const string FieldWidth = nameof(FieldWidth);
    private const string ShxKeyPrefix = nameof(ShxKeyPrefix);
    private const string SysKeyPrefix = nameof(SysKeyPrefix);
}

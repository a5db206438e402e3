/*
 * Supplies const strings set with nameof, so each value equals its identifier: Accent is "Accent"
 * and TextMuted is "TextMuted".
 */
namespace JalteTia.App.Dialogs;

/// <summary>Theme resource keys and style classes the brand and sheet dialogs bind to; each is its own name.</summary>
internal static class ThemeKeys
{
    public const string Accent = nameof(Accent);
    public const string AccentStroke = nameof(AccentStroke);
    public const string Border = nameof(Border);
    public const string CanvasBg = nameof(CanvasBg);
    /// <summary>
    /// The Class-prefixed entries keep that prefix in their values, so ClassCaption is the text
    /// "ClassCaption" and must be declared under exactly that name.
    /// </summary>
    public const string ClassCaption = nameof(ClassCaption);
    public const string ClassCompact = nameof(ClassCompact);
    public const string ClassMuted = nameof(ClassMuted);
    public const string ClassPrimary = nameof(ClassPrimary);
    public const string IconStroke = nameof(IconStroke);
    public const string NoteText = nameof(NoteText);
    public const string PasteHoverBg = nameof(PasteHoverBg);
    public const string SurfaceContent = nameof(SurfaceContent);
    public const string SurfaceRaised = nameof(SurfaceRaised);
    public const string TableFill = nameof(TableFill);
    public const string TextMuted = nameof(TextMuted);
}

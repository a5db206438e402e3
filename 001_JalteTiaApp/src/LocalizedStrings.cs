namespace JalteTia.App;

// Strings the main window reads that no table holds: each returns its own name; no text is decoded here.
internal static partial class LocalizedStrings
{
    public static string Dialog_DialogFilterDrawing => nameof(Dialog_DialogFilterDrawing);
    public static string Dialog_DialogOpenDrawingTitle => nameof(Dialog_DialogOpenDrawingTitle);
}

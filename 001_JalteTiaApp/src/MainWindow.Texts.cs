/*
 * Exposes file-access texts and kind ids as static read-only members on the window class, so
 * callers read them without a window instance; each value is recomputed on every read.
 */
namespace JalteTia.App;

// Texts and kind ids the assistant's file access reads that no table holds: each returns its own name,
// but the project kind, which is the project format's own id (ResolveFormat matches it by that id).
public partial class MainWindow
{
    /// <summary>
    /// This is the only member whose value comes from another type, so it follows whatever id the
    /// format itself reports.
    /// </summary>
    internal static string ProjectKindId => JalteTia.IO.CadSaveFormat.Dalrodor.Id;
    /// <summary>
    /// Because nameof yields the property's identifier, this returns "NoActiveDrawingMessage", and
    /// renaming any of these properties changes the text it gives.
    /// </summary>
    internal static string NoActiveDrawingMessage => nameof(NoActiveDrawingMessage);
    internal static string DxfKindId => nameof(DxfKindId);
    internal static string NativeKindId => nameof(NativeKindId);
    internal static string FileCommandBusyMessage => nameof(FileCommandBusyMessage);
    internal static string NewDrawingFailedMessage => nameof(NewDrawingFailedMessage);
    internal static string OpenFailedPrefix => nameof(OpenFailedPrefix);
    internal static string OpenFailedSuffix => nameof(OpenFailedSuffix);
    internal static string Separator => nameof(Separator);
    internal static string UnknownFormatPrefix => nameof(UnknownFormatPrefix);
    internal static string UnknownFormatSuffix => nameof(UnknownFormatSuffix);
    internal static string NoDrawingToExportMessage => nameof(NoDrawingToExportMessage);
    internal static string LostObjectsPrefix => nameof(LostObjectsPrefix);
    internal static string LostObjectsSuffix => nameof(LostObjectsSuffix);
    internal static string NoDrawingToSaveMessage => nameof(NoDrawingToSaveMessage);
    internal static string SavedPrefix => nameof(SavedPrefix);
    internal static string SavedSuffix => nameof(SavedSuffix);
    internal static string SavedAsText => nameof(SavedAsText);
    internal static string CloseFailedPrefix => nameof(CloseFailedPrefix);
    internal static string CloseFailedSuffix => nameof(CloseFailedSuffix);
    internal static string ClosedPrefix => nameof(ClosedPrefix);
    internal static string MessageEnd => nameof(MessageEnd);
    /// <summary>
    /// These values are fixed strings, so two reads always return equal text.
    /// </summary>
    internal static string NoDrawingNumberPrefix => nameof(NoDrawingNumberPrefix);
}

using Avalonia.Platform.Storage;

namespace JalteTia.App;

/// <summary>The files the program reads survey points from.</summary>
internal static class DocumentStore
{
    /// <summary>The open-dialog filters for point sources: every readable kind, then each kind.</summary>
    public static IReadOnlyList<FilePickerFileType> SourceFilters() =>
    [
        new FilePickerFileType("Points") { Patterns = ["*.txt", "*.csv", "*.pnt", "*.xyz", "*.xlsx", "*.ods"] },
        new FilePickerFileType("Text") { Patterns = ["*.txt", "*.csv", "*.pnt", "*.xyz"] },
        new FilePickerFileType("Spreadsheet") { Patterns = ["*.xlsx", "*.ods"] },
    ];
}

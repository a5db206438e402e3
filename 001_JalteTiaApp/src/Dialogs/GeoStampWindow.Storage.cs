using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

public sealed partial class GeoStampWindow
{
    /// <summary>The picture file patterns the image slots accept.</summary>
    public static readonly string[] ImageExtensions = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.svg"];

    /// <summary>The host's open-file picker (title, start folder, patterns); by default the active window's.</summary>
    public static Func<string, string?, string[], Task<IStorageFile?>>? PickFile { get; set; } = async (title, folder, patterns) =>
    {
        if (ActiveStorage() is not { } storage) return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            SuggestedStartLocation = folder is { Length: > 0 } ? await storage.TryGetFolderFromPathAsync(folder) : null,
            FileTypeFilter = [new FilePickerFileType(title) { Patterns = patterns }],
        });
        return files.FirstOrDefault();
    };

    /// <summary>The host's save-file picker (title, suggested name, extension) giving the file and the model's name
    /// (the file's name); by default the active window's.</summary>
    public static Func<string, string, string, Task<(IStorageFile? File, string? Name)>>? SaveFile { get; set; } = async (title, name, extension) =>
    {
        if (ActiveStorage() is not { } storage) return (null, null);
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions { Title = title, SuggestedFileName = name, DefaultExtension = extension });
        return (file, file is null ? null : System.IO.Path.GetFileNameWithoutExtension(file.Name));
    };

    /// <summary>The storage of the active window (else the main window).</summary>
    private static IStorageProvider? ActiveStorage() =>
        Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            ? (desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow)?.StorageProvider
            : null;

    /// <summary>A stamp model's picture in a drawing's context: the host's rasterizer, else a blank card.</summary>
    public static Bitmap StampImage(GeoStampModel model, GeoStampContext? context) => (DefaultPreview ?? BlankPreview)(model);

    /// <summary>The file steps of the export and import buttons: the chosen path, which the window then exports to
    /// or imports from.</summary>
    public static class Dialogs
    {
        public static string SaveStampModel(string path, string? name) => path;
        public static string LoadStampModel(string path, bool merge) => path;
    }
}

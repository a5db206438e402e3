using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

public sealed partial class GeoStampWindow
{
    /// <summary>The picture file patterns the image slots accept.</summary>
    public static readonly string[] ImageExtensions = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.svg"];

    /// <summary>The host's open-file picker (title, start folder, patterns); null when none is installed.</summary>
    public static Func<string, string?, string[], Task<IStorageFile?>>? PickFile { get; set; }

    /// <summary>The host's save-file picker (title, suggested name, extension) giving the file and the model's name;
    /// null when none is installed.</summary>
    public static Func<string, string, string, Task<(IStorageFile? File, string? Name)>>? SaveFile { get; set; }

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

using Avalonia.Media.Imaging;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;

namespace JalteTia.App;

/// <summary>The document models' file exchange for the models window: the image a model hands over, and
/// the file extension each model kind is written with.</summary>
internal static class DocExchange
{
    /// <summary>The picture in <paramref name="data"/> (image bytes) as a bitmap.</summary>
    public static Bitmap ImageBitmap(Document document, byte[] data)
    {
        using var stream = new MemoryStream(data);
        return new Bitmap(stream);
    }

    /// <summary>The extension of a model kind's file (with its dot).</summary>
    public static string Extension(Document document, DocKind kind) => Path.GetExtension(DocModels.FileName(kind));
}

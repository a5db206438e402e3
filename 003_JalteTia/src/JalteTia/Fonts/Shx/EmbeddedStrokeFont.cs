using System.IO;
using System.Text;
using StringTables;

namespace JalteTia.Fonts.Shx;

/// <summary>
/// A stroke font embedded in the library as a resource. It is parsed lazily, on first
/// <see cref="Instance"/> access.
/// </summary>
public static class EmbeddedStrokeFont
{
    /// <summary>The file name of the embedded font.</summary>
    public const string FileName = "relief-singleline.ucf";

    /// <summary>The parsed strokefont. Thread-safe; parsed once, on first use.</summary>
    public static ShxFont Instance => lazyFont.Value;

    /// <summary>The licence text shipped with the font data.</summary>
    public static string LicenseText => Encoding.UTF8.GetString(ReadResource(StringTable.Text0()));

    /// <summary>
    /// Reads a whole manifest resource into memory. Throws when the resource is absent, so a
    /// missing font fails on first use rather than yielding an empty font.
    /// </summary>
    private static byte[] ReadResource(string resourceName)
    {
        using var stream = typeof(EmbeddedStrokeFont).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                "The strokefont resource '" + resourceName + "' is missing from the JalteTia.Fonts assembly.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Lazy with the default mode runs the parse once even under concurrent first access; a parse
    /// exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<ShxFont> lazyFont = new(static () =>
        ShxFont.Parse(FileName, ReadResource(StringTable.Text20())));
}

using System.Text;

namespace JalteTia.Geo.Points;

/// <summary>Text handling of point files: line splitting and encodings.</summary>
public static class PointText
{
    static PointText() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>The lines of a text, whatever its line ends (CRLF, LF or CR).</summary>
    public static string[] Lines(string text) =>
        (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

    /// <summary>A canonical encoding name, or null when the name is blank or unknown.</summary>
    public static string? Normalize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        try { return Encoding.GetEncoding(name.Trim()).WebName; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>The encoding for a name from <see cref="Normalize"/> or <see cref="Detect"/>.</summary>
    public static Encoding Get(string name) =>
        name == "utf-8" ? new UTF8Encoding(false) : Encoding.GetEncoding(name);

    /// <summary>
    /// Guesses the encoding of a file's first bytes: a BOM decides; bytes that are valid UTF-8 read
    /// as UTF-8; anything else as Windows-1252.
    /// </summary>
    public static string Detect(ReadOnlySpan<byte> head)
    {
        if (head.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) return "utf-8";
        if (head.StartsWith(new byte[] { 0xFF, 0xFE })) return "utf-16";
        if (head.StartsWith(new byte[] { 0xFE, 0xFF })) return "utf-16BE";
        try
        {
            new UTF8Encoding(false, true).GetCharCount(head);
            return "utf-8";
        }
        catch (DecoderFallbackException)
        {
            return "windows-1252";
        }
    }

    /// <summary>A text of the point tools by key; each reads as its key.</summary>
    public static string Pt(string key) => key;

    /// <summary>A text of the point tools by key, with values to fill in; reads as its key.</summary>
    public static string Fmt(string key, params object?[] args) => key;

    /// <summary>Extensions of the text files read as point files (lower case, with the dot).</summary>
    public static IReadOnlyList<string> Extensions { get; } = [".txt", ".csv", ".xyz", ".pnt", ".pts", ".dat", ".asc"];

    /// <summary>The text of a point file and the encoding it was read with: the given one, else
    /// the detected one. A byte-order mark is dropped.</summary>
    public static (string Text, string Encoding) Decode(byte[] bytes, string? encoding)
    {
        var name = Normalize(encoding) ?? Detect(bytes);
        var text = Get(name).GetString(bytes);
        return (text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text, name);
    }
}

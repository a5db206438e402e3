namespace JalteTia.Core.Hatching;

/// <summary>Where the hatch pattern library takes its patterns from.</summary>
internal static class Sources
{
    /// <summary>The search pattern of pattern support files in a folder.</summary>
    public const string PatExtension = "*.pat";

    /// <summary>See <see cref="HatchPatternLibrary.OwnFileName"/>.</summary>
    public const string OwnFileName = HatchPatternLibrary.OwnFileName;

    /// <summary>The origin reported for a pattern of the embedded catalog.</summary>
    public const string BuiltIn = "(built-in)";

    /// <summary>The manifest resource name of the embedded catalog.</summary>
    public const string LibraryResource = "JalteTia.Core.Hatching.acad.pat";
}

/// <summary>Reads a support file's text.</summary>
internal static class SupportFileText
{
    /// <summary>The file's text, UTF-8 (or as its byte-order mark says) where it decodes, else Latin-1.</summary>
    public static string Read(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        try
        {
            using var reader = new StreamReader(new MemoryStream(bytes), new System.Text.UTF8Encoding(false, true), true);
            return reader.ReadToEnd();
        }
        catch (System.Text.DecoderFallbackException)
        {
            return System.Text.Encoding.Latin1.GetString(bytes);
        }
    }
}

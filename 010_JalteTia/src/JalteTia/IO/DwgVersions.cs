namespace JalteTia.IO;

/// <summary>Drawing version codes: reading a DWG file's code from its first bytes, and naming a code.</summary>
public static class DwgVersions
{
    /// <summary>The DWG version codes whose files the importer accepts (R2000 and later).</summary>
    public static readonly IReadOnlySet<string> SupportedDwg =
        new HashSet<string>(StringComparer.Ordinal) { "AC1015", "AC1018", "AC1021", "AC1024", "AC1027", "AC1032" };

    /// <summary>
    /// The six-character version code a DWG file opens with (e.g. "AC1027"), or <c>null</c> when the
    /// file is missing, shorter than that, or doesn't open with a code.
    /// </summary>
    public static string? ReadDwgVersionCode(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Span<byte> head = stackalloc byte[6];
            if (stream.ReadAtLeast(head, 6, throwOnEndOfStream: false) < 6) return null;
            string code = System.Text.Encoding.ASCII.GetString(head);
            return code.StartsWith("AC", StringComparison.Ordinal) && code[2..].All(char.IsAsciiDigit) ? code : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>The release a version code belongs to, with the code, e.g. "AutoCAD 2013 (AC1027)".</summary>
    public static string Describe(string code) => code switch
    {
        "AC1009" => "AutoCAD R11/R12 (AC1009)",
        "AC1012" => "AutoCAD R13 (AC1012)",
        "AC1014" => "AutoCAD R14 (AC1014)",
        "AC1015" => "AutoCAD 2000 (AC1015)",
        "AC1018" => "AutoCAD 2004 (AC1018)",
        "AC1021" => "AutoCAD 2007 (AC1021)",
        "AC1024" => "AutoCAD 2010 (AC1024)",
        "AC1027" => "AutoCAD 2013 (AC1027)",
        "AC1032" => "AutoCAD 2018 (AC1032)",
        _ => code,
    };
}

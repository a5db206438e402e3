using System.Globalization;

namespace JalteTia.IO;

/// <summary>
/// Copies a damaged ASCII DXF into a readable one: pairs whose group code is not a number are
/// skipped, and a file cut short gets its open section
/// and end-of-file marker back.
/// </summary>
public static class DxfRepair
{
    /// <summary>Writes the repaired copy of <paramref name="path"/> to <paramref name="target"/>; false when the file is not text DXF at all.</summary>
    public static bool TryRepair(string path, string target, DxfRepairReport report)
    {
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (IOException error) { throw new CadImportException(error.Message, error); }
        List<(string Code, string Value)> pairs = new();
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                report.DamagedLines++;
                // Resynchronise on the next line that reads as a group code.
                i--;
                continue;
            }
            pairs.Add((lines[i].Trim(), lines[i + 1]));
        }
        if (pairs.Count == 0 || !pairs.Any(p => p.Code == "0" && p.Value.Trim() == "SECTION")) return false;

        bool hasTables = pairs.Any(p => p.Code == "2" && p.Value.Trim() == "TABLES");
        bool hasEntities = pairs.Any(p => p.Code == "2" && p.Value.Trim() == "ENTITIES");
        report.MissingTables = hasEntities && !hasTables;
        bool ended = pairs.Count > 0 && pairs[^1].Code == "0" && pairs[^1].Value.Trim() == "EOF";
        report.Truncated = !ended;

        using StreamWriter writer = new(target);
        bool inSection = false;
        foreach (var (code, value) in pairs)
        {
            if (code == "0" && value.Trim() == "SECTION") inSection = true;
            else if (code == "0" && value.Trim() == "ENDSEC") inSection = false;
            else if (code == "0" && value.Trim() == "EOF") break;
            writer.WriteLine(code);
            writer.WriteLine(value);
        }
        if (inSection) writer.Write("0\nENDSEC\n");
        writer.Write("0\nEOF\n");
        return true;
    }
}

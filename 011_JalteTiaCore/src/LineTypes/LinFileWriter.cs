using System.Globalization;
using JalteTia.Core.Model;

namespace JalteTia.Core.LineTypes;

/// <summary>Reads and writes simple line type definitions in .lin text.</summary>
public static class LinFileWriter
{
    /// <summary>
    /// The definitions of a .lin text: a "*NAME,description" line followed by its "A,dash,gap,…"
    /// line. Embedded text or shapes ("[…]") are left out of the pattern.
    /// </summary>
    public static IReadOnlyList<LineType> Parse(string text)
    {
        var lineTypes = new List<LineType>();
        string? name = null, description = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = StripComment(raw).Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('*'))
            {
                int comma = line.IndexOf(',');
                name = (comma < 0 ? line[1..] : line[1..comma]).Trim();
                description = comma < 0 ? string.Empty : line[(comma + 1)..].Trim();
            }
            else if (name is not null)
            {
                string body = System.Text.RegularExpressions.Regex.Replace(line, @"\[[^\]]*\]", string.Empty);
                string[] parts = body.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                var lengths = new List<double>();
                foreach (string part in parts.Skip(parts.Length > 0 && parts[0].Equals("A", StringComparison.OrdinalIgnoreCase) ? 1 : 0))
                    if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                        lengths.Add(value);
                lineTypes.Add(new LineType(name, description ?? string.Empty, lengths));
                name = null;
            }
        }
        return lineTypes;
    }

    /// <summary>The lines of the definition of <paramref name="name"/> in a .lin text, or null.</summary>
    public static IReadOnlyList<string>? FindDefinition(string text, string name)
    {
        string[] lines = text.Replace("\r", string.Empty).Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (!line.StartsWith('*')) continue;
            int comma = line.IndexOf(',');
            string defined = (comma < 0 ? line[1..] : line[1..comma]).Trim();
            if (!string.Equals(defined, name, StringComparison.OrdinalIgnoreCase)) continue;
            var definition = new List<string> { lines[i] };
            if (i + 1 < lines.Length && !lines[i + 1].TrimStart().StartsWith('*')) definition.Add(lines[i + 1]);
            return definition;
        }
        return null;
    }

    /// <summary>
    /// The dash/gap lengths typed for a new line type ("0.5,-0.25,0,-0.25"); a leading "A," is
    /// accepted. Null when a value is not a number or none is given.
    /// </summary>
    public static List<double>? ParsePattern(string text)
    {
        string[] parts = text.Split(',', StringSplitOptions.TrimEntries);
        var lengths = new List<double>();
        foreach (string part in parts.Skip(parts.Length > 0 && parts[0].Equals("A", StringComparison.OrdinalIgnoreCase) ? 1 : 0))
        {
            if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return null;
            lengths.Add(value);
        }
        return lengths.Count == 0 ? null : lengths;
    }

    /// <summary>Appends a definition to a .lin file, creating it when missing.</summary>
    public static void Write(string path, string name, string description, IReadOnlyList<double> lengths)
    {
        string pattern = string.Join(",", lengths.Select(l => l.ToString("0.######", CultureInfo.InvariantCulture)));
        string prefix = File.Exists(path) && new FileInfo(path).Length > 0 && !File.ReadAllText(path).EndsWith('\n') ? Environment.NewLine : string.Empty;
        File.AppendAllText(path, $"{prefix}*{name},{description}{Environment.NewLine}A,{pattern}{Environment.NewLine}");
    }

    private static string StripComment(string line)
    {
        int index = line.IndexOf(";;", StringComparison.Ordinal);
        return index < 0 ? line : line[..index];
    }
}

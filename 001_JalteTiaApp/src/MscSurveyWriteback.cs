using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;

namespace JalteTia.App;

/// <summary>
/// Writes a drawing's survey chain back into the import script it came from: the script's own lines
/// (its includes inlined when asked), then one "name,east,north,elevation,description" line per survey point.
/// </summary>
internal static class MscSurveyWriteback
{
    /// <summary>The script text with the drawing's survey points; points whose description matches
    /// <paramref name="skipCodePattern"/> are left out.</summary>
    public static string FormatScript(Document document, string scriptPath, string? skipCodePattern, bool inlineIncludes)
    {
        var text = new StringBuilder();
        string folder = Path.GetDirectoryName(scriptPath) ?? string.Empty;
        foreach (string line in File.ReadAllLines(scriptPath))
        {
            if (line.TrimStart().StartsWith('#'))
            {
                // An include line names another script; inlined, its text stands in its place.
                string include = line.TrimStart()[1..].Trim();
                if (inlineIncludes && include.Length > 0 && File.Exists(Path.Combine(folder, include)))
                {
                    text.AppendLine(File.ReadAllText(Path.Combine(folder, include)).TrimEnd());
                    continue;
                }
            }
            else if (line.Contains(','))
            {
                continue; // the old point lines give way to the drawing's
            }
            text.AppendLine(line);
        }
        var skip = string.IsNullOrEmpty(skipCodePattern) ? null : new Regex(skipCodePattern);
        foreach (var (_, point) in PointSurvey.Points(document))
        {
            if (skip?.IsMatch(point.Description) == true) continue;
            text.AppendLine(string.Join(",", point.Name,
                Number(point.East), Number(point.North), Number(point.Elevation), point.Description));
        }
        return text.ToString();
    }

    /// <summary>Replaces the script with the new text.</summary>
    public static void Write(string scriptPath, string text) => File.WriteAllText(scriptPath, text);

    private static string Number(double? value) => value?.ToString("0.####", CultureInfo.InvariantCulture) ?? string.Empty;
}

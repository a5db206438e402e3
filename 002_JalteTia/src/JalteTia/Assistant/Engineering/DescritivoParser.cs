using System.Text.RegularExpressions;

namespace JalteTia.Assistant.Engineering;

/// <summary>A side read back from a description: the side and whether the user should look at it.</summary>
public sealed record DescritivoReading(GeoSide Side, bool Review);

/// <summary>
/// Reads a confrontante description (the "descritivo" of a SIGEF sheet row) back into a side, the
/// inverse of <see cref="Descritivo.Render"/>: the first category template with words of its own that
/// matches the whole text gives the side its category and the values of its variables; a text no such
/// template matches keeps its first clause as the name and is marked for review.
/// </summary>
public static class DescritivoParser
{
    public static DescritivoReading? Read(string descritivo, string cns, string matricula, string limit, DescritivoTemplates templates)
    {
        string text = Regex.Replace(descritivo ?? string.Empty, @"\s+", " ").Trim();
        if (text.Length == 0) return null;
        var side = new GeoSide { Cns = cns.Trim(), Matricula = matricula.Trim(), Limit = limit.Trim() };
        foreach (var (category, _) in DescritivoTemplates.Categories)
        {
            foreach (var alternative in templates.For(category).Split('|'))
            {
                if (Match(alternative, text) is not { } values) continue;
                var fields = new SortedDictionary<string, string>(StringComparer.Ordinal);
                string name = string.Empty;
                foreach (var (variable, value) in values)
                {
                    var key = Descritivo.Key(variable);
                    if (key == "nome") name = value;
                    else if (key == "matricula") side = side with { Matricula = side.Matricula.Length > 0 ? side.Matricula : value };
                    else fields[Descritivo.CustomPrefix + key] = value;
                }
                return new DescritivoReading(side with { Name = name.Length > 0 ? name : text, Kind = category, Fields = fields }, false);
            }
        }
        // The first clause names the side; the rest stays with it as its typed description.
        string first = Regex.Split(text, @"\s*[,;]\s*|\s+[-–]\s+")[0].Trim();
        return new DescritivoReading(side with
        {
            Name = first.Length > 0 ? first : text,
            Fields = new SortedDictionary<string, string>(StringComparer.Ordinal) { [Descritivo.ManualKey] = text },
        }, true);
    }

    /// <summary>The variables of a template alternative that matches the whole text; null when it does
    /// not match or has no words of its own (a bare "&lt;nome&gt;" matches any text and names no category).</summary>
    private static List<(string Variable, string Value)>? Match(string alternative, string text)
    {
        var pieces = Regex.Split(alternative.Trim(), @"(<\s*[^>]+?\s*>)");
        if (!pieces.Any(p => !p.StartsWith('<') && Regex.IsMatch(p, @"\p{L}"))) return null;
        var names = new List<string>();
        var pattern = new System.Text.StringBuilder("^");
        foreach (var piece in pieces)
        {
            if (piece.StartsWith('<'))
            {
                names.Add(piece.Trim('<', '>', ' '));
                pattern.Append("(.+?)");
            }
            else pattern.Append(Regex.Replace(Regex.Escape(piece), @"(\\ )+", @"\s*"));
        }
        pattern.Append("$");
        var m = Regex.Match(text, pattern.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!m.Success) return null;
        return [.. names.Select((n, i) => (n, m.Groups[i + 1].Value.Trim()))];
    }
}

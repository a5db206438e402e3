using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>Fixed texts and number formats of the point survey.</summary>
internal static class Gs
{
    public const string CultureName = "pt-BR";
    /// <summary>Number format of the coordinates table.</summary>
    public const string Nb = "0.000";
    public const string CtDash = "—";
    public const string CtPoints = "PONTOS";
    public const string MetadataSeparator = "=";
    /// <summary>Progress text of an import; {0} is the number of points.</summary>
    public const string TrWorkProgress = "Importando {0:N0} pontos…";
    public const string PointWorkLabels = "Arrumando os rótulos…";
}

/// <summary>The keys of the records the point survey puts on its lines and tables.</summary>
internal static class PointSurveyProfile
{
    public const string CodeJsonKey = "code";
    public const string MembersJsonKey = "members";
    public const string KindJsonKey = "kind";
    public const string ScaleJsonKey = "scale";
}

/// <summary>One line joining the points of a linking code.</summary>
public sealed record LinkedLine(string Code, IReadOnlyList<int> Points, bool Closed);

/// <summary>Joins, in file order, the points whose code is a linking code of the profile.</summary>
public static class CodeLinker
{
    /// <summary>
    /// One line per linking code with two or more points; a line whose last point stands where its
    /// first one does (same name, or within a millimetre) is closed instead of repeating it.
    /// </summary>
    public static IEnumerable<LinkedLine> Link(IReadOnlyList<SurveyPoint> points, PointProfile profile)
    {
        var byCode = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        for (int i = 0; i < points.Count; i++)
        {
            string code = points[i].Code;
            if (profile.CodeRule(code) is not { Link: true }) continue;
            if (!byCode.TryGetValue(code, out List<int>? list)) { byCode[code] = list = []; order.Add(code); }
            list.Add(i);
        }
        foreach (string code in order)
        {
            List<int> members = byCode[code];
            if (members.Count < 2) continue;
            SurveyPoint first = points[members[0]], last = points[members[^1]];
            bool closed = members.Count > 3 && (string.Equals(first.Name, last.Name, StringComparison.OrdinalIgnoreCase)
                || (first.East is double e1 && last.East is double e2 && first.North is double n1 && last.North is double n2
                    && Math.Abs(e1 - e2) < 1e-3 && Math.Abs(n1 - n2) < 1e-3));
            yield return new LinkedLine(code, closed ? members[..^1] : members, closed);
        }
    }
}

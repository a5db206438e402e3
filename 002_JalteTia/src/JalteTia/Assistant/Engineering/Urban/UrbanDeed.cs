using System.Globalization;
using System.Text.RegularExpressions;
using JalteTia.Assistant.Engineering.Reurb;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>
/// Extrai do registro (matrícula) as medidas de perímetro de uma área e confronta com o memorial capturado.
/// A matrícula traz a área e as frentes/fundos/laterais de cada confrontação ("Fica confrontando pela FRENTE
/// NORTE com ... 13,05 m"); o memorial traz as distâncias por rumo.
/// Casamentos falhos viram linhas em destaque, e a diferença relativa |medição − deed|/deed vira aviso
/// acima do percentual configurado.
/// </summary>
public static partial class UrbanDeed
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    // geradas em compilação pelo RegexGenerator.
    [GeneratedRegex(@"(?i)área\s+de\s+(\d{1,3}(?:\.\d{3})*,\d+|\d+(?:,\d+)?)", RegexOptions.CultureInvariant)]
    private static partial Regex AreaRx();

    /// <summary>
    /// The lazy capture stops before " e &lt;digit&gt;", a comma, semicolon, period or end of text,
    /// so a name containing a period is cut there.
    /// </summary>
    [GeneratedRegex(@"(?i)confront\w*\s+com\s+(?:(?:a|o|as|os)\s+)?([^,;\.]+?)(?=\s+e\s+\d|\s*[,;\.]|\s*$)", RegexOptions.CultureInvariant)]
    private static partial Regex Confront();

    [GeneratedRegex(@"(\d{1,3}(?:\.\d{3})*,\d+|\d+(?:,\d+)?)\s*m", RegexOptions.CultureInvariant)]
    private static partial Regex Meters();

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Lê o texto da matrícula: "área de 630,00 m" e "FRENTE NORTE com [...] 13,05 m" (frentes/fundo/laterais).</summary>
    public static UrbanDeedMeasures Parse(string text)
    {
        var measures = new UrbanDeedMeasures();
        var m = AreaRx().Match(text);
        // An area that is missing or fails to parse stays null and produces no area row in
        // Compare.
        if (m.Success) measures.Area = Number(m.Groups[1].Value);
        measures.Front = DirectionMeters(text, Labels.DeedFront);
        measures.Back = DirectionMeters(text, Labels.DeedBack);
        measures.Right = DirectionMeters(text, Labels.DeedRight);
        measures.Left = DirectionMeters(text, Labels.DeedLeft);

        // confrontantes citados na matrícula, em ordem, para casar com os do memorial
        measures.Neighbors = Confront().Matches(text).Select(x => x.Groups[1].Value.Trim()).ToList();
        return measures;
    }

    /// <summary>Linhas de confronto entre a matrícula e o memorial (mais o aviso por diferença acima do limite).</summary>
    public static IReadOnlyList<UrbanCompareRow> Compare(UrbanProperty data, JalteTia.Assistant.Engineering.Reurb.ReurbMemorialData memorial)
    {
        var deed = data.Deed;
        // Without a parsed deed there is nothing to compare, so no rows and no warning.
        if (deed is null) return Array.Empty<UrbanCompareRow>();
        double warnAt = data.AreaWarnPercent;
        var rows = new List<UrbanCompareRow>();

        if (deed.Area is { } area) rows.Add(MakeRow(Labels.DeedArea, area, memorial.Area, warnAt, isArea: true));
        AddLength(rows, Labels.DeedFront, deed.Front, HeadingDistance(memorial, "N"), warnAt);
        AddLength(rows, Labels.DeedBack, deed.Back, HeadingDistance(memorial, "S"), warnAt);
        AddLength(rows, Labels.DeedRight, deed.Right, HeadingDistance(memorial, "E"), warnAt);
        AddLength(rows, Labels.DeedLeft, deed.Left, HeadingDistance(memorial, "W"), warnAt);

        // confrontantes da matrícula em ordem, cada rumo do memorial usado uma única vez
        var used = new HashSet<int>();
        for (int i = 0; i < deed.Neighbors.Count; i++)
        {
            string norm = Norm(deed.Neighbors[i]);
            // Neighbours are matched in deed order and each course is consumed once, so an earlier
            // loose containment match can take a course a later neighbour fits better. Either side
            // may contain the other, the memorial side also tried with its clause stripped.
            int idx = Enumerable.Range(0, memorial.Courses.Count).Where(k => !used.Contains(k)).FirstOrDefault(k =>
                Norm(memorial.Courses[k].Neighbor).Contains(norm, StringComparison.OrdinalIgnoreCase)
                || norm.Contains(Norm(Strip(memorial.Courses[k].Neighbor)), StringComparison.OrdinalIgnoreCase), -1);
            string mem = idx >= 0 ? Strip(memorial.Courses[idx].Neighbor) : Labels.Missing;
            if (idx >= 0) used.Add(idx);
            rows.Add(new(Labels.DeedNeighbor + (i + 1), deed.Neighbors[i], mem,
                idx >= 0 ? Labels.DeedMatch : Labels.DeedMismatch, idx < 0));
        }
        return rows;
    }

    /// <summary>Há confrontante em destaque (não casado com o memorial).</summary>
    public static bool Warns(IReadOnlyList<UrbanCompareRow> rows)
        => rows.Any(r => r.Warn && r.Label.StartsWith(Labels.DeedNeighbor, StringComparison.Ordinal));

    /// <summary>Aviso da diferença relativa acima do percentual configurado.</summary>
    public static string Warning(UrbanProperty data) => Labels.DeedWarn
        + data.AreaWarnPercent.ToString("0.##", Br) + Labels.DeedWarnEnd;

    /// <summary>Linhas do confronto como células de texto (Rótulo, Matrícula, Memorial, Diferença).</summary>
    public static List<IReadOnlyList<string>> Cells(IReadOnlyList<UrbanCompareRow> rows)
        => rows.Select(r => (IReadOnlyList<string>)new[] { r.Label, r.Deed, r.Measured, r.Difference }).ToList();

    private static void AddLength(List<UrbanCompareRow> rows, string label, double? deed, double? memorial, double warnAt)
    { if (deed is { } d && memorial is { } mm) rows.Add(MakeRow(label, d, mm, warnAt, false)); }

    private static UrbanCompareRow MakeRow(string label, double deed, double measured, double warnAt, bool isArea)
    {
        double diff = measured - deed;
        // A zero deed value gives 0 % rather than dividing by zero, so such a row never warns.
        double pct = Math.Abs(deed) < 1e-9 ? 0 : Math.Abs(diff) / Math.Abs(deed) * 100.0;
        // The 1e-9 slack keeps a difference exactly at the configured percentage from warning
        // through rounding, e.g. deed 100, measured 105, limit 5 gives no warning.
        bool warn = pct > warnAt + 1e-9;
        string gainLoss = isArea ? Labels.Gain : Labels.Longer;
        return new(label, ReurbMemorial.Meters(deed), ReurbMemorial.Meters(measured),
            $"{ReurbMemorial.Meters(diff)}{gainLoss}{ReurbMemorial.Meters(pct)}{Labels.Percent}", warn);
    }

    private static double? HeadingDistance(ReurbMemorialData m, string side)
    {
        // Only the first course with the given side letter is compared; later courses on the same
        // side are ignored, and no match yields null so AddLength skips the row.
        var c = m.Courses.FirstOrDefault(k => string.Equals(k.Side, side, StringComparison.OrdinalIgnoreCase));
        return c?.Distance;
    }

    /// <summary>Metros da distância "Fica confrontando pela FRENTE/FUNDOS/DIREITA/ESQUERDA ..." — a primeira nos
    /// 40 caracteres a partir do rótulo ou, na falta dela, a última que vem até 32 caracteres antes dele.</summary>
    private static double? DirectionMeters(string text, string label)
    {
        int at = text.IndexOf(label, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;
        // Searches forwards first because the length follows the side label in the documented
        // form; the first number within the 40 characters from the label wins, and only if none
        // is found is the last number within 32 characters before the label taken.
        string after = text.Substring(at, Math.Min(40, text.Length - at));
        var first = Meters().Match(after);
        if (first.Success) return Number(first.Groups[1].Value);
        int from = Math.Max(0, at - 32);
        string before = text[from..at];
        var allBefore = Meters().Matches(before);
        return allBefore.Count > 0 ? Number(allBefore[^1].Groups[1].Value) : null;
    }

    /// <summary>Convenção pt-BR: ponto milhar, vírgula decimal.</summary>
    private static double? Number(string raw)
    {
        var s = raw.Trim();
        // A comma marks the pt-BR form, so dots are thousands separators and are dropped:
        // "1.234,56" becomes 1234.56. Without a comma the dot is read as decimal, so "1.234"
        // parses as 1.234.
        if (s.Contains(',')) s = s.Replace(".", string.Empty).Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, Inv, out var v) ? v : null;
    }

    private static string Norm(string s) => s.Trim().TrimEnd('.').ToLower(Br);

    /// <summary>Corta o nome do confrontante no marcador de cláusula e devolve o trecho anterior a ele.</summary>
    private static string Strip(string neighbor)
    {
        int cut = neighbor.IndexOf(Labels.DeedStripCut, StringComparison.Ordinal);
        // A marker at position 0 is ignored so the name is never reduced to an empty string.
        return cut > 0 ? neighbor[..cut] : neighbor;
    }
}

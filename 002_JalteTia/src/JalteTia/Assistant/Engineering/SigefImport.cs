using JalteTia.Core.Entities;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering;

/// <summary>What an import run changed in a drawing.</summary>
public sealed record SigefImportResult(int Fields, int Cells,
    IReadOnlyList<string> Unmatched, IReadOnlyList<string> Moved,
    IReadOnlyList<string> Errors, int Perimeters)
{
    /// <summary>
    /// Labels with no match in the drawing, which were not imported. Defaulted to empty.
    /// </summary>
    public IReadOnlyList<string> UnmatchedSheets { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Data ignored because it does not fit the title block. Defaulted to empty.
    /// </summary>
    public IReadOnlyList<string> Extra { get; init; } = Array.Empty<string>();

    /// <summary>Drawn layers from a parsed export; null when nothing was drawn.</summary>
    public SigefDrawn? Drawn { get; init; }

    /// <summary>Total things added or changed: stamped fields and cells plus drawn glebas.</summary>
    public int Changed => Fields + Cells + (Drawn?.Glebas.Count ?? 0);

    /// <summary>A short human/agent-readable description.</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            // Changed counts glebas only from Drawn, so a null Drawn adds zero.
            if (Drawn is { } drawn)
            {
                // The drawn summary leads the list so point and gleba counts come first; it is
                // absent when nothing was drawn.
                parts.Add($"Lancado {drawn.Points} pontos em {drawn.Glebas.Count} gleba(s), "
                    + $"{drawn.Confrontantes} confrontante(s) mapeado(s)");
                if (drawn.Review.Count > 0)
                    parts.Add("para corrigir pela mao (nao e a poligonal oficial): " + Sample(drawn.Review));
                parts.AddRange(drawn.Notes);
            }
            // The field and cell count is always reported, even when both are zero.
            parts.Add($"{Fields} campo(s) e {Cells} celula(s) preenchidos");
            if (Unmatched.Count > 0)
                parts.Add($"{Unmatched.Count} celula(s) sem lugar reservado na arte — adicione-as como "
                    + "bloco(s) NOVO (numero entre parenteses) e "
                    + "rode a importacao de novo (nao repita as que ja constam como preenchidas; a "
                    + "camada nao salva no PDF, confira com o usuario antes de entregar): " + Sample(Unmatched));
            if (Moved.Count > 0)
                parts.Add("celula(s) posicionada(s) junto ao rotulo: " + Sample(Moved) + "");
            // Extra is listed in full rather than through Sample, so a long list is not shortened.
            if (Extra.Count > 0)
                parts.Add($"Dados ignorados (nao cabem no carimbo): {string.Join(" · ", Extra)}");
            if (UnmatchedSheets.Count > 0)
                parts.Add($"Sem correspondencia na arte (nao importados): {Sample(UnmatchedSheets)}");
            // Parts are separated by " · " and the whole ends with a single period, so added parts
            // should not end with their own.
            return string.Join(" · ", parts) + ".";
        }
    }

    /// <summary>
    /// Joins at most the first 8 names, then appends the remainder as a count; with 11 names this
    /// gives eight names followed by " +3".
    /// </summary>
    internal static string Sample(IReadOnlyList<string> names)
    {
        var shown = string.Join(", ", names.Take(8));
        return shown + (names.Count > 8 ? $" +{names.Count - 8}" : "");
    }
}

/// <summary>
/// The drawn part of a SIGEF import: the parsed perimeters drawn as polylines, with the point
/// and confrontante counts, the per-parcel review notes and other notes.
/// </summary>
public sealed record SigefDrawn(IReadOnlyDictionary<SigefPerimeter, Polyline> Glebas,
    int Points, int Confrontantes, IReadOnlyList<string> Review, IReadOnlyList<string> Notes);

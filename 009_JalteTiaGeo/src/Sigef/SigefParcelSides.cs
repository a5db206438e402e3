using App.Parsing;
using Localization;
using JalteTia.Geo.Points;

namespace JalteTia.Geo.Sigef;

/// <summary>Agrupação dos lados de confrontação de uma parcela SIGEF.</summary>
/// <param name="From">Código do vértice onde o lado começa.</param>
/// <param name="To">Código do vértice onde o lado termina.</param>
/// <param name="Confrontante">Descrição do confrontante.</param>
/// <param name="Sides">Número de lados geométricos do contorno com este confrontante.</param>
public sealed record SigefStretch(string From, string To, string Confrontante, int Sides);

/// <summary>Conversão das descrições dos vértices: o código do tipo de limite separado do confrontante.</summary>
public static class SigefParcelSides
{
    /// <summary>Parte um valor de vértice do SIGEF no código do tipo de limite e no confrontante.</summary>
    public static (string code, string confrontante) Split(string description)
    {
        // A null description is treated as empty, so it yields an empty code and an empty
        // confrontante.
        string d = (description ?? string.Empty).Trim();
        int sep = d.IndexOf('|', StringComparison.Ordinal);
        // Only the first '|' separates the two parts, so later bars stay in the confrontante.
        // Without a bar, the whole text is the code and the confrontante is empty. For example, "X
        // | Y" gives ("X", "Y").
        return sep < 0 ? (d, string.Empty) : (d[..sep].Trim(), d[(sep + 1)..].Trim());
    }

    /// <summary>Nome do tipo de limite a partir do código; o próprio código se não for reconhecido.</summary>
    public static string LimitName(string code)
    {
        string c = (code ?? string.Empty).Trim();
        return SigefCatalog.Limit(c)?.Name ?? c;
    }

    /// <summary>Texto do tipo de limite com código e nome; o próprio código se não for reconhecido.</summary>
    public static string LimitText(string code)
    {
        string c = (code ?? string.Empty).Trim();
        BoundaryLimit? limit = SigefCatalog.Limit(c);
        return limit == null ? c : $"{limit.Code} - {limit.Name}{StringTable.GetString77()}";
    }

    /// <summary>Lados de confrontação do contorno de uma parcela SIGEF.</summary>
    public static IReadOnlyList<SigefStretch> Stretches(SigefParcel parcel)
        => Stretches(parcel.Vertices);

    /// <summary>Lados de confrontação de um anel de vértices (agrupa os vértices consecutivos de mesmo confrontante).</summary>
    public static IReadOnlyList<SigefStretch> Stretches(IReadOnlyList<SigefParcelVertex> ring)
    {
        // An empty ring produces no groups and an empty result, so the modulo by n below is never
        // reached with n = 0.
        int n = ring.Count;
        // Agrupamento dos vértices consecutivos com o mesmo confrontante
        var groups = new List<(int First, int Vertices, string Confrontante)>();
        for (int i = 0; i < n; i++)
        {
            string c = ring[i].Confrontante.Trim();
            // Names are compared after normalization, but the group keeps the trimmed text of its
            // first vertex.
            if (groups.Count > 0 && Same(groups[^1].Confrontante, c))
                groups[^1] = (groups[^1].First, groups[^1].Vertices + 1, groups[^1].Confrontante);
            else
                groups.Add((i, 1, c));
        }
        // O anel é circular: o primeiro grupo e o último podem ser do mesmo confrontante e se fundem
        if (groups.Count > 1 && Same(groups[0].Confrontante, groups[^1].Confrontante))
        {
            // The merged group starts at the last group's first vertex and wraps around. For
            // example, A A B B A A with n = 6 gives (4, 4, A), which runs from vertex 4 to (4 + 4)
            // % 6 = 2.
            groups[0] = (groups[^1].First, groups[0].Vertices + groups[^1].Vertices, groups[0].Confrontante);
            groups.RemoveAt(groups.Count - 1);
        }
        var result = new List<SigefStretch>();
        // Groups with an empty confrontante are dropped. Each vertex starts one side, so Sides
        // equals the vertex count. If the whole ring has one confrontante, To is the same vertex
        // as From.
        result.AddRange(groups.Where(static g => g.Confrontante.Length > 0).Select(g => new SigefStretch(
            ring[g.First].Code, ring[(g.First + g.Vertices) % n].Code, g.Confrontante, g.Vertices)));
        return [.. result];
    }

    private static bool Same(string a, string b)
        => string.Equals(ValueParsing.Normalizar(a), ValueParsing.Normalizar(b), StringComparison.Ordinal);
}

using System.Globalization;
using System.Text.RegularExpressions;
using JalteTia.Core.Geometry;

namespace JalteTia.Geo.Points;

/// <summary>
/// Catalogo dos codigos SIGEF/INCRA: metodos de posicionamento,
/// limites e a convencao de IDs dos vertices (V vertice, M monumento,
/// P ponto virtual).
/// </summary>
public static partial class SigefCatalog
{
    public const string DefaultMethod = "PG6";

    public const int DefaultPadding = 4;

    /// <summary>
    /// Metodos de posicionamento reconhecidos.
    /// </summary>
    public static IReadOnlyList<PositioningMethod> Methods => MethodTable;

    /// <summary>
    /// Limites (confrontantes) reconhecidos.
    /// </summary>
    public static IReadOnlyList<BoundaryLimit> Limits => LimitTable;

    /// <summary>
    /// Metodo de posicionamento do <paramref name="code"/>; cai no
    /// PG6 quando o codigo e desconhecido.
    /// </summary>
    public static PositioningMethod Method(string code)
    {
        // Matching ignores case and surrounding whitespace, so " pg2 " finds PG2; a null code
        // matches nothing and falls through to PG6.
        PositioningMethod? hit = Methods.FirstOrDefault(m => string.Equals(m.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));
        // First throws when no entry has code PG6, so MethodTable must always keep PG6.
        return hit ?? Methods.First(m => m.Code == "PG6");
    }

    /// <summary>
    /// Codigo do metodo de posicionamento de um ponto: o valor da
    /// primeira chave de <see cref="MethodKeys"/> nos metadados que
    /// identifica um metodo do catalogo, ou senao o 1º token conhecido
    /// da descricao; null quando nao identifica um metodo do catalogo.
    /// </summary>
    public static string? MethodFrom(SurveyPoint point)
    {
        // Keys are tried in MethodKeys order. A key whose value is not a catalog code is skipped,
        // and the search moves on to the next key.
        foreach (string key in MethodKeys)
        {
            if (point.Metadata.TryGetValue(key.ToUpperInvariant(), out string? raw) && FindMethodCode(raw) is { } code)
            {
                return code;
            }
        }

        // In the fallback the description is split on spaces and tabs, and the first token that is
        // a catalog code wins, so "marco pg2 rio" gives "PG2". The result is null when no token
        // matches.
        return point.Description
            .Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(FindMethodCode)
            .FirstOrDefault(static c => c is not null);
    }

    /// <summary>
    /// Limite do <paramref name="code"/>; null quando nao esta no
    /// catalogo.
    /// </summary>
    public static BoundaryLimit? Limit(string code)
        => Limits.FirstOrDefault(l => string.Equals(l.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Tipo de um vertice pelo seu ID: o codigo georreferenciado
    /// (<c>SG-12345-M-0001</c>) ou o antigo <c>SG-12345#M0001</c>;
    /// sem marcador do tipo, <see cref="SigefVertexType.Unknown"/>.
    /// </summary>
    public static SigefVertexType Classify(string? id)
    {
        SigefVertexCode? code = ParseCode(id);
        if (code is not null)
        {
            return code.Type;
        }

        // The older form only needs '#' followed by a type letter and a digit anywhere in the id.
        // CLV is listed before CL so the longer code is tried first.
        Match legacy = Regex.Match((id ?? string.Empty).Trim(), "#(?<type>CLV|CL|M|V|P)\\d", RegexOptions.IgnoreCase);
        return legacy.Success ? ParseType(legacy.Groups["type"].Value) : SigefVertexType.Unknown;
    }

    /// <summary>
    /// Decompoe um codigo georreferenciado (credencial, tipo, numero,
    /// digitos e separador), como <c>SG-12345-M-0001</c>. Null quando o
    /// nome nao segue o formato.
    /// </summary>
    public static SigefVertexCode? ParseCode(string? name)
    {
        // Leading zeros are consumed by 0*, so "SG-12345-M-0001" gives number 1 and Digits 1.
        // NumberStyles.None rejects signs, and a number too large for int makes the whole parse
        // return null.
        Match m = Regex.Match((name ?? string.Empty).Trim(), @"^(?<rt>SG-\d+)(?<sep>[-#*])(?<type>CLV|CL|M|V|P)[-_]?0*(?<num>\d+)$");
        if (!m.Success || !int.TryParse(m.Groups["num"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int number))
        {
            return null;
        }

        string rtSeparator = m.Groups["sep"].Length > 0 || m.Groups["sep2"].Length > 0 ? "-" : string.Empty;
        return new SigefVertexCode(
            m.Groups["rt"].Value.ToUpperInvariant(),
            ParseType(m.Groups["type"].Value),
            number,
            m.Groups["num"].Length,
            rtSeparator);
    }

    /// <summary>
    /// Tipo sugerido por um nome que traz a sigla de um tipo sem seguir
    /// o formato de <see cref="ParseCode"/>. Null quando o nome ja e um
    /// codigo georreferenciado ou quando nao traz sigla.
    /// </summary>
    public static SigefVertexType? SuggestType(string? name)
    {
        if (ParseCode(name) is not null)
        {
            return null;
        }

        Match m = Regex.Match((name ?? string.Empty).Trim(), @"SG-\d+\s*[-#*]\s*(?<type>CLV|CL|M|V)[-_]?\d");
        return m.Success ? ParseType(m.Groups["type"].Value) : null;
    }

    /// <summary>
    /// Se um texto parece ser um codigo de credencial como
    /// <c>SG-12345</c> ou <c>RT-1234</c>.
    /// </summary>
    public static bool IsCredential(string? code)
        => Regex.IsMatch((code ?? string.Empty).Trim(), "^[A-Z]{1,3}-\\d+$");

    /// <summary>
    /// Sigla dos tipos: V vertice, M monumento, P ponto virtual.
    /// </summary>
    public static string Code(SigefVertexType type)
        => type switch
        {
            SigefVertexType.Point => "V",
            SigefVertexType.Monument => "M",
            SigefVertexType.Virtual => "P",
            _ => "??"
        };

    /// <summary>
    /// Tipo da sigla: <c>V</c> (vertice), <c>M</c> (monumento) e
    /// <c>P</c> (ponto virtual). Sigla desconhecida devolve
    /// <see cref="SigefVertexType.Unknown"/>.
    /// </summary>
    public static SigefVertexType ParseType(string? code)
        => (code ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "V" => SigefVertexType.Point,
            "M" => SigefVertexType.Monument,
            "P" => SigefVertexType.Virtual,
            _ => SigefVertexType.Unknown
        };

    /// <summary>
    /// Numeracao inicial por tipo de vertice: monumentos <c>1000</c>,
    /// vertices comuns <c>2000</c>, virtuais <c>3000</c>.
    /// </summary>
    public static IReadOnlyDictionary<SigefVertexType, int> PresetStarts => PresetStartTable;

    /// <summary>
    /// Identificador de um vertice — <c>{credencial}{sep}{tipo}{sep}####</c>
    /// (tipo <c>V</c>/<c>M</c>/<c>P</c>). Sem credencial da
    /// <c>{tipo}-####</c>, como <c>V-0001</c>.
    /// </summary>
    public static string ComposeId(string? credential, SigefVertexType type, int number, int padding = DefaultPadding, string separator = "-")
    {
        // A padding below 1 counts as 1. Longer numbers are never cut, so 1049 with padding 2
        // stays "1049", and 7 with padding 4 becomes "0007".
        string digits = number.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, padding), '0');
        string cred = (credential ?? string.Empty).Trim();
        // Without a credential, the separator argument is ignored and "-" is always used.
        return cred.Length == 0
            ? Code(type) + "-" + digits
            : cred + separator + Code(type) + separator + digits;
    }

    /// <summary>
    /// Decompoe um identificador: o codigo georreferenciado
    /// (<see cref="ParseCode"/>) ou o curto (<c>M-1049</c>, <c>M1049</c>).
    /// Null quando o id nao segue um dos formatos.
    /// </summary>
    public static (string Credential, SigefVertexType Type, int Number, int Width)? ParseId(string? id)
    {
        SigefVertexCode? code = ParseCode(id);
        if (code is not null)
        {
            return (code.Credential, code.Type, code.Number, code.Digits);
        }

        // The short form ignores case and allows an optional '-' or '_' between the type and the
        // number, so "M1049", "m-1049" and "M_0012" all parse.
        Match m = Regex.Match((id ?? string.Empty).Trim(), "^(?<type>CLV|CL|M|V|P)[-_]?0*(?<num>\\d+)$", RegexOptions.IgnoreCase);
        if (!m.Success || !int.TryParse(m.Groups["num"].Value, CultureInfo.InvariantCulture, out int number))
        {
            return null;
        }

        // Any type code other than M or P, including CL and CLV, is treated as an ordinary Point.
        SigefVertexType type = m.Groups["type"].Value.ToUpperInvariant() switch
        {
            "M" => SigefVertexType.Monument,
            "P" => SigefVertexType.Virtual,
            _ => SigefVertexType.Point
        };

        return (m.Groups["rt"].Value, type, number, m.Groups["num"].Length);
    }

    /// <summary>
    /// Ordem dos vertices da poligonal: forca o sentido horario
    /// (inverte quando a area com sinal e positiva) e rotaciona ate o
    /// vertice mais ao norte (maior Y, em empate o mais a oeste).
    /// Devolve os indices de origem na nova ordem.
    /// </summary>
    public static List<int> Order(IReadOnlyList<Vector3d> positions)
    {
        int n = positions.Count;
        // Work is done on indices into positions; the points themselves are never reordered.
        var order = Enumerable.Range(0, n).ToList();
        if (n <= 1)
        {
            return order;
        }

        if (n == 2)
        {
            // With two points, the northern one comes first. If the Y values differ by no more
            // than 1e-9, the one with the smaller or equal X comes first, so identical points keep
            // their order.
            if (positions[0].Y > positions[1].Y + 1e-9
                || (Math.Abs(positions[0].Y - positions[1].Y) <= 1e-9 && positions[0].X <= positions[1].X))
            {
                return order;
            }

            return new() { 1, 0 };
        }

        // This shoelace sum is twice the signed area, and a positive value means counterclockwise
        // when Y points north. For example, (0,0), (1,0), (0,1) gives 1.
        double signed = 0;
        for (int i = 0; i < n; i++)
        {
            Vector3d a = positions[i];
            Vector3d b = positions[(i + 1) % n];
            signed += a.X * b.Y - b.X * a.Y;
        }

        if (signed > 0)
        {
            // Reversing keeps the ring closed and only flips its direction. A zero sum, such as
            // for collinear points, leaves the input direction as it is.
            order.Reverse();
        }

        // north is an index into order, not into positions.
        int north = 0;
        for (int i = 1; i < n; i++)
        {
            Vector3d v = positions[order[i]];
            Vector3d s = positions[order[north]];
            // Y is compared with a tolerance of 1e-9, and a tie goes to the smaller X. On an exact
            // X tie, the earlier candidate stays.
            if (v.Y > s.Y + 1e-9 || (Math.Abs(v.Y - s.Y) <= 1e-9 && v.X < s.X))
            {
                north = i;
            }
        }

        var result = new List<int>();
        // The rotation keeps the cyclic sequence. For example, order [3,2,1,0] with north 2
        // becomes [1,0,3,2].
        result.AddRange(order.Skip(north));
        result.AddRange(order.Take(north));
        return result;
    }

    internal static string? FindMethodCode(string? c)
        => Methods.FirstOrDefault(m => string.Equals(m.Code, c?.Trim(), StringComparison.OrdinalIgnoreCase))?.Code;

    /// <summary>
    /// Method and DefaultMethod depend on the entry PG6 being present here.
    /// </summary>
    private static readonly IReadOnlyList<PositioningMethod> MethodTable =
    [
        new PositioningMethod("PG1", "POSICIONAMENTO GLOBAL COM CORREÇÃO PÓS-PROCESSADA EM FASE"),
        new PositioningMethod("PG2", "POSICIONAMENTO GLOBAL COM CORREÇÃO DIFERENCIAL EM TEMPO REAL CINEMÁTICA (RTK)"),
        new PositioningMethod("PG3", "POSICIONAMENTO GLOBAL COM CORREÇÃO DIFERENCIAL EM TEMPO REAL DE REDE NTRIP (VRS)"),
        new PositioningMethod("PG4", "POSICIONAMENTO GLOBAL COM PRECISÃO ABSOLUTA NO PPP PÓS-PROCESSO"),
        new PositioningMethod("PG5", "POSICIONAMENTO GLOBAL COM PRECISÃO ABSOLUTA EM TEMPO REAL PPP UP IBGE"),
        new PositioningMethod("PG6", "POSICIONAMENTO GLOBAL COM VANT (Veículo Aéreo Não Tripulado) RTK PRECISÃO SUB-METRO"),
        new PositioningMethod("PG7", "POSICIONAMENTO GLOBAL COM VANT (Veículo Aéreo Não Tripulado) COM PPK PRECISÃO SUB-METRO"),
        new PositioningMethod("PG8", "POSICIONAMENTO GLOBAL COM GALILEO RTK SUB-METRO"),
        new PositioningMethod("PG9", "POSICIONAMENTO GLOBAL COM GALILEO PPK SUB-METRO"),
        new PositioningMethod("PG10", "POSICIONAMENTO GLOBAL COM GALILEO EM TEMPO REAL DIFERENCIAL DE CÓDIGO (DGNSS)"),
        new PositioningMethod("PG11", "POSICIONAMENTO GLOBAL COM GLONASS RTK SUB-METRO"),
        new PositioningMethod("PG12", "POSICIONAMENTO GLOBAL COM GLONASS PPK SUB-METRO"),
        new PositioningMethod("PG13", "POSICIONAMENTO GLOBAL COM GLONASS EM TEMPO REAL DIFERENCIAL DE CÓDIGO (DGNSS)"),
        new PositioningMethod("PG14", "POSICIONAMENTO GLOBAL COM GPS RTK SUB-METRO"),
        new PositioningMethod("PG15", "POSICIONAMENTO GLOBAL COM GPS PPK SUB-METRO"),
        new PositioningMethod("PG16", "POSICIONAMENTO GLOBAL COM GPS EM TEMPO REAL DIFERENCIAL DE CÓDIGO (DGNSS)"),
        new PositioningMethod("PG17", "POSICIONAMENTO GLOBAL COM GPS/GLONASS RTK SUB-METRO"),
        new PositioningMethod("PG18", "POSICIONAMENTO GLOBAL COM GPS/GLONASS PPK SUB-METRO"),
        new PositioningMethod("PG19", "POSICIONAMENTO GLOBAL COM GPS/GLONASS EM TEMPO REAL DIFERENCIAL DE CÓDIGO (DGNSS)"),
        new PositioningMethod("PG20", "POSICIONAMENTO GLOBAL COM GPS EM TEMPO REAL DIFERENCIAL DE FASE"),
        new PositioningMethod("PG21", "POSICIONAMENTO GLOBAL COM GLONASS EM TEMPO REAL DIFERENCIAL DE FASE"),
        new PositioningMethod("PG22", "POSICIONAMENTO GLOBAL COM GPS/GLONASS EM TEMPO REAL DIFERENCIAL DE FASE"),
        new PositioningMethod("PG23", "POSICIONAMENTO GLOBAL COM GPS EM PÓS-PROCESSAMENTO DIFERENCIAL DE FASE"),
        new PositioningMethod("PG24", "POSICIONAMENTO GLOBAL COM GLONASS EM PÓS-PROCESSAMENTO DIFERENCIAL DE FASE")
    ];

    private static readonly IReadOnlyList<BoundaryLimit> LimitTable =
    [
        new BoundaryLimit("9999", "LIMITE NÃO INFORMADO", true),
        new BoundaryLimit("9998", "LIMITE ARTIFICIAL", true),
        new BoundaryLimit("0000", "SEM CONFRONTANTE CERTIFICADO", true),
        new BoundaryLimit("0001", "SEM CONFRONTANTE IDENTIFICADO", true),
        new BoundaryLimit("0002", "SEM CONFRONTANTE IDENTIFICADO DEVIDO AO FRACIONAMENTO", true),
        new BoundaryLimit("0003", "SEM CONFRONTANTE IDENTIFICADO FORA DOS LIMITES DA TRIANGULAÇÃO DO PROJETO", true),
        new BoundaryLimit("0004", "SEM CONFRONTANTE IDENTIFICADO COM SIGEF PROBLEMÁTICO", true),
        new BoundaryLimit("PNCT_POX4_1", "ESTRADA PAVIMENTADA", false),
        new BoundaryLimit("PNCT_POX4_2", "ESTRADA DE TERRA", false),
        new BoundaryLimit("PNCT_POX4_3", "FEIÇÃO FÍSICA GEORREFERENCIADA", false),
        new BoundaryLimit("PNCT_POX4_4", "FEIÇÃO FÍSICA NÃO GEORREFERENCIADA", false),
        new BoundaryLimit("PNCT_POX4_5", "FEIÇÃO FÍSICA PRIMÁRIA", false),
        new BoundaryLimit("PNCT_POX4_6", "OUTRA FEIÇÃO FÍSICA", false),
    ];

    /// <summary>
    /// The array order sets the priority MethodFrom uses when several keys are present.
    /// </summary>
    public static readonly string[] MethodKeys = ["method_code", "method", "metodo", "metodo_code"];
    /// <summary>
    /// SigefVertexType.Unknown has no entry, so indexing PresetStarts with it throws
    /// KeyNotFoundException.
    /// </summary>
    private static readonly IReadOnlyDictionary<SigefVertexType, int> PresetStartTable = new Dictionary<SigefVertexType, int>
    {
        [SigefVertexType.Monument] = 1000,
        [SigefVertexType.Point] = 2000,
        [SigefVertexType.Virtual] = 3000
    };
}

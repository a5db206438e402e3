using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Os dados gravados numa área complementar (lote de via, praça, área verde...).</summary>
public sealed class ReurbAreaData
{
    public string Kind { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>Tipo de logradouro (<see cref="ReurbStreetKinds.All"/>) quando a área é via.</summary>
    public string? StreetKind { get; set; }

    public string? Code { get; set; }
    public string? District { get; set; }

    /// <summary>Largura informada da via, em metros.</summary>
    public double? Width { get; set; }

    /// <summary>Largura da pista de rolamento, em metros.</summary>
    public double? Roadway { get; set; }

    /// <summary>A área é a interseção de duas vias.</summary>
    public bool? Crossing { get; set; }

    /// <summary>Como a área foi desenhada (<see cref="ReurbLists.StreetDrawings"/>).</summary>
    public string? Drawing { get; set; }

    /// <summary>Nome do trecho, quando a via tem mais de um.</summary>
    public string? SegmentName { get; set; }

    /// <summary>A área foi gerada a partir dos eixos, e não desenhada pelo técnico.</summary>
    public bool Generated => Drawing == StringTable.GeneratedDrawing();

    public ReurbAreaData Clone() => (ReurbAreaData)MemberwiseClone();
}

/// <summary>Os dados gravados num eixo de via.</summary>
public sealed class ReurbAxisData
{
    public string Name { get; set; } = string.Empty;
    public string? StreetKind { get; set; }
    public string? Code { get; set; }
    public string? District { get; set; }
    public double? Roadway { get; set; }

    /// <summary>O nome ainda é provisório (dado pelo sistema, não pelo técnico).</summary>
    public bool Provisional { get; set; }

    /// <summary>O eixo foi achado automaticamente.</summary>
    public bool Auto { get; set; }

    public ReurbAxisData Clone() => (ReurbAxisData)MemberwiseClone();
}

/// <summary>Os dados gravados no polígono de um cruzamento: as duas vias e a que fica com ele.</summary>
public sealed record ReurbCrossingData
{
    /// <summary>Chave (<see cref="ReurbStreets.Key(ReurbArea)"/>) da primeira via.</summary>
    public string A { get; set; } = string.Empty;

    /// <summary>Chave da segunda via.</summary>
    public string B { get; set; } = string.Empty;

    /// <summary>Chave da via dona do cruzamento.</summary>
    public string Owner { get; set; } = string.Empty;

    /// <summary>O dono foi conferido pelo técnico.</summary>
    public bool Manual { get; set; }

    /// <summary>Por que o dono foi escolhido.</summary>
    public string Reason { get; set; } = string.Empty;
}

/// <summary>Uma via do mapa viário: os trechos de mesmo nome, agrupados.</summary>
public sealed record ReurbVia(string Key, string Name, string Kind, double Width, bool WidthMeasured, string Code,
    IReadOnlyList<ReurbArea> Segments, double Area)
{
    public string KindLabel => ReurbLists.Label(ReurbStreetKinds.All, Kind);
}

/// <summary>Um cruzamento do mapa viário.</summary>
/// <param name="Own">O cruzamento tem parcela própria registrada (área marcada como interseção).</param>
public sealed record ReurbCrossing(Polyline Polyline, ReurbCrossingData Data, string NameA, string NameB, string OwnerName,
    bool Own, double Area, Vector3d At)
{
    /// <summary>O nome da via que não é a dona.</summary>
    public string OtherName => string.Equals(OwnerName, NameA, StringComparison.Ordinal) ? NameB : NameA;

    public string Title => ReurbStreets.CrossingTitle(OwnerName, OtherName);
}

/// <summary>Duas ruas sem nome que se encaram através de <paramref name="Name"/>: provavelmente a mesma rua.</summary>
public sealed record ReurbStreetSuggestion(ulong A, ulong B, string Name, Vector3d At)
{
    public string Text => Name.Length > 0 ? ReurbStreetKinds.WithArticle(Name) : string.Empty;
}

/// <summary>Os tipos de logradouro, com o artigo e a abreviatura de cada um.</summary>
public static class ReurbStreetKinds
{
    private static readonly (string Key, string Label, bool Feminine, string Short)[] Kinds =
    [
        ("rua", "Rua", true, "R."),
        ("avenida", "Avenida", true, "Av."),
        ("travessa", "Travessa", true, "Tv."),
        ("alameda", "Alameda", true, "Al."),
        ("viela", "Viela", true, "Vl."),
        ("estrada", "Estrada", true, "Estr."),
        ("rodovia", "Rodovia", true, "Rod."),
        ("praca", "Praça", true, "Pç."),
        ("passagem", "Passagem", true, "Psg."),
        ("servidao", "Servidão", true, "Serv."),
        ("beco", "Beco", false, "Bc."),
        ("largo", "Largo", false, "Lg."),
        ("caminho", "Caminho", false, "Cam."),
        ("acesso", "Acesso", false, "Ac."),
    ];

    public static IReadOnlyList<ReurbOption> All { get; } = Kinds.Select(k => new ReurbOption(k.Key, k.Label)).ToList();

    /// <summary>The kind the name starts with ("Av. Brasil" is an avenida); a rua when none.</summary>
    public static string Infer(string? name)
    {
        var first = ReurbLists.Fold(name).Split(' ', 2)[0].TrimEnd('.');
        foreach (var k in Kinds)
            if (first.Length > 0 && (first == k.Key || first == ReurbLists.Fold(k.Short).TrimEnd('.')))
                return k.Key;
        return Kinds[0].Key;
    }

    /// <summary>The kind stored on the area, or the one its name shows.</summary>
    public static string Of(ReurbAreaData data) =>
        data.StreetKind is { } kind && All.Any(o => o.Key == kind) ? kind : Infer(data.Name);

    /// <summary>"da Rua X" / "do Beco Y": the name after "de", with the article of its kind.</summary>
    public static string Of(string? name)
    {
        var text = (name ?? string.Empty).Trim();
        if (text.Length == 0) return string.Empty;
        return (Feminine(text) ? "da " : "do ") + text;
    }

    /// <summary>"a Rua X" / "o Beco Y".</summary>
    public static string WithArticle(string? name)
    {
        var text = (name ?? string.Empty).Trim();
        if (text.Length == 0) return string.Empty;
        return (Feminine(text) ? "a " : "o ") + text;
    }

    /// <summary>The name with its kind abbreviated ("Avenida Brasil" → "Av. Brasil").</summary>
    public static string Short(string name)
    {
        var text = name.Trim();
        var parts = text.Split(' ', 2);
        foreach (var k in Kinds)
            if (parts.Length == 2 && ReurbLists.Fold(parts[0]) == k.Key)
                return k.Short + " " + parts[1];
        return text;
    }

    /// <summary>
    /// Rank of each kind for choosing who keeps a crossing (lower wins): the nucleus' own order
    /// (keys separated by commas, semicolons or spaces) first, then the list order.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Ranks(string? order)
    {
        var ranks = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var word in (order ?? string.Empty).Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            var key = Find(word);
            if (key is not null && !ranks.ContainsKey(key)) ranks[key] = ranks.Count;
        }
        foreach (var k in Kinds)
            if (!ranks.ContainsKey(k.Key)) ranks[k.Key] = ranks.Count;
        return ranks;
    }

    private static string? Find(string word)
    {
        var folded = ReurbLists.Fold(word);
        foreach (var k in Kinds)
            if (folded == k.Key || folded == ReurbLists.Fold(k.Label)) return k.Key;
        return null;
    }

    private static bool Feminine(string name)
    {
        var key = Infer(name);
        var first = ReurbLists.Fold(name).Split(' ', 2)[0].TrimEnd('.');
        var named = Kinds.Any(k => first == k.Key || first == ReurbLists.Fold(k.Short).TrimEnd('.'));
        // A name without a kind word is taken as a rua.
        return !named || Kinds.First(k => k.Key == key).Feminine;
    }
}

/*
 * Describes the neighbours (confrontantes) of each side of a REURB perimeter as JSON-mapped
 * classes, with Portuguese property names pinned by JsonPropertyName so stored files keep their
 * keys. A ReurbConfrontant holds a free-text Kind plus kind-specific fields. Display prefers the
 * edited Phrase and otherwise asks ReurbConfrontantPhrases.Of to build a sentence from those
 * fields. Each confrontant may carry a ReurbNotice tracking its notification status. ReurbSideLink
 * ties a perimeter side to a neighbour through the neighbour's stable key.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Confrontante de um lado do perímetro. Quando não há frase editada, a frase
/// exibida é a sugerida pelo tipo.
/// </summary>
public sealed class ReurbConfrontant
{
    /// <summary>
    /// Kind is a plain string, so values outside these constants are accepted and fall to the
    /// default (lot-style) phrase in ReurbConfrontantPhrases.Of.
    /// </summary>
    public const string KindLot = "lote";
    public const string KindStreet = "via";
    public const string KindArea = "area";
    public const string KindOutside = "fora";
    public const string KindCorridor = "faixa";
    public const string KindWater = "agua";
    public const string KindRemaining = "remanescente";

    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit GUID without dashes ("N" format), unless
    /// deserialization overwrites it.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonPropertyName("tipo")] public string Kind { get; set; } = KindLot;
    [JsonPropertyName("nome")] public string Name { get; set; } = string.Empty;

    /// <summary>Frase oficial editada — prevalece sobre a sugestão do tipo.</summary>
    [JsonPropertyName("frase")] public string Phrase { get; set; } = string.Empty;

    [JsonPropertyName("matricula")] public string Registration { get; set; } = string.Empty;
    [JsonPropertyName("cartorio")] public string Office { get; set; } = string.Empty;

    [JsonPropertyName("cns")] public string Cns { get; set; } = string.Empty;
    [JsonPropertyName("codigo")] public string PropertyCode { get; set; } = string.Empty;
    [JsonPropertyName("endereco")] public string Address { get; set; } = string.Empty;
    [JsonPropertyName("obs")] public string Note { get; set; } = string.Empty;

    /// <summary>Chave estável do vizinho no mapa.</summary>
    [JsonPropertyName("lote")] public string LotKey { get; set; } = string.Empty;

    [JsonPropertyName("area_tipo")] public string AreaKind { get; set; } = string.Empty;

    /// <summary>Nome da área, usado na frase do tipo área.</summary>
    [JsonPropertyName("area_nome")] public string AreaName { get; set; } = string.Empty;

    /// <summary>Órgão responsável; entra na frase da faixa de domínio.</summary>
    [JsonPropertyName("orgao")] public string Agency { get; set; } = string.Empty;

    /// <summary>Nome do curso d'água.</summary>
    [JsonPropertyName("curso")] public string WaterName { get; set; } = string.Empty;

    [JsonPropertyName("margem")] public string Bank { get; set; } = string.Empty;

    [JsonPropertyName("origem")] public string Source { get; set; } = string.Empty;

    [JsonPropertyName("privado")] public string? Sealed { get; set; }

    [JsonPropertyName("notificacao")] public ReurbNotice? Notice { get; set; }

    /// <summary>
    /// Copies by writing this instance with ReurbJson and parsing the text into a new object. Only
    /// serialized members carry over, and the null-forgiving operator assumes the parse never
    /// returns null.
    /// </summary>
    public ReurbConfrontant Clone() => ReurbJson.Parse<ReurbConfrontant>(ReurbJson.Write(this))!;

    /// <summary>
    /// Phrase is trimmed before the test, so a whitespace-only edited phrase still falls back to
    /// the kind's suggested phrase.
    /// </summary>
    public string Display() =>
        Phrase.Trim().Length > 0 ? Phrase.Trim() : ReurbConfrontantPhrases.Of(this);

    /// <summary>
    /// Value/label pairs for choosing a kind, listed in a display order that differs from the order
    /// of the constants above.
    /// </summary>
    public static IReadOnlyList<ReurbOption> Kinds { get; } = new[]
    {
        new ReurbOption(KindLot, "lote vizinho"),
        new ReurbOption(KindCorridor, "faixa de domínio"),
        new ReurbOption(KindWater, "curso d'água / margem"),
        new ReurbOption(KindRemaining, "área remanescente"),
        new ReurbOption(KindStreet, "via / rua"),
        new ReurbOption(KindOutside, "fora do perímetro (campo)"),
        new ReurbOption(KindArea, "área pública / equipamento"),
    };
}

/// <summary>Titular do confrontante: nome, documento e contato.</summary>
public sealed class ReurbOwnerPrivate
{
    [JsonPropertyName("nome")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("documento")] public string Document { get; set; } = string.Empty;
    [JsonPropertyName("pj")] public bool Company { get; set; }

    /// <summary>Contato do titular.</summary>
    [JsonPropertyName("contato")] public string Contact { get; set; } = string.Empty;
}

/// <summary>Notificação ligada ao confrontante.</summary>
public sealed class ReurbNotice
{
    public const string Pending = "a_notificar";
    public const string Sent = "notificado";
    public const string Agreed = "anuiu";
    public const string Opposed = "impugnou";
    public const string Expired = "prazo_vencido";

    /// <summary>
    /// New notices start as Pending, and Status is a free string whose expected values are the five
    /// constants and the Statuses list.
    /// </summary>
    [JsonPropertyName("situacao")] public string Status { get; set; } = Pending;

    /// <summary>
    /// Kept as raw text, and no date format is checked here.
    /// </summary>
    [JsonPropertyName("data")] public string Date { get; set; } = string.Empty;

    /// <summary>registrada | ar | simples.</summary>
    [JsonPropertyName("forma")] public string Form { get; set; } = string.Empty;

    /// <summary>Caminho do comprovante.</summary>
    [JsonPropertyName("comprovante")] public string ProofPath { get; set; } = string.Empty;

    [JsonPropertyName("obs")] public string Note { get; set; } = string.Empty;

    public static IReadOnlyList<ReurbOption> Statuses { get; } = new[]
    {
        new ReurbOption(Pending, "a notificar"),
        new ReurbOption(Sent, "notificado"),
        new ReurbOption(Agreed, "anuiu"),
        new ReurbOption(Opposed, "impugnou"),
        new ReurbOption(Expired, "prazo vencido"),
    };

    /// <summary>
    /// Its keys are the values expected in Form, each paired with a display label.
    /// </summary>
    public static IReadOnlyList<ReurbOption> Forms { get; } = new[]
    {
        new ReurbOption("registrada", "registrada"),
        new ReurbOption("ar", "A.R."),
        new ReurbOption("simples", "cópia simples"),
    };
}

/// <summary>Frases sugeridas do confrontante, por tipo.</summary>
public static class ReurbConfrontantPhrases
{
    public static string Of(ReurbConfrontant c)
    {
        // An empty or whitespace Name becomes the placeholder "(a identificar)". The corridor
        // branch compares against that exact text to decide whether to append the name.
        var nome = c.Name.Trim().Length > 0 ? c.Name.Trim() : "(a identificar)";
        return c.Kind switch
        {
            ReurbConfrontant.KindStreet or ReurbConfrontant.KindOutside => nome,
            ReurbConfrontant.KindArea => c.AreaName.Trim().Length > 0 ? c.AreaName.Trim() : nome,
            ReurbConfrontant.KindCorridor => "faixa de domínio" + (c.Agency.Trim().Length > 0 ? " — " + c.Agency.Trim() : string.Empty) + (nome != "(a identificar)" && !string.Equals(nome, c.Agency.Trim(), StringComparison.OrdinalIgnoreCase) ? " (" + nome + ")" : string.Empty),
            ReurbConfrontant.KindWater => "FEIXO / " + (c.WaterName.Trim().Length > 0 ? " — " + c.WaterName.Trim() : string.Empty) + (c.Bank.Trim().Length > 0 ? " (" + c.Bank.Trim() + ")" : string.Empty),
            ReurbConfrontant.KindRemaining => "área remanescente" + (c.Registration.Trim().Length > 0 ? " — matr. " + c.Registration.Trim() : string.Empty),
            _ => Multi(c, nome)
        };
    }
    /// <summary>
    /// Builds the lot phrase from the name plus optional registration and office. Example: Name
    /// "Lote 12", Registration "345", Office "1º RI" give "Lote 12 — matr. 345 — 1º RI". Without a
    /// registration only the name is returned, and the office alone never appears.
    /// </summary>
    private static string Multi(ReurbConfrontant c, string nome)
    {
        var partes = new List<string> { nome };
        if (c.Registration.Trim().Length > 0)
        {
            partes.Add("matr. " + c.Registration.Trim() + (c.Office.Trim().Length > 0 ? " — " + c.Office.Trim() : string.Empty));
        }
        return string.Join(" — ", partes);
    }

    /// <summary>
    /// Any ReurbSideStatus value not matched above, including values added to the enum later, gets
    /// the "herdado (.redur)" label.
    /// </summary>
    public static string StatusLabel(ReurbSideStatus s) => s switch
    {
        ReurbSideStatus.Confirmed => "confirmado",
        ReurbSideStatus.Edited => "editado",
        ReurbSideStatus.Missing => "a preencher",
        ReurbSideStatus.Suggested => "sugerido",
        _ => "herdado (.redur)"
    };
}

/// <summary>Ligação de um lado do perímetro ao confrontante.</summary>
public sealed class ReurbSideLink
{
    /// <summary>
    /// Mode is free text with no default value, and nothing here checks it.
    /// </summary>
    [JsonPropertyName("modo")] public string Mode { get; set; } = string.Empty;

    /// <summary>Chave estável do vizinho no mapa (<see cref="ReurbConfrontant.LotKey"/>).</summary>
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Free text carried with the link, serialized under "texto".
    /// </summary>
    [JsonPropertyName("texto")] public string Text { get; set; } = string.Empty;
}

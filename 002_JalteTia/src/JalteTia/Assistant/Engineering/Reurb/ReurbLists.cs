/*
 * Holds the fixed key/label option lists used by REURB land-regularization forms, plus constants
 * naming the keys that other code compares against. Label turns a stored key into display text,
 * Find turns free user text back into a key by comparing folded forms, and Fold does that folding.
 * RealRightText applies these rules to a lot's real-right field. Each list is built once by a
 * static initializer and exposed as IReadOnlyList.
 */
using System.Globalization;
using System.Text;
using Localization;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// One selectable choice: Key is the value stored and matched by lookups, Label is the text shown.
/// </summary>
public sealed record ReurbOption(string Key, string Label);

public static class ReurbLists
{
    // Modalidade da REURB (art. 13 da Lei 13.465/2017): S = interesse social (REURB-S), E = interesse
    // específico (REURB-E).
    public const string ModalitySocial = "S";
    public const string ModalitySpecific = "E";
    public const string ModalityMixed = "mista";

    public static IReadOnlyList<ReurbOption> Modalities { get; } =
    [
        new ReurbOption(ModalitySocial, "REURB social (S)"),
        new ReurbOption(ModalitySpecific, "REURB específica (E)"),
        new ReurbOption(StringTable.GetString11192(), StringTable.GetString11193())
    ];
    /// <summary>
    /// Offers only REURB-S and REURB-E for a single lot by reusing the first two entries of
    /// Modalities, so reordering Modalities changes this list as well.
    /// </summary>
    public static IReadOnlyList<ReurbOption> LotModalities { get; } = [Modalities[0], Modalities[1]];

    // Natureza da titularidade: o empreendedor é proprietário (legitimação fundiária) ou só possuidor
    // (legitimação da posse).
    public const string RightLand = "legitimacao_fundiaria";
    public const string RightPossession = "legitimacao_posse";
    public const string RightOther = "outro";

    public static IReadOnlyList<ReurbOption> Legitimates { get; } =
    [
        new ReurbOption(RightLand, "proprietário (legitimação fundiária)"),
        new ReurbOption(RightPossession, "possuidor (legitimação da posse)"),
        new ReurbOption(StringTable.GetString40(), "Outro"),
        new ReurbOption("usufrutuario", "usufrutuário (legitimação fundiária)"),
        new ReurbOption("superficiario", "superficiário (legitimação fundiária)")
    ];
    public const string UseResidential = "residencial";
    public const string UseVacant = "vago";
    public static IReadOnlyList<ReurbOption> Uses { get; } =
    [
        new ReurbOption(UseResidential, "regularização fundiária de interesse social (residencial, classe M3)"),
        new ReurbOption("misto", "regularização fundiária de interesse social (misto residencial e comercial, classe M3)"),
        new ReurbOption("comercial", "regularização fundiária de interesse social (comercial, classe M3)"),
        new ReurbOption("instituicional", "regularização fundiária de interesse social (parcela com bens ou próprio nacionais, classe M3)"),
        new ReurbOption(UseVacant, "vago")
    ];

    public const string AreaStreet = "via";

    /// <summary>Name prefix of a found street that has no name (followed by its number).</summary>
    public const string DefaultPrefix = "Rua ";
    /// <summary>
    /// These keys are the same literals as DrawPolygons, DrawAxisWidth and DrawByLots declared
    /// below.
    /// </summary>
    public static IReadOnlyList<ReurbOption> StreetDrawings { get; } =
    [
        new ReurbOption("poligonos", "Área com tolerância"),
        new ReurbOption("eixo", "Eixo com largura"),
        new ReurbOption("lotes", "Da face dos lotes")
    ];
    public static IReadOnlyList<ReurbOption> AreaKinds { get; } =
    [
        new ReurbOption("doacao", "área dada à prefeitura (doação)"),
        new ReurbOption(AreaStreet, "área pública de trânsito, como via ou espaço livre"),
        new ReurbOption("servidao", "área de passagem (servidão)"),
        new ReurbOption("averbada", "área a ser averbada à margem da matrícula"),
        new ReurbOption("comum", "área comum"),
        new ReurbOption("nao_demarcada", "área não demarcada")
    ];
    public static IReadOnlyList<ReurbOption> RegistrationSources { get; } =
    [
        new ReurbOption("matricula", "matrícula"),
        new ReurbOption("transcricao", "transcrição"),
        new ReurbOption(StringTable.GetString11220(), "outro")
    ];

    public const string DrawPolygons = "poligonos";
    public const string DrawAxisWidth = "eixo";
    public const string DrawByLots = "lotes";

    public const string SourceDrawing = "desenho";
    public const string SourceMemorial = "memorial";
    public const string SourceShapefile = "shapefile";

    public const string SystemUtm = "utm";
    public const string SystemPtl = "ptl";
    public const string SystemOther = "outro";

    /// <summary>
    /// The ptl and outro keys share their literals with SystemPtl and SystemOther; SystemUtm has no
    /// entry, so Label(Systems, "utm") returns "utm" unchanged.
    /// </summary>
    public static IReadOnlyList<ReurbOption> Systems { get; } =
    [
        new ReurbOption("mc", "sistema municipal conforme o desenho, escala 1:500"),
        new ReurbOption("ptl", "Sistema Topográfico Local, escala 1:500"),
        new ReurbOption("outro", "sistema não municipal, com azimute da quadra")
    ];

    public static IReadOnlyList<ReurbOption> MaritalStatus { get; } =
    [
        new ReurbOption("solteiro(a)", "inteiro teor (solteiro(a))"),
        new ReurbOption("casado(a)", "inteiro teor (casado(a))"),
        new ReurbOption("divorciado(a)", "inteiro teor (divorciado(a))"),
        new ReurbOption("viúvo(a)", "inteiro teor (viúvo(a))"),
        new ReurbOption("em união estável", "inteiro teor (em união estável)"),
        new ReurbOption("empresa", "inteiro teor (empresa)")
    ];

    public static IReadOnlyList<ReurbOption> PropertyRegimes { get; } =
    [
        new ReurbOption("comunhão parcial de bens", "comunhão parcial de bens"),
        new ReurbOption("comunhão universal de bens", "comunhão universal de bens"),
        new ReurbOption("separação total de bens", "separação total de bens"),
        new ReurbOption("participação final nos aquestos", "participação final nos aquestos"),
        new ReurbOption("separação obrigatória de bens", "separação obrigatória de bens")
    ];

    public static IReadOnlyList<ReurbOption> EquipmentKinds { get; } =
    [
        new ReurbOption("rede pública de esgoto", "rede pública de esgoto"),
        new ReurbOption("fossa séptica", "fossa séptica"),
        new ReurbOption("não há", "não há"),
        new ReurbOption("outro", "outro"),
        new ReurbOption(StringTable.EquipmentKindKey5(), StringTable.GetString11243()),
        new ReurbOption(StringTable.GetString11244(), StringTable.GetString11245()),
        new ReurbOption(StringTable.EquipmentKindKey7(), StringTable.GetString11246()),
        new ReurbOption("não informado", "não informado")
    ];

    public const string FrontAutomatic = "automatica";
    public const string FrontSuggested = "sugerida";
    public const string FrontChosen = "escolhida";

    /// <summary>
    /// Keys equal FrontChosen, FrontSuggested and FrontAutomatic, ordered from most to least
    /// precise.
    /// </summary>
    public static IReadOnlyList<ReurbOption> FrontOrigins { get; } =
    [
        new ReurbOption("escolhida", "escolhida na prancha (mais preciso que o automático)"),
        new ReurbOption("sugerida", "sugerida por quem conhece o terreno"),
        new ReurbOption("automatica", "automática (sem conferência)")
    ];

    public static IReadOnlyList<ReurbOption> RealRights { get; } =
    [
        new ReurbOption("legitimação fundiária", "legitimação fundiária (apenas proprietário)"),
        new ReurbOption("usufruto", "usufruto"),
        new ReurbOption(RightOther, "Outro")
    ];

    /// <summary>
    /// Builds the display text for a lot's real right: typed free text for the "other" case,
    /// otherwise the label of the stored key, with an empty key defaulting to the first entry.
    /// </summary>
    public static string RealRightText(ReurbLotData data)
    {
        // This uses an exact ordinal comparison, unlike Label, so a stored "Outro" skips the
        // free-text branch and resolves through Label to "Outro".
        if (data.RealRight == RightOther)
        {
            var text = data.RealRightOther.Trim();
            // Whitespace-only free text counts as empty and falls back to the generic "Outro"
            // label.
            return text.Length > 0 ? text : Label(RealRights, RightOther);
        }
        // For example, an empty RealRight gives "legitimação fundiária (apenas proprietário)",
        // while a key not in RealRights comes back as the raw key.
        return Label(RealRights, data.RealRight.Length > 0 ? data.RealRight : RealRights[0].Key);
    }

    /// <summary>
    /// Matches keys with case-insensitive ordinal comparison and takes the first hit; with no hit
    /// it returns the key itself, and a null key becomes the empty string.
    /// </summary>
    public static string Label(IReadOnlyList<ReurbOption> list, string key) =>
        list.FirstOrDefault(o => string.Equals(o.Key, key, StringComparison.OrdinalIgnoreCase))?.Label ?? key ?? string.Empty;

    /// <summary>
    /// Returns the key of the first option whose folded key or label equals the folded input, whose
    /// folded label starts with it, or whose key matches once underscores become spaces; otherwise
    /// it returns null.
    /// </summary>
    public static string? Find(IReadOnlyList<ReurbOption> list, string text)
    {
        var folded = Fold(text);
        // Empty or blank input is rejected here because every label starts with the empty string
        // and would match the first option.
        if (folded.Length == 0) return null;
        // Order matters because the first option passing any test wins. For example,
        // Find(AreaKinds, "Área") folds to "area", which prefixes the doacao label, so it returns
        // "doacao". Find(Legitimates, "legitimacao posse") matches "legitimacao_posse" through the
        // underscore test.
        return list.FirstOrDefault(o => Fold(o.Key) == folded
            || Fold(o.Label) == folded
            || Fold(o.Label).StartsWith(folded, StringComparison.Ordinal)
            || Fold(o.Key).Replace('_', ' ') == folded)?.Key;
    }

    /// <summary>Folds text: lower-case, no accents, single spaces.</summary>
    public static string Fold(string? text)
    {
        // Decomposing to FormD splits an accented letter such as "ç" into "c" plus a combining
        // mark, so the loop can drop the mark.
        var normalized = (text ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            // Skipping non-spacing marks leaves the base letters, so "Legitimação" becomes
            // "legitimacao".
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            // Tabs and newlines become plain spaces so the split below can collapse them too.
            builder.Append(char.IsWhiteSpace(ch) ? ' ' : ch);
        }
        // Splitting with RemoveEmptyEntries and rejoining collapses runs of spaces, so "  Área
        // comum " folds to "area comum".
        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}

using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using JalteTia.Core.Entities;

namespace JalteTia.Rendering;

/// <summary>
/// Escala mínima a partir da qual as legendas do desenho se mostram: etiquetas GNSS, chamadas gravadas em
/// linhas e escalas gravadas por layer nos blocos inseridos.
/// </summary>
public static class LabelVisibility {
    /// <summary>Limiar de legibilidade, em pixels.</summary>
    public const double MinorLabelPixels = 6;

    private const string GnssPrefix = "UMB_GNSS_";

    private const string GnssMeasurePrefix = "UMB_GNSS_M";

    /// <summary>Gravação da <em>chamada</em> numa <see cref="Line"/>: a sua altura dá a escala mínima
    /// (<see cref="MinScale"/>).</summary>
    public const string LeaderRecordName = "UMB_GNSS_CHAMADA";

    /// <summary>Gravação das escalas por layer de um bloco inserido: entradas <c>layer=escala</c> separadas
    /// por <c>;</c>.</summary>
    public const string LayerScaleRecordName = "UMB_VISTA_ESCALA";

    /// <summary>
    /// Parsed maps are cached per record string instance and are dropped with it. An equal string
    /// held in a different instance is parsed again.
    /// </summary>
    private static readonly ConditionalWeakTable<string, Dictionary<string, double>> LayerScales = new();

    /// <summary>Atributo visível de um bloco inserido cujo nome tem o prefixo das etiquetas secundárias.</summary>
    public static bool IsMinorLabel(Entity leaf, Entity root)
        => leaf is AttributeReference { IsHidden: false }
            && root is Insert { Block.Name: { } a }
            && a.StartsWith(JalteTia.Core.Gx.k(), StringComparison.OrdinalIgnoreCase)
            && !a.Equals(JalteTia.Core.Gx.L(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Escala mínima da chamada gravada numa linha; 0 quando não há gravação.</summary>
    public static double LeaderMinScale(Entity leaf)
    {
        // Malformed JSON in the record, or a non-numeric value under the key, throws here instead
        // of falling through to 0.
        if (leaf is Line && leaf.GetAppData(JalteTia.Core.Gx.l()) is { } t
            && JsonNode.Parse(t) is JsonObject b && b[JalteTia.Core.Gx.M()] is { } r)
            return MinScale(r.GetValue<double>());
        return 0;
    }

    /// <summary>Escala gravada para o layer de <paramref name="leaf"/> no bloco <paramref name="root"/>, relativa
    /// a <paramref name="planScale"/>; 0 quando não há gravação ou a escala da planta não é positiva.</summary>
    public static double LayerMinScale(Entity leaf, Entity root, double planScale)
    {
        // A leaf that is the root itself is the insert, not a part of it, so no per-layer scale
        // applies.
        if (ReferenceEquals(leaf, root) || root is not Insert || root.GetAppData(JalteTia.Core.Gx.m()) is not { } t)
            return 0;
        var scales = LayerScales.GetValue(t, ParseLayerScales);
        // The negated test also rejects a NaN plan scale. The result is relative: a recorded 500
        // with a plan scale of 100 gives 5.
        if (!scales.TryGetValue(leaf.Layer.Name, out var v) || !(planScale > 0))
            return 0;
        return v / planScale;
    }

    private static Dictionary<string, double> ParseLayerScales(string record)
    {
        // Layer names match case-insensitively, like the lookup in LayerMinScale.
        var scales = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in record.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // A separator at position 0 means an empty layer name, and a missing '=' gives -1.
            // Both entries are skipped, as are values that do not parse. A repeated layer keeps
            // its last value.
            var separator = entry.IndexOf('=', StringComparison.Ordinal);
            if (separator > 0 && double.TryParse(entry[(separator + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var scale))
                scales[entry[..separator]] = scale;
        }
        return scales;
    }

    /// <summary>
    /// Zero, negative and NaN heights give 0. A height of 2 gives 6 / 2 = 3, rounded to six
    /// decimals.
    /// </summary>
    public static double MinScale(double worldHeight) => !(worldHeight > 0) ? 0 : Math.Round(MinorLabelPixels / worldHeight, 6);
}

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Localization;
using JalteTia.Core;

namespace JalteTia.Geo.Sigef;

/// <summary>Um par etiqueta/valor extraído da página do Sigef, com o seu grupo.</summary>
public sealed record SigefPagePair(string Label, string Value, int Group);

/// <summary>
/// Dados extraídos da página pública do imóvel no Sigef: os pares etiqueta/valor descritivos,
/// os links (texto e endereço) e a estrutura.
/// </summary>
public sealed record SigefPageData(
    IReadOnlyList<SigefPagePair> Pairs,
    IReadOnlyList<(string Text, string Href)> Links,
    string Structure)
{
    /// <summary>
    /// One shared instance is returned for every empty result.
    /// </summary>
    private static readonly SigefPageData _empty = new(Array.Empty<SigefPagePair>(), Array.Empty<(string, string)>(), string.Empty);

    /// <summary>Instância vazia.</summary>
    public static SigefPageData Empty => _empty;

    /// <summary>Etiquetas distintas encontradas, mascaradas e truncadas (deduplicadas sem diferenciar maiúsculas).</summary>
    public IReadOnlyList<string> Labels => [.. Pairs.Select(p => SigefPrivacy.MaskAll(p.Label)).Select(static l => l.Length <= 60 ? l : l.Substring(0, 60) + StringTable.GetString56()).Distinct(StringComparer.OrdinalIgnoreCase).ToList()];

    /// <summary>Extrai pares, links e estrutura de um JSON com <c>variableData</c>, <c>variableLinks</c> e <c>structure</c>.</summary>
    /// <remarks>
    /// Se a raiz do JSON for uma string, o seu conteúdo é interpretado novamente como JSON.
    /// Retorna <see cref="Empty"/> quando o JSON é vazio, inválido ou a raiz não é um objeto.
    /// </remarks>
    public static SigefPageData Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Empty;

        // Only JsonException is turned into Empty; other exceptions propagate.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A root that is itself a JSON string is unwrapped and parsed again, so doubly encoded
            // payloads still work; a blank inner string ends at the whitespace check and yields
            // Empty.
            if (root.ValueKind == JsonValueKind.String)
                return Parse(root.GetString());

            if (root.ValueKind != JsonValueKind.Object)
                return Empty;

            var pairs = new List<SigefPagePair>();
            if (root.TryGetProperty("variableData", out var varData) && varData.ValueKind == JsonValueKind.Array)
            {
                // Rows that are not arrays or have fewer than two elements are skipped silently.
                foreach (var row in varData.EnumerateArray().Where(static r => r.ValueKind == JsonValueKind.Array && r.GetArrayLength() >= 2))
                {
                    var label = ReadString(row[0]).Trim();
                    // Only the value is masked here; labels stay raw in Pairs and are masked when
                    // read through Labels.
                    var value = SigefPrivacy.MaskAll(ReadString(row[1])).Trim();
                    // Group falls back to 0 when the third element is missing, not a number, or
                    // outside the Int32 range.
                    var group = row.GetArrayLength() > 2 && row[2].ValueKind == JsonValueKind.Number && row[2].TryGetInt32(out var g) ? g : 0;
                    // Rows whose label or value is blank after trimming are dropped, but links are
                    // kept even when empty.
                    if (label.Length > 0 && value.Length > 0)
                        pairs.Add(new SigefPagePair(label, value, group));
                }
            }

            var links = new List<(string, string)>();
            if (root.TryGetProperty("variableLinks", out var varLinks) && varLinks.ValueKind == JsonValueKind.Array)
                links.AddRange(varLinks.EnumerateArray()
                    .Where(static l => l.ValueKind == JsonValueKind.Array && l.GetArrayLength() >= 2)
                    .Select(static l => (ReadString(l[0]), ReadString(l[1]))));

            // A structure property that is not a string yields an empty text.
            return new SigefPageData(pairs, links, root.TryGetProperty("structure", out var st) ? ReadString(st) : string.Empty);
        }
        catch (JsonException)
        {
            return Empty;
        }
    }

    /// <summary>
    /// Non-string elements, including numbers and null, read as an empty string rather than
    /// failing.
    /// </summary>
    internal static string ReadString(JsonElement element)
        => element.ValueKind == JsonValueKind.String ? element.GetString() ?? string.Empty : string.Empty;
}

/*
 * Builds the property rows shown for an entity whose attached import record has the contour role
 * or the theme role; any other entity gets an empty list. A theme record gets a fixed header
 * followed by name, status, area, perimeter and source fields. A contour record gets a header
 * built from its label, then one row per attribute group, the informed and measured areas with
 * their deviation, a vertex count, one area row per feature, a status and the source file. Every
 * row passes through the local Row helper, and Str and Num read the typed JSON values.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia.Input;
using Avalonia.Media;
using JalteTia.Core.Model;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Areas;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.IO;
using JalteTia.Core.Model.Editing;
using JalteTia.Rendering;
using JalteTia.Rendering.Gpu;

namespace JalteTia.App.ViewModels;

/// <summary>
/// Monta as linhas que o Propriedades mostra para os polígonos importados do CAR
/// (<see cref="AreaImport"/>): um polígono comum fica como está, sem linha nenhuma —
/// só o que veio da importação tem um bloco próprio.
/// </summary>
public static class AreaLayerRows
{
    public const string ThemeHeader = "Tema do CAR";

    /// <summary>The record's key that names its role (<see cref="AreaImport.ContourRole"/>, <see cref="AreaImport.ThemeRole"/>...), as <see cref="AreaImport"/> writes it.</summary>
    const string KindKey = "recordKind";

    /// <summary>O título do bloco de um tema importado, seguido do nome da camada.</summary>
    public static string HeaderFor(string layer) => nh.NhThemeHeaderPrefix + layer;

    /// <summary>As linhas, ou uma lista vazia quando a entidade não é área importada.</summary>
    public static IReadOnlyList<PropertyRow> For(Entity e)
    {
        var record = AreaImport.RecordOf(e);
        var kind = (string?)record?[KindKey];
        // RecordOf may yield null, so kind is read with the null-conditional operator before this
        // guard. A record with any other role is treated like a plain polygon and gets no rows.
        if (record is null || (kind != AreaImport.ContourRole && kind != AreaImport.ThemeRole))
            return Array.Empty<PropertyRow>();
        var rows = new List<PropertyRow>();
        if (kind == AreaImport.ThemeRole)
        {
            rows.Add(PropertyRow.Header(nh.NhThRlHeader));
            Row(nh.NhAreaLabelName, Str(nh.NhNome, record));
            Row(nh.NhThSituacao, Str(nh.NhIndicativoSituacao, record));
            Row(nh.NhThExploracaoEconomica, Str(nh.NhExploracaoEconomica, record));
            Row(nh.NhDataAtualizacao, Num(nh.NhArea, record) is { } a1 ? Km(a1) : null);
            Row(nh.NhThPerimetro, Num(nh.NhPerimetro, record) is { } p1 ? Km(p1) : null);
            Row(nh.NhAreaLabelArea, Num(nh.NhAreaTotal, record) is { } t1 ? Km(t1) : null);
            Row(nh.NhAreaLabelFile, Str(nh.NhFonte, record));
            return rows;
        }

        // A missing label still produces a header, built from an empty suffix.
        rows.Add(PropertyRow.Header(HeaderFor(Str(nh.NhRotulo, record) ?? string.Empty)));
        // Each attribute is labelled by its first key, then the second key, then an empty string.
        // An attribute without a category is dropped by Row.
        if (record[nh.NhIndicids] is JsonArray attributes)
            foreach (var g in attributes.OfType<JsonObject>())
                Row((string?)g[nh.NhRotulo] ?? (string?)g[nh.NhIndicid] ?? string.Empty, (string?)g[nh.NhCategoria]);
        Row(nh.NhMatricula, Str(nh.NhRotulo, record));
        var informed = Num(nh.NhAreaInformada, record);
        var area = Num(nh.NhArea, record);
        Row(nh.NhNumeroProcesso, informed is { } ai ? ai.ToString(nh.NhN2, Inv) + nh.NhAreaHectareSuffix : nh.NhAreaNotInformed);
        // The deviation is |(measured − informed) / informed × 100|. For example, 10.5 measured
        // against 10 informed gives 5.00. It is only computed when the informed area is above
        // zero, which avoids dividing by zero. A result below 0.0005 shows the no-deviation text
        // instead.
        Row(nh.NhNumeroAmbiental, area is { } a2
            ? a2.ToString(nh.NhN2, Inv) + nh.NhAreaHectareSuffix
              + (informed is { } ai2 && ai2 > 0
                  ? (Math.Abs((a2 - ai2) / ai2 * 100.0) < 0.0005
                      ? nh.NhAreaDeviationNone
                      : nh.NhMacicoPrefix + Math.Abs((a2 - ai2) / ai2 * 100.0).ToString(nh.NhF2, Inv) + nh.NhHideBadgeSuffix)
                  : string.Empty)
            : null);
        Row(nh.NhAreaLabelArea, Num(nh.NhAreaTotal, record) is { } t2 ? t2.ToString(nh.NhN2, Inv) + nh.NhAreaHectareSuffix : null);
        // The vertex count appears only when it is stored as an integer greater than 1.
        if (record[nh.NhVertices] is JsonValue v3 && v3.TryGetValue<int>(out var vertices) && vertices > 1)
            Row(nh.NhAreaLabelVertices, vertices.ToString(Inv));
        if (record[nh.NhFeatures] is JsonArray feats)
            foreach (var f in feats.OfType<JsonObject>())
                Row((string?)f[nh.NhRotulo] ?? string.Empty, (f[nh.NhArea] as JsonValue) is { } fa && fa.TryGetValue<double>(out var fah) ? Km(fah) : null);
        var situacao = Str(nh.NhSituacao, record);
        // A missing status, or a status other than the two known values, maps to the unknown text.
        Row(nh.NhAreaLabelStatus, situacao switch { nh.NhAtivo => nh.NhAreaStatusActive, nh.NhPendente => nh.NhAreaStatusPending, _ => nh.NhAreaStatusUnknown });
        Row(nh.NhAreaLabelGeometricError, Str(nh.NhErroGeometrico, record));
        Row(nh.NhAreaLabelFile, Str(nh.NhFonte, record));
        return rows;

        // Adiciona uma linha com a legenda ao lado (ignora valores vazios).
        void Row(string label, string? value)
        {
            // Null or whitespace values add no row, so absent fields simply vanish from the list.
            if (!string.IsNullOrWhiteSpace(value)) rows.Add(new PropertyRow(label, value.Trim(), false, null));
        }
    }

    /// <summary>
    /// All numbers are formatted with this one fixed culture, so the text does not follow the
    /// user's current culture.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.GetCultureInfo(nh.NhLangKey);

    static string? Str(string key, JsonObject record)
    {
        // A value of any JSON type other than string yields null here rather than being converted.
        var jv = record[key] as JsonValue;
        return jv is not null && jv.TryGetValue<string>(out var s) ? s : null;
    }
    static double? Num(string key, JsonObject record)
    {
        var jv = record[key] as JsonValue;
        // Likewise, a number stored as a JSON string yields null.
        return jv is not null && jv.TryGetValue<double>(out var d) ? d : null;
    }

    /// <summary>Formata uma área em hectares.</summary>
    internal static string Km(double hectare) =>
        hectare.ToString(nh.NhN2, Inv) + nh.NhAreaHectareSuffix;
}

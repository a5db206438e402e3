/*
 * Builds the area-theme catalog from a JSON root and looks themes up by id. FromJson reads the
 * areaThemes object and turns each entry of its themes array into an AreaTheme with its types. It
 * also reads the service URI, workspace, code field and feature cap. ReadStringProperty supplies
 * every string and gives empty text when a property is missing or is not a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace JalteTia.Geo.Areas;

public sealed record AreaThemeService(
    Uri Service,
    string Workspace,
    string CodeField,
    int MaxFeatures,
    IReadOnlyList<AreaTheme> Themes)
{
    /// <summary>
    /// The id is trimmed and matched ignoring case, and no match gives null.
    /// </summary>
    public AreaTheme? Find(string id)
        => Themes.FirstOrDefault(th => string.Equals(th.Id, id?.Trim(), System.StringComparison.OrdinalIgnoreCase));

    internal static AreaThemeService? FromJson(JsonElement root)
    {
        // A missing or non-object areaThemes section returns null. Past this point, a missing
        // themes or types property makes GetProperty throw.
        if (!root.TryGetProperty("areaThemes", out var catalog) || catalog.ValueKind != JsonValueKind.Object) return null;
        var themes = new List<AreaTheme>();
        foreach (var t in catalog.GetProperty("themes").EnumerateArray())
        {
            // An empty short falls back to the name, and a missing or non-numeric fillOpacity
            // gives 0.30, the same as the record default.
            themes.Add(new AreaTheme
            {
                Id = ReadStringProperty(t, "id"),
                Name = ReadStringProperty(t, "name"),
                Short = ReadStringProperty(t, "short") is { Length: > 0 } s ? s : ReadStringProperty(t, "name"),
                Description = ReadStringProperty(t, "description"),
                Color = ReadStringProperty(t, "color"),
                FillOpacity = t.TryGetProperty("fillOpacity", out var o) && o.ValueKind == JsonValueKind.Number
                    ? o.GetDouble() : 0.30,
                DrawingLayer = ReadStringProperty(t, "drawingLayer"),
                Types = [.. t.GetProperty("types").EnumerateArray()
                    .Select(y => new AreaThemeType(ReadStringProperty(y, "typeName"), ReadStringProperty(y, "name"))).ToList()]
            });
        }

        // The feature cap defaults to 500. An empty or relative service string makes the Uri
        // constructor throw.
        return new AreaThemeService(
            Service: new Uri(ReadStringProperty(catalog, "service")),
            Workspace: ReadStringProperty(catalog, "workspace"),
            CodeField: ReadStringProperty(catalog, "codeField"),
            MaxFeatures: catalog.TryGetProperty("maxFeatures", out var m) && m.ValueKind == JsonValueKind.Number ? m.GetInt32() : 500,
            Themes: themes);
    }

    internal static string ReadStringProperty(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;
}

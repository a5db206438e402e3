/*
 * Turns the JSON record attached to an entity into a read-only property list for a SIGEF parcel.
 * Only records whose kind is parcel or rural produce rows: a header, then one label and value row
 * for each field that holds non-blank text. Any other entity gets an empty list, which lets
 * SheetElementRows.For move on to its next builder.
 */
using System.Text.Json.Nodes;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Core.Entities;

namespace JalteTia.App.ViewModels;

/// <summary>
/// The read-only Propriedades table for a SIGEF parcel imported by Importar parcela do SIGEF. The
/// parcel's metadata is kept on the attached record and rendered from that JSON.
/// </summary>
public static class SigefParcelRows
{
    public const string Header = "Parcela do SIGEF";

    public static IReadOnlyList<PropertyRow> For(Entity e)
    {
        JsonObject? record = SigefParcelImport.RecordOf(e);
        string? kind = (string?)record?[SigefParcelImport.KeyKind];
        // A missing record or any other kind returns an empty array instead of a header alone.
        if (record is null || kind is not (SigefParcelImport.KindParcel or SigefParcelImport.KindRural))
            return Array.Empty<PropertyRow>();

        var rows = new List<PropertyRow> { PropertyRow.Header(Translate.Get("sigef.header")) };
        // Blank or whitespace values add no row, and kept values are trimmed.
        void Text(string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                rows.Add(new PropertyRow(label, value.Trim(), false));
        }

        // Only a JSON string yields text, so a missing key or a number stored under a text key
        // drops that row.
        string? Get(string key) => (record[key] as JsonValue)?.TryGetValue<string>(out string? value) == true ? value : null;
        Text(Translate.Get("sigef.parcel"), Get(SigefParcelImport.KeyId));
        Text(Translate.Get("sigef.sheet"), Get(SigefParcelImport.KeySheet));
        Text(Translate.Get("sigef.owner"), Get(SigefParcelImport.KeyOwner));
        Text(Translate.Get("sigef.project"), Get(SigefParcelImport.KeyProject));
        Text(Translate.Get("sigef.module"), Get(SigefParcelImport.KeyModule));
        Text(Translate.Get("sigef.perimeter"), Get(SigefParcelImport.KeyPerimeter));
        Text(Translate.Get("sigef.longnamination"), Get(SigefParcelImport.KeyMapToken));
        // Area uses four decimals in pt-BR, so 12.5 becomes "12,5000 ha".
        Text(Translate.Get("sigef.area"), record[SigefParcelImport.KeyAreaHa] is JsonValue area && area.TryGetValue<double>(out double hectares)
            ? hectares.ToString("N4", SigefCulture) + " ha"
            : null);
        Text(Translate.Get("sigef.shortnamination"), Get(SigefParcelImport.KeyShortMap));
        Text(Translate.Get("sigef.depassporto"), Get(SigefParcelImport.KeySourceMap));
        Text(Translate.Get("sigef.texta"), Get(SigefParcelImport.KeyLabelA));
        // The integer scale is formatted with a pattern taken from the translations rather than a
        // fixed one.
        Text(Translate.Get("sigef.ecscale"), record[SigefParcelImport.KeyScale] is JsonValue scale && scale.TryGetValue<int>(out int exponent)
            ? exponent.ToString(Translate.Get("sigef.ec.format"), SigefCulture)
            : null);
        // The vertex row appears only for a non-empty array and uses the singular or plural word
        // from the translations.
        Text(Translate.Get("sigef.vertices"), record[SigefParcelImport.KeyVertices] is JsonArray vertices && vertices.Count > 0
            ? SigefParcelImport.Count(vertices.Count, Translate.Get("sigef.vertex.s"), Translate.Get("sigef.vertex.p"))
            : null);
        // The layer label comes from the record kind rather than from a stored field.
        Text(Translate.Get("mark.layer"), kind == SigefParcelImport.KindRural
            ? Translate.Get("sigef.layer.rural")
            : Translate.Get("sigef.layer"));
        Text(Translate.Get("mark.xdata"), Get("sigef.xdata"));
        return rows;
    }

    private static readonly System.Globalization.CultureInfo SigefCulture =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}

/*
 * Builds the property-panel rows for the current selection by trying single-entity builders in a
 * fixed order and taking the first that yields rows. If none applies, a selection made only of
 * analytic table inserts that share one table id gets a header, read-only gleba and model rows,
 * and editable style rows. Each edit callback trims and parses the typed text, checks its range,
 * and writes a changed copy of the model through GeoAnalyticTable.SetOwn on the first selected
 * table. Without an editor session the style rows carry no callback.
 */
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Entities;
using JalteTia.Editor;
using static JalteTia.App.Dialogs.AnalyticTableWindow;

namespace JalteTia.App.ViewModels;

/// <summary>
/// Rows for the "Elemento da folha" section when a sheet element is selected: layer colour /
/// transparency for an area or annotation layer, and the block values (with a combo for scale) for
/// a frame / scale / legend / north block.
/// </summary>
public static class SheetElementRows
{
    /// <summary>Sheet block, area layer, SIGEF parcel or surface rows for a single selection; otherwise
    /// the editable rows of the selected analytic tables, empty when the selection holds none.</summary>
    public static IEnumerable<PropertyRow> For(IReadOnlyList<Entity> selection, EditorSession? session)
    {
        // Order decides which rows win when an entity matches more than one builder, and sheet
        // blocks are only tried when a session exists.
        if (selection.Count == 1 && session is not null
            && SheetBlockRows.For(selection[0], session) is { Count: > 0 } block)
            return block;
        if (selection.Count == 1 && AreaLayerRows.For(selection[0]) is { Count: > 0 } layer)
            return layer;
        if (selection.Count == 1 && SigefParcelRows.For(selection[0]) is { Count: > 0 } sigef)
            return sigef;
        // The surface case is chosen by IsSurface rather than by a row count, so surface rows are
        // returned even when that builder yields none.
        if (selection.Count == 1 && TerrainSurfaces.IsSurface(selection[0]))
            return SurfaceRows.For(selection, session);
        return Rows(selection, session);
    }

    private static IEnumerable<PropertyRow> Rows(IReadOnlyList<Entity> selection, EditorSession? session)
    {
        // An empty selection, or any entity that is not an Insert or does not read as an analytic
        // table, yields no rows.
        if (selection.Count == 0
            || selection.Any(e => e is not Insert || GeoAnalyticTable.Read(e) is null))
            yield break;
        var tables = selection.Cast<Insert>().ToList();
        var first = GeoAnalyticTable.Read(tables[0])!;
        // Tables with different ids give no rows, so every edit applies to one shared table
        // definition.
        if (tables.Any(a => GeoAnalyticTable.Read(a)!.Id != first.Id))
            yield break;

        var model = first.Model;
        yield return PropertyRow.Header(Translate.Get("mark.header"));
        yield return new PropertyRow(Translate.Get("prop.gleba"), first.Gleba, false);
        yield return new PropertyRow(Translate.Get("table.model"),
            first.Custom ? model.Name + Translate.Get("table.custom.suffix") : model.Name,
            false);

        // The callback returns null when the edit succeeds or changes nothing, and the error text
        // when parsing fails; otherwise it returns what SetOwn returns. Writes always go to
        // tables[0].
        Func<string, string?>? Change(Func<string, GeoTableModel?> change)
            => session is null ? null : value =>
            {
                var next = change(value.Trim());
                if (next is null)
                    return Translate.Get("app.analytictable.errfield");
                // An unchanged model is not written, which avoids an edit with no effect.
                return next.Same(model) ? null
                    : GeoAnalyticTable.SetOwn(session, tables[0], next, Translate.Get("mark.edit"));
            };

        yield return new PropertyRow(Translate.Get("table.zebra"),
            ZebraNames[(int)model.ZebraStyle], false,
            Change(value => ZebraParse(value) is { } zebra ? model with { ZebraStyle = zebra } : null));
        yield return new PropertyRow(Translate.Get("table.zebracolor"),
            model.ZebraColor.ToString(System.Globalization.CultureInfo.InvariantCulture), false,
            Change(value => ColorParse(value) is { } color ? model with { ZebraColor = color } : null));
        yield return new PropertyRow(Translate.Get("table.zebratransparency"),
            model.ZebraTransparency.ToString(System.Globalization.CultureInfo.InvariantCulture), false,
            Change(value => int.TryParse(value.TrimEnd('%'), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int pct)
                && pct is >= 0 and <= 90 ? model with { ZebraTransparency = pct } : null));
        yield return new PropertyRow(Translate.Get("table.textheight"),
            model.TextHeight.ToString("0.##", Culture), false,
            Change(value => ParseNumber(value, 0.5, 10) is { } height ? model with { TextHeight = height } : null));
        yield return new PropertyRow(Translate.Get("table.headerheight"),
            model.HeaderHeight.ToString("0.##", Culture), false,
            Change(value => ParseNumber(value, 0.5, 10) is { } header ? model with { HeaderHeight = header } : null));
        yield return new PropertyRow(Translate.Get("table.titleheight"),
            model.TitleHeight.ToString("0.##", Culture), false,
            Change(value => ParseNumber(value, 0.5, 15) is { } title ? model with { TitleHeight = title } : null));
    }

    private static GeoTableZebra? ZebraParse(string value)
    {
        // A case-insensitive match in ZebraNames is cast straight to the enum, so its position in
        // that array gives the value.
        int index = Array.FindIndex(ZebraNames, n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            return (GeoTableZebra)index;
        return value.ToLowerInvariant() switch
        {
            "none" or "$0$none" => GeoTableZebra.None,
            "off" or "$1$off" => GeoTableZebra.Lines,
            "solid" => GeoTableZebra.Solid,
            _ => null,
        };
    }

    /// <summary>
    /// Two keywords map to fixed codes 9 and 8; anything else must be an integer from 1 to 255, so
    /// 0 or 256 returns null.
    /// </summary>
    private static int? ColorParse(string value)
        => value.ToLowerInvariant() switch
        {
            "byblock" => 9,
            "byentity" or "$1$byentity" => 8,
            _ => int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int color)
                && color is >= 1 and <= 255 ? color : null,
        };

    /// <summary>
    /// Commas become dots before the invariant parse, so "2,5" gives 2.5; both bounds are
    /// inclusive.
    /// </summary>
    private static double? ParseNumber(string value, double min, double max)
        => double.TryParse(value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number)
            && number >= min && number <= max ? number : null;

    private static readonly System.Globalization.CultureInfo Culture =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}

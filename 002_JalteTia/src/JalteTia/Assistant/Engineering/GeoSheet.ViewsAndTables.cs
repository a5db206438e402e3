/*
 * Keeps a sheet's main viewport and the project scale in step, and places analytic tables on sheet
 * layouts. SetViewLocked, CenterView and FitView each open a named transaction, change the main
 * viewport against the first page's layout block, and commit. Follow runs after a transaction and
 * pushes a changed sheet-viewport scale back into the chosen scale. CollectManualPositions finds
 * tables, blocks and details whose positions differ from each page record, and PlaceTables keeps
 * those positions inside the frame while writing planned positions back into the records.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Layout "GeoSheets": la vista del viewport principal de la hoja ↔ escala y posición en las propiedades.
/// </summary>
public static partial class GeoSheet
{
    /// <summary>
    /// Scale denominators come from 1000 × meters-per-paper-unit / viewport scale; with paper units
    /// of 0.001 m and a viewport scale of 0.002 this gives 500.
    /// </summary>
    const double MmPerM = 1000d;

    /// <summary>Fija el "Locked" del viewport principal. Al bloquearlo, si la escala de la vista no es la
    /// elegida, aplica la escala estándar más cercana; si lo es, refresca los bloques de la hoja.</summary>
    public static string? SetViewLocked(EditorSession s, bool locked)
    {
        var doc = s.Document;
        // Throws when there is no main viewport; Pages(doc)[0] assumes at least one sheet page
        // exists.
        var vp = MainViewport(doc) ?? throw new InvalidOperationException(StringTable.Boy());
        var page = Pages(doc)[0];

        using var tr = s.StartTransaction(locked ? StringTable.Boz() : StringTable.BoZ());
        // The viewport is registered with the transaction before any of its properties change.
        tr.Modify(vp, page.Layout.Block);
        vp.DisplayLocked = locked;

        var message = locked ? StringTable.BPa() : StringTable.BPA();

        // Unlocking, or a non-positive scale, only sets the flag and returns the unlock or lock
        // message.
        if (locked && vp.Scale > 0d)
        {
            var chosen = Chosen(doc);

            if (chosen is not null)
            {
                var (_, _, cur) = chosen.Value;
                // Picks the standard denominator nearest the viewport's derived ratio; a ratio of
                // 480 between standards 250 and 500 picks 500, and ties go to the earlier entry in
                // Standard.
                var standard = ProjectScale.Standard.OrderBy(
                    candidate => Math.Abs(MmPerM * PaperUnits.MetersPerUnit(doc) / vp.Scale - candidate)).First();

                // Relative tolerance against the chosen scale: for 500 the ratio may differ by
                // 0.0005 before the nearest standard, not the chosen value, is applied.
                if (Math.Abs(MmPerM * PaperUnits.MetersPerUnit(doc) / vp.Scale - cur) > cur * 1e-6)
                {
                    ApplyScale(s, tr, standard, true);
                    message = StringTable.BPB() + ProjectScale.Format(standard) + StringTable.BPb();
                }
                else GeoSheetBlocks.Refresh(s, tr, false);
            }
        }

        tr.Commit();

        return message;
    }

    /// <summary>Keyword "Center View": mueve el centro de la vista de la hoja al que calcula el plan con la
    /// escala elegida, sin cambiar la escala ni el "Locked".</summary>
    public static string? CenterView(EditorSession s)
    {
        var doc = s.Document;
        var vp = MainViewport(doc) ?? throw new InvalidOperationException(StringTable.Boy());

        var opt = Current(doc);
        var chosen = Chosen(doc);
        // Copies the current options but takes the chosen scale when one exists, so the plan's
        // center matches the scale the sheet is meant to use.
        var keep = Keep(doc, opt) with { Scale = chosen?.Scale ?? opt.Scale };
        var plan = Plan(s, keep);

        using var tr = s.StartTransaction(StringTable.BPC());
        tr.Modify(vp, Pages(doc)[0].Layout.Block);
        // Only the center changes; the sheet blocks are then refreshed to match the moved view.
        vp.ModelCenter = plan.ModelCenter;
        GeoSheetBlocks.Refresh(s, tr, false);
        tr.Commit();

        return StringTable.BPc();
    }

    /// <summary>Keyword "Fit": encuadra el área de la hoja en el viewport principal.</summary>
    public static string? FitView(EditorSession s)
    {
        var doc = s.Document;
        var vp = MainViewport(doc) ?? throw new InvalidOperationException(StringTable.Boy());

        // Without a sheet area no transaction is opened and a message is returned instead.
        if (GeoSheetMasks.Area(doc) is not { } area) return StringTable.BPD();

        using var tr = s.StartTransaction(StringTable.BPd());
        tr.Modify(vp, Pages(doc)[0].Layout.Block);
        vp.SetFrame(area);
        tr.Commit();

        return StringTable.BPE();
    }

    /// <summary>Al terminar una Op: si cambió la escala de un viewport de hoja, la escala de proyecto se
    /// re-sincroniza con ella.</summary>
    public static void Follow(Transaction tr, EditorSession s)
    {
        // Returns at once for a transaction whose name equals StringTable.Gn().
        if (tr.Name == StringTable.Gn()) return;

        var doc = s.Document;

        foreach (var vp in tr.TouchedEntities.OfType<PaperViewport>())
        {
            if (vp.GetAppData(StringTable.BoP()) is null || vp.Scale <= 0d) continue;
            // Needs a pre-transaction state that was also a PaperViewport and a scale change above
            // a relative 1e-9.
            if (tr.Before(vp) is not PaperViewport before || Math.Abs(before.Scale - vp.Scale) <= vp.Scale * 1e-9) continue;
            // Only viewports lying in one of the sheet pages' layout blocks count.
            if (!Pages(doc).Any(p => p.Layout.Block.Entities.Contains(vp))) continue;

            // Rounds the derived ratio, so a scale of 0.0020001 with 0.001 m units gives 499.95
            // and then 500; after the first qualifying viewport the method returns, whether or not
            // ApplyScale ran.
            var m = (int)Math.Round(MmPerM * PaperUnits.MetersPerUnit(doc) / vp.Scale);
            if (m > 0 && m != Chosen(doc)?.Scale) ApplyScale(s, tr, m);
            return;
        }
    }

    public static GeoSheetResult? Build(EditorSession s, Transaction tr, GeoSheetPlan plan) =>
        Build(s, tr, plan, false);

    /// <summary>
    /// Inserts or updates the planned tables, grouped by gleba and then by sheet, reusing existing
    /// table ids and models where present.
    /// </summary>
    static void PlaceTables(EditorSession s, Transaction tr, GeoSheetPlan plan, List<JalteTia.Core.Model.Layout> layouts,
        List<GeoSheetPage> pages, Dictionary<(int Page, string Key), Vector3d> manual, List<JsonObject> records)
    {
        var doc = s.Document;
        // Tables owned by either the given layouts or the existing pages are candidates for reuse
        // and, if left unplaced, for erasure.
        var blocks = layouts.Select(l => l.Block).Concat(pages.Select(p => p.Layout.Block)).ToHashSet();
        var tablas = GeoAnalyticTable.Tables(doc).Where(t => blocks.Contains(t.Owner)).ToList();
        var gleba = GeoGlebas.All(doc);
        var nuevos = new HashSet<Insert>();

        foreach (var parte in plan.Tables.GroupBy(t => t.Gleba))
        {
            // Groups whose gleba no longer exists are skipped, so their old tables end up erased
            // below.
            var g = gleba.FirstOrDefault(c => c.State.Settings.Id == parte.Key);

            if (g is not null)
            {
                var intenta = tablas.Where(t => t.Data.Gleba == parte.Key).ToList();
                var id = intenta.FirstOrDefault()?.Data.Id ?? GeoGlebas.NewId();
                var custom = intenta.FirstOrDefault()?.Data.Custom ?? false;
                // Model precedence: the plan's TableModel when the existing table is not custom
                // and Find succeeds, then the existing table's model, then Resolve.
                var op = (!custom ? plan.Options.TableModel is { } id0 ? GeoTableModels.Find(id0, g.State) : null : null)
                    ?? intenta.FirstOrDefault()?.Data.Model
                    ?? GeoTableModels.Resolve(g.State);
                // The row limit comes from the group's first entry.
                var model = op with { MaxRows = parte.First().RowsPerPart };

                foreach (var pagina in parte.GroupBy(t => t.Sheet))
                {
                    // Sheet numbers are 1-based indexes into layouts and records.
                    var block = layouts[pagina.Key - 1].Block;
                    var row = pagina.OrderBy(t => t.Part).ToList();
                    var prev = intenta.Where(t => t.Owner == block).ToList();
                    var (placed, _) = GeoAnalyticTable.InsertTables(s, tr, id, g, model, true, block,
                        row[0].Insert, 0d, prev, true,
                        [.. row.Select(t => t.Part)], custom);

                    // Placed inserts are paired with planned parts by index, up to the shorter of
                    // the two lists.
                    for (var i = 0; i < placed.Count && i < row.Count; i++)
                    {
                        // Same key form that CollectManualPositions uses, so manual positions
                        // match up.
                        var key = id + StringTable.acl() + row[i].Part;

                        // Una tabla movida a mano dentro del marco conserva su posición.
                        var solid = manual.TryGetValue((pagina.Key, key), out var at)
                            && ContainsPoint(plan.Frame, at)
                                ? at : row[i].Insert;
                        if (!placed[i].InsertPoint.IsAlmostEqualTo(solid))
                        {
                            tr.Modify(placed[i], block);
                            placed[i].InsertPoint = solid;
                        }

                        // The record always keeps the planned point, not the manual one, so a
                        // table moved by hand keeps showing as moved on the next pass.
                        records[pagina.Key - 1][key] = new JsonArray(row[i].Insert.X, row[i].Insert.Y);
                        nuevos.Add(placed[i]);
                    }
                }
            }
        }

        // Las tablas de las hojas que no se colocaron en esta pasada se borran.
        foreach (var sobra in tablas.Where(t => !nuevos.Contains(t.Insert)).GroupBy(t => t.Owner))
            tr.Erase(sobra.Select(t => (Entity)t.Insert), sobra.Key);
    }

    /// <summary>Posiciones movidas a mano: tablas, bloques y detalles de cada hoja cuya posición actual
    /// se aparta más de 0,5 de la guardada en el registro de la hoja.</summary>
    static Dictionary<(int Page, string Key), Vector3d> CollectManualPositions(Document doc, List<GeoSheetPage> pages)
    {
        // Keys pair the page number with a table, block or detail key matching those written into
        // the page records.
        var manual = new Dictionary<(int Page, string Key), Vector3d>();
        var tablas = GeoAnalyticTable.Tables(doc);

        foreach (var pagina in pages)
        {
            // Pages whose record has no saved object contribute nothing.
            if (pagina.Record[StringTable.BPm()] is not JsonObject saved) continue;

            foreach (var tabla in tablas.Where(t => t.Owner == pagina.Layout.Block))
            {
                var key = tabla.Data.Id + StringTable.acl() + tabla.Data.Part;
                // Only saved entries holding exactly two numbers are compared; anything else is
                // ignored.
                if (saved[key] is JsonArray { Count: 2 } pos
                    && (double?)pos[0] is { } x && (double?)pos[1] is { } y)
                {
                    var at = tabla.Insert.InsertPoint;
                    // Either axis beyond 0.5 counts: saved (100, 50) against current (100.4, 50.6)
                    // is manual because Y moved 0.6.
                    if (Math.Abs(at.X - x) > 0.5 || Math.Abs(at.Y - y) > 0.5)
                        manual[(pagina.Number, key)] = at;
                }
            }

            foreach (var bloque in GeoSheetBlocks.Placed(doc).Where(b => b.Page.Layout.Block == pagina.Layout.Block))
            {
                var key = StringTable.QB() + GeoSheetBlocks.Key(bloque.Data.Kind);
                if (saved[key] is JsonArray { Count: 2 } pos
                    && (double?)pos[0] is { } x && (double?)pos[1] is { } y)
                {
                    var at = bloque.Insert.InsertPoint;
                    if (Math.Abs(at.X - x) > 0.5 || Math.Abs(at.Y - y) > 0.5)
                        manual[(pagina.Number, key)] = at;
                }
            }

            // Detail polylines are grouped by their app-data value, so one detail may span several
            // polylines.
            var detalles = pagina.Layout.Block.Entities.OfType<Polyline>()
                .Where(p => p.GetAppData(StringTable.BPN()) is not null)
                .GroupBy(p => p.GetAppData(StringTable.BPN())!.ToString()!);

            foreach (var detalle in detalles)
            {
                var key = StringTable.BPN() + detalle.Key;
                var puntos = detalle.SelectMany(p => p.Vertices.Select(v => v.Location)).ToList();
                if (puntos.Count > 0
                    && saved[key] is JsonArray { Count: 2 } pos
                    && (double?)pos[0] is { } x && (double?)pos[1] is { } y)
                {
                    // A detail's position is the lower-left corner of the bounding box of all its
                    // vertices.
                    var at = new Vector3d(puntos.Min(p => p.X), puntos.Min(p => p.Y), 0d);
                    if (Math.Abs(at.X - x) > 0.5 || Math.Abs(at.Y - y) > 0.5)
                        manual[(pagina.Number, key)] = at;
                }
            }
        }

        return manual;
    }

    /// <summary>
    /// Bounds are inclusive, so a point on the frame edge counts as inside.
    /// </summary>
    static bool ContainsPoint(Rect2d rect, Vector3d point) =>
        point.X >= rect.MinX && point.X <= rect.MaxX && point.Y >= rect.MinY && point.Y <= rect.MaxY;

    /// <summary>Unión del área acumulada con un rectángulo.</summary>
    static Rect2d? UnionArea(Rect2d? area, Rect2d rect) => area is Rect2d current
        ? new(Math.Min(current.MinX, rect.MinX), Math.Min(current.MinY, rect.MinY), Math.Max(current.MaxX, rect.MaxX), Math.Max(current.MaxY, rect.MaxY)) : rect;
}

/*
 * Records REURB registration data on lots, either by marking lots one at a time or by importing
 * shapefile polygons. RunAsync first fills one shared ReurbRegistrationData through
 * PromptRegistrationAsync, which uses a form when available and otherwise console prompts. It then
 * loops: the user picks a lot or uses keywords to re-enter data, select a closed polyline or draw
 * an outline. Each target is marked with a copy of the data in its own transaction, and its area
 * is reported. On the form path, an import choice runs ImportFromShapefileAsync, and once an
 * import is attempted the command ends.
 */
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;
using JalteTia.Geo.Shapes;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Marca os lotes REURB com suas informações de registro e importa
/// shapefiles de registros.
/// </summary>
public sealed class ReurbRegistrationCommand : EditorCommand
{
    public override string Name => StringTable.GetString723();
    public override string LocalName => StringTable.ResolveText10898();
    public override string Description => StringTable.Cgu();

    /// <summary>
    /// Parsed once and shared by every run of the command, because the field is static.
    /// </summary>
    private static readonly KeywordList Kw = KeywordList.Parse(
        StringTable.CgV(),
        StringTable.Cgv());

    public override async Task RunAsync(EditorSession session)
    {
        var doc = session.Document;
        var data = new ReurbRegistrationData();

        // A false result means the user cancelled, or a shapefile import was attempted, so nothing
        // is marked.
        if (!await PromptRegistrationAsync(session, data)) return;

        while (true)
        {
            var what = data.Registration.Trim().Length > 0
                ? StringTable.awk() + data.Registration.Trim()
                : StringTable.BGY();
            var point = new PointPrompt
            {
                Message = what + StringTable.DHQ() + Kw.Display + StringTable.Dds(),
                Keywords = Kw,
                AllowNone = true,
                Pick = ReurbCommands.CreateLotPickFilter(session, true),
            };
            var res = await session.GetPointAsync(point);
            // With AllowNone set, an empty reply returns None, and this ends the command just like
            // a cancel.
            if (res.IsCancel || res.Status == PromptStatus.Cancel || res.Status == PromptStatus.None) return;

            (LotOutline Outline, Polyline? Source)? target = null;
            if (res.IsKeyword(StringTable.atS()))
            {
                // Re-entering data continues the loop with the updated fields; any false result,
                // including after an import, ends the command.
                if (await PromptRegistrationAsync(session, data)) continue;
                return;
            }
            if (res.IsKeyword(StringTable.Cjz()))
            {
                var hit = await ObjectSelector.PickOneAsync(session, ReurbCommands.RegionFilter,
                    StringTable.DHq(), false);
                // Only a picked Polyline is used. FromPolyline gets a tolerance of 0.01, and a
                // null outline leaves target null so the point prompt repeats.
                if ((hit.HasValue ? hit.Value.Item1 : null) is Polyline closed)
                {
                    var outline = LotOutline.FromPolyline(closed, 0.01);
                    if (outline != null) target = (outline, closed);
                }
            }
            else if (res.IsKeyword(StringTable.DEL()))
            {
                var outline = await ReurbCommands.PromptOutlineAsync(session, StringTable.DHR());
                // A drawn outline has no source polyline, so MarkRegistration receives null for
                // it.
                if (outline != null) target = (outline, null);
            }
            else
            {
                var hit = ReurbCommands.PickLotAt(session, res.Point, true);
                if (hit != null)
                {
                    // A polilinha só é reaproveitada quando não é lote nem carrega dados de aplicação.
                    var source = hit.Source;
                    Polyline? free = source != null &&
                                     LotRecord.Of(source) == null &&
                                     source.GetAppData(StringTable.CFK()) == null &&
                                     source.GetAppData(StringTable.aeR()) == null &&
                                     source.GetAppData(StringTable.aer()) == null &&
                                     source.GetAppData(StringTable.aeX()) == null
                        ? source
                        : null;
                    // The picked outline is always used; the polyline travels with it only when it
                    // passed the checks above.
                    target = (hit.Outline, free);
                }
            }
            // Nothing usable was chosen, so the user is prompted again without any change.
            if (target is null) continue;

            var stored = data.Clone();
            // A blank Source is replaced by the default text. This is done on the clone, not on
            // the shared data.
            stored.Source = stored.Source.Trim().Length > 0 ? stored.Source : StringTable.Rj();

            using var tr = session.StartTransaction(StringTable.ResolveText10898());
            try
            {
                ReurbOps.MarkRegistration(doc, tr, target.Value.Outline,
                    target.Value.Source, stored);
            }
            catch (System.InvalidOperationException ex)
            {
                // The failure is only reported. The loop moves on without Commit, and the
                // transaction is disposed when this iteration ends.
                session.Ui.WriteLine(ex.Message);
                continue;
            }
            tr.Commit();

            // Area is in squared drawing units, so it is scaled twice by meters per unit. For
            // example, 2500 units² at 0.1 m/unit gives 25 m².
            session.Ui.WriteLine(
                stored.Registration + StringTable.GetString167() +
                LotGeometry.SquareMeters(target.Value.Outline.Area *
                    PaperUnits.MetersPerUnit(doc) *
                    PaperUnits.MetersPerUnit(doc)) + StringTable.GetString165());
        }
    }

    /// <summary>
    /// Coleta os dados de registro. Retorna <c>true</c> quando o usuário
    /// segue para marcar lotes; <c>false</c> quando cancela ou importa.
    /// </summary>
    private static async Task<bool> PromptRegistrationAsync(
        EditorSession session, ReurbRegistrationData data)
    {
        // Formulário moderno quando a interface o expõe (consoles o ignoram).
        if (ReurbForms.Available(session))
        {
            while (true)
            {
                // The form is prefilled with the current data and with the offices already used in
                // the document. A null result means it was closed.
                var values = await session.Ui.ShowFormAsync(
                    ReurbForms.Registration(data, ReurbForms.UsedOffices(session.Document)));
                if (values is null) return false;
                ReurbForms.Apply(data, values);
                // Any action other than import goes on to marking. If the import returns false, no
                // file was chosen and the form reopens.
                if (values.Action != StringTable.ResolveText10900()) return true;
                if (await ImportFromShapefileAsync(session, data)) return false;
            }
        }

        var reg = await session.GetStringAsync(StringTable.DHh(), allowSpaces: true);
        // A blank registration cancels the command here. The later fields may be left blank, and
        // only a cancel stops at them.
        if (reg.IsCancel || reg.Text.Trim().Length == 0) return false;
        data.Registration = reg.Text.Trim();

        var office = await session.GetStringAsync(StringTable.DHI(), allowSpaces: true);
        if (office.IsCancel) return false;
        data.Office = office.Text.Trim();

        var cns = await session.GetStringAsync(StringTable.DHi(), allowSpaces: true);
        if (cns.IsCancel) return false;
        data.Cns = cns.Text.Trim();

        var owner = await session.GetStringAsync(StringTable.DHJ(), allowSpaces: true);
        if (owner.IsCancel) return false;
        data.Owner = owner.Text.Trim();
        // The console path always sets the default source text.
        data.Source = StringTable.Rj();
        return true;
    }

    /// <summary>
    /// Importa os polígonos de um shapefile como lotes registrados.
    /// A interface expõe o seletor de arquivo; consoles o ignoram
    /// (o caminho vem pelo prompt).
    /// </summary>
    private static async Task<bool> ImportFromShapefileAsync(
        EditorSession session, ReurbRegistrationData data)
    {
        string? path;
        // The file dialog is used only when the session allows dialogs and the UI has one.
        if (session.UseDialogs && session.Ui.HasFileDialog)
            path = await session.Ui.PickFileAsync(
                StringTable.DHj(), StringTable.DHK(), [StringTable.DHk()]);
        else
        {
            var f = await session.GetStringAsync(StringTable.DHL(), allowSpaces: true);
            // Surrounding spaces and then quotes are stripped. A result that ends up empty counts
            // as no path.
            path = f.IsOk ? f.Text.Trim().Trim('"') is { Length: > 0 } p ? p : null : null;
        }
        // False tells the form loop to reopen, because nothing was attempted.
        if (path is null) return false;

        IReadOnlyList<ShapefilePolygon> polys;
        try
        {
            polys = ShapefilePolygons.Read(path);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
                                       or System.IO.InvalidDataException)
        {
            // Only these three exception types are reported here; other exceptions propagate.
            // Returning true still ends the command.
            session.Ui.WriteLine(StringTable.DHl() + ex.Message);
            return true;
        }
        if (polys.Count == 0)
        {
            session.Ui.WriteLine(StringTable.DHM());
            return true;
        }

        using var tr = session.StartTransaction(StringTable.ResolveText10898());
        // All polygons are imported under a single transaction that is committed as one unit.
        var result = ReurbOps.ImportRegistrations(session.Document, tr, polys, data);
        tr.Commit();
        // With no polylines created, the failure text is shown, plus the skipped count when there
        // is one. Otherwise the created count is shown, followed by any skipped count.
        session.Ui.WriteLine(result.Polylines.Count == 0
            ? StringTable.DHP() +
              (result.Skipped > 0 ? StringTable.GetString1043() + ReurbText.Done(result.Skipped, StringTable.aSi(), StringTable.Dgw()) + StringTable.DHp() : string.Empty) + StringTable.GetString165()
            : ReurbText.Done(result.Polylines.Count, StringTable.DHm(), StringTable.DHN()) +
              (result.Skipped > 0 ? StringTable.GetString208() + ReurbText.Done(result.Skipped, StringTable.DHn(), StringTable.DHO()) + StringTable.DHo() : StringTable.GetString165()));
        return true;
    }
}

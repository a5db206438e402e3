/*
 * Provides two REURB editing commands for the main window. The first renumbers a quadra: a dialog,
 * or an injected override, produces a plan, which is applied in one transaction, reported, and
 * followed by a scheduled refresh. The second edits confrontants for a lot or the nucleus
 * perimeter. It ensures a nucleus exists, creating one on the gleba if needed, then loops the
 * confrontants dialog so the user can pick an entity for suggestions. It writes the nucleus, the
 * lot data and any edited outline in one transaction, and can chain to the next missing side by
 * calling itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using JalteTia.App.Commands;
using JalteTia.Rendering;
using JalteTia.App.Dialogs;
using JalteTia.Core.Diagnostics;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;
using JalteTia.Assistant.Engineering.Loteamento;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Licensing;
using SkiaSharp;
using JalteTia.Rendering.Gpu;

namespace JalteTia.App;

/// <summary>Janela principal — shell do CAD com linha de comando.</summary>
public partial class MainWindow : Window, ICadHost
{
    internal async Task RenumberQuadraAsync(string quadra)
    {
        // The document is captured once, so every await in this method works on the same document.
        var document = _document;
        if (document == null) return;

        var dialog = new RenumberQuadraWindow(ReurbQuadras.List(document), quadra, (name, start, reverse) => PlanRenumber(document, name, start, reverse), 1);
        // The override is read into a local, so it cannot change between the null test and the
        // call.
        var dialogOverride = RenumberQuadraDialogOverride;
        bool ok = dialogOverride != null
            ? await dialogOverride(dialog)
            : await dialog.ShowDialog<bool>(this);
        if (!ok) return;

        var plan = dialog.Plan;
        // A missing or empty plan returns before any transaction is opened.
        if (plan == null || plan.Items == null || plan.Items.Count == 0) return;

        // The label comes from the plan's quadra, because the dialog may have settled on a
        // different one than the argument.
        quadra = plan.Quadra;
        var measurer = _editor?.TextMeasurer;
        // Applying the plan needs the editor's text measurer, so without an editor nothing is
        // changed.
        if (measurer == null) return;

        using (var tx = document.StartTransaction(cpk.iqh.cjj()))
        {
            int count = ReurbOps.ApplyRenumberQuadra(document, tx, measurer, plan);
            tx.Commit();
            // An empty quadra name falls back to a fixed label.
            string label = quadra.Length > 0 ? quadra : cpk.iqh.cjK();
            // A nonzero count gives a message that includes the plan's start number. A zero count
            // gives a shorter message.
            WriteLine(count != 0
                ? $"{cpk.iqh.ceI()}{label}{cpk.iqh.aG()}{ReurbText.Done(count, cpk.iqh.cjk(), cpk.iqh.cjL())}{cpk.iqh.cjl()}{plan.Start}{cpk.iqh.eR()}"
                : string.Concat(cpk.iqh.ceI(), label, cpk.iqh.cjM()));
            ScheduleReurbRefresh();
        }
    }

    /// <summary>
    /// Returns true when changes were committed or the override says so. Returns false with no
    /// document, no nucleus and no gleba, no lot found, or a cancelled dialog. A null lotHandle
    /// uses the selection, and perimeter edits the nucleus boundary instead of a lot.
    /// </summary>
    internal async Task<bool> EditConfrontantsAsync(ulong? lotHandle, bool perimeter, int? side, IReadOnlyList<int> sides)
    {
        var doc = _document;
        if (doc == null) return false;

        bool onGleba = false;
        var nucleus = ReurbStore.Nucleus(doc);
        // Without a nucleus, one is written onto the gleba polyline. Its name comes from a project
        // setting or a fallback, and its municipality from the cadastro property info.
        if (!nucleus.HasValue)
        {
            var gleba = LoteamentoStore.Gleba(doc);
            if (gleba == null) return false;

            var info = JalteTia.Assistant.Engineering.CadastroProject.PropertyOf(doc, doc.FilePath ?? string.Empty);
            string name = doc.Settings.Project[cpk.iqh.CPL()].Trim();
            if (name.Length == 0) name = cpk.iqh.BbK();
            var created = new ReurbNucleus { Name = name, Municipality = info?.Municipality ?? string.Empty };
            using (var tx = doc.StartTransaction(cpk.iqh.cjm()))
            {
                ReurbStore.Write(tx, gleba, created);
                tx.Commit();
            }
            // If the store still returns no nucleus, the gleba and the created data are used as
            // the pair.
            nucleus = ReurbStore.Nucleus(doc) ?? (gleba, created);
            onGleba = true;
        }
        if (!onGleba)
        {
            var gleba = LoteamentoStore.Gleba(doc);
            // An existing nucleus counts as on the gleba only when its polyline handle equals the
            // gleba's.
            if (gleba != null && nucleus.Value.Item1.Handle == gleba.Handle) onGleba = true;
        }

        ReurbLot lot = null;
        if (!perimeter)
        {
            if (lotHandle.HasValue)
            {
                lot = ReurbStore.Lots(doc).FirstOrDefault(candidate => candidate.Polyline.Handle == lotHandle.GetValueOrDefault());
            }
            else
            {
                // Without a handle, the first REURB lot whose polyline is in GaW.Selection is
                // taken.
                lot = ReurbStore.Lots(doc).FirstOrDefault(candidate => GaW.Selection.Contains(candidate.Polyline));
            }
            if (lot == null) return false;
        }

        // An explicit side wins, then the first of sides; for example, side null and sides [3,1]
        // give 3.
        LastConfrontantsSide = side ?? (sides != null && sides.Count > 0 ? sides[0] : (int?)null);

        var dialogOverride = ConfrontantsDialogOverride;
        if (dialogOverride != null)
            return await dialogOverride(doc, nucleus.Value.Item2, lot, perimeter);

        string title = onGleba ? cpk.iqh.BbK() : cpk.iqh.anF();
        // These clones let the dialog edit freely; stored data changes only inside the
        // transaction.
        var nucleusData = nucleus.Value.Item2.Clone();
        var lotData = lot?.Data.Clone();
        LotOutline outline = null;
        IReadOnlyList<int> selected = sides ?? (side.HasValue ? new[] { side.GetValueOrDefault() } : null);

        ReurbConfrontantsWindow dialog;
        bool accepted;
        // Each pass opens a fresh dialog seeded with the last state. A pick request closes it,
        // runs the pick and reopens. A failed pick just prints a message and loops with the state
        // unchanged.
        while (true)
        {
            dialog = new ReurbConfrontantsWindow(doc, nucleusData, lot, perimeter, outline, lotData, selected, title);
            accepted = await dialog.ShowDialog<bool>(this);
            nucleusData = dialog.Nucleus;
            lotData = dialog.LotData;
            outline = dialog.Outline;
            selected = dialog.SelectedSides;
            if (!dialog.WantsPick) break;

            WriteLine(cpk.iqh.cjN());
            // Without an editor no pick is possible, and all dialog edits are discarded.
            if (_editor == null) return false;

            var picked = await ObjectSelector.PickOneAsync(_editor, PickFilters.Any, cpk.iqh.cjn(), false);
            if (picked.HasValue)
            {
                var suggestion = ReurbConfrontantSuggest.FromEntity(doc, picked.GetValueOrDefault().Item1);
                if (suggestion != null)
                {
                    // This window is never shown; it only merges the suggestion into the carried
                    // state.
                    var updated = new ReurbConfrontantsWindow(doc, nucleusData, lot, perimeter, outline, lotData, selected, title);
                    updated.ApplySuggested(suggestion);
                    nucleusData = updated.Nucleus;
                    lotData = updated.LotData;
                    outline = updated.Outline;
                    selected = updated.SelectedSides;
                    continue;
                }
            }
            WriteLine(!picked.HasValue ? cpk.iqh.cjo() : cpk.iqh.cjO());
        }

        // Both the modal return value and the dialog's own Result must be true.
        if (!accepted || !dialog.Result) return false;

        // Marker visibility is sampled before the commit and decides the final message when
        // nothing is missing.
        bool missingVisible = ReurbMissing.Visible(doc);
        string txName = dialog.SetFrontSide.HasValue
            ? cpk.iqh.cjP()
            : onGleba ? cpk.iqh.cjQ() : cpk.iqh.cjp();
        using (var tx = doc.StartTransaction(txName))
        {
            // A nucleus on the gleba is written directly; any other goes through
            // ReurbOps.SetNucleus.
            if (onGleba)
                ReurbStore.Write(tx, nucleus.Value.Item1, nucleusData);
            else
                ReurbOps.SetNucleus(doc, tx, nucleus.Value.Item1, nucleusData);

            if (lot != null && lotData != null)
            {
                var polyline = lot.Polyline;
                if (outline != null)
                {
                    polyline.Vertices.Clear();
                    // Vertex i pairs with Bulges[i], so Bulges needs at least as many entries as
                    // Vertices.
                    polyline.Vertices.AddRange(outline.Vertices.Select((vertex, i) => new PolylineVertex(vertex, outline.Bulges[i])));
                    polyline.IsClosed = true;
                    tx.Modify(polyline, (BlockDefinition)null);
                }
                ReurbStore.Write(tx, polyline, lotData);

                var frontSide = dialog.SetFrontSide;
                if (frontSide.HasValue && _editor != null)
                {
                    // The lot is re-read after writing; if that yields null, a copy of the
                    // original record with the new data is used.
                    var frontLot = ReurbStore.LotOf(polyline);
                    if (frontLot == null)
                    {
                        frontLot = lot with { Data = lotData };
                    }
                    ReurbOps.SetFront(doc, tx, _editor.TextMeasurer, frontLot, null, FrontLine(frontLot, frontSide.GetValueOrDefault()), null, null, null);
                }
            }
            else
            {
                // A perimeter outline replaces the nucleus boundary polyline.
                if (perimeter && outline != null)
                {
                    var boundary = nucleus.Value.Item1;
                    boundary.Vertices.Clear();
                    boundary.Vertices.AddRange(outline.Vertices.Select((vertex, i) => new PolylineVertex(vertex, outline.Bulges[i])));
                    boundary.IsClosed = true;
                    tx.Modify(boundary, (BlockDefinition)null);
                }
            }

            tx.Commit();
            ScheduleReurbRefresh();
            // The transaction is already committed, so stopping here keeps the edits.
            if (!dialog.WantsNext) return true;

            // The smallest selected side is the search start, or -1 with none; for example, [4,2]
            // gives 2.
            int fromSide = selected != null && selected.Count > 0 ? selected.Min() : -1;
            // A perimeter edit has no lot, so handle 0 is passed.
            var next = ReurbMissing.Next(ReurbContext.Of(doc), perimeter, lot?.Polyline.Handle ?? 0UL, fromSide);
            if (next == null)
            {
                if (!missingVisible) WriteLine(cpk.iqh.CwY());
                return true;
            }

            WriteLine(string.Concat(cpk.iqh.cjq(), next.Where, cpk.iqh.eR()));
            if (ReurbMissing.Visible(doc))
                ZoomToPoints(new[] { next.Edge.Start, next.Edge.End });

            // The recursive call edits the next missing side; its result is ignored because this
            // step already committed.
            await EditConfrontantsAsync(next.Perimeter ? (ulong?)null : next.Handle, next.Perimeter, next.Side, null);
            return true;
        }
    }
}

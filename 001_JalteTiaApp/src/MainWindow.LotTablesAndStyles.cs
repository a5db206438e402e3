/*
 * Runs the lot dialogs of the main window: choosing an analytic table for a lot drawing's insert,
 * editing lot text styles, and exporting the cadastro to two picked files. Each dialog goes
 * through its injectable delegate (AnalyticTableDialog, GeoTextStylesDialog) when one is set, and
 * is otherwise shown modally. Drawing changes go through GeoAnalyticTable and GeoTextStyles on the
 * EditorSession, and outcomes are written with WriteLine. GeoAnalyticTable failures arrive as
 * non-null strings and are passed up unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices.Marshalling;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Geo.Cadastro;
using JalteTia.Rendering;
using JalteTia.Rendering.Gpu;
using MText = JalteTia.Core.Entities.MText;
using Point = Avalonia.Point;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>Mostra a tabela analítica do desenho de um lote e aplica a escolha (salvar como modelo,
    /// aplicar a todos, reverter ou tabela própria); devolve a mensagem de erro, ou <c>null</c>.</summary>
    private async Task<string?> ChooseLotAnalyticTableAsync(EditorSession session, Insert insert, Document document)
    {
        GeoAnalyticTable.TableData table = GeoAnalyticTable.Read(insert);
        // GlebaOf can return null, so the name shown falls back to the name stored in the table
        // data.
        GeoGleba? gleba = GeoAnalyticTable.GlebaOf(GeoGlebas.All(document), table);
        AnalyticTableWindow dialog = new AnalyticTableWindow(
            new[] { table.Model },
            table.Model.Id,
            ModelPreview(gleba!),
            AnalyticTableWindow.Purpose.Insert,
            new[] { gleba?.Name ?? table.Gleba });
        bool accepted = AnalyticTableDialog is not null
            ? await AnalyticTableDialog(dialog)
            : await dialog.ShowDialog<bool>(this);
        GBO.Focus();
        // A cancelled dialog returns null, the same result as a successful choice, and no message
        // is written.
        if (!accepted) { return null; }

        GeoTableModel selected = dialog.Selected;
        switch (dialog.Choice)
        {
            case AnalyticTableWindow.ElementChoice.SaveAsModel:
                // The result of LinkTable is returned as-is, so its error string or null becomes
                // this method's result.
                return await LinkTable(session, insert, selected);
            case AnalyticTableWindow.ElementChoice.ApplyToAll:
                string? applyError = GeoAnalyticTable.ApplyToPlan(session, insert, selected, cpk.iqh.JX());
                if (applyError is not null) { return applyError; }
                WriteLine("Tabela aplicada a todos os desenhos deste lote.");
                return null;
            case AnalyticTableWindow.ElementChoice.Revert:
                string? revertError = GeoAnalyticTable.Revert(session, new[] { insert }, cpk.iqh.JX());
                if (revertError is not null) { return revertError; }
                WriteLine("Tabela do desenho na base padrão.");
                return null;
            default:
                // If the selected model is the same as the current one according to Same, nothing
                // is changed and null is returned without a message.
                if (selected.Same(table.Model)) { return null; }
                string? ownError = GeoAnalyticTable.SetOwn(session, insert, selected, cpk.iqh.JX());
                if (ownError is not null) { return ownError; }
                WriteLine($"Tabela do desenho do lote “{gleba?.Name ?? table.Gleba}” substituída por uma tabela própria.");
                return null;
        }
    }

    // ── Texto no desenho — estilos de texto do lote ───────────────────────────────

    /// <summary>Serializa o fluxo do diálogo <see cref="GeoTextStylesWindow"/>.</summary>
    private async Task EditGeoTextStylesAsync(Window owner, string? spec = null)
    {
        Document? document = _document;
        EditorSession? session = _editor;
        if (document is null || session is null) { WriteLine("Nenhum documento ativo."); return; }

        IReadOnlyList<GeoTextSpec> current = GeoTextStyles.Of(document);

        bool asDefault = false;
        IReadOnlyList<GeoTextSpec> specs;
        // An empty spec string counts as absent, so the dialog opens instead.
        if (spec is not null && spec.Length > 0)
        {
            // Only ArgumentException from parsing is caught and reported. Any other exception
            // propagates to the caller.
            try { specs = GeoTextStyles.Parse(current, spec); }
            catch (ArgumentException ex) { WriteLine(ex.Message); return; }
        }
        else
        {
            GeoTextStylesWindow dialog = new GeoTextStylesWindow(current)
            {
                AsDefault = GeoGlebas.All(document).Count == 0,
            };
            bool accepted = GeoTextStylesDialog is not null
                ? await GeoTextStylesDialog(dialog)
                : await dialog.ShowDialog<bool>(owner);
            // Focus returns to GBO only when this window owns the dialog, so another owner keeps
            // its own focus.
            if (ReferenceEquals(owner, this)) { GBO.Focus(); }
            if (!accepted) { return; }
            specs = dialog.Editor.Specs;
            asDefault = dialog.AsDefault;
        }

        // Specs are saved as user preferences when chosen as default, or whenever the document has
        // no glebas, including on the spec-string path. The completed list goes to
        // GeoTextStyles.User, and the raw specs go into the persisted options.
        if (asDefault || GeoGlebas.All(document).Count == 0)
        {
            GeoTextStyles.User = GeoTextStyles.Complete(specs);
            _options.GeoTextStyles = GeoTextStyles.ToSettings(specs);
            SaveOptions();
        }
        // With no glebas there is nothing in the drawing to restyle, so the method stops after
        // saving the preferences.
        if (GeoGlebas.All(document).Count == 0) { WriteLine("Preferências dos estilos gravadas — valem para os próximos desenhos."); return; }

        // The completed specs are compared element by element with the current list. A partial
        // spec that completes to the same list therefore counts as no change.
        if (GeoTextStyles.Complete(specs).SequenceEqual(current)) { WriteLine("Estilos de texto sem alteração."); return; }
        (string message, string? follow) = GeoTextStyles.Change(session, specs, cpk.iqh.jD());
        WriteLine(message);
        // When Change returns a follow value, the larger-sheet offer is awaited before the panel
        // reloads. The reload is skipped if _geoPanel is null.
        if (follow is not null) { await OfferLargerSheetAsync(document, session, follow); }
        _geoPanel?.Reload();
    }

    // ── Cadastro ────────────────────────────────────────────

    /// <summary>Exporta o cadastro para os arquivos escolhidos; cancelada a escolha, só o descreve.</summary>
    private async Task<string> ExportCadastroAsync(Window owner)
    {
        string? target = await PickCadastroFileAsync(cpk.iqh.axK(), owner);
        // Cancelling either file pick skips the export and returns the cadastro description
        // instead.
        if (target is null) { return CadastroService.Describe(); }

        string? separate = await PickCadastroFileAsync(cpk.iqh.cfi(), owner);
        if (separate is null) { return CadastroService.Describe(); }

        // The export runs only once both paths have been chosen.
        CadastroTransfer.ExportFile(CadastroService.Db, target, separate);
        return $"Cadastro exportado para {target}{cpk.iqh.eR()}";
    }
}

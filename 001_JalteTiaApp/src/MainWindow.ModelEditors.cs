/*
 * Opens modal editors for document templates, document models, geo card texts, custom scales, plot
 * styles and project data, then applies what the user accepted. Each dialog method builds its
 * window from current state, awaits either an injectable question delegate or ShowDialog, and
 * returns early when the result is false. Changes to stored document state go through a
 * transaction that is committed only when DocState.Write returns true. A project scale change is
 * run through the command processor rather than applied directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Skia;
using Avalonia.Styling;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Commands;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Plotting;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Geo;
using JalteTia.IO.Dxf;
using JalteTia.IO.Pdf;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;
using JalteTia.Licensing;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using Whisper.net;
using DocFormat = DocumentFormat.OpenXml;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    public async Task DocumentTemplatesAsync()
    {
        var document = _document;
        if (document is null) { WriteLine(cpk.iqh.UJ()); return; }
        // Read once to seed the dialog and to detect afterwards whether the drawing templates
        // changed.
        var state = DocState.Read(document, cpk.iqh.UF());
        var dialog = new DocTemplatesWindow(state.Templates, DocTemplates.User);
        // When DocumentTemplatesQuestion is set it supplies the result instead of showing the
        // window modally.
        var choice = DocumentTemplatesQuestion is { } question
            ? await question(dialog)
            : await dialog.ShowDialog<bool>(this);
        if (!choice) return;

        var applied = false; var updated = false;
        // User and drawing templates are compared separately, so either, both or neither may be
        // applied.
        if (!SameTemplates(dialog.User, DocTemplates.User)) { ApplyUserTemplates(dialog.User); applied = true; }
        if (!SameTemplates(dialog.Drawing, state.Templates))
        {
            updated = true;
            using var tx = document.StartTransaction(cpk.iqh.jh());
            // State is read again inside the transaction and only Templates is replaced; if Write
            // returns false, the transaction is disposed without commit.
            if (DocState.Write(tx, document, DocState.Read(document, cpk.iqh.UF()) with
            {
                Templates = new Dictionary<string, string>(dialog.Drawing, StringComparer.Ordinal)
            }, cpk.iqh.UF()))
            { tx.Commit(); }
        }
        // Concatenates a prefix, an optional part for drawing templates, an optional part for user
        // templates and a suffix; when nothing changed, a different single message is written
        // instead.
        WriteLine(applied || updated ? string.Concat(cpk.iqh.cFh(),
            updated ? cpk.iqh.cFI() : string.Empty,
            applied ? cpk.iqh.cFi() : string.Empty, cpk.iqh.eR()) : cpk.iqh.cFH());
        _documentsPanel?.RefreshNow();
    }

    private async Task CircularModelsAsync(DocKind? preferredKind)
    {
        var document = _document;
        var state = document is null ? DocState.Empty : DocState.Read(document, cpk.iqh.UF());
        // A null preferredKind falls back to lastDocKind; no preview delegate is set when no
        // document is open.
        var dialog = new DocModelsWindow(preferredKind ?? lastDocKind, document?.FilePath, state.Models)
        {
            Preview = document is null ? null : (kind, data) => DocExchange.ImageBitmap(document!, data),
            PickImport = kind => PickFileAsync(true, default, null, Filters(kind)),
            PickExport = (kind, sug) => PickFileAsync(false, sug, DocExchange.Extension(document!, kind),
                Filters(kind))
        };
        var ok = DocxModelsQuestion is { } question ? await question(dialog) : await dialog.ShowDialog<bool>(this);
        // Remembered even when the dialog was cancelled.
        lastDocKind = dialog.Kind;
        foreach (var message in dialog.Messages) WriteLine(message);
        // Both sides are ordered by key so two dictionaries holding the same pairs in a different
        // insertion order count as unchanged.
        if (ok && document is not null && !dialog.Chosen.OrderBy(kv => kv.Key).SequenceEqual(state.Models.OrderBy(kv => kv.Key)))
        {
            using var tx = document.StartTransaction(cpk.iqh.jh());
            if (DocState.Write(tx, document, DocState.Read(document, cpk.iqh.UF()) with
            {
                Models = new Dictionary<DocKind, DocModelLevel>(dialog.Chosen)
            }, cpk.iqh.UF()))
                tx.Commit();
        }
        _documentsPanel?.RefreshNow();
        // The follow-up command is submitted after the panel refresh, only when the dialog asked
        // for it.
        if (dialog.OpenTexts) _processor.Submit(cpk.iqh.BOI());
    }

    private async Task GeoCardTextAsync(Insert insert)
    {
        var session = _editor;
        if (session is null) return;
        var texts = GeoConfrontanteCard.Texts(insert);
        var free = GeoConfrontanteCard.Read(insert)?.Free;
        // The flag is true only when the card has at least one free text; a null Free gives false.
        var dialog = new GeoCardTextWindow(texts, free is { Count: > 0 });
        var ok = GeoCardTextDialog is { } question ? await question(dialog) : await dialog.ShowDialog<bool>(this);
        // Focus returns to GaW before the result is checked, so this also happens on cancel.
        GaW.Focus();
        if (!ok) return;
        if (dialog.Reset) { ResetGeoCardTexts(insert); return; }
        // SetFree's returned message is written, or a fallback message when it returns null.
        WriteLine(GeoConfrontanteCard.SetFree(session, insert, dialog.Result, cpk.iqh.Jv()) ?? cpk.iqh.cFJ());
    }

    private async Task CustomScalesAsync()
    {
        var dialog = new CustomScalesWindow(StoredCustomScales());
        var ok = CustomScalesDialog is { } question ? await question(dialog) : await dialog.ShowDialog<bool>(this);
        if (!ok) return;
        UpdateOptions(options => StoreCustomScales(options, dialog));
        if (dialog.Added is { } added)
        {
            var document = _document;
            // Runs only with an open document and a different value, e.g. added 500 with a current
            // denominator of 500 does nothing.
            if (document is not null && added != document.Settings.Project.ScaleDenominator)
                _processor.RunInternal(cpk.iqh.BQl(), () => ChangeProjectScale(added));
        }
    }

    private async Task<string> EditPlotStyleAsync(string fileName)
    {
        // When Load returns null, a new table is created: a named table if the file name ends with
        // the checked extension, otherwise a color table.
        var table = PlotStyles.Load(fileName) ?? (fileName.EndsWith(cpk.iqh.Cs(), StringComparison.OrdinalIgnoreCase)
            ? PlotStyleTable.CreateNamedTable(cpk.iqh.Md())
            : PlotStyleTable.CreateColorTable(cpk.iqh.Md()));
        return await PlotStyleEditorDialog(table, fileName);
    }

    private async Task<ProjectData?> EditProjectDataAsync()
    {
        var document = _document;
        if (document is null) return null;
        var session = Editor;
        if (session is null) return null;
        // The dialog edits a clone, so a null result leaves the document's settings untouched.
        var project = await ProjectDataDialog(document.Settings.Project.Clone()).ShowDialog<ProjectData>(this);
        return project is null ? null : ApplyProjectData(document, session, project);
    }
}

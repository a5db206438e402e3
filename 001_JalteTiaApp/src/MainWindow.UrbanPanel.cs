/*
 * Connects the urban cadastre features to the main window. It covers the urban dock, the ribbon
 * tab and its window-level commands, creating a new urban record from the active one, exporting
 * the selected document, and installing a pending update. These methods share the window's
 * `_document`, `_documentsPanel` and `_processor` fields. `RefreshUrbanTab` writes `_isCqeService`
 * and `BuildUrbanTab` reads it, so the ribbon's content follows the active record's service.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Docking;
using JalteTia.App.Services;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Model;
using static JalteTia.App.Commands.CommandProcessor;

namespace JalteTia.App;

public partial class MainWindow
{
    /// <summary>
    /// Yields null whenever the Urban dock is hidden, even if `_urbanPanel` exists, so callers get
    /// a panel only while it is visible.
    /// </summary>
    internal UrbanPanel? UrbanPanel
        => Docking.IsVisible(DockId.Urban) ? _urbanPanel : null;

    // Aplica o update pendente.
    private void ApplyPendingUpdate()
    {
        // The service read here is disposed in the finally block whether or not an install ran, so
        // it is not usable after this method.
        var svc = _updateService;
        if (svc is null)
            return;
        try
        {
            // The update installs when the forced flag _forceUpdateInstall is set or the service is configured to
            // install on close; with no pending update nothing runs.
            if (_pendingUpdate is { } u && (_forceUpdateInstall || svc.InstalaAoFechar))
                svc.Instalar(u.Item1, u.Item2, _forceUpdateInstall);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException)
        {
            // Only Win32, invalid-operation and IO failures are logged and swallowed; any other
            // exception propagates after the finally block disposes the service.
            AppLog.Error("apply update", ex);
        }
        finally
        {
            svc.Dispose();
        }
    }

    internal void UpdateModeChanged(string mode)
    {
        _options.UpdateMode = mode;
    }

    internal UpdateInfo PendingUpdateInfo()
        => BuildUpdateInfo();

    private void RegisterUrban()
    {
        UrbanCommands.EnsureRegistered();
        // The editor UI opens the confrontants dialog through this delegate.
        _editorUi.UrbanConfrontantsDialog = EditUrbanConfrontantsAsync;
    }

    private UrbanPanel NewUrbanPanel()
    {
        // The panel is bound to the document current at creation; its actions go through
        // `RunCommand` and its process choice comes back through `OnUrbanProcessChosen`.
        var urban = new UrbanPanel(CurrentDocument)
        {
            Run = RunCommand,
            Chosen = OnUrbanProcessChosen,
        };
        return urban;
    }

    // Mostra/oculta o painel.
    public void ShowUrban(bool show)
    {
        Docking.SetVisible(DockId.Urban, show);
        // The refresh runs only when showing, and the null-conditional skips it if no panel has
        // been created yet.
        if (show)
            _urbanPanel?.Refresh();
    }

    /// <summary>
    /// Returns true when the command was handled here and false so the caller processes it another
    /// way; `CmdCardPanel` toggles the dock, so pressing it twice hides the panel again.
    /// </summary>
    private bool RibbonOnly(string op)
    {
        if (op == CmdCardPanel)
        {
            ShowUrban(!Docking.IsVisible(DockId.Urban));
            return true;
        }
        if (op == CmdHistory)
        {
            // `PreferUrban` is set before the documents panel is shown, and only if that panel
            // exists.
            if (_documentsPanel is { } docs)
                docs.PreferUrban = true;
            ShowDocuments(true);
            return true;
        }
        if (op == CmdBehind)
        {
            MinhaFicha();
            return true;
        }
        if (op == CmdUrbanPanel)
        {
            // Starts `RunUrbanAsync` under the background guard and returns true at once without
            // awaiting it.
            BackgroundWork.GuardAsync(Locs.Str("UrbanPanelTask"), RunUrbanAsync);
            return true;
        }
        if (op == CmdUrbanMinhaFicha)
        {
            _processor.Submit(CmdUrbanSubmit);
            return true;
        }
        return false;
    }

    private void MinhaFicha()
    {
        var doc = _document;
        // With no document or while a command is active nothing happens, not even the final model
        // panel command.
        if (doc == null || _processor.IsCommandActive)
            return;
        var urban = JalteTia.Assistant.Engineering.Urban.UrbanStore.Active(doc);
        // A new record is created only when the active one has an outline; otherwise control goes
        // straight to the model panel command.
        if (urban?.Outline != null)
        {
            using (var tx = doc.StartTransaction(Locs.Str("Urban rectangle")))
            {
                var f = JalteTia.Assistant.Engineering.Urban.UrbanStore.Create(doc, tx);
                // Novo cadastro no mesmo projeto: herdando os dados do
                // projeto e da firma do anterior.
                f.Data.Service = urban.Data.Service;
                f.Data.Municipality = urban.Data.Municipality;
                f.Data.State = urban.Data.State;
                f.Data.Technician = urban.Data.Technician;
                f.Data.TechnicianTitle = urban.Data.TechnicianTitle;
                f.Data.Art = urban.Data.Art;
                f.Data.CoordinateSystem = urban.Data.CoordinateSystem;
                // The copied fields are written inside the same transaction, which is committed
                // before the confirmation names the new record's title.
                JalteTia.Assistant.Engineering.Urban.UrbanStore.Write(
                    tx, f.Entity, f.Data, true);
                tx.Commit();
                WriteLine(Locs.Str("UrbanSaved") + f.Data.Title + ".");
            }
        }
        SubmitCommandAndFocus(CmdModelPanel);
    }

    // Aba Códigos Urbanos.
    private RibbonTabDef BuildUrbanTab()
    {
        // The tab id and title are both localized strings.
        var id = Locs.Str("RibbonTabUrban");
        var t = Locs.Str("RibbonTabUrbanTitle");
        var panels = new System.Collections.Generic.List<RibbonPanelDef>();

        // Each `Panel` call takes a label, two item arrays and null. The with expression yields a
        // copy with `KeepLabels` set, and the same pattern repeats for every panel below.
        panels.Add(Panel(Locs.Str("RibbonFichaPanel"), new[]
        {
            UrbanRibbonItem(Locs.Str("Btn Cadastro Megaminas"), CmdUrban,
              Locs.Str("RibbonUrbanPanelTip"),
              Locs.Str("RibbonUrbanPanelBody")),
        }, new[]
        {
            UrbanRibbonItem(Locs.Str("Sheet Urban Card Title"), CmdCardPanel,
              Locs.Str("RibbonUrbanCardTip"),
              Locs.Str("RibbonUrbanCardBody")),
        }, null) with
        { KeepLabels = true });

        panels.Add(Panel(Locs.Str("RibbonModelPanel"), new[]
        {
            UrbanRibbonItem(Locs.Str("TipModelTitle"), CmdModelPanel,
              Locs.Str("RibbonUrbanModelTip"),
              Locs.Str("RibbonUrbanModelBody")),
        }, new[]
        {
            UrbanRibbonItem(Locs.Str("RibbonUrbanViewLabel"), CmdCardView,
              Locs.Str("RibbonUrbanViewTip"),
              Locs.Str("RibbonUrbanViewBody")),
        }, null) with
        { KeepLabels = true });

        panels.Add(Panel(Locs.Str("RibbonUrbanToolsPanel"), new[]
        {
            UrbanRibbonItem(Locs.Str("RibbonUrbanToolsLabel"), CmdUrbanTools,
              Locs.Str("RibbonUrbanToolsTip"),
              Locs.Str("RibbonUrbanToolsBody")),
        }, new[]
        {
            UrbanRibbonItem(Locs.Str("RibbonUrbanToolsLabel"), CmdUrbanToolsMore,
              Locs.Str("RibbonUrbanToolsMoreTip"),
              Locs.Str("RibbonUrbanToolsMoreBody")),
        }, null) with
        { KeepLabels = true });

        panels.Add(Panel(Locs.Str("RibbonUrbanExtraPanel"), new[]
        {
            UrbanRibbonItem(Locs.Str("RibbonUrbanExtraLabel"), CmdUrbanExtra,
              Locs.Str("RibbonUrbanExtraTip"),
              Locs.Str("RibbonUrbanExtraBody")),
        }, Array.Empty<RibbonItem>(), null) with
        { KeepLabels = true });

        // Normas da Firma: só no serviço CQE.
        if (_isCqeService)
            panels.Add(Panel(Locs.Str("RibbonFirmaPanel"), new[]
            {
                UrbanRibbonItem(Locs.Str("Btn Company Norms"), CmdNormsCompany,
                  Locs.Str("RibbonNormsTip"),
                  Locs.Str("RibbonNormsBody")),
            }, Array.Empty<RibbonItem>(), null) with
            { KeepLabels = true });

        // The three items share one label and differ by command and tooltip; `CmdHistory`,
        // `CmdUrbanPanel` and `CmdUrbanMinhaFicha` are all handled in `RibbonOnly`.
        panels.Add(Panel(Locs.Str("RibbonHistoryPanel"),
            new[]
            {
                UrbanRibbonItem(Locs.Str("Btn History"), CmdHistory,
                  Locs.Str("RibbonUrbanHistoryTip"),
                  Locs.Str("RibbonUrbanHistoryBody")),
            },
            new[]
            {
                UrbanRibbonItem(Locs.Str("Btn History"), CmdUrbanPanel,
                  Locs.Str("RibbonHistoryPanelTip"),
                  Locs.Str("RibbonHistoryPanelBody")),
                UrbanRibbonItem(Locs.Str("Btn History"), CmdUrbanMinhaFicha,
                  Locs.Str("RibbonHistoryEntryTip"),
                  Locs.Str("RibbonHistoryEntryBody")),
            }, null) with
        { KeepLabels = true });

        // Panels appear in the tab in the order they were added.
        return new RibbonTabDef(id, t, panels.ToArray(), false);
    }

    // Troca a aba Códigos Urbanos conforme o serviço do projeto aberto.
    private void RefreshUrbanTab()
    {
        var doc = _document;
        // True only when a document is open, it has an active urban record, and that record's
        // service equals the localized CQE string. Opening a project with another service after a
        // CQE one yields false, which differs from the stored true and drops the norms panel.
        var cqe = doc is not null
            && JalteTia.Assistant.Engineering.Urban.UrbanStore.Active(doc)
                   ?.Data.Service == Locs.Str("ServiceCQE");
        // The tabs are rebuilt only when the CQE state flips, since BuildUrbanTab reads _isCqeService to
        // decide on the firm norms panel.
        if (cqe == _isCqeService)
            return;
        // _isCqeService must be updated before SetTabs so the rebuilt tab reflects the new state.
        _isCqeService = cqe;
        // The whole tab set is rebuilt, not just the urban tab.
        GAd.SetTabs(RibbonTabs());
    }

    // Gera o documento do projeto ativo e abre a pasta no fim.
    internal Task WriteActiveDoc()
    {
        var doc = _document;
        var geo = _documentsPanel?.Current;
        // Export needs both an open document and an entry selected in the documents panel.
        if (doc is null || geo is null)
        {
            WriteLine(Locs.Str("NothingToWrite"));
            return Task.CompletedTask;
        }
        try
        {
            // Only the selected entry's Id is exported, into the folder that `UrbanExport.Folder`
            // gives for the document.
            var paths = UrbanExport.Write(doc,
                UrbanExport.Folder(doc), true, onlyId: geo.Id);
            // An export that yields no files is reported the same way as having nothing selected.
            if (paths.Count == 0)
            {
                WriteLine(Locs.Str("NothingToWrite"));
                return Task.CompletedTask;
            }
            // Only the first path is named, and only its directory is opened, even when several
            // files were written.
            WriteLine(Locs.Str("UrbanExported") + Path.GetFileName(paths[0]));
            // Plan notes are printed only for entries of kind `UrbanPlan`.
            if (geo.Kind == DocKind.UrbanPlan)
                foreach (var n in UrbanDocBuilder.PlanNotes(doc, true))
                    WriteLine(n);
            // The null-forgiving operators assert that the open-path delegate is set and that the
            // path has a directory.
            OpenGeneratedPath!(Path.GetDirectoryName(paths[0])!);
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown to the user. The work runs synchronously and the
            // method returns an already-completed task in every case.
            AppLog.Error("Write docs", ex);
            WriteLine(Locs.Str("UrbanExportFailed") + ex.Message);
        }
        return Task.CompletedTask;
    }
}

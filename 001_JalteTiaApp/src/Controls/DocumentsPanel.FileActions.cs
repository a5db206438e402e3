/*
 * Routes panel actions to optional async delegates, choosing urban, reurb or plain variants from
 * the _isUrban and _isReurb flags. Any action whose delegate is unset does nothing. After company
 * or model edits finish, the brand display or the model-kind label is refreshed. The label reads
 * the current document from _doc to find the drawing path whose model level it shows.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Engineering.Urban;

namespace JalteTia.App.Controls;

public sealed partial class DocumentsPanel : DockPanel
{
    /// <summary>
    /// ToString returns Title, so a list shows the title while Handle stays attached to the chosen
    /// item.
    /// </summary>
    private sealed record LotChoice(ulong Handle, string Title)
    {
        public override string ToString() => Title;
    }

    private void RefreshModelLabel()
    {
        var document = _doc();
        // With no open document, the factory brand's drawing path is used instead.
        var brand = document != null ? DocBrand.Of(document) : DocBrand.Factory;
        // _isUrban is checked before _isReurb, so the first branch wins when both are set.
        if (_isUrban)
        {
            var urbanLevel = UrbanDocModel.InUse(_mode, brand.DrawingPath);
            // The label is the localized prefix followed by the level label, lower-cased with
            // invariant culture rules.
            _fKind.Text = CommandsCadStrings.UrbanModelLabel() + DocModels.LevelLabel(urbanLevel).ToLowerInvariant();
            return;
        }
        if (_isReurb)
        {
            var reurbLevel = ReurbDocModel.InUse(brand.DrawingPath);
            _fKind.Text = CommandsCadStrings.ReurbModelLabel() + DocModels.LevelLabel(reurbLevel).ToLowerInvariant();
            return;
        }
        // In plain mode, the label is every TabTitles entry's t value joined with the separator
        // from LetZ.
        _fKind.Text = string.Join(CommandsCadStrings.LetZ(), TabTitles.Select(s => s.t));
    }

    /// <summary>
    /// Adds t first, docked right, so the dock panel's last child, the wrapping label s, fills the
    /// remaining width.
    /// </summary>
    internal static Control LabeledRow(string s, Control t)
    {
        DockPanel u = new DockPanel();
        u.Children.Add(Docked(t, Dock.Right));
        u.Children.Add(new TextBlock
        {
            Text = s,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        return u;
    }

    private async void OnEditCompany()
    {
        if (EditCompany != null) await EditCompany();
    }

    /// <summary>
    /// In plain mode, this action closes the project instead of generating files.
    /// </summary>
    private async void OnGenerateFiles()
    {
        if (_isUrban)
        {
            if (GenerateUrbanFiles != null) await GenerateUrbanFiles();
        }
        else if (_isReurb)
        {
            if (GenerateReurbFiles != null) await GenerateReurbFiles();
        }
        else if (CloseProject != null) await CloseProject();
    }

    private async void OnSaveDwgCurrent()
    {
        if (SaveDwgCurrent != null) await SaveDwgCurrent();
    }

    private async void OnGenerateCurrent()
    {
        if (_isUrban)
        {
            if (GenerateUrbanCurrent != null) await GenerateUrbanCurrent();
        }
        else
        {
            // This branch also runs when _isReurb is false, not only when it is set.
            if (GenerateReurbCurrent != null) await GenerateReurbCurrent();
        }
    }

    private async void OnEditTemplates()
    {
        if (_isUrban)
        {
            if (EditUrbanTemplates != null) await EditUrbanTemplates();
        }
        else
        {
            if (EditTemplates != null) await EditTemplates();
        }
    }

    private async void OnExportChanges()
    {
        if (ExportChanges != null) await ExportChanges();
    }

    private async void OnEditCompanyAndRefresh()
    {
        if (EditCompany != null)
        {
            await EditCompany();
            // ShowBrand runs only after the edit delegate completes, and not at all when no
            // delegate is set.
            ShowBrand();
        }
    }

    private async void OnEditModelsAndRefresh()
    {
        if (_isUrban)
        {
            if (EditUrbanTemplates != null)
            {
                await EditUrbanTemplates();
                // The relabel follows the awaited edit, so it reflects the models as saved by that
                // edit.
                RefreshModelLabel();
            }
        }
        else if (EditDocxModels != null)
        {
            await EditDocxModels(_curKind);
            RefreshModelLabel();
        }
    }
}

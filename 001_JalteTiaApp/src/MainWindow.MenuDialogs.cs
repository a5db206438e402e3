/*
 * Connects main-window menu commands to modal dialogs. Handlers that need a document or layout
 * check for one first and write a message if it is missing. Each handler builds the dialog's input
 * from the current document and `_options`, awaits the dialog, and applies a non-null result to
 * the document, the selection or the options through `UpdateOptions`. A null result from a dialog
 * leaves everything unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Licensing;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    // === Zoom + Options + Publish ========================================

    private async Task OnNavigationCompassSettingsAsync()
    {
        var o = _options;
        // The integer options are turned into booleans for the dialog. `NavCubeDisplay` becomes
        // true only at 2 or above, so a value of 1 is passed as false. `NavCubeOrient` becomes
        // true only when it equals 1.
        var window = NavigationCompassSettingsDialog(new NavigationCompassSettings(
            o.NavCubeDisplay >= 2, o.NavCubeLocation, o.NavCubeSize, o.NavCubeOpacity,
            o.NavCubeCompass, o.NavCubeSnapDrag, o.NavCubeZoomExtents, o.NavCubeOrient == 1));
        var settings = await window.ShowDialog<NavigationCompassSettings?>(this);
        // A null result means the dialog was cancelled, so the options stay as they were.
        if (settings is null) return;
        UpdateOptions(opts => ApplyNavigationCompassSettings(opts, settings));
    }

    private async Task OnOptionsAsync()
    {
        var state = await OptionsDialog(CurrentOptions());
        if (state is not null) await ApplyOptionsAsync(state);
        // Focus goes back to `GBO` whether or not any options were applied.
        GBO.Focus();
    }

    private async Task OnPageSetupManagerAsync(Layout? layout = null)
    {
        // A layout passed in by the caller takes precedence. Otherwise the layout currently shown
        // by `GaW` is used, if there is one.
        layout ??= GaW.Layout?.Layout;
        var doc = _document;
        if (doc is null || layout is null) { WriteLine(Loc.NoActiveLayout); return; }
        var manager = PageSetupManager(doc, layout);
        await manager.ShowDialog(this);
        // The manager's `ShowOnNew` setting is saved only when it differs from the stored option,
        // so an unchanged dialog triggers no options update.
        if (manager.ShowOnNew != _options.LayoutPageSetupOnNew)
            UpdateOptions(o => o.LayoutPageSetupOnNew = manager.ShowOnNew);
    }

    private async Task<bool> ShowPlotPreviewAsync(IReadOnlyList<PlotPreviewPage> pages, string title, Action plotAction, string? exportPath)
    {
        WriteLine(Loc.PlotPreviewOpening);
        var window = PlotPreviewDialog(pages, title);
        // Only a `PlotPreviewWindow` gets the plot action, the export prompt and the configured
        // background. Any other window is still shown, but the method then returns false.
        if (window is PlotPreviewWindow preview)
        {
            preview.PlotAction = plotAction;
            if (exportPath is not null) preview.AskBeforeExport(exportPath);
            var rgb = _options.GetWindowColors().Get(Loc.PlotPreviewColorContext, Loc.PlotPreviewColorElement).Rgb;
            preview.PreviewBackground = new SolidColorBrush(Color.FromRgb(rgb.R, rgb.G, rgb.B));
        }
        await window.ShowDialog(this);
        // `DontAskAgain` is honoured only when an export path was given. It turns off
        // `AskBeforePlotExport` for later plots.
        if (exportPath is not null && window is PlotPreviewWindow { DontAskAgain: true })
        {
            UpdateOptions(o => o.AskBeforePlotExport = false);
            WriteLine(Loc.PlotExportPromptDisabled);
        }
        return window is PlotPreviewWindow { PlotRequested: true };
    }

    private async Task OnProjectDataAsync()
    {
        if (_document is null) { WriteLine(Loc.OpenProjectFirst); return; }
        await ShowProjectDataAsync();
        GBO.Focus();
    }

    private async Task<bool> ShowProjectSetupAsync()
    {
        var doc = _document;
        if (doc is null) { WriteLine(Loc.OpenProjectFirst); return false; }
        var input = new ProjectSetupInput(doc.Settings.Geo, doc.Settings.InsertionUnits, AvailableCoordinateSystems(), _options.ProjectSystem);
        var result = await ProjectSetupDialog(input).ShowDialog<ProjectSetupResult?>(this);
        // On cancel, the map route or a missing location, the method returns whether the document
        // already has a geo location, not whether anything changed.
        if (result is null) return doc.Settings.Geo is not null;
        if (result.OpenMap)
        {
            // `ShowGeographicLocationAsync` may set the location, so `Geo` is checked only after
            // it returns.
            await ShowGeographicLocationAsync();
            return doc.Settings.Geo is not null;
        }
        var location = result.Location;
        if (location is null) return doc.Settings.Geo is not null;
        // Only a result with a location stores the chosen system and applies the units and
        // location.
        UpdateOptions(o => o.ProjectSystem = result.System);
        if (doc.Settings.InsertionUnits != result.Units)
        {
            doc.Settings.InsertionUnits = result.Units;
            WriteLine(Loc.InsertionUnitsSet + DrawingUnits.Name(result.Units) + Loc.InsertionUnitsSetEnd);
        }
        ApplyGeoLocation(location, Loc.ProjectSetupSource);
        UpdateGeoMap();
        return true;
    }

    private async Task OnPublishAsync()
    {
        // The license is checked before the document, so an unlicensed user sees the license
        // message even with no project open.
        if (!CheckLicense(LicenseArea.Publishing, Loc.PublishFeature)) return;
        if (_document is null) { WriteLine(Loc.OpenProjectFirst); return; }
        await PublishDialog(CreatePublishList(), CreatePublishDialogContext());
    }

    private async Task OnQuickSelectAsync()
    {
        var doc = _document;
        if (doc is null) { WriteLine(Loc.OpenProjectFirst); return; }
        // Only entities in the current space that `EditorSession` reports as selectable are
        // offered, and later matched against the request.
        var entities = doc.CurrentSpace.Entities.Where(EditorSession.IsSelectable).ToList();
        var selected = GaW.Selection.ToList();
        var layers = doc.Layers.Select(l => l.Name).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
        var request = await new QuickSelectWindow(entities, selected, layers).ShowDialog<QuickSelectRequest?>(this);
        if (request is null) return;
        var result = QuickSelectWindow.Apply(request, entities, selected);
        // The new selection is recorded as the editor's previous selection before it replaces the
        // selection in `GaW`.
        if (_editor is not null) _editor.PreviousSelection = result;
        GaW.SetSelection(result);
        WriteLine($"{result.Count} object(s) selected.");
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.App.ViewModels;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Geo;
using JalteTia.Rendering;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Opens the colour picker for a property row, seeded with the row's
    /// current colour (true colour as RGB, otherwise its ACI index, white
    /// when it has none), and writes the chosen colour back to the row.
    /// </summary>
    private async Task PickPropertyColor(PropertyRow row)
    {
        WindowColor initial = row.WindowColor;

        // An assigned SelectPropertyColor replaces the built-in picker dialog.
        Func<WindowColor, Task<WindowColor?>> picker = SelectPropertyColor ?? PickWindowColorAsync;
        var chosen = await picker(initial);
        if (chosen is { } color)
        {
            // ACI colours are written in their own text form, RGB as three components with a
            // separator; invariant culture keeps the digits independent of locale.
            ApplyRow(row, color.IsAci
                ? color.ToString()
                : string.Create(CultureInfo.InvariantCulture,
                    $"{color.Rgb.R}{cpk.iqh.vH()}{color.Rgb.G}{cpk.iqh.vH()}{color.Rgb.B}"));
        }
        else
        {
            // A closed picker leaves the row unchanged and ends the edit.
            CancelPropertyEdit();
        }
    }

    /// <summary>
    /// Turns the browser bridge on or off. The choice is remembered for the
    /// licensed account; starting is only attempted on Windows.
    /// </summary>
    private async Task SetGallebexBrowserEnabled(bool enabled)
    {
        if (enabled)
        {
            // A reported problem stops only enabling; disabling always goes ahead.
            var problem = GallebexBrowserBlock();
            if (problem != null)
            {
                WriteLine(problem);
                gallebexBrowserWindow?.SetState(false, GallebexBrowserStatus, problem);
                return;
            }
        }

        var accountId = LicenseSession?.Account?.Id;
        // Without a licensed account the bridge still starts or stops, but the choice is not
        // remembered.
        if (!string.IsNullOrEmpty(accountId))
        {
            // The account list is saved only when it actually changes: adding an account already
            // listed, or removing one that is absent, writes nothing.
            bool changed = enabled
                ? !_options.GallebexBrowserAccounts.Contains(accountId)
                : _options.GallebexBrowserAccounts.Remove(accountId);
            if (enabled && changed)
                _options.GallebexBrowserAccounts.Add(accountId);
            if (changed)
                SaveOptions();
        }

        // On any other platform even an enable request ends up stopping the bridge.
        if (enabled && OperatingSystem.IsWindows())
        {
            await StartRemoteBridgeAsync();
            AppLog.Info(cpk.iqh.cjc());
        }
        else
        {
            await StopRemoteBridgeAsync();
            AppLog.Info(cpk.iqh.cjD());
        }

        RefreshGallebexBrowserIndicator();
    }

    /// <summary>
    /// Makes the named profile current and applies it; returns an error
    /// message, or null on success.
    /// </summary>
    private async Task<string?> SwitchProfile(string name)
    {
        string? error;
        try
        {
            error = Profiles.SetCurrent(name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return string.Concat(cpk.iqh.CgT(), ex.Message);
        }

        // The profile is applied only after SetCurrent accepted it.
        if (error != null)
            return error;

        await ApplyCurrentProfile();
        WriteLine(string.Concat(cpk.iqh.cjd(), Profiles.Current, cpk.iqh.eR()));
        return null;
    }

    /// <summary>
    /// Sets the basemap mode (and optionally its opacity), then waits up to
    /// <paramref name="timeout"/> for its tiles to settle and reports the
    /// resulting tile counts and any error.
    /// </summary>
    public async Task<BasemapStatus> SetBasemapAsync(MapKind mode, int? opacity, TimeSpan timeout)
    {
        if (opacity.HasValue)
        {
            int value = opacity.GetValueOrDefault();
            if (value != _options.GeoMapOpacity)
                UpdateOptions(section => section.GeoMapOpacity = value);
        }

        // Re-selecting the mode already in use would change nothing, so for the same non-None mode
        // the failed tiles, loaded flag and error are cleared and the map refreshed, letting a
        // retry start from scratch.
        if (mode != GeoMapMode || mode == MapKind.None)
        {
            SetGeoMapMode(mode);
        }
        else
        {
            _failedGeoTiles.Clear();
            _geoMapLoaded = false;
            _geoMapError = null;
            UpdateGeoMap();
        }

        var deadline = DateTime.UtcNow + timeout;
        // Each pass refreshes the map before counting; a mode of None needs no tiles and skips the
        // wait, and a zero or negative timeout skips it as well.
        while (GeoMapMode != MapKind.None && DateTime.UtcNow < deadline)
        {
            UpdateGeoMap();
            var (total, loaded, failed) = GeoMapTileCounts();
            // Done when every tile has either loaded or failed, or when an error is set and
            // nothing is still pending; with zero tiles counted the first test never passes, so
            // only the error or the deadline ends the wait.
            if (total > 0 && loaded + failed >= total || _geoMapError != null && geoTilesFetching.Count == 0)
                break;
            await Task.Delay(GeoMapPollInterval);
        }

        var counts = GeoMapTileCounts();
        var error = _geoMapError;
        // The mode fell back to None although a map was requested; an existing error is kept,
        // otherwise the message depends on whether a geo reference is set.
        if (GeoMapMode == MapKind.None && mode != MapKind.None)
        {
            error ??= geoRef == null ? cpk.iqh.cje() : cpk.iqh.cjE();
        }
        else if (mode != MapKind.None && counts.Item2 < counts.Item1 && error == null)
        {
            error = cpk.iqh.cjF();
        }

        return new BasemapStatus(GeoMapMode, _options.GeoMapOpacity, counts.Item1, counts.Item2, counts.Item3, error);
    }

    /// <summary>
    /// Rescales the open project to 1:<paramref name="denominator"/> behind a
    /// busy window and applies the resulting change.
    /// </summary>
    private async Task ChangeProjectScale(int denominator)
    {
        var project = _document;
        if (project == null)
            return;
        var model = _editor;
        // A zero or negative denominator would not give a 1:n scale, so nothing is done.
        if (model == null || denominator <= 0)
            return;

        var busy = ShowBusyWindow(cpk.iqh.cjf(), false);
        try
        {
            var change = await RunBusyAsync(busy,
                new WorkProgress($"{cpk.iqh.cjG()}{denominator}", 0, 0),
                BusyCancellation(),
                () => ApplyProjectScale(project, model, denominator));
            ReportProjectScaleChange(change);
        }
        finally
        {
            // The busy window closes even when the computation throws or is cancelled, and in that
            // case no change is applied.
            CloseBusyWindow(busy);
        }
    }

    /// <summary>
    /// Shows the geo sheet blocks dialog for the given plots and, when it is
    /// accepted, places the chosen blocks and reports what was placed.
    /// </summary>
    private async Task ShowGeoSheetBlocks(Document document, IReadOnlyList<GeoGleba> glebas, EditorSession session)
    {
        var options = GeoSheetBlocks.Options(document);
        var legend = GeoSheetBlocks.Legend(document, glebas, options).Select(ToLegendRow).ToList();
        var names = glebas.SelectMany(GlebaVertices).Select(VertexName).Where(IsUsableName).Distinct().ToList();
        var chosen = GeoSheet.Chosen(document);

        // The callbacks below capture dialog, so the variable is declared before it is assigned.
        GeoSheetBlocksWindow dialog = null!;
        dialog = new GeoSheetBlocksWindow(options, legend, names, chosen.HasValue ? chosen.GetValueOrDefault().Item3 : 0,
            (kind, blockOptions) => RenderGeoBlockPreview(document, glebas, kind, blockOptions));
        dialog.AdoptImage = path => AdoptGeoImage(document, path);
        dialog.PickImage = () => PickGeoImage(dialog);
        dialog.RefreshGoogle = blockOptions => RefreshGoogleImage(document, glebas, blockOptions);
        dialog.GeoreferenceImage = path => GeoreferenceImage(document, dialog, path);

        var showDialog = GeoSheetBlocksDialog;
        bool accepted = showDialog != null
            ? await showDialog(dialog)
            : await dialog.ShowDialog<bool>(this);
        // Focus goes back to the command line whether or not the dialog was accepted.
        GBO.Focus();
        if (!accepted)
            return;

        try
        {
            // Must run before Apply places the blocks.
            GeoPerimeter.EnsureReactor();
            var result = GeoSheetBlocks.Apply(session, dialog.Options, cpk.iqh.Jy(), null, 0, null);
            var kinds = GeoSheetBlocks.Kinds.Where(dialog.Options.Has).Select(GeoSheetBlocks.Label).ToList();
            var summary = kinds.Count == 0
                ? cpk.iqh.cjH()
                : string.Concat(cpk.iqh.cjg(), string.Join(cpk.iqh.Bj(), kinds));
            WriteLine(string.Concat(summary, $"{cpk.iqh.fe()}{result.Layouts.Count}{cpk.iqh.cJE()}"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
        {
            WriteLine(ex.Message);
        }
    }

    /// <summary>Shows the attribute editor and returns the edited values.</summary>
    public async Task<IReadOnlyList<string>?> EditAttributes(string title, IReadOnlyList<AttributeField> fields)
    {
        // Returns null when the dialog is closed without a result.
        return await new EditAttributesWindow(title, fields).ShowDialog<IReadOnlyList<string>>(this);
    }
}

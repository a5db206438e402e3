/*
 * Opens the main window's modal dialogs, each awaited with ShowDialog and owned by this window,
 * and applies what the user confirms back to the document, options or editor. A null, false or
 * cancelled result usually leaves state unchanged. Methods that work on the drawing take _document
 * into a local first and stop with null or a message when no drawing is open. Several dialogs
 * return focus to GBO or to GaZ's content box on close.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Skia;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.App.Services;
using JalteTia.Core.Commands;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Fonts;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Editor.Spelling;
using JalteTia.IO;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;
using JalteTia.Licensing;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    public async Task<string> EditBlocksAsync(string selectedBlock)
    {
        var document = _document;
        if (document == null)
            return null;

        // Only blocks that pass IsEditableBlock are listed, sorted by name ignoring case, so
        // "door" and "Door" are ordered as one name.
        List<BlockEditItem> items = document.Blocks
            .Where(block => IsEditableBlock(block))
            .OrderBy(block => block.Name, StringComparer.OrdinalIgnoreCase)
            .Select(block => ToBlockEditItem(document, block))
            .ToList();

        return await BlockEditDialog(items, selectedBlock).ShowDialog<string>(this);
    }

    public async Task ShowUserDictionaryAsync()
    {
        SpellChecker checker = await Spelling.LoadAsync();
        await new UserDictionaryWindow(checker, LoadSpellingAsync).ShowDialog(this);
        // The dictionary window may have changed words, so an open GaZ editor re-runs spelling and
        // takes focus back from the closed dialog.
        if (GaZ.IsEditing)
        {
            GaZ.RefreshSpelling();
            GaZ.ContentBox.Focus();
        }
    }

    public async Task<bool> ShowDraftingSettingsAsync(DraftingSettingsTab tab)
    {
        var window = new DraftingSettingsWindow(_drafting, tab);
        // The flag is raised only while the dialog is shown, and the finally block clears it even
        // if ShowDialog throws.
        _isModalDialogOpen = true;
        bool saved;
        try
        {
            saved = await window.ShowDialog<bool>(this);
        }
        finally
        {
            _isModalDialogOpen = false;
        }

        // Settings are written out only when the dialog returns true. Cancelling leaves _drafting
        // unsaved here.
        if (saved)
            SaveDraftingSettings();
        GBO.Focus();
        return true;
    }

    public async Task ShowFindReplaceAsync()
    {
        var document = _document;
        if (document == null)
        {
            WriteLine("No drawing is open.");
            return;
        }

        // Each callback captures the local document, so find, replace, select and zoom keep acting
        // on the drawing that was open when the dialog started.
        var window = new FindReplaceWindow(
            (text, options) => TextSearch.Find(document, text, options),
            (matches, find, replace, options) => ReplaceText(document, matches, find, replace, options),
            entities => SelectEntities(entities),
            entity => ZoomToEntities(entity));
        await window.ShowDialog(this);
    }

    public async Task ShowGeographicLocationAsync()
    {
        var document = _document;
        if (document == null)
        {
            WriteLine("No drawing is open.");
            return;
        }

        // The current viewport center is passed as the suggested point with Z fixed at 0, together
        // with the saved format and favorites.
        var input = new GeoLocationDialogInput(
            document.Settings.Geo,
            document.Settings.InsertionUnits,
            _options.GeoLatLongFormat,
            (IReadOnlyList<int>)_options.GeoFavorites,
            new Vector3d(GaW.Viewport.CenterX, GaW.Viewport.CenterY, 0d));
        GeoLocationDialogResult result = await GeographicLocationDialog(input).ShowDialog<GeoLocationDialogResult>(this);
        // A null result means the dialog was cancelled, so neither options nor location change.
        if (result == null)
            return;

        // The user's geo preferences are stored in the options before the location itself is
        // applied to the drawing.
        UpdateOptions(options => StoreGeoPreferences(options, result));
        ApplyGeoLocation(result.Location, "Geographic location");
    }

    public async Task ShowGraphicsConfigAsync()
    {
        var window = new GraphicsConfigWindow(GraphicsState());
        GraphicsConfigState state = await window.ShowDialog<GraphicsConfigState>(this);
        if (state != null)
        {
            ApplyGraphics(state);
            WriteLine($"Graphics renderer: {GaW.ActiveRenderer}.");
        }
    }

    public async Task<HatchDialogResult> ShowHatchDialogAsync(HatchDialogState state)
    {
        return await new HatchDialogWindow(state)
        {
            ShowPreview = GaW.ShowTransientPreview,
            PatternSegments = GetHatchPatternSegments
        }.ShowDialog<HatchDialogResult>(this);
    }

    public async Task ShowInputSearchOptionsAsync()
    {
        // The dialog returns an edit to run on the options section rather than new values. Null
        // means there is nothing to apply.
        Action<JalteTiaSettings.OptionsSection> apply =
            await InputSearchOptionsDialog(_options).ShowDialog<Action<JalteTiaSettings.OptionsSection>>(this);
        if (apply != null)
            UpdateOptions(apply);
        GBO.Focus();
    }

    public async Task<LineTypeDialogResult> ShowLineTypeManagerAsync(
        LineTypeDialogState state,
        Func<string, IReadOnlyList<LineTypeDialogItem>> loadItems)
    {
        return await new LineTypeManagerWindow(state, loadItems).ShowDialog<LineTypeDialogResult>(this);
    }

    public async Task<string> EditLotLabelStyleAsync(string styleJson, int lotNumber)
    {
        if (_editor == null)
            return null;

        // A style string that does not parse falls back to LoteamentoStyle.Default, so the dialog
        // always opens with a usable style.
        LoteamentoStyle style = LoteamentoStyle.Parse(styleJson) ?? LoteamentoStyle.Default;
        var window = new ReurbLabelStyleWindow(
            style.ToLook(),
            _editor.TextMeasurer,
            _editor.AnnotationHeights,
            lotNumber,
            new LotStyleExtras(style.QuadraNames, style.Color, style.ColorIndex));

        // The override is read once into a local, so the same delegate decides both the null check
        // and the call.
        var dialogOverride = LabelStyleDialogOverride;
        bool confirmed = dialogOverride != null
            ? await dialogOverride(window)
            : await window.ShowDialog<bool>(this);
        // Both the dialog's return and window.Result must be true. Either one being false returns
        // null and discards the edits.
        if (!confirmed || !window.Result)
            return null;

        LotStyleExtras extras = window.LotExtras;
        // The edited look is merged with the lot extras (quadra names and color) and serialized
        // back to a JSON string.
        return LoteamentoStyle.Custom(window.Style, extras.QuadraNames, extras.Color, extras.ColorIndex)
            .ToJson()
            .ToJsonString();
    }
}

/*
 * Connects the terrain viewer's toolbar, menu and tab controls to view changes, tool selection,
 * image export and video recording. Menu and toolbar toggles for the overlay and for markers copy
 * each other's checked state, so each pair always agrees. During recording,
 * ComposeAndStampFrameAsync takes a frame from the given step, stamps caption lines headed by a
 * label onto it, writes it to the record session on a worker thread, and then advances the frame
 * cursor. LinkSlider keeps each number field and its slider showing the same value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

public sealed partial class TerrainViewerWindow : UmbrellaWindow
{
    /// <summary>Capture one exported video frame, stamp the overlay lines (headed by
    /// <paramref name="label"/>) onto it and append it to the clip off the UI thread.</summary>
    private async Task ComposeAndStampFrameAsync(
        Func<Task<(byte[] Raw, int Width, int Height)>> step, string label)
    {
        var (raw, width, height) = await step();
        // The caption lines are collected before Task.Run, so the worker thread gets a finished
        // list with the label first.
        List<string> overlay = CaptureCaptionLines().Prepend(label).ToList();
        await Task.Run(() =>
        {
            StampRaw(raw, width, height, overlay);
            // A record session must already exist here. If _recordToken is cancelled, the await
            // throws, and the cursor below is not advanced.
            _recordSession!.Write(raw, width, height, string.Empty);
        }, _recordToken);
        _recordCursor++;
    }

    private void OnFitClick(object? sender, RoutedEventArgs e)
    {
        view.Fit();
    }

    private void OnPerspectiveClick(object? sender, RoutedEventArgs e)
    {
        view.SetPerspective(perspectiveToggle.IsChecked == true);
        ToolTip.SetTip(perspectiveToggle, perspectiveToggle.IsChecked == true
            ? Loc.Get("TerrainViewerPerspective") : Loc.Get("TerrainViewerOrthographic"));
    }

    /// <summary>
    /// If both tabs are checked, Overview wins here, while OnToolTabChanged gives Flow priority. If
    /// neither is checked, the tool is set to an empty string.
    /// </summary>
    private void OnTabChanged(object? sender, RoutedEventArgs e) => SetTool(_overviewTab.IsChecked == true ? ToolOverview : _flowTab.IsChecked == true ? ToolFlow : string.Empty);

    private void OnToolTabChanged(object? sender, RoutedEventArgs e) => SetTool(_flowTab.IsChecked == true ? ToolFlow : _overviewTab.IsChecked == true ? ToolOverview : string.Empty);

    private void OnSpinClick(object? sender, RoutedEventArgs e) => SetSpin(spinToggle.IsChecked == true);

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        await ExportImageAsync();
    }

    private async void OnExportVideoClick(object? sender, RoutedEventArgs e)
    {
        await ToggleVideoRecordingAsync();
    }

    private void OnLegendToggleClick(object? sender, RoutedEventArgs e)
    {
        // A sender that is not a ToggleButton hides the legend.
        legendHost.IsVisible = (sender as ToggleButton)?.IsChecked == true;
    }

    private void OnOverlayMenuClick(object? sender, RoutedEventArgs e)
    {
        // Comparing with true turns an unset (null) check state into false.
        _overlayToggle.IsChecked = _overlayMenuToggle.IsChecked == true;
    }

    private void OnOverlayToggleClick(object? sender, RoutedEventArgs e)
    {
        _overlayMenuToggle.IsChecked = _overlayToggle.IsChecked == true;
    }

    private void OnMarkersMenuClick(object? sender, RoutedEventArgs e)
    {
        _markersToggle.IsChecked = _markersMenuToggle.IsChecked == true;
    }

    private void OnMarkersToggleClick(object? sender, RoutedEventArgs e)
    {
        _markersMenuToggle.IsChecked = _markersToggle.IsChecked == true;
    }

    private void OnHelpClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control) ToolTip.SetIsOpen(control, true);
    }

    /// <summary>Keep a number field and its slider showing the same value: the slider writes the
    /// field rounded to one decimal, the field moves the slider clamped to its range.</summary>
    private static void LinkSlider(NumberField field, Slider slider)
    {
        // Both handlers share this flag, so a change made by one handler does not echo back
        // through the other.
        bool syncing = false;
        slider.ValueChanged += (_, _) =>
        {
            if (syncing) return;
            syncing = true;
            field.Value = Math.Round(slider.Value, 1);
            syncing = false;
        };
        field.ValueChanged += (_, _) =>
        {
            if (syncing) return;
            syncing = true;
            // For example, a field value of 150 on a 0–100 slider moves the slider to 100, and the
            // field keeps 150 because the guard blocks the slider's echo.
            slider.Value = Math.Clamp(field.Value, slider.Minimum, slider.Maximum);
            syncing = false;
        };
    }
}

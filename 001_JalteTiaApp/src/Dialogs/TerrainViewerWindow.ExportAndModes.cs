/*
 * Holds the viewer's export and mode-switching actions: saving a PNG capture of the 3D view,
 * recording a water video, sending water depths to the drawing, and turning GPU view, study mode
 * and restored water settings on or off. The video action keeps its CancellationTokenSource in
 * _videoCts, so a second click on the same button stops the recording. The modes depend on one
 * another: GPU view first builds the water scene, then switches study on and awaits AfterReady,
 * which turning study off replaces with a ditch-water rebuild. Every mode change ends by
 * reapplying layout, legend, study controls, look and water caption.
 */
namespace JalteTia.App.Dialogs;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.Core.Terrain;
using JalteTia.Rendering;

public sealed partial class TerrainViewerWindow : UmbrellaWindow {
    /// <summary>
    /// Returns without a message when the picker is cancelled or the chosen file has no local path.
    /// </summary>
    private async Task ExportImageAsync() {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions {
            Title = Strings.ExportImageTitle(),
            SuggestedFileName = Strings.ExportImageFileName(),
            DefaultExtension = Strings.ImageExtension(),
            FileTypeChoices = [new FilePickerFileType(Strings.ImageTypeName()) { Patterns = [Strings.ImagePattern()] }]
        });
        var path = file?.TryGetLocalPath();
        if (path == null)
            return;
        // Math.Max turns a SelectedIndex of -1 (nothing selected) into 0, so the first PNG size
        // entry is used.
        var (_, width, height) = PngSizes[Math.Max(0, _pngSizeBox.SelectedIndex)];
        var png = await view.CaptureAsync(width, height);
        // Markers are stamped onto the raw capture first, then the caption is added, then the
        // attribution taken from the basemap label's text.
        await File.WriteAllBytesAsync(path, AddAttribution(Captioned(StampMarkers(png)), basemapLabel.Text));
        noteLabel.Text = string.Concat(Strings.ImageSavedPrefix(), path);
    }

    /// <summary>
    /// While a recording runs, this call only cancels it; the running call's finally block then
    /// resets the state and the button.
    /// </summary>
    private async Task ToggleVideoRecordingAsync() {
        if (_videoCts != null) {
            _videoCts.Cancel();
            return;
        }
        // Recording needs Windows and a water scene; either lacking ends the call before any file
        // is chosen.
        if (!OperatingSystem.IsWindows() || await EnsureWaterSceneAsync() == null)
            return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions {
            Title = Strings.ExportVideoTitle(),
            SuggestedFileName = Strings.ExportVideoFileName(),
            DefaultExtension = Strings.VideoExtension(),
            FileTypeChoices = [new FilePickerFileType(Strings.VideoTypeName()) { Patterns = [Strings.VideoPattern()] }]
        });
        var path = file?.TryGetLocalPath();
        if (path == null)
            return;
        var (_, width, height) = PngSizes[Math.Max(0, _pngSizeBox.SelectedIndex)];
        // The source is stored before the first await, so a click during recording reaches the
        // cancel branch above.
        _videoCts = new CancellationTokenSource();
        VideoButton.Content = IconLabel(Strings.RecordIcon(), Strings.StopRecordingLabel());
        try {
            var frames = await RecordWaterVideoAsync(path, _videoCts.Token, width, height, OnVideoProgress);
            noteLabel.Text = string.Concat(Strings.VideoSavedPrefix(), path, Strings.VideoFramesSeparator(), frames.ToString(System.Globalization.CultureInfo.InvariantCulture), Strings.VideoFramesSuffix());
        } catch (OperationCanceledException) {
            noteLabel.Text = Strings.VideoCancelled();
        } catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException) {
            noteLabel.Text = ex.Message;
        } finally {
            // Nulling the field is what allows the next click to start a new recording.
            _videoCts.Dispose();
            _videoCts = null;
            VideoButton.Content = IconLabel(Strings.RecordIcon(), Strings.RecordVideoLabel());
            UpdateCommandStates();
        }
    }

    /// <summary>
    /// Depths come from the rain run if there is one, otherwise from the fill level; with neither,
    /// null depths and an empty label are still sent with the analysis.
    /// </summary>
    private async Task SendWaterToDrawingAsync() {
        var water = waterScene;
        var send = WaterToDrawing;
        if (water == null || send == null)
            return;
        float[] depths = null;
        var label = string.Empty;
        var rain = RainScene?.Rain;
        if (rain != null) {
            // The array is cloned, so later rain steps do not change what was handed over.
            depths = (float[])rain.MaxDepth.Clone();
            label = string.Concat(
                Strings.RainLabelPrefix(),
                rain.Settings.RainMm.ToString(Strings.RainNumberFormat(), System.Globalization.CultureInfo.InvariantCulture),
                Strings.RainLabelDuration(),
                (rain.Settings.DurationSeconds / 60d).ToString(Strings.RainNumberFormat(), System.Globalization.CultureInfo.InvariantCulture),
                Strings.RainLabelTime(),
                FormatClock(rain.Time),
                Strings.RainLabelSuffix());
        } else if (waterLevelToggle.IsChecked == true) {
            var level = waterLevelSlider.Value;
            depths = new float[water.Grid.Z.Length];
            for (var i = 0; i < depths.Length; i++)
                depths[i] = water.Grid.IsValid(i) ? (float)Math.Max(level - water.Grid.Z[i], 0d) : 0f;
            label = string.Concat(Strings.FillLabelPrefix(), level.ToString(Strings.FillLevelFormat(), System.Globalization.CultureInfo.InvariantCulture), Strings.FillLabelSuffix());
        }
        await send(water.Analysis, depths, label);
        noteLabel.Text = string.Concat(Strings.WaterSentPrefix(), depths == null ? string.Empty : Strings.WaterSentDepths(), Strings.WaterSentSuffix());
    }

    private async Task SetGpuViewAsync(bool on) {
        _gpuViewToggle.IsChecked = on;
        rainButton.IsEnabled = clearRainButton.IsEnabled = on;
        // Video stays disabled on platforms other than Windows, matching the check in
        // ToggleVideoRecordingAsync.
        VideoButton.IsEnabled = on && OperatingSystem.IsWindows();
        if (!on) {
            // GPU rain is cleared only if it was started, so turning off twice does not clear
            // twice.
            if (_gpuRainActive) {
                _gpuRainActive = false;
                ClearRain();
            }
            view.IsVisible = _glBorder.IsVisible = statsLabel.IsVisible = legendHost.IsVisible = false;
            view.Clip = null;
            Grid.SetColumnSpan(view, 1);
            ApplyCompareLayout();
            UpdateLegend();
            UpdateStudyControls();
            ApplyLook();
            RefreshWaterCaption();
            return;
        }
        // Turning on needs the water scene and then study mode, because study supplies the field
        // the view shows.
        if (waterScene == null && await EnsureWaterSceneAsync() == null)
            return;
        if (study == null || studyToggle.IsChecked != true)
            await SetStudyAsync(true);
        // Waits for any pending ditch-water rebuild that was stored when study was last switched
        // off.
        await AfterReady;
        if (!_gpuRainActive) {
            _gpuRainActive = true;
            ClearRain();
        }
        // The field is only reassigned when the view holds a different object.
        if (!ReferenceEquals(view.Field, field))
            view.SetField(field);
        view.AnimateViews = view.AnimateViews;
        view.IsVisible = statsLabel.IsVisible = legendHost.IsVisible = true;
        view.SetCamera(view.Camera, false);
        ApplyCompareLayout();
        UpdateLegend();
        UpdateStudyControls();
        ApplyLook();
        RefreshWaterCaption();
        noteLabel.Text = string.Concat(Strings.GpuViewPrefix(), layersOn.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), Strings.GpuViewSuffix());
    }

    private async Task SetStudyAsync(bool on) {
        studyToggle.IsChecked = on;
        if (!on) {
            studyPanel.IsVisible = false;
            studyDepths = null;
            waterScene?.ShowStill(null);
            // Leaving study also disables the GPU view toggle, since GPU view relies on study.
            _studyExportButton.IsEnabled = _studyDrawButton.IsEnabled = _gpuViewToggle.IsEnabled = false;
            UpdateStudyControls();
            // The rebuild task is stored rather than awaited, so SetGpuViewAsync can await it
            // later.
            AfterReady = RebuildDitchWaterAsync();
            ApplyLook();
            RefreshWaterCaption();
            return;
        }
        // Without drainage data the toggle stays checked but no panel is shown.
        if (Drainage == null)
            return;
        var water = await EnsureWaterSceneAsync();
        if (water == null)
            return;
        ShowStudy(water);
        studyPanel.IsVisible = true;
        _studyDrawButton.IsEnabled = true;
        _studyExportButton.IsEnabled = true;
        ApplyLook();
        RefreshWaterCaption();
    }

    /// <summary>
    /// Rebuilds the water toggles from saved values; a null fill level means the level toggle is
    /// off.
    /// </summary>
    private async Task RestoreWaterAsync(double? fillLevel, bool showFlow, bool showPonding) {
        if (fillLevel is { } level) {
            waterLevelToggle.IsChecked = true;
            // The saved level is clamped to the slider range, e.g. 120 with a maximum of 100
            // becomes 100.
            waterLevelSlider.Value = Math.Clamp(level, waterLevelSlider.Minimum, waterLevelSlider.Maximum);
        } else {
            waterLevelToggle.IsChecked = false;
        }
        waterPathsToggle.IsChecked = showFlow;
        pitsCheck.IsChecked = showPonding;
        // When nothing is turned on, the water scene is not built and the look is left as it was.
        if (!(fillLevel.HasValue | showFlow | showPonding))
            return;
        await EnsureWaterSceneAsync();
        ApplyLook();
        RefreshWaterLevelLabel();
        RefreshWaterCaption();
    }
}

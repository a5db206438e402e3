/*
 * Builds the water simulation for the terrain view, runs a drainage comparison in the background,
 * and records rain animations to MP4. BuildWaterAsync creates a WaterScene from the surface,
 * subscribes to its Changed event and gives its layer to the view. CompareAsync runs
 * CompareDrainage on a worker thread and publishes the results only if it is still the latest
 * request. Both recorders choose a frame size, clamp it to at most 3840×2160 with even dimensions,
 * and restart the rain paused. They then step the simulation by a fixed amount per frame, render,
 * capture and write each frame, and restore the rain controls afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.App.Services;
using JalteTia.Core.Cad;
using JalteTia.Core.Terrain;

namespace JalteTia.App.Dialogs;

public sealed partial class TerrainViewerWindow : UmbrellaWindow
{
    private async Task<WaterScene?> BuildWaterAsync()
    {
        noteLabel.Text = "…";
        try
        {
            WaterScene water = await WaterScene.CreateAsync(surface, default);
            // Math.Max turns a SelectedIndex of -1 (nothing selected) into 0, so the first
            // preset's speed is used.
            water.Speed = RainSpeeds[Math.Max(0, rainPresetCombo.SelectedIndex)].Item2;
            water.Changed += QueueWaterRefresh;
            waterScene = water;
            view.SetWater(water.Layer);
            ToDrawingButton.IsEnabled = WaterToDrawing != null;
            VideoButton.IsEnabled = OperatingSystem.IsWindows();
            noteLabel.Text = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{water.Grid.Columns} × {water.Grid.Rows} · {water.Grid.Cell} · {water.Analysis.Depressions.Count}");
            RefreshRain();
            return water;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OutOfMemoryException)
        {
            noteLabel.Text = ex.Message;
            // Clears waterTask so that a failed creation task is not kept.
            waterTask = null;
            return null;
        }
    }

    private async Task CompareAsync(List<DitchShape> ditches, string key)
    {
        // Cancels any comparison still running before starting this one; cts is kept locally so
        // the staleness checks below can tell whether this run is still current.
        compareCancel?.Cancel();
        CancellationTokenSource cts = compareCancel = new CancellationTokenSource();
        var surface = this.surface;
        if (surface == null)
        {
            return;
        }

        DrainageContext? drainage = drainageContext;
        if (drainage == null)
        {
            return;
        }

        // Outlets are the distinct positive accumulation ids of the network routes; ids of zero or
        // below are left out.
        List<int> outlets = networkRoutes
            .Select(r => r.AccumulationId)
            .Where(i => i > 0)
            .Distinct()
            .ToList();
        RainSettings rain = RainSettings;
        // Converts hours to seconds; for example, 2 hours gives 7200.
        double afterSeconds = drainage.Settings.AfterHours * 3600d;
        var budget = ComparisonBudget;
        Stopwatch watch = Stopwatch.StartNew();
        showBusy("…", 0d);
        var progress = new Progress<double>(p => showBusy("…", p));

        try
        {
            try
            {
                (VolumeResult volume, DrainageComparison comparison) = await Task.Run(
                    () => CompareDrainage(surface, ditches, outlets, rain, afterSeconds, budget, progress, cts.Token),
                    cts.Token);
                // Drops the results if a newer call has replaced compareCancel or afterKey has
                // changed while the work was running.
                if (compareCancel != cts || key != afterKey)
                {
                    return;
                }

                exactExcavation = volume.Cut;
                ditchText = key;
                Comparison = comparison;
                NumbersSeconds = watch.Elapsed.TotalSeconds;
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
        finally
        {
            // Hides the busy indicator only if this run is still current, so a newer comparison
            // keeps its own indicator.
            if (compareCancel == cts)
            {
                showBusy(null, null);
            }
        }

        // Reached only after the results are published; the stale and cancelled paths return
        // before this.
        RefreshAccumulation();
    }

    private async Task<int> RecordRainVideoAsync(
        string mp4Path,
        CancellationToken token,
        int maxWidth = 0,
        int maxHeight = 0,
        bool sideBySide = false,
        Action<double>? progress = null)
    {
        WaterScene? water = waterScene;
        if (water == null)
        {
            return 0;
        }

        WaterScene? compare = afterWater;
        if (compare == null)
        {
            return 0;
        }

        int w = maxWidth;
        int h = maxHeight;
        if (w <= 0 || h <= 0)
        {
            // The default size comes from the view bounds, at least 320×240, times render scaling;
            // width is doubled for side-by-side output.
            w = (int)(Math.Max(view.Bounds.Width, 320) * RenderScaling * (sideBySide ? 2 : 1));
            h = (int)(Math.Max(view.Bounds.Height, 240) * RenderScaling);
        }

        // A single scale factor keeps both sides within 3840×2160. For 5000×2000, cap = min(1,
        // 0.768, 1.08) = 0.768, giving 3840×1536.
        double cap = Math.Min(1.0, Math.Min(3840.0 / w, 2160.0 / h));
        // After the 64-pixel minimum, width is rounded down to a multiple of 4 and height to an
        // even number.
        w = Math.Max(64, (int)(w * cap)) & ~3;
        h = Math.Max(64, (int)(h * cap)) & ~1;
        RainSettings settings = RainSettings;

        // Pausing around StartRain restarts both scenes from the same settings without letting
        // them run; each frame advances them explicitly.
        water.Pause();
        compare.Pause();
        water.StartRain(settings);
        compare.StartRain(settings);
        water.Pause();
        compare.Pause();
        RefreshRain();

        const int frames = 600;
        // 600 frames cover twice the rain duration; a 60 s duration gives a step of 0.2 s.
        double step = settings.DurationSeconds * 2 / frames;
        int written = 0;
        using Mp4Writer writer = new(mp4Path, w, h, VideoFps);

        // Captures one frame, writes it on a worker thread, and counts it toward the returned
        // total.
        async Task Frame(Func<Task<(byte[], int, int)>> capture, string label)
        {
            (byte[] bgra, int fw, int fh) = await capture();
            await Task.Run(() => writer.Write(bgra, fw, fh, label), token);
            written += 1;
        }

        try
        {
            // In side-by-side mode both scenes advance together and each frame is captured from
            // the main view at the doubled width.
            if (sideBySide)
            {
                for (int i = 0; i < frames; i += 1)
                {
                    token.ThrowIfCancellationRequested();
                    await Task.Run(() =>
                    {
                        water.AdvanceRain(step);
                        compare.AdvanceRain(step);
                    }, token);
                    RenderNow();
                    await Frame(() => view.CaptureRawAsync(w, h), string.Empty);
                    progress?.Invoke((i + 1) / (double)frames);
                }
            }
            else
            {
                // In sequential mode the first 600 frames advance and capture the first scene from
                // view, and the next 600 do the same for the compare scene from afterView, for
                // 1200 frames in total.
                for (int i = 0; i < frames * 2; i += 1)
                {
                    token.ThrowIfCancellationRequested();
                    bool first = i < frames;
                    WaterScene scene = first ? water : compare;
                    var view = first ? this.view : afterView;
                    await Task.Run(() => scene.AdvanceRain(step), token);
                    RenderNow();
                    await Frame(() => view.CaptureRawAsync(w, h), first ? string.Empty : string.Empty);
                    progress?.Invoke((i + 1) / (double)(frames * 2));
                }
            }

            // Finish is not tied to the token, so a cancellation that arrives after the last frame
            // does not stop the file from being finalized.
            await Task.Run(writer.Finish, CancellationToken.None);
            return written;
        }
        finally
        {
            // Restores the rain display whether recording finished, was cancelled or threw.
            RefreshRain();
        }
    }

    private async Task<int> RecordWaterVideoAsync(
        string mp4Path,
        CancellationToken token,
        int maxWidth = 0,
        int maxHeight = 0,
        Action<double>? progress = null)
    {
        WaterScene? scene = await EnsureWaterSceneAsync();
        if (scene == null)
        {
            return 0;
        }

        WaterScene? rainSnap = RainScene;
        if (rainSnap == null)
        {
            return 0;
        }

        int w = maxWidth;
        int h = maxHeight;
        if (w <= 0 || h <= 0)
        {
            double s = RenderScaling;
            w = (int)(view.Bounds.Width * s);
            h = (int)(view.Bounds.Height * s);
        }

        double cap = Math.Min(1.0, Math.Min(3840.0 / w, 2160.0 / h));
        // Here both dimensions are only rounded down to even numbers.
        w = Math.Max(64, (int)(w * cap)) & ~1;
        h = Math.Max(64, (int)(h * cap)) & ~1;
        RainSettings settings = RainSettings;

        rainSnap.Pause();
        rainSnap.StartRain(settings);
        rainSnap.Pause();
        RefreshRain();

        const int frames = 600;
        double step = settings.DurationSeconds * 2 / frames;
        using Mp4Writer writer = new Mp4Writer(mp4Path, w, h, VideoFps);

        try
        {
            for (int i = 0; i < frames; i += 1)
            {
                token.ThrowIfCancellationRequested();
                await Task.Run(() => rainSnap.AdvanceRain(step), token);
                RenderNow();
                // Drives the water clock from the frame index; for example, frame 42 gives 42 / 30
                // / 1.4 = 1.0.
                view.WaterClockOverride = i / 30d / 1.4;
                recording = true;
                // When spinning is on, the view turns by one 1/30 s step for each captured frame.
                if (spinToggle.IsChecked == true)
                {
                    SpinStep(1 / 30d);
                }

                (byte[] bgra, int fw, int fh) = await view.CaptureRawAsync(w, h);
                // Markers are stamped into the raw pixels and the caption lines are built on this
                // thread, before the write moves to a worker.
                StampMarkers(bgra, fw, fh);
                var lines = WaterCaptionLines();
                await Task.Run(() => writer.Write(bgra, fw, fh, lines), token);
                // Progress and UI pumping happen on frames 0, 5, 10 and so on, which limits how
                // often the UI is updated.
                if (i % 5 == 0)
                {
                    progress?.Invoke((i + 1) / (double)frames);
                    PumpUi();
                }
            }

            await Task.Run(writer.Finish, CancellationToken.None);
            // Every completed iteration writes one frame, so the frame constant equals the count
            // written.
            return frames;
        }
        finally
        {
            recording = false;
            view.WaterClockOverride = null;
            // The clear-rain button is enabled again only while the scene still has rain.
            clearRainButton.IsEnabled = rainSnap.Rain != null;
            RefreshRain();
        }
    }
}

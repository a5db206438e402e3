/*
 * Captures the terrain viewer as PNG images and applies drainage-study decisions, route edits and
 * generated route networks as undoable edits. A capture places the plan view and the 3D view side
 * by side in one RGBA buffer, stamps caption lines onto it, then encodes it with SkiaSharp.
 * Decision, route and network edits all go through ApplyEditAsync, which keeps studyBusy set while
 * the edit runs, and each is followed by a redraw of the study from the water scene. Route
 * generation runs off the UI thread under a cancellation token whose source replaces any earlier
 * one.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Terrain viewer: plan and 3D views with the drainage study.
/// </summary>
public sealed partial class TerrainViewerWindow : UmbrellaWindow
{
    private async Task<byte[]> CapturePngAsync(int width, int height)
    {
        // A non-positive size falls back to the view bounds, with the width doubled because the
        // composite holds two panels. For example, a 400 by 200 view at scaling 1.5 gives
        // 400×1.5×2 = 1200 wide and, with the height clamped to 240, 240×1.5 = 360 high.
        if (width <= 0 || height <= 0)
        {
            width = (int)(Math.Max(view.Bounds.Width, 320d) * RenderScaling * 2d);
            height = (int)(Math.Max(view.Bounds.Height, 240d) * RenderScaling);
        }
        var (raw, w, h) = await CompositeRawAsync(width, height);
        StampRaw(raw, w, h, CaptureCaptionLines());
        // Rgba8888 matches the four bytes per pixel in raw, whose length is total×rows×4 as built
        // by CompositeRawAsync.
        using var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque));
        Marshal.Copy(raw, 0, bitmap.GetPixels(), raw.Length);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 95);
        return data.ToArray();
    }

    private async Task<(byte[] Pixels, int Width, int Height)> CompositeRawAsync(int width, int height)
    {
        // Each panel gets half the width, at least 32, rounded down to even by clearing the low
        // bit: a width of 1203 gives 601, then 600.
        int W = Math.Max(32, width / 2) & ~1;
        var (plan, planWidth, h) = await view.CaptureRawAsync(W, height).ConfigureAwait(true);
        var (t3d, w3d, h3d) = await afterView.CaptureRawAsync(W, height).ConfigureAwait(true);
        int total = planWidth + w3d;
        // Only the shorter capture's row count is used, so every row copy stays inside both source
        // buffers.
        int rows = Math.Min(h, h3d);
        var out_ = new byte[total * rows * 4];
        for (int row = 0; row < rows; row++)
        {
            // Each output row is the plan row followed by the 3D row, with offsets in bytes at 4
            // per pixel.
            Buffer.BlockCopy(plan, row * planWidth * 4, out_, row * total * 4, planWidth * 4);
            Buffer.BlockCopy(t3d, row * w3d * 4, out_, (row * total + planWidth) * 4, w3d * 4);
        }
        // Panel divider.
        DrawCompareLabels(out_, total, rows, planWidth);
        // The returned width is the sum of the widths actually captured, which may differ from the
        // requested width.
        return (out_, total, rows);
    }

    private async Task<byte[]> CaptureSizedAsync(int width, int height)
    {
        byte[] raw = await view.CaptureAsync(width, height).ConfigureAwait(true);
        return Captioned(StampMarkers(raw));
    }

    /// <summary>
    /// Nothing is edited when the window is hidden or the study, drainage link or water scene is
    /// missing. The selection is then looked up in the study captured on entry.
    /// </summary>
    public async Task DecideAsync(int id, AccumulationClass cls, bool drain)
    {
        if (!IsVisible)
            return;
        var study = this.study;
        if (study is null)
            return;
        var drainage = Drainage;
        if (drainage is null)
            return;
        var scene = waterScene;
        if (scene is null)
            return;

        var decisions = study.With(id, cls, drain).Decisions();
        await ApplyEditAsync(drainage, (session, tx) => ApplyDecisions(session, tx, drainage, decisions), UiText.DecisionUndo());
        ShowStudy(scene);
        var item = study?.Find(id);
        if (item is not null)
        {
            drainageOverlay.Select(id);
            OnAccumulationSelected(item);
        }
    }

    private async Task ApplyEditAsync(DrainageLink drainage, Action<EditorSession, Transaction> edit, string label)
    {
        // studyBusy is reset in finally, so a failing edit still clears it.
        studyBusy = true;
        try
        {
            await drainage.Edit(label, edit);
        }
        finally
        {
            studyBusy = false;
        }
    }

    private async Task ApplyRouteEditAsync(RouteEdit edit)
    {
        var drainage = Drainage;
        if (drainage is null || drainageContext is null)
            return;
        var scene = waterScene;
        if (scene is null)
            return;

        // The pending route edit is cleared before the edit is applied.
        routeEdit = null;
        await ApplyEditAsync(drainage, (session, tx) => ApplyRoute(session, tx, drainage, edit), UiText.RouteUndo());
        ShowStudy(scene);
        drainageOverlay.SelectRoute(edit.Number);
        RefreshDitchTab();
        showSituation(null);
        await AfterReady;
    }

    /// <summary>
    /// A built scene is returned directly; otherwise every caller awaits the same BuildWaterAsync
    /// task, so the scene is built only once even under overlapping calls.
    /// </summary>
    private async Task<WaterScene> EnsureWaterSceneAsync()
    {
        if (waterScene != null)
            return waterScene;
        if (waterTask == null)
            waterTask = BuildWaterAsync();
        return await waterTask;
    }

    private async Task GenerateRoutesAsync()
    {
        var study = this.study;
        if (study is null)
            return;
        var drainage = Drainage;
        if (drainage is null)
            return;
        var project = drainageContext;
        if (project is null)
            return;
        var scene = waterScene;
        if (scene is null)
            return;

        var selected = study.Find(drainageOverlay.Selected);
        // A selected pond not yet marked to drain is switched to drain first, and the study is
        // re-read because that decision may replace it.
        if (selected is not null && selected.Class == AccumulationClass.Pond && !selected.Drain)
        {
            await DecideAsync(selected.Id, AccumulationClass.Pond, true);
            study = this.study ?? study;
        }

        // Any running generation is cancelled before a new token source takes its place.
        studyCancel?.Cancel();
        studyCancel = new CancellationTokenSource();
        var token = studyCancel.Token;
        generateButton.IsEnabled = false;
        _cancelButton.IsVisible = _cancelButton.IsEnabled = true;
        noteLabel.Text = UiText.GeneratingStatus();
        showNote(UiText.GeneratingNotice());
        var ditch = project.Settings.Ditch;
        // Progress posts each message to the context it was created on, so showBusy runs on the UI
        // thread while ComputeNetwork runs on a pool thread.
        var progress = new Progress<string>(message => showBusy(message));

        DrainageNetwork network;
        try
        {
            try
            {
                network = await Task.Run(() => ComputeNetwork(study, ditch, progress, token), token);
            }
            catch (OperationCanceledException)
            {
                showNote(UiText.CancelledNotice());
                noteLabel.Text = UiText.CancelledStatus();
                return;
            }
        }
        finally
        {
            // This runs after success, cancellation (including the early return) or failure, so
            // the buttons are always restored.
            _cancelButton.IsVisible = _cancelButton.IsEnabled = false;
            generateButton.IsEnabled = true;
            studyCancel = null;
        }

        LastNetwork = network;
        // With no routes, no edit is made; all warnings go to the note and only the first is
        // appended to the status.
        if (network.Routes.Count == 0)
        {
            showNote(string.Join(UiText.WarningSeparator(), network.Warnings));
            routeBar.BringIntoView();
            noteLabel.Text = UiText.NoRoutesStatus()
                + (network.Warnings.Count > 0 ? UiText.WarningSeparator() + network.Warnings[0] : string.Empty);
            return;
        }

        await ApplyEditAsync(drainage, (session, tx) => ApplyNetwork(session, tx, drainage, network), UiText.RouteUndo());
        // The first generated route becomes the live route.
        liveRoute = network.Routes[0].Route;
        ShowStudy(scene);
        showSituation(string.Join(UiText.WarningSeparator(), network.Warnings));
        noteLabel.Text = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{UiText.RoutesPrefix()}{network.Routes.Count}{UiText.OutletsInfix()}{network.Outlets.Count}{UiText.RoutesSuffix()}");
    }
}

/*
 * Handles the rain and ditch parts of the terrain viewer. It toggles rain on the current rain
 * scene, builds a second water scene carved with the enabled ditch routes, and undoes ditch edits
 * made on the drawing side. Each ditch set is keyed by a hash of route options, points and
 * bottoms. An unchanged key skips the background build and at most reruns the comparison. A
 * rebuilt scene replaces and disposes the previous one and restarts any rain that was falling.
 */
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Terrain;
using JalteTia.Editor;

namespace JalteTia.App.Dialogs;

/// <summary>지형 보기 창. 비가 오면 물이 어떻게 흐르는지 보고 물길을 넣어 그 흐름을 다시 본다.</summary>
public sealed partial class TerrainViewerWindow : UmbrellaWindow
{
    #region 비 — 뿌려서 지리로 물길을 다시 판다

    /// <summary>비를 뿌리거나, 내리는 비를 멈추거나, 멈춘 비를 다시 이어 간다.</summary>
    private async Task ToggleRainAsync()
    {
        if (await EnsureWaterSceneAsync() == null) return;
        WaterScene? scene = RainScene;
        if (scene == null) return;

        // The branches cycle the rain: running rain pauses, paused rain resumes, and with no rain
        // yet a fresh rain starts from the current settings.
        if (scene.Running) scene.Pause();
        else if (scene.Rain != null) scene.Resume();
        else scene.StartRain(RainSettings);

        // Clearing is offered only while some rain exists.
        clearRainButton.IsEnabled = scene.Rain != null;
        RefreshRain();
        RefreshWaterCaption();
        ApplyLook();
    }

    /// <summary>켜진 물길로 물 장면을 새로 짓는다. 물길이 그대로면 다시 짓지 않는다.</summary>
    private async Task RebuildDitchWaterAsync()
    {
        WaterScene? baseScene = waterScene;
        if (baseScene == null) return;

        // With the ditch box unchecked the list is empty, which gives an empty key and drops the
        // ditch scene below.
        List<DrainageNetworkRoute> routes = ditchCheck.IsChecked.GetValueOrDefault()
            ? networkRoutes.Where(IsDitchRoute).ToList()
            : new List<DrainageNetworkRoute>();

        var hash = new HashCode();
        foreach (DrainageNetworkRoute route in routes)
        {
            hash.Add(route.Plan.Options);
            for (int i = 0; i < route.Route.Points.Count; i++)
            {
                hash.Add(route.Route.Points[i]);
                hash.Add(route.Route.Bottoms[i]);
            }
        }
        string key = routes.Count != 0
            ? hash.ToHashCode().ToString(CultureInfo.InvariantCulture)
            : string.Empty;

        // A matching key needs no rebuild when a ditch scene exists or none is wanted. If the
        // ditches were marked dirty and the shown ditch text differs from the key, only the
        // comparison reruns.
        if (key == afterKey && (afterWater != null || key.Length == 0))
        {
            if (ditchesDirty && key.Length > 0 && ditchText != afterKey)
            {
                ditchesDirty = false;
                NumbersReady = CompareAsync(ditches, key);
            }
            return;
        }

        // The key is stored before the await, so a newer call changes afterKey and lets the check
        // after the build spot a stale result.
        afterKey = key;
        // Rain state is captured now because the old scene is disposed and its rain cleared
        // further down.
        bool hadRain = RainScene?.Rain != null;
        bool wasRunning = RainScene?.Running ?? false;
        WaterScene? scene = null;
        float[]? drop = null;

        List<DitchShape> shapes = routes.Select(r => DitchShape.From(r.Route)).ToList();
        ditches = shapes;
        ditchesDirty = false;
        // Any comparison still running for the previous shapes is cancelled.
        compareCancel?.Cancel();
        RefreshAccumulation();

        Stopwatch watch = Stopwatch.StartNew();
        if (key.Length > 0)
        {
            showBusy(hadRain ? "물길을 넣고 비를 다시 뿌리는 중…" : "물길을 넣는 중…", null);
            (scene, drop) = await Task.Run(() => BuildDitchWater(baseScene, shapes));
            // If another rebuild began meanwhile or the window was hidden, the fresh scene is
            // thrown away.
            if (key != afterKey || !IsVisible)
            {
                scene.Dispose();
                return;
            }
        }

        WaterScene? old = afterWater;
        if (hadRain) waterScene.ClearRain();
        old?.Dispose();
        afterWater = scene;
        if (scene != null)
        {
            scene.Drop = drop;
            scene.Speed = baseScene.Speed;
            scene.Changed += QueueWaterRefresh;
            if (view != null) AttachToView(scene);
        }
        showWater();

        if (hadRain)
        {
            WaterScene? rain = RainScene;
            if (rain != null)
            {
                RainSettings settings = RainSettings;
                rain.StartRain(settings);
                if (rainOnDitches && scene != null) scene.StartRain(settings);
                // For example, rain that was falling but paused is restarted and then paused at
                // once, so it stays paused.
                if (!wasRunning)
                {
                    rain.Pause();
                    if (rainOnDitches) scene?.Pause();
                }
            }
        }

        clearRainButton.IsEnabled = RainScene?.Rain != null;
        showBusy(null, null);
        RefreshWaterCaption();
        ApplyLook();
        AfterSeconds = watch.Elapsed.TotalSeconds;

        // With no ditch scene, the excavation, ditch text and comparison are cleared instead of
        // recomputed.
        if (scene == null)
        {
            exactExcavation = null;
            ditchText = string.Empty;
            Comparison = null;
            RefreshAccumulation();
        }
        else
        {
            NumbersReady = CompareAsync(shapes, key);
        }
    }

    /// <summary>도면 쪽 물길 편집을 되돌리고 물 장면을 맞춘다.</summary>
    private async Task UndoDitchesAsync(bool all)
    {
        Func<bool, Task>? undo = Drainage?.Undo;
        if (undo == null) return;
        WaterScene? scene = waterScene;
        if (scene == null) return;

        // The flag is reset in finally, so it drops even if the undo throws.
        undoing = true;
        try
        {
            await undo(all);
        }
        finally
        {
            undoing = false;
        }

        // The ditch display is reset only while ditches are shown.
        if (ditchCheck.IsChecked.GetValueOrDefault())
        {
            ResetDitches(scene);
            ShowRoute(null);
        }
        ditchNote.Text = all ? "물길 편집을 모두 되돌렸다." : "물길 편집을 되돌렸다.";
        await AfterReady;
    }

    #endregion
}

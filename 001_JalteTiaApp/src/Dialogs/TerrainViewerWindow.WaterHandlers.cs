/*
 * Event handlers for the terrain viewer's ditch and water controls. The one-line handlers run
 * their matching async work from UI events through async void. The water-level, pits and flow
 * toggles build the water scene only when being switched on. They then update what is shown and
 * refresh the water caption.
 */
using System.Collections.Generic;
using Avalonia.Interactivity;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Terrain;

namespace JalteTia.App.Dialogs;

/// <summary>The 3D terrain viewer.</summary>
public sealed partial class TerrainViewerWindow : UmbrellaWindow
{
    private async void ApplyDitchClick(object? sender, RoutedEventArgs e) => await RebuildDitchWaterAsync();

    private async void DitchSettingChanged(object? sender, RoutedEventArgs e) => await RebuildDitchWaterAsync();

    private async void RouteEdited(RouteEdit edit) => await ApplyRouteEditAsync(edit);

    private async void Retarget(double x, double y, int side) => await RetargetAsync(x, y, side);

    private async void Undo(object? s, RoutedEventArgs e) => await UndoDitchesAsync(false);

    private async void DoubleUndo(object? s, RoutedEventArgs e) => await UndoDitchesAsync(true);

    private async void Rebuild(object? sender, RoutedEventArgs e) => await RebuildAsync();

    private async void Redraw(object? sender, RoutedEventArgs e) => await RedrawAsync();

    /// <summary>Switch the water level on or off; its slider and field follow the check box.</summary>
    private async void WaterLevelToggled(object? sender, RoutedEventArgs e)
    {
        // Indeterminate (null) counts as off, so the slider and field are enabled only when the
        // box is definitely checked.
        waterLevelSlider.IsEnabled = waterLevelField.IsEnabled = waterLevelToggle.IsChecked == true;
        showWater();
        RefreshWaterCaption();
        if (waterLevelToggle.IsChecked == true)
        {
            // The scene is built only when switching on, so turning the level off never waits on
            // analysis.
            await EnsureWaterSceneAsync();
        }
        PersistSettings();
    }

    /// <summary>Show or hide the pits, with their count and the largest one's volume.</summary>
    private async void PitsToggled(object? sender, RoutedEventArgs e)
    {
        WaterScene? scene = null;
        bool show = pitsCheck.IsChecked == true;
        if (show)
        {
            scene = await EnsureWaterSceneAsync();
            // If no scene could be built, the pit list and summary text keep their previous
            // values.
            show = scene != null;
        }
        if (show)
        {
            IReadOnlyList<Depression> pits = TerrainWaterDrawing.Significant(scene!.Analysis, MarkedOnView);
            waterMarkers.Pits = pits;
            // With three pits, the text is "3", the count suffix, the first pit's formatted volume
            // and the volume suffix, formatted in ViewCulture.
            pitsSummary.Text = pits.Count != 0
                ? string.Create(ViewCulture, $"{pits.Count}{UiText.PitCountSuffix()}{TerrainWaterDrawing.Volume(pits[0].Volume)}{UiText.PitVolumeSuffix()}")
                : UiText.NoPits();
        }
        // This reads the check box and the waterScene field again rather than the local flag, so
        // the markers stay hidden when unchecked or when no scene exists.
        waterMarkers.IsVisible = pitsCheck.IsChecked == true && waterScene != null;
        RefreshWaterCaption();
    }

    private async void WaterFlowToggled(object? sender, RoutedEventArgs e)
    {
        if (waterPathsToggle.IsChecked == true)
        {
            // As with the water level, the scene is built only when flow is being shown.
            await EnsureWaterSceneAsync();
        }
        showWater();
        RefreshWaterCaption();
    }

    private async void RainToggled(object? sender, RoutedEventArgs e) => await ToggleRainAsync();
}

/*
 * Renders the terrain viewer's projections, readouts and water controls. World points are
 * projected relative to the field centre and base height, with height scaled by the exaggeration
 * slider. Depression summaries and single readings are written to the labels. The water-level
 * slider and numeric field update each other, using the shared levelSyncing flag to stop each
 * write from re-entering the other handler. The chosen rain preset speed is pushed into both water
 * scenes when they exist.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using SkiaSharp;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Terrain;
using JalteTia.Rendering.Gpu.Terrain3D;

namespace JalteTia.App.Dialogs;

public sealed partial class TerrainViewerWindow : UmbrellaWindow
{
    private SKPoint? ProjectWorld(double x, double y, double z, int width, int height)
    {
        (double, double)? screen = view.ProjectTo(new Vec3(x - field.CenterX, y - field.CenterY, (z - field.BaseZ) * exaggerationSlider.Value), width, height);
        // If the view returns no screen position, null is passed on to the caller.
        if (!screen.HasValue)
        {
            return null;
        }
        (double, double) point = screen.GetValueOrDefault();
        return new SKPoint((float)point.Item1, (float)point.Item2);
    }

    private (double, double)? Project(Vec3 point)
    {
        return view.Project(point);
    }

    private void ShowDepression(Depression depression)
    {
        pitsSummary.Text = string.Create(ViewCulture,
            $"{cpk.iqh.Cvx()}{depression.Id}{cpk.iqh.aG()}{TerrainWaterDrawing.Describe(depression)}{cpk.iqh.CvY()}{depression.BottomZ.ToString(cpk.iqh.Re(), ViewCulture)}{cpk.iqh.fe()}{depression.Depth.ToString(cpk.iqh.Re(), ViewCulture)}{cpk.iqh.Cvy()}{TerrainWaterDrawing.Area(depression.Area)}{cpk.iqh.eR()}");
        // The pick label repeats the same summary text.
        pickLabel.Text = pitsSummary.Text;
    }

    private void OnLevelSliderChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (levelSyncing)
        {
            return;
        }
        levelSyncing = true;
        // The field receives the slider value rounded to two decimals, so 3.14159 becomes 3.14.
        waterLevelField.Value = Math.Round(waterLevelSlider.Value, 2);
        levelSyncing = false;
        ApplyLook();
        RefreshWaterLevelLabel();
        RefreshWaterCaption();
    }

    private void OnLevelFieldChanged(object? sender, double value)
    {
        if (levelSyncing)
        {
            return;
        }
        levelSyncing = true;
        // Clamping keeps the slider inside its range: with a maximum of 10, a typed 12 moves the
        // slider to 10, while the field keeps 12.
        waterLevelSlider.Value = Math.Clamp(value, waterLevelSlider.Minimum, waterLevelSlider.Maximum);
        levelSyncing = false;
        ApplyLook();
        RefreshWaterLevelLabel();
        RefreshWaterCaption();
    }

    private void OnClearRainClick(object? sender, RoutedEventArgs e)
    {
        ClearRain();
    }

    private void OnRainSpeedChanged(object? sender, SelectionChangedEventArgs e)
    {
        // When nothing is selected, the index is -1, so Math.Max falls back to the first preset.
        double speed = RainSpeeds[Math.Max(0, rainPresetCombo.SelectedIndex)].Item2;
        WaterScene? rain = waterScene;
        if (rain != null)
        {
            rain.Speed = speed;
        }
        WaterScene? other = afterWater;
        if (other != null)
        {
            other.Speed = speed;
        }
    }

    private void ResetAndRefresh()
    {
        // The dirty flag is cleared before the rain refresh runs.
        waterDirty = false;
        RefreshRain();
    }

    private void ShowReading(double value)
    {
        pickLabel.Text = string.Create(ViewCulture, $"{cpk.iqh.CvX()}{value.ToString(cpk.iqh.bSg(), ViewCulture)}");
    }
}

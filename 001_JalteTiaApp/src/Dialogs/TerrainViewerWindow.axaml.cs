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
    private SKPoint? ProjectWorld(double x, double y, double z, ref hyq view)
    {
        (double, double)? screen = gal.ProjectTo(new Vec3(x - gaX.CenterX, y - gaX.CenterY, (z - gaX.BaseZ) * gap.Value), view.hmR, view.hmr);
        // Null when the point cannot be projected; callers skip it.
        if (!screen.HasValue)
        {
            return null;
        }
        (double, double) point = screen.GetValueOrDefault();
        return new SKPoint((float)point.Item1, (float)point.Item2);
    }

    private (double, double)? Project(Vec3 point)
    {
        return gal.Project(point);
    }

    private void ShowDepression(Depression depression)
    {
        gCc.Text = string.Create(gaL,
            $"{cpk.iqh.Cvx()}{depression.Id}{cpk.iqh.aG()}{TerrainWaterDrawing.Describe(depression)}{cpk.iqh.CvY()}{depression.BottomZ.ToString(cpk.iqh.Re(), gaL)}{cpk.iqh.fe()}{depression.Depth.ToString(cpk.iqh.Re(), gaL)}{cpk.iqh.Cvy()}{TerrainWaterDrawing.Area(depression.Area)}{cpk.iqh.eR()}");
        // The same text goes into both display fields.
        gam.Text = gCc.Text;
    }

    private void OnLevelSliderChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (gCl)
        {
            return;
        }
        // Guard flag set around the cross-update so the field's change handler returns early
        // instead of writing the slider back, which would loop between the two controls.
        gCl = true;
        // The field shows the slider level rounded to two decimals.
        gCB.Value = Math.Round(gCa.Value, 2);
        gCl = false;
        A();
        P();
        q();
    }

    private void OnLevelFieldChanged(object? sender, double value)
    {
        if (gCl)
        {
            return;
        }
        gCl = true;
        // Typed values outside the slider's range are clamped before assignment, so the slider
        // never holds a level it cannot show.
        gCa.Value = Math.Clamp(value, gCa.Minimum, gCa.Maximum);
        gCl = false;
        A();
        P();
        q();
    }

    private void OnClearRainClick(object? sender, RoutedEventArgs e)
    {
        ClearRain();
    }

    private void OnRainSpeedChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A selected index of -1 (no selection) falls back to the first speed entry.
        double speed = RainSpeeds[Math.Max(0, gCG.SelectedIndex)].Speed;
        WaterScene? rain = gCK;
        // Either scene may be null; each one present gets the same speed.
        if (rain != null)
        {
            rain.Speed = speed;
        }
        WaterScene? other = gbE;
        if (other != null)
        {
            other.Speed = speed;
        }
    }

    private void ResetAndRefresh()
    {
        gCL = false;
        p();
    }

    private void ShowReading(double value)
    {
        gam.Text = string.Create(gaL, $"{cpk.iqh.CvX()}{value.ToString(cpk.iqh.bSg(), gaL)}");
    }
}

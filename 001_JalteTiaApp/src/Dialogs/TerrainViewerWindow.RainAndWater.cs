/*
 * Handles the terrain viewer's water tools. It stamps pit circles and scene labels onto exported
 * images, builds and wires the water and rain panel, and keeps rain progress, ditch water and the
 * caption overlay up to date. Both export paths return early when there are no labels and no
 * visible pits; otherwise they hand off to DrawMarkers, which projects world points through
 * ProjectWorld and drops any that land off the image. The rain toolbar acts on RainScene, and
 * RefreshRain is the common refresh step once rain state changes.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.Core;
using JalteTia.Core.Terrain;
using JalteTia.Rendering.Gpu.Terrain3D;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;

namespace JalteTia.App.Dialogs;

public sealed partial class TerrainViewerWindow : UmbrellaWindow
{
    /// <summary>Stamp the pit circles and scene labels onto the RGBA capture
    /// buffer for export.</summary>
    private unsafe void StampMarkers(byte[] x, int y, int z)
    {
        // Drawing is skipped only when there are no labels and the pits are hidden or empty; in
        // that case the buffer is left untouched.
        if (sceneOverlay.Labels.Count == 0) { if (!waterMarkers.IsVisible || waterMarkers.Pits.Count <= 0) { return; } }
        // Pinning lets Skia draw straight into the caller's array, and the surface is disposed
        // before the pin is released. Rows are taken as tightly packed at y*4 bytes, so x must
        // hold at least y*z*4 bytes in RGBA order.
        fixed (byte* aa = x)
        {
            using SkiaSharp.SKSurface ab = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(y, z, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque), (nint)aa, y * 4);
            DrawMarkers(ab.Canvas, y, z);
        }
    }

    /// <summary>Stamp the markers over an encoded PNG (the window-capture path).</summary>
    internal byte[] StampMarkers(byte[] x)
    {
        // This uses the same early exit as the buffer overload, but returns the very same array
        // with no re-encode.
        if (sceneOverlay.Labels.Count == 0) { if (!waterMarkers.IsVisible || waterMarkers.Pits.Count <= 0) { return x; } }
        using SkiaSharp.SKBitmap y = SkiaSharp.SKBitmap.Decode(x);
        using SkiaSharp.SKCanvas z = new(y);
        // The markers are drawn at the decoded image's own size, so their scale follows the PNG
        // rather than the view.
        DrawMarkers(z, y.Width, y.Height);
        using SkiaSharp.SKData aa = y.Encode(SkiaSharp.SKEncodedImageFormat.Png, 95);
        return aa.ToArray();
    }

    /// <summary>Pit circles and scene labels - shared by both export paths.</summary>
    private void DrawMarkers(SkiaSharp.SKCanvas x, int y, int z)
    {
        // Text height scales with image height, with a floor of 13 px; a 1080-pixel-high image
        // gives 1080/62 ≈ 17.4 px.
        float aa = System.Math.Max(13f, z / 62f);
        using SkiaSharp.SKFont ab = new(SkiaSharp.SKTypeface.Default, aa);
        using SkiaSharp.SKPaint ac = new() { Typeface = ab.Typeface, TextSize = aa };
        using SkiaSharp.SKPaint ad = new() { Color = new SkiaSharp.SKColor(20, 24, 30, 205), IsAntialias = true };
        using SkiaSharp.SKPaint ae = new() { Color = SkiaSharp.SKColors.White, IsAntialias = true };
        using SkiaSharp.SKPaint af = new() { Color = new SkiaSharp.SKColor(255, 214, 64), IsAntialias = true, IsStroke = true, StrokeWidth = System.Math.Max(1.5f, z / 600f) };
        if (waterMarkers.IsVisible)
        {
            using SkiaSharp.SKPaint ag = new() { Color = new SkiaSharp.SKColor(64, 196, 255), IsAntialias = true, IsStroke = true, StrokeWidth = System.Math.Max(2f, z / 420f) };
            foreach (Depression ah in waterMarkers.Pits)
            {
                // Each pit is projected at its bottom elevation. The pattern rejects a null
                // projection and any point outside the inclusive range 0..y by 0..z.
                if (ProjectWorld(ah.X, ah.Y, ah.BottomZ, y, z) is SkiaSharp.SKPoint aj && aj.X >= 0 && aj.Y >= 0 && aj.X <= y && aj.Y <= z)
                {
                    // The radius is max(7, z/150); at 1080 px high that is 7.2 px.
                    x.DrawCircle(aj, System.Math.Max(7f, z / 150f), ag);
                }
            }
        }
        // This list holds the boxes already placed, so that later labels can be tested for overlap
        // against them.
        List<SkiaSharp.SKRect> ak = new();
        // Descending order on a bool puts strong labels first, so they win any overlap. The sort
        // is stable, so labels keep their original order within each group.
        foreach (SceneLabel al in sceneOverlay.Labels.OrderByDescending(l => l.Strong))
        {
            double am = surface.ElevationAt(al.X, al.Y);
            // The anchor sits on the terrain at the label's position; a NaN elevation means there
            // is no surface there, so the label is skipped.
            if (double.IsNaN(am))
            {
                continue;
            }
            if (ProjectWorld(al.X, al.Y, am, y, z) is not SkiaSharp.SKPoint an || an.X < 0 || an.Y < 0 || an.X > y || an.Y > z)
            {
                continue;
            }
            float ao = ac.MeasureText(al.Text);
            // The box sits above the anchor, from 1.9 to 0.5 text heights above it, with 6 px of
            // padding each side; the exaggerationSlider below it holds the leader line drawn to the anchor.
            SkiaSharp.SKRect ap = new(an.X - ao / 2 - 6, an.Y - aa * 1.9f, an.X + ao / 2 + 6, an.Y - aa * 0.5f);
            // Placement is greedy: the first box to claim an area keeps it.
            if (ak.Any(r => ap.IntersectsWith(r)))
            {
                continue; // another label already sits here - drop rather than clutter
            }
            ak.Add(ap);
            x.DrawRoundRect(ap, 4, 4, ad);
            if (al.Strong)
            {
                x.DrawRoundRect(ap, 4, 4, af);
            }
            // The leader line runs straight down from the box's bottom edge to the projected
            // anchor.
            x.DrawLine(an.X, ap.Bottom, an.X, an.Y, af);
            // The baseline sits 0.38 text heights above the box bottom, and the text starts 6 px
            // in from the left to match the padding.
            x.DrawText(al.Text, ap.Left + 6, ap.Bottom - aa * 0.38f, ab, ae);
        }
    }

    /// <summary>The standing-water scene.</summary>
    public WaterScene Water => waterScene;

    /// <summary>The scene whose rain the toolbar drives.</summary>
    private WaterScene RainScene => afterWater is { } w && !comparingViews && (studyToggle.IsChecked ?? false) ? w : waterScene;

    /// <summary>The scene whose rainfall the toolbar drives.</summary>
    public WaterScene RainWater => RainScene;

    /// <summary>The chosen pit / outlet marker circles.</summary>
    public WaterMarkers Markers => waterMarkers;

    /// <summary>The caption's own text.</summary>
    public string WaterCaption => waterBorder.IsVisible ? waterStatus.Text ?? string.Empty : string.Empty;

    /// <summary>Draws the standing-water analysis onto the drawing.</summary>
    public Func<WaterAnalysis, float[], string, Task> WaterToDrawing
    {
        get => waterExport;
        set => waterExport = value;
    }

    /// <summary>Pushes the typed rain numbers and the playback speed into the toolbar.</summary>
    public void SetRainNumbers(double rainMm, double minutes, double infiltrationMmPerHour, double speed)
    {
        rainDepthField.Value = rainMm;
        rainDurationField.Value = minutes;
        infiltrationField.Value = infiltrationMmPerHour;
        // This picks the preset whose speed is nearest the requested one by ratio on a log2 scale,
        // so 2x faster and 2x slower count as equally far. For example, a speed of 3 with presets
        // 2 and 4 gives |log2(2/3)| ≈ 0.585 against |log2(4/3)| ≈ 0.415, so 4 is chosen. The 1e-9
        // floor keeps a zero speed from dividing by zero.
        rainPresetCombo.SelectedIndex = System.Array.IndexOf(RainSpeeds, RainSpeeds.MinBy(s => System.Math.Abs(System.Math.Log2(s.Item2 / System.Math.Max(speed, 1e-9)))));
    }

    /// <summary>
    /// This method reads the surface statistics and field origin, so it needs both to be loaded
    /// first. Each call subscribes the handlers again.
    /// </summary>
    private Control BuildWaterPanel()
    {
        SurfaceStatistics x = surface.Statistics;
        waterLevelSlider.Minimum = x.MinZ;
        waterLevelSlider.Maximum = x.MaxZ;
        // The water level starts a quarter of the way up the elevation range; a range of 100..140
        // gives 110.
        waterLevelSlider.Value = x.MinZ + (x.MaxZ - x.MinZ) * 0.25;
        waterLevelField.Value = System.Math.Round(waterLevelSlider.Value, 2);
        waterLevelField.IsEnabled = false;
        rainDepthField.Value = 50d;
        rainDurationField.Value = 60d;
        infiltrationField.Value = 0d;
        waterBorder.Child = waterStatus;
        waterBorder.Bind(Border.BackgroundProperty, waterBorder.GetResourceObservable(""));
        // Markers use the window's projection and are positioned relative to the field centre and
        // base height.
        waterMarkers.Project = ProjectMarker;
        waterMarkers.Origin = (field.CenterX, field.CenterY, field.BaseZ);
        waterMarkers.Chosen += ShowDepression;
        waterLevelToggle.IsCheckedChanged += WaterLevelToggled;
        waterLevelSlider.ValueChanged += OnLevelSliderChanged;
        waterLevelField.ValueChanged += OnLevelFieldChanged;
        pitsCheck.IsCheckedChanged += PitsToggled;
        waterPathsToggle.IsCheckedChanged += WaterFlowToggled;
        rainButton.Click += RainToggled;
        clearRainButton.Click += OnClearRainClick;
        rainPresetCombo.SelectionChanged += OnRainSpeedChanged;
        ToDrawingButton.Click += OnToDrawingClick;
        VideoButton.Click += OnExportVideoClick;
        ToolTip.SetTip(waterLevelToggle, "");
        ToolTip.SetTip(pitsCheck, "");
        ToolTip.SetTip(waterPathsToggle, "");
        ToolTip.SetTip(rainButton, "");
        ToolTip.SetTip(clearRainButton, "");
        ToolTip.SetTip(ToDrawingButton, "");
        ToolTip.SetTip(VideoButton, "");
        // The panel is a two-column grid; AddFull rows span both columns.
        FieldGrid y = new(2, false, 0d);
        y.AddFull(waterLevelToggle);
        y.Add("", waterLevelField, null, "", false);
        y.AddFull(waterLevelSlider);
        y.AddFull(waterLabel);
        y.AddFull(pitsCheck);
        y.AddFull(waterLabel);
        y.AddFull(waterPathsToggle);
        y.Add("", rainDepthField, null, "", false);
        y.Add("", rainDurationField, null, "", false);
        y.Add("", infiltrationField, null, "", false);
        y.Add("", rainPresetCombo, null, "", false);
        y.AddFull(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6d, Children = { rainButton, clearRainButton } });
        y.AddFull(rainProgress);
        y.AddFull(rainStatus);
        y.AddFull(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6d, Children = { ToDrawingButton, VideoButton } });
        return y;
    }

    private void QueueWaterRefresh()
    {
        // The flag coalesces bursts of changes into one background-priority post; further calls do
        // nothing while it stays set.
        if (!waterDirty)
        {
            waterDirty = true;
            Dispatcher.UIThread.Post(ResetAndRefresh, DispatcherPriority.Background);
        }
    }

    private void RefreshWaterLevelLabel()
    {
        if (!waterLevelToggle.IsChecked.GetValueOrDefault())
        {
            waterLabel.Text = string.Empty;
            return;
        }
        if (waterScene is not { } x)
        {
            waterLabel.Text = "";
            return;
        }
        (double y, double z) = x.Grid.Flooded(waterLevelSlider.Value);
        waterLabel.Text = string.Create(ViewCulture, $"{TerrainWaterDrawing.Area(y)}{TerrainWaterDrawing.Volume(z)}");
    }

    /// <summary>Flooded area and volume at the water-surface slider's level,
    /// while the flood toggle is on.</summary>
    public (double Area, double Volume)? LevelNumbers => waterLevelToggle.IsChecked.GetValueOrDefault()
        && waterScene is { } w ? w.Grid.Flooded(waterLevelSlider.Value) : null;

    /// <summary>The rain toolbar's values as rainfall settings.</summary>
    public RainSettings RainSettings => new() { RainMm = rainDepthField.Value, DurationSeconds = rainDurationField.Value * 60d, InfiltrationMmPerHour = infiltrationField.Value };

    /// <summary>Stops the rainfall simulation in both scenes and resets the
    /// rain toolbar.</summary>
    public void ClearRain()
    {
        waterScene?.ClearRain();
        afterWater?.ClearRain();
        clearRainButton.IsEnabled = false;
        ApplyLook();
        RefreshRain();
    }

    private static string FormatClock(double x)
    {
        // Negative times clamp to zero. Hours come from TotalHours, so they can go past 24: 90061
        // s shows as 25:01:01.
        TimeSpan y = TimeSpan.FromSeconds(System.Math.Max(x, 0));
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{(int)y.TotalHours:00}:{y.Minutes:00}:{y.Seconds:00}");
    }

    private void RefreshRain()
    {
        WaterScene x = RainScene;
        RainSimulation y = x?.Rain;
        PushDitchWater();
        rainButton.Content = IconLabel("", x?.Running == true ? "" : y is not null ? "" : "");
        // In this chained assignment, all three rain fields are editable only while no simulation
        // exists.
        bool z = rainDepthField.IsEnabled = rainDurationField.IsEnabled = infiltrationField.IsEnabled = y is null;
        if (y is null)
        {
            rainProgress.Value = 0;
            rainStatus.Text = string.Empty;
        }
        else
        {
            WaterBalance aa = y.Balance;
            // Progress is measured over twice the rain duration, so a 60-minute storm at t = 3600
            // s shows 0.5. The floor of 1 s guards against a zero duration.
            rainProgress.Value = System.Math.Clamp(y.Time / System.Math.Max(y.Settings.DurationSeconds * 2, 1), 0, 1);
            rainStatus.Text = string.Create(ViewCulture, $"t {FormatClock(y.Time)} · {(y.Raining ? "" : "")}\nVolume added {TerrainWaterDrawing.Volume(aa.Rain)} · stored {TerrainWaterDrawing.Volume(aa.Stored)} · left the area {TerrainWaterDrawing.Volume(aa.Outflow)}{(aa.Infiltrated > 0 ? string.Create(ViewCulture, $" · soaked in {TerrainWaterDrawing.Volume(aa.Infiltrated)}") : string.Empty)} · deepest {y.DeepestNow}");
        }
        RefreshWaterCaption();
        view.Redraw();
        if (afterView.IsVisible)
        {
            afterView.Redraw();
        }
    }

    private void PushDitchWater()
    {
        // When the views are being compared, ditch water goes to the after view instead of the
        // main one.
        TerrainGlView x = comparingViews ? afterView : view;
        if (x.Ditches is not { } y)
        {
            return;
        }
        float[] z = System.Array.Empty<float>();
        // Only the after scene's rain feeds the ditches. Cells outside the grid (a negative index)
        // and negative depths both sample as 0.
        if (afterWater is { Rain: not null } aa)
        {
            z = y.BuildWater((px, py) => aa.Grid.CellAt(px, py) is int c and >= 0 ? System.Math.Max(aa.RawDepth[c], 0f) : 0f);
        }
        // The call is skipped when there is no new water and none is shown, so ditch water is
        // cleared only when there was some before.
        if (z.Length > 0 || x.DitchWater.Length > 0)
        {
            x.SetDitchWater(z);
        }
    }

    /// <summary>The caption's lines, one per row.</summary>
    public IReadOnlyList<string> WaterCaptionLines()
    {
        List<string> x = new();
        if (RainScene?.Rain is { } y)
        {
            // Duration is stored in seconds and shown in minutes; the infiltration part appears
            // only when it is above zero.
            x.Add(string.Create(ViewCulture, $"Rainfall: {y.Settings.RainMm:0.#} mm over {y.Settings.DurationSeconds / 60d:0.#} min{(y.Settings.InfiltrationMmPerHour > 0 ? string.Create(ViewCulture, $" · infiltrating {y.Settings.InfiltrationMmPerHour} mm/h") : string.Empty)} · t {FormatClock(y.Time)}"));
        }
        if (waterLevelToggle.IsChecked.GetValueOrDefault())
        {
            string aa = string.Create(ViewCulture, $"Water surface: {waterLevelSlider.Value}");
            string XSigned = LevelNumbers is { } xl ? string.Create(ViewCulture, $"  -  {TerrainWaterDrawing.Area(xl.Area)} m², {TerrainWaterDrawing.Volume(xl.Volume)}") : string.Empty;
            x.Add(aa + XSigned);
        }
        // Operator precedence makes this (toggle on and study set) or the before-after switch is on.
        if (studyToggle.IsChecked.GetValueOrDefault() && study is not null || compareToggle.IsChecked.GetValueOrDefault())
        {
            x.Add("");
        }
        else if (x.Count > 0 || waterPathsToggle.IsChecked.GetValueOrDefault() && waterScene is not null || pitsCheck.IsChecked.GetValueOrDefault() && waterScene is not null)
        {
            x.Add("");
        }
        return x;
    }

    private void RefreshWaterCaption()
    {
        // Rain numbers, water-surface gauges and the pits/paths caption share
        // one overlay.
        IReadOnlyList<string> x = WaterCaptionLines();
        // The overlay is hidden whenever there are no caption lines to show.
        waterBorder.IsVisible = x.Count > 0;
        waterStatus.Text = string.Join(Environment.NewLine, x);
        routeStatus.IsVisible = !x.Contains("");
    }
}

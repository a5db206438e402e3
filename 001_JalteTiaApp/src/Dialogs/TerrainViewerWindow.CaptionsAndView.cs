/*
 * Stamps caption lines onto rendered frames and holds the export and rain-speed tables, plus small
 * handlers that mostly forward UI events to ApplyLook, the 3D view or the drainage overlay.
 * Caption drawing has three entry points: StampCaption draws onto any Skia canvas, StampRaw wraps
 * a pinned RGBA buffer so the stamp is written straight into it, and Captioned decodes a PNG,
 * stamps it and re-encodes it. The main view and the second view mirror each other's cameras
 * through the shared cameraSyncing flag, which stops each update from echoing back. Work that may
 * start off the UI thread is posted to the Avalonia dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Terrain;
using JalteTia.Rendering.Gpu.Terrain3D;

namespace JalteTia.App.Dialogs;

/// <summary>The 3D terrain viewer window.</summary>
public sealed partial class TerrainViewerWindow : UmbrellaWindow
{
    /// <summary>
    /// A fixed culture for ShowLevel, so level readings format the same whatever the machine's
    /// locale is.
    /// </summary>
    private static readonly CultureInfo ViewCulture = CultureInfo.GetCultureInfo(cpk.iqh.bR());

    /// <summary>Draws the caption lines in a rounded box at the bottom left.</summary>
    public static void StampCaption(SkiaSharp.SKCanvas canvas, int width, int height, IReadOnlyList<string> lines)
    {
        // An empty list draws nothing, which also keeps lines.Max below from throwing on an empty
        // sequence.
        if (lines.Count == 0) return;
        // The font scales with frame height but never drops below 13: a 1080-pixel frame gives
        // 1080 / 55 ≈ 19.6, and any frame under 715 pixels tall uses 13.
        using var font = new SkiaSharp.SKFont(
            SkiaSharp.SKTypeface.Default, Math.Max(13f, height / 55f));
        // Dark box fill at alpha 205 of 255, so the frame shows faintly through it.
        using var box = new SkiaSharp.SKPaint
        { Color = new SkiaSharp.SKColor(20, 28, 38, 205) };
        using var text = new SkiaSharp.SKPaint
        { Color = SkiaSharp.SKColors.White, IsAntialias = true };
        // Used only to measure line widths, with the same typeface and size as the drawing font.
        using var measure = new SkiaSharp.SKPaint
        { Typeface = font.Typeface, TextSize = font.Size };
        // Line pitch is 1.45 times the font size.
        float line = font.Size * 1.45f;
        float width2 = lines.Max(l => measure.MeasureText(l));
        // The box sits 10 px from the left and bottom edges, with 10 px padding on each side of
        // the widest line and 8 px extra height. Two lines on a 1080 frame: pitch ≈ 28.5, so the
        // top ≈ 1080 − 10 − 57 − 8 = 1005.
        var rect = new SkiaSharp.SKRect(
            10, height - 10 - line * lines.Count - 8, 10 + width2 + 20, height - 10);
        canvas.DrawRoundRect(rect, 5, 5, box);
        // The baseline of line i is at top + 4 + pitch × (i + 0.78), which leaves room for the
        // ascent above the first baseline.
        for (int i = 0; i < lines.Count; i++)
            canvas.DrawText(lines[i], rect.Left + 10, rect.Top + 4 + line * (i + 0.78f),
                font, text);
    }

    /// <summary>Stamp over a raw RGBA frame.</summary>
    public static unsafe void StampRaw(byte[] rgba, int width, int height,
        IReadOnlyList<string> lines)
    {
        // Pins the array so the garbage collector cannot move it while the surface writes straight
        // into its memory. rgba must hold at least width × height × 4 bytes, tightly packed at
        // width × 4 bytes per row.
        fixed (byte* ptr = rgba)
        {
            using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(width, height,
                SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque), (nint)ptr, width * 4);
            // The surface is disposed inside the fixed block, so it never outlives the pin. The
            // stamp changes rgba in place.
            StampCaption(surface.Canvas, width, height, lines);
        }
    }

    /// <summary>The live render stamped with the caption lines.</summary>
    private byte[] Captioned(byte[] png)
    {
        var lines = WaterCaptionLines();
        // With no caption the original bytes come back untouched, skipping the decode and
        // re-encode.
        if (lines.Count == 0) return png;
        using var bmp = SkiaSharp.SKBitmap.Decode(png);
        using var canvas = new SkiaSharp.SKCanvas(bmp);
        StampCaption(canvas, bmp.Width, bmp.Height, lines);
        // Re-encodes to PNG. PNG is lossless, so the quality value of 95 has no visible effect.
        using var data = bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 95);
        return data.ToArray();
    }

    // PNG export sizes.
    public static readonly (string Label, int W, int H)[] PngSizes =
    {
        (cpk.iqh.Cvs(), 0, 0),
        (cpk.iqh.CvT(), 1920, 1080),
        (cpk.iqh.Cvt(), 3840, 2160),
        (cpk.iqh.CvU(), 7680, 4320),
    };

    /// <summary>
    /// Built from the drainage natural RGB triple so its swatches match the drainage colouring.
    /// </summary>
    private static readonly Color NaturalColor = Color.FromRgb(
        TerrainDrainage.NaturalRgb.Item1,
        TerrainDrainage.NaturalRgb.Item2,
        TerrainDrainage.NaturalRgb.Item3);

    private static readonly string[] ExtraLabels = {
        cpk.iqh.CuF(), cpk.iqh.BuW() };

    /// <summary>
    /// Each entry pairs a label with a seconds value, ascending from 1 to 3600.
    /// </summary>
    public static readonly (string Label, double Secs)[] RainSpeeds =
    {
        (cpk.iqh.Cvu(), 1), (cpk.iqh.CvV(), 10), (cpk.iqh.Cvv(), 60),
        (cpk.iqh.CvW(), 600), (cpk.iqh.Cvw(), 3600),
    };

    /// <summary>
    /// Background priority lets ApplyLook run after higher-priority dispatcher work queued ahead of
    /// it. The method can be called from any thread.
    /// </summary>
    private void QueueRefresh()
        => Dispatcher.UIThread.Post(ApplyLook, DispatcherPriority.Background);

    /// <summary>A cross-thread window mutation on the UI thread.</summary>
    private void UiOp(string op)
        => Dispatcher.UIThread.Post(() => { ApplyUiOp(op); });

    /// <summary>
    /// Keeps the orientation cube in step with the main camera's azimuth and elevation.
    /// </summary>
    private void SyncViewCube()
    {
        cube.Azimuth = view.Camera.Azimuth;
        cube.Elevation = view.Camera.Elevation;
    }

    private void GoToPoint(double e, double n) => view.GoTo(e, n);

    private void GoHome() => view.Home();

    private void SetAzimuth(double azimuth)
    {
        // The with-expression copies the current camera and changes only its azimuth.
        view.SetCamera(view.Camera with { Azimuth = azimuth }, false);
    }

    private void OnOptionClick(object? sender, RoutedEventArgs e) => ApplyLook();

    private void OnOptionValue(object? sender, double value) => ApplyLook();

    private void OnRangeChanged(object? sender, RangeBaseValueChangedEventArgs e) => ApplyLook();

    private void OnSecondRangeChanged(object? sender, RangeBaseValueChangedEventArgs e) => ApplyLook();

    private void OnThirdRangeChanged(object? sender, RangeBaseValueChangedEventArgs e) => ApplyLook();

    private void OnOtherOptionClick(object? sender, RoutedEventArgs e) => ApplyLook();

    /// <summary>
    /// An indeterminate toggle (null IsChecked) counts as off.
    /// </summary>
    private void OnInertiaClick(object? sender, RoutedEventArgs e) => view.Inertia = inertiaToggle.IsChecked ?? false;

    /// <summary>Cross-thread paint request → the marker strip.</summary>
    private void RepaintMarkers() => waterMarkers.InvalidateVisual();

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Pending compare and study runs are cancelled before the scenes are disposed.
        // Null-conditionals let the window close when none were started.
        compareCancel?.Cancel();
        studyCancel?.Cancel();
        waterScene?.Dispose();
        afterWater?.Dispose();
    }

    private void OnShowDrainageHeader(object? sender, EventArgs e)
        => header.IsVisible = Drainage != null;

    private void OnFocusView(object? sender, EventArgs e) => view.Focus();

    private (double X, double Y)? ProjectPoint(Vec3 p) => view.Project(p);

    private (double E, double N, double Elev)? PickGround(Point p)
    {
        var hit = view.PickTerrain(p);
        // A miss gives null. A hit is flattened to east, north and elevation.
        return hit == null ? null : (hit.East, hit.North, hit.Elevation);
    }

    private void OnAccumulationSelected(AccumulationItem item)
    {
        showDetail(item);
        // Generate is enabled only when a study exists and either some item in it, or the selected
        // item, is marked Drain.
        generateButton.IsEnabled =
            study != null && (study.All.Any(i => i.Drain) ||
            item.Drain);
    }

    private void FinishRouteEdit()
    {
        routeEdit = null;
        if (drainageContext is { } context)
        {
            // The null cast selects the BuildNotes overload that takes a planned-route map,
            // rebuilding notes with no planned routes.
            showNote(BuildNotes(context, (IReadOnlyDictionary<int, DrainagePlanRoute>?)null));
            showSituation((string?)null);
        }
        // Recomparison runs only when ditches changed, a comparison scene exists, afterKey is
        // non-empty and differs from ditchText. The dirty flag clears either way.
        if (ditchesDirty && afterWater != null && afterKey.Length > 0 && ditchText != afterKey)
            NumbersReady = CompareAsync(ditches, afterKey);
        ditchesDirty = false;
    }

    private void OnIndexChanged(int index) => RefreshAccumulation();

    private void OnRetargetClick(object? sender, RoutedEventArgs e) => BeginRetarget();

    private void OnOverlayHover(OverlayRoute route, DitchSection? section)
    {
        // Hovering a route without a section leaves the previous text in place.
        if (section.HasValue)
            pickLabel.Text = drainageOverlay.HoverText;
    }

    /// <summary>The 3D drove → the second view follows. The flag guards
    /// the echo path.</summary>
    private void OnMainCameraChanged()
    {
        // The overlay is told of every main-view change, before the guard, so it refreshes even
        // when the second view is hidden.
        drainageOverlay.ViewChanged();
        if (cameraSyncing || !afterView.IsVisible) return;
        // If setting the second view's camera raises its change handler, the flag makes
        // OnSecondCameraChanged return instead of pushing the camera back.
        cameraSyncing = true;
        afterView.SetCamera(view.Camera, false);
        cameraSyncing = false;
    }

    /// <summary>The second view drove → the 3D follows.</summary>
    private void OnSecondCameraChanged()
    {
        // Mirror of the guard above. There is no visibility check on this side.
        if (cameraSyncing) return;
        cameraSyncing = true;
        view.SetCamera(afterView.Camera, false);
        cameraSyncing = false;
    }

    /// <summary>
    /// Capturing the pointer keeps move events reaching the handle even when the pointer leaves it.
    /// </summary>
    private void OnCurtainPressed(object? s, PointerPressedEventArgs e)
        => e.Pointer.Capture(curtainHandle);

    private void OnCurtainMoved(object? s, PointerEventArgs e)
    {
        // Moves only count while the handle holds the capture.
        if (!ReferenceEquals(e.Pointer.Captured, curtainHandle)) return;
        if (curtainHandle.Parent is not Control host) return;
        // A zero-width host would divide by zero. Otherwise the curtain is a fraction of the
        // width: x = 300 in a 1200-wide host gives 0.25.
        if (host.Bounds.Width <= 0) return;
        SetCurtain(e.GetPosition(host).X / host.Bounds.Width);
    }

    private void OnCancelClick(object? s, RoutedEventArgs e) => studyCancel?.Cancel();

    private void OnSketchClick(object? s, RoutedEventArgs e) => BeginSketch();

    private void OnViewSelectionChanged(object? s, SelectionChangedEventArgs e) => ApplyLook();

    private void OnLayerSelectionChanged(object? s, SelectionChangedEventArgs e) => RebuildSceneLayers();

    internal static Control ColorNote(Color color, string text)
        => withDot(color, (Control)new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 11 });

    private void OnSectionToggleClick(object? s, RoutedEventArgs e)
    {
        // Flips the legend, then stores its new visibility.
        setLegendOpen(!legendHost.IsVisible);
        SectionMemory.Set(cpk.iqh.CtS(), cpk.iqh.Cuc(), legendHost.IsVisible);
    }

    /// <summary>A table cell builder: numeric cells stay on one line and
    /// align right; text cells wrap to two lines with the full text as tip.</summary>
    internal static TextBlock AddCell(Grid grid, int row, int col, string text
        , bool wrap, bool tapped = false)
    {
        // When wrap is true the cell stays on one line and aligns right. When false it
        // left-aligns, wraps to at most two lines with an ellipsis and gets the full text as a
        // tooltip. Every column except the first gets a 6 px left gap.
        var tb = new TextBlock
        {
            Text = text, FontSize = 11,
            TextWrapping = wrap ? TextWrapping.NoWrap : TextWrapping.Wrap,
            HorizontalAlignment = wrap ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            TextAlignment = wrap ? TextAlignment.Right : TextAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(col == 0 ? 0 : 6, 1, 0, 1),
        };
        // Tapped cells get an extra style class.
        if (tapped) tb.Classes.Add(cpk.iqh.Qq());
        if (!wrap)
        {
            tb.MaxLines = 2;
            tb.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTip.SetTip(tb, text);
        }
        Grid.SetRow(tb, row);
        Grid.SetColumn(tb, col);
        grid.Children.Add(tb);
        return tb;
    }

    private void OnRouteSelectionChanged(object? s, SelectionChangedEventArgs e) => RefreshAccumulation();

    /// <summary>Max over the values; null when any value is missing.</summary>
    internal static double? MaxOrNull(IEnumerable<double?> values)
        => values.Any(v => v is null) ? null : values.Max();

    /// <summary>Signed cell reading: 0 reads as zero without a sign.</summary>
    internal static string Signed(double value, Func<double, string> text)
        => Math.Abs(value) < 0.5 ? text(0)
            : (value < 0 ? cpk.iqh.agn() : cpk.iqh.lV()) + text(Math.Abs(value));

    private bool IsSelectedRoute(DrainageNetworkRoute x) => x.Number == drainageOverlay.SelectedRoute;

    /// <summary>
    /// With no route selection, every route counts as unplanned.
    /// </summary>
    private bool IsUnplannedRoute(DrainageNetworkRoute x) => selectedRoutes == null || !selectedRoutes.Contains(x.Number);

    private bool IsSelectedRouteBold(DrainageNetworkRoute x) => x.Number == drainageOverlay.SelectedRoute;

    private void FlushRouteEdit()
    {
        routesDirty = false;
        // The pending edit is previewed only while a drag is still running. It is cleared first,
        // so a later flush does not preview it again.
        if (routeEdit is { } line && drainageOverlay.Dragging)
        {
            routeEdit = null;
            PreviewEdit(line);
        }
    }

    private bool IsOtherRoute(DrainageNetworkRoute x) => x.Number != drainageOverlay.SelectedRoute;

    private void OnLevelSettled()
    {
        // Clears the compare flag, then reruns the study only when no study is running, no drag is
        // active, the study toggle is on, a scene and a drainage link both exist, and the drainage
        // fingerprint differs from the one last studied.
        compareBusy = false;
        if (!studyBusy && !drainageOverlay.Dragging && (studyToggle.IsChecked ?? false)
            && waterScene is { } scene && Drainage is { } link)
        {
            if (Fingerprint(link.Read()) != studyNote)
            {
                ShowStudy(scene);
                showSituation((string?)null);
            }
        }
    }

    private void ShowLevel(double value)
        => pickLabel.Text = cpk.iqh.CvX() + value.ToString(cpk.iqh.bSg(), ViewCulture);

    private (double X, double Y)? ProjectMarker(Vec3 p) => view.Project(p);

    private bool IsLayerShown(SceneLayer layer) => layersOn.Contains(layer.Key);

    private void OnSpinTick(object? sender, EventArgs e)
    {
        // UTC time, so local clock changes do not skew the interval.
        DateTime now = DateTime.UtcNow;
        // No spin step during recording, but lastTick still advances, so the first step after
        // recording does not jump by the whole recording time.
        if (!recording)
            SpinStep((now - lastTick).TotalSeconds);
        lastTick = now;
    }
}

/*
 * Lets the user set brightness, contrast and fade for an image, each from 0 to 100, with a live
 * preview. The constructor decodes a small copy of the image once and builds a slider and number
 * box for each setting through Row. Changes from either control, from Reset or from Set pass
 * through the shared updating flag, so the paired control follows without echoing back. Refresh
 * then redraws the preview from Result. OK closes with Result, Cancel closes with null, and
 * closing disposes the decoded bitmap.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using SkiaSharp;
using JalteTia.App.Controls;
using JalteTia.Core.Geometry;
using JalteTia.Core.Raster;
using JalteTia.Editor.Commands;
using JalteTia.Rendering;
using JalteTia.Rendering.Raster;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Brightness / contrast / fade controls with a live preview of the image at
/// those settings. Sliders and the numeric boxes are kept two-way in sync:
/// dragging moves the box, typing moves the slider.
/// </summary>
public sealed class ImageAdjustWindow : UmbrellaWindow
{
    /// <summary>
    /// Index 0 is brightness, 1 is contrast and 2 is fade; Result, Set and the layout loop all
    /// depend on this order.
    /// </summary>
    private readonly (Slider Slider, NumberField Box)[] rows;
    private readonly Image preview;

    // Decoded once: re-opening the raster on every slider tick would be ruinous.
    private readonly SKBitmap? source;
    /// <summary>
    /// Raised while one control is being moved to match the other, so the second control's handler
    /// does not fire back into the first and loop.
    /// </summary>
    private bool updating;

    public ImageAdjustWindow(ImageAdjustment current, string resolvedPath)
    {
        preview = new Image { Name = "imageAdjust-preview", Width = 160, Height = 160,
            Stretch = Avalonia.Media.Stretch.Uniform };
        Name = "imageAdjustWindow";
        Title = "Adjust Image";
        HelpCommand = "IMAGEADJUST";
        Width = 470;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Loaded before rows exist; Refresh returns early until both are set.
        source = LoadPreview(resolvedPath);

        rows =
        [
            Row("imageAdjustBrightness", current.Brightness),
            Row("imageAdjustContrast", current.Contrast),
            Row("imageAdjustFade", current.Fade),
        ];

        var grid = new Grid
        {
            ColumnDefinitions = new("Auto,*,Auto"),
            RowDefinitions = new("Auto,Auto,Auto"),
            RowSpacing = 8,
            ColumnSpacing = 8,
        };
        string[] names = ["Brightness", "Contrast", "Fade"];
        for (var r = 0; r < 3; r++)
        {
            var label = new TextBlock { Text = names[r], VerticalAlignment = VerticalAlignment.Center, MinWidth = 70 };
            Grid.SetRow(label, r);
            Grid.SetRow(rows[r].Slider, r);
            Grid.SetColumn(rows[r].Slider, 1);
            Grid.SetRow(rows[r].Box, r);
            Grid.SetColumn(rows[r].Box, 2);
            grid.Children.Add(label);
            grid.Children.Add(rows[r].Slider);
            grid.Children.Add(rows[r].Box);
        }

        var footer = new DialogFooter("OK", "Cancel", 88, true);
        var reset = new Button { Name = "imageAdjust-reset", Content = "Reset" };
        // Goes through Set, so all three rows and the preview change together with a single
        // redraw.
        reset.Click += (_, _) => Set(ImageAdjustment.Neutral);
        footer.Actions.Children.Add(reset);
        // Returning Result as the dialog result, and null from Cancel, lets the caller tell a
        // confirmed change from a dismissal.
        footer.Ok.Click += (_, _) => Close(Result);
        footer.Cancel.Click += (_, _) => Close(null);

        var previewFrame = new Border
        {
            Child = preview, Padding = new(4), BorderThickness = new(1),
            [!Border.BorderBrushProperty] = this.GetResourceObservable("UmbrellaMutedBrush").ToBinding(),
        };
        var head = new StackPanel
        {
            Margin = new(12), Spacing = 10,
            Children =
            {
                new SectionHeader("imageAdjust", "Image Settings",
                    "Stretch the tonal range before it is drawn.", null, previewFrame, true),
                new SectionHeader("imageAdjust", "Tonal Range",
                    "Adjust image values without changing vector geometry.", null, grid, true),
            },
        };

        // Footer first so it claims the bottom edge before the body.
        var dock = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(footer);
        dock.Children.Add(head);
        Content = dock;
        // Draws the preview once at the starting values.
        Refresh();
    }

    /// <summary>The adjustment as currently dialled in.</summary>
    public ImageAdjustment Result => new(
        (int)rows[0].Box.Value, (int)rows[1].Box.Value, (int)rows[2].Box.Value);

    /// <summary>Programmatically sets the controls (values clamp to range).</summary>
    public void Set(ImageAdjustment value)
    {
        // With the flag raised, both handlers ignore the six assignments below, so the preview is
        // redrawn once at the end instead of after each change.
        updating = true;
        var values = new[] { value.Brightness, value.Contrast, value.Fade };
        for (var i = 0; i < 3; i++)
        {
            rows[i].Slider.Value = values[i];
            rows[i].Box.Value = values[i];
        }

        updating = false;
        Refresh();
    }

    /// <summary>
    /// Builds a 0–100 slider and a number box with the same range; each handler copies its value to
    /// the partner under the updating flag and then refreshes the preview.
    /// </summary>
    private (Slider Slider, NumberField Box) Row(string name, int value)
    {
        var slider = new Slider
        {
            Name = $"{name}-slider", Minimum = 0, Maximum = 100, Value = value,
            SmallChange = 1, LargeChange = 10, MinWidth = 200,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var box = new NumberField(name, 0, 100, 1, 0, string.Empty, 64) { Value = value };
        slider.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty && !updating)
            {
                updating = true;
                // Slider values can be fractional while dragging, so the box gets the rounded
                // value (42.6 becomes 43), and Result reads the box.
                box.Value = System.Math.Round(slider.Value);
                updating = false;
                Refresh();
            }
        };
        box.ValueChanged += (_, v) =>
        {
            if (!updating)
            {
                updating = true;
                // The typed value moves the slider; because updating is raised, the slider's own
                // handler skips this change.
                slider.Value = v;
                updating = false;
                Refresh();
            }
        };
        return (slider, box);
    }

    /// <summary>
    /// Decodes a preview-sized copy of the image, at most 320 pixels on its
    /// longer side.
    /// </summary>
    private static SKBitmap? LoadPreview(string? resolvedPath)
    {
        // With no path there is no preview, but the sliders still work and still produce a Result.
        if (resolvedPath is null)
        {
            return null;
        }

        try
        {
            using var raster = RasterFormats.Open(resolvedPath);
            // Starts at the last level, which is kept if no level reaches 160 pixels on its longer
            // side.
            var levelIndex = raster.Levels.Count - 1;
            // Walks from the last level toward the first and stops at the first level whose longer
            // side is at least 160 pixels.
            for (var i = raster.Levels.Count - 1; i >= 0; i--)
            {
                if (System.Math.Max(raster.Levels[i].Width, raster.Levels[i].Height) >= 160)
                {
                    levelIndex = i;
                    break;
                }
            }

            var level = raster.Levels[levelIndex];
            var rgba = raster.ReadRgba(levelIndex, 0, 0, level.Width, level.Height);
            using var image = SkiaRasterCodecs.ToImage(rgba, level.Width, level.Height);
            if (image is null)
            {
                return null;
            }

            // Only shrinks: a 1200×800 level gives 320/1200 ≈ 0.267 and becomes 320×213, while a
            // 100×60 level gives min(1, 3.2) = 1 and stays unchanged.
            var scale = System.Math.Min(1f, 320f / System.Math.Max(level.Width, level.Height));
            // Max(1, …) keeps thin images from getting a zero-size side; for example, 2000×3
            // scales to 320×0.48, which truncates to 0 and is raised to 1.
            var bitmap = new SKBitmap(new SKImageInfo(
                System.Math.Max(1, (int)(level.Width * scale)),
                System.Math.Max(1, (int)(level.Height * scale)),
                SKColorType.Rgba8888, SKAlphaType.Premul));
            // The pixmap refers to the bitmap's own memory, so ScalePixels writes the resized
            // image straight into the bitmap that is returned.
            using var pixels = bitmap.PeekPixels();
            image.ScalePixels(pixels, SKFilterQuality.Medium);
            return bitmap;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException
            or System.IO.InvalidDataException or System.NotSupportedException
            or System.UnauthorizedAccessException)
        {
            // No preview is a cosmetic loss; the image still keeps its settings.
            return null;
        }
    }

    private void Refresh()
    {
        // The rows check covers any call made before the constructor has assigned rows.
        if (source is null || rows is null)
        {
            return;
        }

        var value = Result;
        // A temporary ImageRun carries only the three current settings into
        // SceneRenderer.ImageAdjustment.
        var image = new ImageRun(string.Empty, default, default, default, 1, 1,
            System.Array.Empty<Vector3d>(), false, value.Brightness, value.Contrast, value.Fade);
        using var surface = SKSurface.Create(new SKImageInfo(source.Width, source.Height));
        using var paint = new SKPaint();
        // When a scale and three offsets come back, the matrix maps each of red, green and blue to
        // value × scale + offset and leaves alpha unchanged. When nothing comes back, the paint
        // has no filter and the image is drawn as it is.
        if (SceneRenderer.ImageAdjustment(image, SKColors.White) is var (scale, redOffset,
                greenOffset, blueOffset))
        {
            paint.ColorFilter = SKColorFilter.CreateColorMatrix(
            [
                scale, 0, 0, 0, redOffset,
                0, scale, 0, 0, greenOffset,
                0, 0, scale, 0, blueOffset,
                0, 0, 0, 1, 0,
            ]);
        }

        // White backing first: transparent pixels would otherwise read as the
        // theme colour and undersell the fade.
        surface.Canvas.Clear(SKColors.White);
        surface.Canvas.DrawBitmap(source, 0, 0, paint);
        using var frame = surface.Snapshot();
        // Encoded to PNG so the snapshot can be loaded into an Avalonia Bitmap from a stream; a
        // new bitmap is made on every refresh.
        using var data = frame.Encode(SKEncodedImageFormat.Png, 90);
        using var stream = new MemoryStream(data.ToArray());
        preview.Source = new Bitmap(stream);
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // The window owns the decoded preview, so it is released here; it is null when no preview
        // could be loaded.
        source?.Dispose();
        base.OnClosed(e);
    }
}

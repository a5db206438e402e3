/*
 * Lays out a plot sheet on paper and draws it with SkiaSharp for PDF and PNG output. Place turns
 * the sheet's page setup into a PlotPlacement: sheet size in millimetres, the drawing area (from
 * Area, which falls back to Extents), a millimetres-per-drawing-unit scale and an offset. Draw
 * recomputes that placement, paints a white sheet, optionally rotates and clips it, and hands a
 * viewport centred on the sheet to a SceneRenderer. WritePdf and Raster call Draw with their own
 * canvas units per millimetre: points for PDF, dpi divided by 25.4 for raster. A caller's
 * RasterImageCache is reused across calls; without one, Draw or WritePdf creates one and disposes
 * it when it returns.
 */
using SkiaSharp;
using JalteTia.Core.Colors;
using JalteTia.Core.Model;

namespace JalteTia.Rendering.Plotting;

/// <summary>
/// ToSheet maps a drawing point to sheet millimetres by subtracting the area minimum, scaling and
/// adding the offset; with MinX 100, MmPerUnit 0.5 and OffsetXMm 10, x = 140 lands at 10 + 40 * 0.5
/// = 30 mm.
/// </summary>
public sealed record PlotPlacement(double SheetWidthMm, double SheetHeightMm, JalteTia.Core.Geometry.Rect2d Area, double MmPerUnit, double OffsetXMm, double OffsetYMm, bool UpsideDown)
{
    public (double X, double Y) ToSheet(double x, double y)
    {
        return (OffsetXMm + (x - Area.MinX) * MmPerUnit, OffsetYMm + (y - Area.MinY) * MmPerUnit);
    }
    /// <summary>
    /// Returns 0 instead of dividing by a zero or negative scale.
    /// </summary>
    public double UnitsPerMm => MmPerUnit > 0 ? 1 / MmPerUnit : 0;
}

/// <summary>
/// Draws a plot sheet on an SKCanvas at a given number of canvas units per millimetre. The same
/// routine serves the PNG export and the PDF (re-based to PDF points). The sheet margins and the
/// plot area define the placement.
/// </summary>
public static class PlotRenderer
{
    /// <summary>
    /// About 2.835 PDF points per millimetre.
    /// </summary>
    public const double PointsPerMm = 72.0 / 25.4;

    public static PlotPlacement Place(PlotSheet sheet)
    {
        // An empty page setup falls back to the default one.
        PageSetup page = sheet.Page.IsEmpty ? PageSetup.Default() : sheet.Page;
        // Inch-based pages are converted to millimetres; the same factor also converts ScaleFactor
        // below, so an 8.5 by 11 inch sheet becomes 215.9 by 279.4 mm.
        double unit = page.Inches ? 25.4 : 1;
        JalteTia.Core.Geometry.Rect2d pageRect = page.Sheet;
        double sheetWidth = pageRect.Width * unit;
        double sheetHeight = pageRect.Height * unit;
        (double left, double top, double right, double bottom) = page.SheetMargins;
        // Clamping keeps the available size positive, so the fit-to-paper division never divides
        // by zero or yields a negative scale.
        double availableWidth = Math.Max(1e-6, sheetWidth - left - right);
        double availableHeight = Math.Max(1e-6, sheetHeight - top - bottom);
        JalteTia.Core.Geometry.Rect2d area = Area(sheet, page);
        double scale;
        if (page.FitToPaper || area.Width <= 0 || area.Height <= 0)
        {
            // Takes the smaller ratio so the whole area fits; with 200 by 150 mm available and a
            // 400 by 100 unit area, the scale is min(0.5, 1.5) = 0.5 mm per unit. A zero-size area
            // falls back to 1.
            scale = area.Width > 0 && area.Height > 0 ? Math.Min(availableWidth / area.Width, availableHeight / area.Height) : 1;
        }
        else
        {
            scale = page.ScaleFactor * unit;
        }

        double offsetX;
        double offsetY;
        // A layout plotted at its own scale keeps its origin instead of being centred.
        if (sheet.Layout != null && page.Area == PlotArea.Layout && !page.FitToPaper)
        {
            // Adding MinX * scale cancels the area minimum that ToSheet subtracts, so drawing
            // coordinate 0 stays at the margin plus origin.
            offsetX = left + page.OriginX + area.MinX * scale;
            offsetY = top + page.OriginY + area.MinY * scale;
        }
        else if (page.Centered)
        {
            // Half the leftover space goes on each side; with 200 mm available and a 100 mm wide
            // scaled area, the area starts 50 mm inside the left margin.
            offsetX = left + (availableWidth - area.Width * scale) / 2;
            offsetY = top + (availableHeight - area.Height * scale) / 2;
        }
        else
        {
            offsetX = left + page.OriginX;
            offsetY = top + page.OriginY;
        }

        return new PlotPlacement(sheetWidth, sheetHeight, area, scale, offsetX, offsetY, page.UpsideDown);
    }

    // Falls back to the extents when the chosen area is missing or empty.
    public static JalteTia.Core.Geometry.Rect2d Area(PlotSheet sheet, PageSetup page)
    {
        // Window corners are ordered with Min and Max, so corners given in either order give a
        // positive rectangle; Layout without a layout falls to null and then to the extents.
        JalteTia.Core.Geometry.Rect2d? computed = page.Area switch
        {
            PlotArea.Window => new JalteTia.Core.Geometry.Rect2d(Math.Min(page.WindowMinX, page.WindowMaxX), Math.Min(page.WindowMinY, page.WindowMaxY), Math.Max(page.WindowMinX, page.WindowMaxX), Math.Max(page.WindowMinY, page.WindowMaxY)),
            PlotArea.Display => sheet.Options.Display,
            PlotArea.Limits => LimitsRect(sheet),
            PlotArea.Layout when sheet.Layout != null => page.Sheet,
            _ => null,
        };

        // Null, zero-width and zero-height results all fall back to the extents.
        return computed is { Width: > 0, Height: > 0 } rect ? rect : Extents(sheet);
    }

    // A layout uses its own limits when they are set; the model uses the drawing's limits.
    private static JalteTia.Core.Geometry.Rect2d? LimitsRect(PlotSheet sheet)
    {
        Layout? layout = sheet.Layout;
        if (layout != null)
        {
            // Only X is tested here; a layout whose Y limits are empty is caught by the size check
            // in Area.
            return layout.LimitsMax.X > layout.LimitsMin.X
                ? new JalteTia.Core.Geometry.Rect2d(layout.LimitsMin.X, layout.LimitsMin.Y, layout.LimitsMax.X, layout.LimitsMax.Y)
                : null;
        }

        // Drawing limits are returned unchecked and rely on that same size check.
        DrawingSettings settings = sheet.Document.Settings;
        return new JalteTia.Core.Geometry.Rect2d(settings.LimitsMin.X, settings.LimitsMin.Y, settings.LimitsMax.X, settings.LimitsMax.Y);
    }

    public static JalteTia.Core.Geometry.Rect2d Extents(PlotSheet sheet)
    {
        var bounds = JalteTia.Core.Geometry.BoundingBox3d.Empty;

        if (sheet.Layout != null)
        {
            // A layout covers its paper geometry plus the frames of its switched-on viewports.
            if (sheet.Paper != null && !sheet.Paper.Extents.IsEmpty)
            {
                bounds = bounds.Union(sheet.Paper.Extents);
            }

            // Only switched-on viewports count, and their frames are flattened to z = 0.
            foreach (JalteTia.Core.Entities.PaperViewport viewport in sheet.Layout.Viewports.Where(v => v.IsOn))
            {
                bounds = bounds.Union(new JalteTia.Core.Geometry.BoundingBox3d(
                    new JalteTia.Core.Geometry.Vector3d(viewport.Bounds.MinX, viewport.Bounds.MinY, 0),
                    new JalteTia.Core.Geometry.Vector3d(viewport.Bounds.MaxX, viewport.Bounds.MaxY, 0)));
            }
        }
        else if (sheet.Model != null && !sheet.Model.Extents.IsEmpty)
        {
            bounds = sheet.Model.Extents;
        }

        // When nothing contributed, a 1 by 1 unit square keeps the scale and the centring finite.
        return bounds.IsEmpty
            ? new JalteTia.Core.Geometry.Rect2d(0, 0, 1, 1)
            : new JalteTia.Core.Geometry.Rect2d(bounds.Min.X, bounds.Min.Y, bounds.Max.X, bounds.Max.Y);
    }

    /// <summary>
    /// unitsPerMm is canvas units per sheet millimetre; sheet offsets count from the bottom edge
    /// while canvas Y grows downward.
    /// </summary>
    public static void Draw(SKCanvas canvas, PlotSheet sheet, double unitsPerMm, RasterImageCache? images = null)
    {
        using RasterImageCache ownedImages = images == null ? new RasterImageCache { Synchronous = true, BuildPyramidOnDemand = true } : null!;
        // When the caller passes a cache, ownedImages is null and the using statement skips
        // disposing it.
        images ??= ownedImages;

        PlotPlacement placement = Place(sheet);
        double width = placement.SheetWidthMm * unitsPerMm;
        double height = placement.SheetHeightMm * unitsPerMm;

        var options = sheet.Options;
        var plotOptions = new RenderOptions
        {
            Background = new RgbColor(255, 255, 255),
            PaperColor = new RgbColor(255, 255, 255),
            LayoutBackground = new RgbColor(255, 255, 255),
            ShowLineWeights = options.PlotLineWeights || (options.PlotWithStyles && options.Styles != null),
            LineWeightPixelsPerMm = unitsPerMm,
            Plotting = true,
            ReviewLayers = options.ReviewLayers,
            PlotStyles = options.PlotWithStyles ? options.Styles : null,
            PlotTransparency = options.PlotTransparency,
            // Scaled lineweights follow the plot scale for a model plot; a layout keeps them as they are.
            LineWeightScale = sheet.Page.ScaleLineWeights
                ? sheet.Layout == null
                    ? placement.MmPerUnit
                    : 1.0
                : 1.0,
            ShowGrips = false,
            MinDashPeriodPixels = 0,
        };

        // Save and the matching Restore keep the rotation and clip from reaching the caller's
        // canvas after drawing.
        canvas.Save();
        using (var background = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill })
        {
            canvas.DrawRect(new SKRect(0, 0, (float)width, (float)height), background);
        }

        if (placement.UpsideDown)
        {
            // Rotating about the sheet centre keeps the flipped sheet inside the same rectangle.
            canvas.RotateDegrees(180, (float)(width / 2), (float)(height / 2));
        }

        // Only Window, Display and Limits plots are clipped; layout and extents plots are not.
        if (sheet.Page.Area is PlotArea.Window or PlotArea.Display or PlotArea.Limits)
        {
            // Clip to the plotted area so nothing outside it is drawn.
            double left = placement.OffsetXMm * unitsPerMm;
            // Converts the bottom-based offset to canvas Y; with a 297 unit high sheet, OffsetYMm
            // 20, an area 100 high and a combined scale of 1, the clip runs from 177 to 277.
            double bottom = height - placement.OffsetYMm * unitsPerMm;
            canvas.ClipRect(
                new SKRect((float)left, (float)(bottom - placement.Area.Height * placement.MmPerUnit * unitsPerMm), (float)(left + placement.Area.Width * placement.MmPerUnit * unitsPerMm), (float)bottom),
                SKClipOperation.Intersect,
                antialias: false);
        }

        var viewport = new JalteTia.Rendering.Viewport();
        viewport.SetSize(width, height);
        // At 0.5 mm per unit and 300 dpi, about 11.81 canvas units per mm gives about 5.9 canvas
        // units per drawing unit.
        double pixelsPerUnit = placement.MmPerUnit * unitsPerMm;
        // Centre the view on the drawing point that lands in the middle of the sheet.
        double centerX = placement.Area.MinX + (placement.SheetWidthMm / 2 - placement.OffsetXMm) / placement.MmPerUnit;
        double centerY = placement.Area.MinY + (placement.SheetHeightMm / 2 - placement.OffsetYMm) / placement.MmPerUnit;
        viewport.Restore((centerX, centerY, pixelsPerUnit));

        var renderer = new SceneRenderer { Options = plotOptions, Images = images, Map = PlotMaps.Get(sheet.Document) };
        try
        {
            // A sheet with neither a layout nor a model leaves just the white sheet.
            if (sheet.Layout != null)
            {
                var frame = new JalteTia.Rendering.LayoutFrame(sheet.Layout)
                {
                    Model = sheet.Model,
                    Paper = sheet.Paper,
                    ShowPaperBackground = false,
                    ShowPaperShadow = false,
                    ShowPrintableArea = false,
                    PaperFirst = !options.PaperSpaceLast,
                    LineTypeLists = sheet.LineTypes,
                };
                renderer.RenderLayout(canvas, frame, viewport);
            }
            else if (sheet.Model is { } model)
            {
                renderer.Render(canvas, viewport, model);
            }
        }
        finally
        {
            // The renderer is disposed even when rendering throws.
            renderer.Dispose();
        }

        canvas.Restore();
    }

    // PDF and raster each rescale the same routine: the PDF is a point-based page (72 per inch).
    public static void WritePdf(Stream output, IReadOnlyList<PlotSheet> sheets, string title, RasterImageCache? images = null, Action<int>? progress = null)
    {
        var metadata = new SKDocumentPdfMetadata
        {
            Title = title,
            Creator = "RXVvbWAxanBz",
            Producer = "RXVvbWAxanBz",
            Creation = DateTime.Now,
            Modified = DateTime.Now,
            RasterDpi = 254,
            EncodingQuality = 95,
        };

        using SKDocument document = SKDocument.CreatePdf(output, metadata);
        using RasterImageCache ownedImages = images == null ? new RasterImageCache { Synchronous = true, BuildPyramidOnDemand = true } : null!;
        images ??= ownedImages;

        // Each sheet becomes its own page sized from its own placement, and progress receives the
        // count of finished pages.
        for (int index = 0; index < sheets.Count; index++)
        {
            PlotPlacement placement = Place(sheets[index]);
            float width = (float)(placement.SheetWidthMm * PointsPerMm);
            float height = (float)(placement.SheetHeightMm * PointsPerMm);
            SKCanvas canvas = document.BeginPage(width, height);
            Draw(canvas, sheets[index], PointsPerMm, images);
            document.EndPage();
            progress?.Invoke(index + 1);
        }

        // Closing finishes writing the PDF to the stream before the caller reads it.
        document.Close();
    }

    public static byte[] Pdf(IReadOnlyList<PlotSheet> sheets, string title, RasterImageCache? images = null)
    {
        using var stream = new MemoryStream();
        WritePdf(stream, sheets, title, images);
        // The bytes are copied only after WritePdf has closed the document.
        return stream.ToArray();
    }

    public static byte[] Png(PlotSheet sheet, double dpi, RasterImageCache? images = null)
    {
        using SKImage image = Raster(sheet, dpi, images);
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public static SKImage Raster(PlotSheet sheet, double dpi, RasterImageCache? images = null)
    {
        PlotPlacement placement = Place(sheet);
        // At 300 dpi this is about 11.81 pixels per mm, so a 210 mm sheet becomes 2480 pixels
        // wide.
        double unitsPerMm = dpi / 25.4;
        // Rounding can reach zero on tiny sheets or low dpi, so each side is at least one pixel.
        int width = Math.Max(1, (int)Math.Round(placement.SheetWidthMm * unitsPerMm));
        int height = Math.Max(1, (int)Math.Round(placement.SheetHeightMm * unitsPerMm));
        // The long product avoids int overflow, and oversized sheets throw before any surface is
        // allocated.
        if ((long)width * height > 400_000_000)
        {
            throw new InvalidOperationException("RXVWTGlBIGBzYHdAdjpsfX1kYjhqeHN7dGY=" + width
                                                + "Q1VeIflaeiB9Znx7eWg=" + height
                                                + "wEEkVXwlQmB0d2MlUz47fA==");
        }

        using SKSurface surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        Draw(surface.Canvas, sheet, unitsPerMm, images);
        // The snapshot is an image that stays valid after the surface is disposed.
        return surface.Snapshot();
    }
}

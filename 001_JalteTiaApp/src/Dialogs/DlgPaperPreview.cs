using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Rendering.Plotting;

namespace JalteTia.App.Dialogs
{
    /// <summary>
    /// Measurements for the print sheet: the physical sheet, the printable area inside the device
    /// margins, and the plotted area. All lengths are millimetres except <see cref="MmPerUnit"/>,
    /// the scale that turns drawing units into millimetres. <paramref name="Warning"/> explains
    /// why the area the user chose could not be honoured; <see langword="null"/> means no warning.
    /// </summary>
    public sealed record PaperPreviewInfo(double PaperWidth, double PaperHeight, Rect2d Printable, Rect2d Plotted, string? Warning)
    {
        /// <summary>
        /// Slack in millimetres allowed when deciding whether the requested area fits.
        /// </summary>
        private const double WarnTolerance = 0.05;

        /// <summary>Whether the sheet has been turned to a landscape attitude.</summary>
        public bool Rotated { get; init; }

        /// <summary>Drawing units to millimetres.</summary>
        public double MmPerUnit { get; init; }

        /// <summary>
        /// The part of the plotted area that the printer will commit: everything the request
        /// described that is also printable.
        /// </summary>
        public Rect2d Effective => new Rect2d(
            Math.Max(Plotted.MinX, Printable.MinX), Math.Max(Plotted.MinY, Printable.MinY),
            Math.Max(Math.Max(Plotted.MinX, Printable.MinX), Math.Min(Plotted.MaxX, Printable.MaxX)),
            Math.Max(Math.Max(Plotted.MinY, Printable.MinY), Math.Min(Plotted.MaxY, Printable.MaxY)));

        /// <summary>Dimension text, one per row: paper, printable and plotted.</summary>
        public string Text
        {
            get
            {
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                var effective = Effective;
                var orientation = PaperWidth > PaperHeight ? Strings.Get("Dialog.Plot.Landscape") : Strings.Get("Dialog.Plot.Portrait");
                var sheet = Rotated ? Strings.Get("Dialog.Plot.Rotated") + orientation + ")" : orientation;
                return $"{Strings.Get("Dialog.Plot.Paper")}: {PaperWidth.ToString("0.00", culture)} × {PaperHeight.ToString("0.00", culture)} {Strings.Get("Dialog.Plot.Unit")}, {sheet}\n" +
                    $"{Strings.Get("Dialog.Plot.Printable")}: {Printable.Width.ToString("0.00", culture)} × {Printable.Height.ToString("0.00", culture)} {Strings.Get("Dialog.Plot.Unit")}\n" +
                    $"{Strings.Get("Dialog.Plot.Effective")}: {effective.Width.ToString("0.00", culture)} × {effective.Height.ToString("0.00", culture)} {Strings.Get("Dialog.Plot.Unit")}";
            }
        }

        /// <summary>
        /// Builds the measurements from a plot placement and its page setup: the sheet and its
        /// printable area in millimetres, and the plotted area at the placement's offsets.
        /// </summary>
        public static PaperPreviewInfo From(PlotPlacement place, PageSetup page)
        {
            var (left, bottom, right, top) = page.SheetMargins;
            var sheetWidth = place.SheetWidthMm;
            var sheetHeight = place.SheetHeightMm;
            // Math.Max keeps the printable area from turning inside out when the margins are wider
            // than the sheet. For example, a 210 mm wide sheet with 5 mm margins each side gives a
            // printable area from 5 to 205, which is 200 mm.
            var printable = new Rect2d(left, bottom, Math.Max(left, sheetWidth - right), Math.Max(bottom, sheetHeight - top));

            // The plotted area sits at the placement's offsets; its size is the area times the scale.
            var areaWidthMm = place.Area.Width * place.MmPerUnit;
            // For example, an area 100 units wide at 0.5 mm per unit plots 50 mm wide.
            var areaHeightMm = place.Area.Height * place.MmPerUnit;
            var plotted = new Rect2d(place.OffsetXMm, place.OffsetYMm, place.OffsetXMm + areaWidthMm, place.OffsetYMm + areaHeightMm);

            string? warning = null;
            // World extents that are not fitted to the paper are only checked against the whole
            // sheet. Every other case is first checked for size against the printable area, then
            // for position.
            if (page.Area == PlotArea.Extents && !page.FitToPaper)
            {
                // The tolerance keeps rounding in the scale from raising a warning for an area
                // that fits exactly.
                if (areaWidthMm > sheetWidth + WarnTolerance || areaHeightMm > sheetHeight + WarnTolerance)
                    warning = Strings.Get("Dialog.Plot.WarnDoesNotFit");
            }
            else if (areaWidthMm > printable.Width + WarnTolerance || areaHeightMm > printable.Height + WarnTolerance)
            {
                warning = Strings.Get("Dialog.Plot.WarnTooLargeEffective");
            }
            else if (plotted.MinX < printable.MinX - WarnTolerance || plotted.MinY < printable.MinY - WarnTolerance || plotted.MaxX > printable.MaxX + WarnTolerance || plotted.MaxY > printable.MaxY + WarnTolerance)
            {
                warning = Strings.Get("Dialog.Plot.WarnLimited");
            }

            // Rotated is true when the page setup's portrait or landscape choice differs from the
            // attitude of the sheet that was actually placed.
            var portrait = page.PaperWidth <= page.PaperHeight;
            return new PaperPreviewInfo(sheetWidth, sheetHeight, printable, plotted, warning)
            {
                Rotated = portrait != (sheetWidth <= sheetHeight),
                MmPerUnit = place.MmPerUnit
            };
        }
    }

    /// <summary>
    /// Draws a <see cref="PaperPreviewInfo"/>: the sheet, its printable area, and the plotted area
    /// with its warning colour. Dimensions are drawn in device independent pixels with the origin
    /// at the lower left, like the drawing itself.
    /// </summary>
    public sealed class PaperPreview : Control
    {
        private PaperPreviewInfo? previewInfo;
        private byte[]? pngData;
        private Bitmap? image;

        public PaperPreview()
        {
            Name = "PaperPreview";
            Width = 220;
            Height = 160;
        }

        public PaperPreviewInfo? Info
        {
            get => previewInfo;
            set
            {
                previewInfo = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// The mapped device preview as a PNG, drawn over the paper.
        /// </summary>
        public byte[]? Png
        {
            get => pngData;
            set
            {
                // Only the same array reference skips the work. A different array with equal
                // contents is decoded again.
                if (pngData == value)
                    return;
                pngData = value;
                // The old bitmap is disposed before it is dropped so its native memory is not held
                // until collection.
                image?.Dispose();
                image = null;
                // A null or empty array leaves no image, and only the paper and outlines are
                // drawn.
                if (value != null && value.Length > 0)
                    using (var stream = new System.IO.MemoryStream(value))
                        image = new Bitmap(stream);
                InvalidateVisual();
            }
        }

        public override void Render(DrawingContext context)
        {
            var info = previewInfo;
            if (info == null || info.PaperWidth <= 0 || info.PaperHeight <= 0)
                return;

            // Sixteen pixels leave an eight-pixel margin on each side, and the smaller ratio keeps
            // the whole sheet visible. For example, a 220 × 160 control showing a 210 × 297 mm
            // sheet gives min(204/210, 144/297) ≈ 0.485 pixels per millimetre.
            double scale = Math.Min((Bounds.Width - 16) / info.PaperWidth, (Bounds.Height - 16) / info.PaperHeight);
            // A control narrower or shorter than the margin gives a zero or negative scale, so
            // nothing is drawn.
            if (scale <= 0)
                return;
            double width = info.PaperWidth * scale, height = info.PaperHeight * scale;
            double left = (Bounds.Width - width) / 2, bottom = (Bounds.Height - height) / 2;
            var sheet = new Rect(left, bottom, width, height);

            // The shadow is drawn first and offset by 3 pixels so the paper covers all of it
            // except one lower-right edge.
            if (Resource(Strings.Get("Brush.PreviewShadow")) is IBrush shadow)
                context.FillRectangle(shadow, sheet.Translate(new Vector(3, 3)));
            if (Resource(Strings.Get("Brush.PaperSurface")) is IBrush paper)
                context.FillRectangle(paper, sheet);
            // The bitmap is stretched over the whole sheet whatever its own aspect ratio.
            if (image is { } bitmap)
                context.DrawImage(bitmap, new Rect(bitmap.Size), sheet);
            if (Resource(Strings.Get("Brush.PreviewPrinterBounds")) is IBrush printable)
                context.DrawRectangle(new Pen(printable, 1, new DashStyle(new[] { 3d, 3d }, 0)), Inset(ToView(info.Printable), sheet));

            // The clip keeps an outline that runs past the sheet from spilling onto the
            // background.
            using (context.PushClip(sheet))
            {
                // With a warning, the outline shows the requested plotted area. Otherwise it shows
                // the part that will actually print.
                if (info.Warning != null && Resource(Strings.Get("Brush.PreviewWarning")) is IBrush warning)
                    context.DrawRectangle(new Pen(warning, 2), Inset(ToView(info.Plotted), sheet));
                else if (Resource(Strings.Get("Brush.DisplayAccentStrong")) is IBrush accent)
                    context.DrawRectangle(new Pen(accent, 1.5), Inset(ToView(info.Effective), sheet));
            }

            // The preview's y axis grows upward but the screen's grows downward, so a rectangle's
            // top edge is placed at bottom + height − MaxY × scale. Negative sizes are clamped to
            // zero.
            Rect ToView(Rect2d rect) => new Rect(left + rect.MinX * scale, bottom + height - rect.MaxY * scale, Math.Max(0, rect.Width * scale), Math.Max(0, rect.Height * scale));
        }

        private IBrush? Resource(string key) => this.TryFindResource(key, ActualThemeVariant, out var resource) ? resource as IBrush : null;

        /// <summary>
        /// Deflating by one pixel keeps strokes inside the sheet edge. When the rectangle lies
        /// outside, the intersection can be empty.
        /// </summary>
        internal static Rect Inset(Rect rect, Rect bounds) => rect.Intersect(bounds.Deflate(1));
    }

    /// <summary>One device view the preview dialog shows: its title and the function that renders
    /// its image.</summary>
    public sealed record PlotPreviewPage(string Title, Func<byte[]?> Render);
}

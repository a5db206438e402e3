/*
 * Sends plot sheets to the Windows print spooler. Names lists the installed printers. PrintAsync
 * rasterizes each sheet to PNG at Dpi and computes its placement on the calling thread, then
 * prints on the thread pool. In PrintCore, two PrintDocument handlers share one page counter:
 * QueryPageSettings sizes the paper for the current page, and PrintPage draws that page and
 * advances the counter. Outside Windows, both paths return an empty result or a message instead of
 * throwing.
 */
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.Runtime.Versioning;
using JalteTia.Rendering.Plotting;

namespace JalteTia.App.Services;

/// <summary>
/// Impressoras do Plot em cima do Print Spooler do Windows, via
/// System.Drawing.Printing. Fora do Windows a lista vem vazia e o envio
/// direto não é suportado.
/// </summary>
public sealed class WindowsPlotPrinters : IPlotPrinters
{
    /// <summary>
    /// DPI em que cada <see cref="PlotSheet"/> é rasterizada antes do
    /// envio ao spooler.
    /// </summary>
    public const double Dpi = 300.0;

    public IReadOnlyList<string> Names
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return Array.Empty<string>();
            try
            {
                var selected = new List<string>();
                selected.AddRange(EnumerateRaw());
                return new ReadOnlyCollection<string>(selected);
            }
            catch (Exception ex) when (ex is System.InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Spooler or Win32 failures are logged and reported as no printers. Other
                // exception types still propagate.
                AppLog.Warn("Impressoras: " + ex.Message);
                return Array.Empty<string>();
            }
        }
    }

    public Task<string> PrintAsync(
        string printer,
        IReadOnlyList<PlotSheet> sheets,
        int copies,
        string title)
    {
        if (!OperatingSystem.IsWindows())
            return Task.FromResult("Impressora: envio direto só suportado no Windows.");

        // ToList forces rasterization here, before Task.Run, rather than lazily on the worker
        // thread.
        var pages = sheets
            .Select(s => (Png: PlotRenderer.Png(s, Dpi, null), Place: PlotRenderer.Place(s)))
            .ToList();

        return Task.Run(() => Print(printer, pages, copies, title));
    }

    private static string Print(
        string printer, List<(byte[] Png, PlotPlacement Place)> pages, int copies, string title)
    {
        // This guard makes the call to the Windows-only PrintCore reachable only on Windows.
        if (!OperatingSystem.IsWindows())
            return "Impressora: envio direto só suportado no Windows.";

        return PrintCore(printer, pages, copies, title);
    }

    [SupportedOSPlatform("windows")]
    private static IEnumerable<string> EnumerateRaw()
    {
        foreach (string n in PrinterSettings.InstalledPrinters)
            yield return n;
    }

    [SupportedOSPlatform("windows")]
    private static string PrintCore(
        string printer, List<(byte[] Png, PlotPlacement Place)> pages, int copies, string title)
    {
        using var doc = new PrintDocument { DocumentName = title };
        doc.PrinterSettings.PrinterName = printer;
        // An unknown printer name throws instead of printing elsewhere. The exception surfaces
        // through the returned task.
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException("Impressora \"" + printer + "\" indisponível");
        // Copies are clamped before the short cast: 0 becomes 1 and 5000 becomes 999.
        doc.PrinterSettings.Copies = (short)Math.Clamp(copies, 1, 999);

        var page = 0;
        // QueryPageSettings runs before each PrintPage, so it reads page before PrintPage
        // increments it.
        doc.QueryPageSettings += (_, e) =>
        {
            var pl = pages[page].Place;
            // Paper is always given with the short side as width, and Landscape carries the
            // orientation. For example, an 841×594 mm sheet is landscape on 594×841 paper.
            var landscape = pl.SheetWidthMm > pl.SheetHeightMm;
            var w = Math.Min(pl.SheetWidthMm, pl.SheetHeightMm);
            var h = Math.Max(pl.SheetWidthMm, pl.SheetHeightMm);
            e.PageSettings.Landscape = landscape;
            // PaperSize é em centésimos de polegada.
            e.PageSettings.PaperSize = new PaperSize("Pagina", MM(w), MM(h));
        };
        doc.PrintPage += (_, e) =>
        {
            var (data, pl) = pages[page];
            using var ms = new MemoryStream(data);
            using var img = new System.Drawing.Bitmap(ms);
            var g = e.Graphics;
            g.PageUnit = System.Drawing.GraphicsUnit.Millimeter;
            // Translada pela margem rígida para a PNG ocupar a folha inteira.
            var margemX = e.PageSettings.HardMarginX * 0.254f;  // 1/100 in → mm
            var margemY = e.PageSettings.HardMarginY * 0.254f;

            // The target size is the sheet size in millimetres, so the 300 DPI bitmap is scaled to
            // the physical sheet regardless of its pixel size.
            g.DrawImage(img, -margemX, -margemY,
                (float)pl.SheetWidthMm, (float)pl.SheetHeightMm);

            page++;
            // Setting this to false after the last page ends the print job.
            e.HasMorePages = page < pages.Count;
        };
        doc.Print();
        return pages.Count + " pág. → " +
               printer + " · " + doc.PrinterSettings.Copies + " cópia(s).";
    }

    /// <summary>
    /// For example, 594 mm / 0.254 = 2338.58, which rounds to 2339 hundredths of an inch.
    /// </summary>
    private static int MM(double d) => (int)Math.Round(d / 0.254); // mm → 1/100 in (unidade do GDI)
}

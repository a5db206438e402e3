/*
 * Defines the assistant's file tools for plotting and viewing output, and the helpers they share.
 * EnumerateTools yields each tool with its JSON argument schema, its handler and, for the two plot
 * tools, a caution callback and a thumbnail callback. Handlers read the host's open document and
 * plotter, build a cloned page setup per layout from the arguments, add sheets to a PlotBatch, and
 * then print them, write them with PlotFiles or render them to PNG. Pages written to disk are
 * rendered at full resolution and remembered in the session, so ViewFile can later show them
 * without rereading the file.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Schemas;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Model;
using JalteTia.Core.Plotting;
using JalteTia.Rendering.Plotting;
using static Localization.StringTable;

namespace Subdivision2;

/// <summary>
/// The assistant's plotting tools: printers, paper sizes and plot styles, plotting one layout to a file or a
/// printer, plotting several layouts at once, rendering sheets as images and viewing a plotted file.
/// </summary>
internal static class FileToolDefinitions
{
    /// <summary>
    /// Pixel size of the longest side for pages kept in the session and for full-quality viewing;
    /// RenderSheets also divides it among up to three contact-sheet columns.
    /// </summary>
    private const int FullResolution = 2400;
    /// <summary>
    /// Cap on how many sheets RenderSheets renders and how many tiles a multi-sheet preview holds;
    /// anything past it is left out of the image.
    /// </summary>
    private const int MaxSheets = 12;
    internal const string MonochromeStyleSheet = "umbrella-monocromatico.ctb";

    /// <summary>
    /// Yields six tool definitions in a fixed order. Each pairs a localized name, title and
    /// description with a schema and a handler, plus a flag saying whether the tool changes
    /// anything on disk or on a printer.
    /// </summary>
    public static IEnumerable<ToolDefinition> EnumerateTools()
    {
        // The three listing tools take no arguments, so each schema is an empty object, and each
        // is flagged as not modifying.
        yield return Define(GetString14342(), GetString14343(), GetString14344(), SchemaHelpers.BuildObject([]),
            ListPrinters, false);

        yield return Define(GetString14345(), GetString14346(), GetString14347(), SchemaHelpers.BuildObject([]),
            ListPaperSizes, false);

        yield return Define(GetString14348(), GetString14349(), GetString14350(), SchemaHelpers.BuildObject([]),
            ListPlotStyles, false);

        // The single-layout plot tool. Every argument is optional. The describe callback joins the
        // requested layout name, or a fallback text when there is none, with a text chosen by the
        // output mode argument. The caution callback and the thumbnail renderer are both passed so
        // that the consequences and a picture of the plot can be shown before it runs.
        yield return Define(GetString623(), GetString14351(), GetString14352(), SchemaHelpers.BuildObject(
            [
                (GetString1035(), SchemaHelpers.ObjectProperty(GetString14353()), false),
                (GetString2959(), SchemaHelpers.EnumProperty(GetString14354(), [GetString2960(), GetString2963(), GetString2965()]), false),
                (GetString2965(), SchemaHelpers.ObjectProperty(GetString14355()), false),
                (GetString246(), SchemaHelpers.ObjectProperty(GetString14356()), false),
                (GetString2018(), SchemaHelpers.ObjectProperty(GetString1545()), false),
                (GetString2681(), SchemaHelpers.ObjectProperty(GetString14357()), false),
                (GetString2684(), SchemaHelpers.EnumProperty(GetString1545(), [GetString2685(), GetString14214()]), false),
                (GetString236(), SchemaHelpers.ObjectProperty(GetString14358()), false),
                (GetString2686(), SchemaHelpers.ObjectProperty(GetString14359()), false),
                (GetString32(), SchemaHelpers.EnumProperty(GetString1545(), [GetString1035(), GetString2975(), GetString2667()]), false),
                (GetString1422(), SchemaHelpers.WindowSchema(GetString14360()), false),
                (GetString14361(), SchemaHelpers.NumberProperty(GetString14362()), false),
                (GetString2982(), SchemaHelpers.NumberProperty(GetString1545()), false),
                (GetString2977(), SchemaHelpers.BooleanProperty(GetString1545()), false),
                (GetString2591(), SchemaHelpers.BooleanProperty(GetString14363()), false),
                (GetString14364(), SchemaHelpers.BooleanProperty(GetString14365()), false),
                (GetString2933(), PreviewSchema(), false),
            ]),
            PlotAsync, true,
            describe: static args => GetString14326() + (args.OptionalString(GetString1035()) ?? GetString14206())
                + (args.OptionalString(GetString2959()) == GetString2965() ? GetString14329()
                    : args.OptionalString(GetString2959()) == GetString2963() ? GetString14328() : GetString14327()),
            caution: PlotCaution,
            thumbnails: RenderPreview);

        // The multi-layout plot tool. Its layouts argument is an array of objects in which the
        // layout name is required and the drawing name is optional. Its describe text depends only
        // on whether that array was given.
        yield return Define(GetString626(), GetString14366(), GetString14367(), SchemaHelpers.BuildObject(
            [
                (GetString2934(), new JsonObject
                {
                    [GetString991()] = GetString1001(),
                    [GetString1000()] = GetString14368(),
                    [GetString1003()] = SchemaHelpers.BuildObject(
                    [
                        (GetString1035(), SchemaHelpers.ObjectProperty(GetString14369()), true),
                        (GetString2344(), SchemaHelpers.ObjectProperty(GetString14370()), false),
                    ]),
                }, false),
                (GetString2994(), SchemaHelpers.BooleanProperty(GetString14371()), false),
                (GetString246(), SchemaHelpers.ObjectProperty(GetString14372()), false),
                (GetString2018(), SchemaHelpers.ObjectProperty(GetString14373()), false),
                (GetString2686(), SchemaHelpers.ObjectProperty(GetString14374()), false),
                (GetString2933(), PreviewSchema(), false),
            ]),
            PlotLayouts, true,
            describe: static args => GetString14330() + (args.Has(GetString2934()) ? GetString14332() : GetString14331()) + GetString14327(),
            caution: PlotLayoutsCaution,
            thumbnails: RenderBatchPreview);

        // Renders sheets to images without writing anything, so it is flagged as not modifying. It
        // takes either one layout or an array of layout names, plus page arguments shaped like
        // those of the single plot tool.
        yield return Define(GetString14375(), GetString14376(), GetString14377(), SchemaHelpers.BuildObject(
            [
                (GetString1035(), SchemaHelpers.ObjectProperty(GetString14378()), false),
                (GetString2934(), new JsonObject
                {
                    [GetString991()] = GetString1001(),
                    [GetString1000()] = GetString14379(),
                    [GetString1003()] = SchemaHelpers.ObjectProperty(GetString14369()),
                }, false),
                (GetString2936(), SchemaHelpers.EnumProperty(GetString14380(), [GetString2932(), GetString2930(), GetString2931()]), false),
                (GetString2681(), SchemaHelpers.ObjectProperty(GetString14381()), false),
                (GetString2684(), SchemaHelpers.EnumProperty(GetString1545(), [GetString2685(), GetString14214()]), false),
                (GetString236(), SchemaHelpers.ObjectProperty(GetString14381()), false),
                (GetString2686(), SchemaHelpers.ObjectProperty(GetString14381()), false),
                (GetString32(), SchemaHelpers.EnumProperty(GetString1545(), [GetString1035(), GetString2975(), GetString2667()]), false),
                (GetString1422(), SchemaHelpers.WindowSchema(GetString14360()), false),
                (GetString2423(), SchemaHelpers.BooleanProperty(GetString14382()), false),
            ]),
            RenderSheets, false);

        // Shows a file as an image. The file argument is required; page and quality are optional.
        // The describe text uses only the file name, not the folder.
        yield return Define(GetString14383(), GetString14384(), GetString14385(), SchemaHelpers.BuildObject(
            [
                (GetString1770(), SchemaHelpers.ObjectProperty(GetString1545()), true),
                (GetString2038(), SchemaHelpers.NumberProperty(GetString14386()), false),
                (GetString2936(), SchemaHelpers.EnumProperty(GetString14387(), [GetString2930(), GetString2931()]), false),
            ]),
            ViewFile, false,
            describe: static args => GetString2949() + Path.GetFileName(args.String(GetString1770())));
    }

    /// The schema of the optional preview size argument.
    private static JsonObject PreviewSchema() =>
        SchemaHelpers.EnumProperty(GetString2929(), [GetString2930(), GetString2931(), GetString2932(), GetString1066()]);

    /// Longest side of the preview image in pixels, or 0 when no preview is wanted.
    private static int PreviewSize(ToolArgs args)
    {
        // The value GetString1066() turns the preview off, GetString2932() gives 800 and
        // GetString2931() gives 2000. Anything else, including an absent argument or the schema's
        // GetString2930() value, falls through to 1400.
        string? preview = args.OptionalString(GetString2933());
        if (preview == GetString1066()) return 0;
        if (preview == GetString2932()) return 800;
        if (preview == GetString2931()) return 2000;
        return 1400;
    }

    /// <summary>
    /// Wraps a file handler in a ToolDefinition of kind Files. The runner given to the constructor
    /// only returns an error outcome; the handler, caution, thumbnails and modifies flag are set as
    /// properties instead.
    /// </summary>
    private static ToolDefinition Define(string name, string title, string description, JsonObject schema,
        Func<FileToolContext, Task<ToolOutcome>> run, bool modifies,
        Func<ToolArgs, string>? describe = null,
        Func<FileToolContext, string?>? caution = null,
        Func<FileToolContext, IReadOnlyList<byte[]>>? thumbnails = null)
    {
        return new ToolDefinition(name, title, description, schema, ToolKind.Files,
            static _ => Task.FromResult(ToolOutcome.Error(GetString14333())), describe)
        {
            RunFiles = run,
            FileCaution = caution,
            FileThumbnails = thumbnails,
            Modifies = modifies,
        };
    }

    /// <summary>
    /// Builds the same page setup the plot tool would use and renders that one sheet as a 240-pixel
    /// PNG. Style-table warnings go into a throwaway array, and the filter option is not applied,
    /// so the thumbnail can differ from the plot in that respect.
    /// </summary>
    private static IReadOnlyList<byte[]> RenderPreview(FileToolContext context)
    {
        Document document = OpenDocument(context);
        IAssistantPlotter plotter = Plotter(context);
        Layout? layout = ResolveLayout(document, context.Args.OptionalString(GetString1035()));
        PageSetup page = BuildPageSetup(document, layout, context.Args, plotter.Styles);
        using PlotBatch batch = new(plotter.CreateBuilder());
        PlotSheet sheet = batch.Add(document, layout, page, PlotBatch.Options(page,
            LoadStyleTable(plotter, page, new JsonArray()), ResolveShading(context, document).Shaded, null, null));
        return new SingleItemList<byte[]>(PlotExporter.RenderPlotToPng(sheet, 240));
    }

    /// Whether table rows are plotted shaded, and whether the drawing holds a table with solid shading.
    private static (bool Shaded, bool HasSolidZebra) ResolveShading(FileToolContext context, Document document)
    {
        // A table counts when its model's zebra style is Solid. An explicit shading argument
        // always wins; otherwise shading defaults to whether such a table exists. For example,
        // with no argument and one solid-zebra table, the result is (true, true).
        bool hasSolidZebra = GeoAnalyticTable.Tables(document)
            .Any(placed => placed.Data.Model.ZebraStyle == GeoTableZebra.Solid);
        return (context.Args.Has(GetString2591()) ? context.Args.Bool(GetString2591(), false) : hasSolidZebra, hasSolidZebra);
    }

    /// <summary>
    /// Renders thumbnails for at most the first eight targets, each at 240 pixels, through the same
    /// AddSheet path the batch plot uses. Warnings are discarded.
    /// </summary>
    private static IReadOnlyList<byte[]> RenderBatchPreview(FileToolContext context)
    {
        IAssistantPlotter plotter = Plotter(context);
        using PlotBatch batch = new(plotter.CreateBuilder());
        List<byte[]> images = [.. ResolveTargets(context).Take(8)
            .Select(target => PlotExporter.RenderPlotToPng(AddSheet(context, batch, target, new JsonArray()), 240))];
        return new ReadOnlyListView<byte[]>(images);
    }

    /// <summary>
    /// Collects the layouts to render. A non-empty array whose first entry equals GetString1032()
    /// in any case selects every layout in order, and the remaining entries are ignored. Any other
    /// array resolves each name in turn. With no array, or an empty one, the single layout argument
    /// is used, defaulting to the active layout.
    /// </summary>
    private static Task<ToolOutcome> RenderSheets(FileToolContext context)
    {
        Document document = OpenDocument(context);
        IAssistantPlotter plotter = Plotter(context);
        List<Layout?> layouts = new();
        if (context.Args.Has(GetString2934())
            && context.Args.Required(GetString2934()) is JsonArray names && names.Count > 0)
        {
            // Null entries become empty names, which then go through ResolveLayout like any other
            // name.
            List<string> requested = names.Select(node => node?.GetValue<string>() ?? string.Empty).ToList();
            if (requested[0].Equals(GetString1032(), StringComparison.OrdinalIgnoreCase))
            {
                layouts.AddRange(document.OrderedLayouts);
            }
            else
            {
                layouts.AddRange(requested.Select(name => ResolveLayout(document, name)));
            }
        }
        else
        {
            layouts.Add(ResolveLayout(document, context.Args.OptionalString(GetString1035())));
        }

        // This can only happen when every layout was requested and the drawing has none.
        if (layouts.Count == 0) throw new ToolArgumentException(GetString2935());

        // Only the first MaxSheets layouts are rendered; the flag adds a warning that gives both
        // the cap and the requested count.
        bool truncated = layouts.Count > MaxSheets;
        string? quality = context.Args.OptionalString(GetString2936());
        int shown = Math.Min(layouts.Count, MaxSheets);
        int pixels;
        // High quality shares FullResolution across up to three columns and is capped at 2000. One
        // sheet gives min(2000, 2400) = 2000, two sheets give 1200 and three or more give 800. The
        // other quality gives 600, and the default gives 300.
        if (quality == GetString2931()) pixels = Math.Min(2000, FullResolution / Math.Min(3, Math.Max(1, shown)));
        else if (quality == GetString2930()) pixels = 600;
        else pixels = 300;

        using PlotBatch batch = new(plotter.CreateBuilder());
        JsonArray warnings = new();
        List<byte[]> images = new();
        JsonArray sheets = new();
        foreach (Layout? layout in layouts.Take(MaxSheets))
        {
            PageSetup page = BuildPageSetup(document, layout, context.Args, plotter.Styles);
            // The monochrome switch applies only when no style sheet was named explicitly. If the
            // library has no style matching GetString2687(), the page keeps its own style
            // settings.
            if (context.Args.Bool(GetString2423(), false) && !context.Args.Has(GetString2686()))
            {
                string? monochrome = plotter.Styles.Find(GetString2687())?.Name;
                if (monochrome != null)
                {
                    page.StyleSheet = monochrome;
                    page.PlotWithStyles = true;
                }
            }

            // Table shading is always off for these images, whatever the shading argument says.
            PlotSheet sheet = batch.Add(document, layout, page,
                PlotBatch.Options(page, LoadStyleTable(plotter, page, warnings), false, null, null));
            // The placement is needed only for the computed units-per-millimetre in the scale
            // description.
            PlotPlacement placement = PlotRenderer.Place(sheet);
            images.Add(PlotExporter.RenderPlotToPng(sheet, pixels));
            // The index is 1-based because it is read after the image was added, so it matches the
            // image's position in the contact sheet.
            sheets.Add(new JsonObject
            {
                [GetString46()] = images.Count,
                [GetString2937()] = layout?.Name ?? GetString1036(),
                [GetString2676()] = page.PaperDisplayName,
                [GetString1194()] = DescribeScale(page, placement),
            });
        }

        // Sheets are reported in render order, one entry per image.
        JsonObject result = new() { [GetString2938()] = sheets };
        if (truncated)
        {
            // For example, with 15 layouts requested, the warning carries 12 and 15.
            warnings.Add($"{GetString2939()}{MaxSheets}{GetString2940()}{layouts.Count}{GetString2941()}");
        }
        // The warnings key is omitted when there is nothing to report.
        if (warnings.Count > 0) result[GetString1274()] = warnings;

        // The contact sheet tiles all images at the same pixel size used to render them.
        ToolOutcome outcome = new(result.ToJsonString(AssistantJson.Options), false,
            PlotExporter.ComposeContactSheet(images, pixels))
        {
            Summary = $"{GetString2942()}{images.Count}{GetString2943()}",
        };
        return Task.FromResult(outcome);
    }

    /// Keep the rendered pages of the written files for later viewing and build the preview image.
    private static byte[]? RememberAndPreview(FileToolContext context, IReadOnlyList<string> files, IReadOnlyList<PlotSheet> sheets)
    {
        // Each sheet is rendered at FullResolution before the preview size is checked, so pages
        // are remembered even when no preview is wanted.
        List<byte[]> pages = sheets.Select(sheet => PlotExporter.RenderPlotToPng(sheet, FullResolution)).ToList();
        // A single file is taken to hold every sheet as a page, as a combined PDF does. With
        // several files, file i gets page i alone, and pairing stops at the shorter of the two
        // lists.
        if (files.Count == 1)
        {
            context.Session.RememberPages(files[0], pages);
        }
        else
        {
            for (int index = 0; index < files.Count && index < pages.Count; index++)
            {
                context.Session.RememberPages(files[index], new SingleItemList<byte[]>(pages[index]));
            }
        }

        // A size of 0 comes from the preview-off value in PreviewSize.
        int size = PreviewSize(context.Args);
        if (size == 0) return null;
        // A single sheet is rendered directly at the preview size rather than tiled.
        if (sheets.Count == 1) return PlotExporter.RenderPlotToPng(sheets[0], size);

        List<PlotSheet> shown = sheets.Take(MaxSheets).ToList();
        // Tiles share the preview width across up to three columns but never go below 240 pixels.
        // For example, a size of 1400 with five sheets gives 1400 / 3 = 466, and a size of 800
        // with four sheets gives 266.
        int tile = Math.Max(240, size / Math.Min(3, shown.Count));
        List<byte[]> tiles = [.. shown.Select(sheet => PlotExporter.RenderPlotToPng(sheet, tile))];
        return PlotExporter.ComposeContactSheet(new ReadOnlyListView<byte[]>(tiles), tile);
    }

    /// <summary>
    /// Relative paths are resolved against the first allowed folder. Either way the full path must
    /// lie inside the host's attachments folder, when there is one, or inside an allowed folder,
    /// and the file must exist.
    /// </summary>
    private static Task<ToolOutcome> ViewFile(FileToolContext context)
    {
        string file = context.Args.String(GetString1770());
        string? attachments = context.Host.AttachmentsFolder;
        string path = Path.IsPathRooted(file)
            ? Path.GetFullPath(file)
            : Path.GetFullPath(Path.Combine(context.Files.AllowedFolders.FirstOrDefault()
                                            ?? throw new ToolArgumentException(GetString1137()), file));

        if ((attachments == null || !FileToolCatalog.IsWithinFolders(path, new SingleItemList<string>(attachments)))
            && !FileToolCatalog.IsWithinFolders(path, context.Files.AllowedFolders))
        {
            throw new ToolArgumentException(
                $"{GetString103()}{path}{GetString1138()}{string.Join(GetString208(), context.Files.AllowedFolders)}{GetString1126()}");
        }
        if (!System.IO.File.Exists(path))
        {
            throw new ToolArgumentException(string.Concat(GetString2944(), path, GetString199()));
        }

        // Only the GetString2931() quality gives FullResolution; every other value gives 1400.
        // Page numbers below 1 are raised to 1.
        int pixels = context.Args.OptionalString(GetString2936()) == GetString2931() ? FullResolution : 1400;
        int pageNumber = Math.Max(1, context.Args.Int(GetString2038(), 1));
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // Pages remembered from an earlier plot take priority over the file's own contents, so a
        // plotted file is shown as its rendered sheets. This holds even for a PDF, whose embedded
        // images would otherwise be used.
        IReadOnlyList<byte[]>? remembered = context.Session.Pages(path);
        byte[]? image;
        string text;
        if (remembered != null)
        {
            // Asking for a page past the remembered count is an argument error that reports how
            // many pages exist.
            if (pageNumber > remembered.Count)
            {
                throw new ToolArgumentException(
                    $"{GetString103()}{Path.GetFileName(path)}{GetString2045()}{remembered.Count}{GetString2046()}");
            }
            // Remembered pages are stored at FullResolution, so the normal view is a real
            // downscale, while the high-quality view usually returns the stored PNG unchanged.
            image = Downscale(remembered[pageNumber - 1], pixels);
            text = remembered.Count <= 1
                ? string.Concat(GetString103(), Path.GetFileName(path), GetString2945())
                : $"{GetString2946()}{pageNumber}{GetString2037()}{remembered.Count}{GetString1805()}{Path.GetFileName(path)}{GetString2947()}";
        }
        else if (extension == GetString2092() || extension == GetString2093() || extension == GetString2094())
        {
            // Files with one of the three listed extensions are decoded as raster images.
            image = Downscale(System.IO.File.ReadAllBytes(path), pixels);
            text = string.Concat(GetString103(), Path.GetFileName(path), GetString199());
        }
        else if (extension == GetString1772())
        {
            (image, text) = PdfPageImage(path, pageNumber, pixels);
        }
        else
        {
            // Any other extension, with nothing remembered for the path, is rejected.
            throw new ToolArgumentException(GetString2948());
        }

        // A null image means SkiaSharp could not decode the bytes; this becomes an error outcome
        // rather than an exception.
        ToolOutcome outcome = image != null
            ? new ToolOutcome(text, false, image) { Summary = string.Concat(GetString2949(), Path.GetFileName(path)) }
            : ToolOutcome.Error(string.Concat(GetString2950(), Path.GetFileName(path), GetString199()));
        return Task.FromResult(outcome);
    }

    /// The largest image on one page of a PDF, scaled to at most <paramref name="pixels"/>.
    private static (byte[]? Image, string Text) PdfPageImage(string path, int pageNumber, int pixels)
    {
        // Only PDF format errors are caught and rewrapped; the argument errors thrown inside pass
        // through unchanged.
        try
        {
            using PdfDocument pdf = PdfDocument.Open(path);
            // Page numbers are 1-based, matching PdfPig's GetPage.
            if (pageNumber > pdf.NumberOfPages)
            {
                throw new ToolArgumentException(
                    $"{GetString103()}{Path.GetFileName(path)}{GetString2045()}{pdf.NumberOfPages}{GetString2046()}");
            }

            // Candidates are ranked by the area of their bounds on the page, not by their pixel
            // size, so a small image drawn large wins.
            UglyToad.PdfPig.Content.IPdfImage? largest = pdf.GetPage(pageNumber).GetImages()
                .OrderByDescending(candidate => candidate.Bounds.Width * candidate.Bounds.Height)
                .FirstOrDefault();
            if (largest == null)
            {
                throw new ToolArgumentException(
                    $"{GetString2951()}{pageNumber}{GetString1805()}{Path.GetFileName(path)}{GetString2952()}" + GetString2953());
            }

            // When PdfPig cannot produce a PNG, the raw stream bytes are tried instead. Downscale
            // then returns null if they are not a format SkiaSharp can decode.
            byte[] raw = largest.TryGetPng(out byte[] png) ? png : largest.RawBytes.ToArray();
            byte[]? image = Downscale(raw, pixels);
            return (image,
                $"{GetString2954()}{pageNumber}{GetString2037()}{pdf.NumberOfPages}{GetString1805()}{Path.GetFileName(path)}{GetString2955()}");
        }
        catch (PdfDocumentFormatException exception)
        {
            throw new ToolArgumentException(GetString2956() + exception.Message);
        }
    }

    /// Scale an image down to at most <paramref name="pixels"/> on its longer side, as PNG. A PNG that
    /// already fits is returned unchanged.
    private static byte[]? Downscale(byte[] bytes, int pixels)
    {
        using SKBitmap? bitmap = SKBitmap.Decode(bytes);
        if (bitmap == null) return null;

        // The scale is capped at 1, so images are never enlarged. For example, 3000×1500 at 1400
        // pixels gives a scale of about 0.467 and an output of 1400×700.
        double scale = Math.Min(1d, (double)pixels / Math.Max(bitmap.Width, bitmap.Height));
        // Bytes 1 to 3 are checked against the letters of the PNG signature. A fitting image in
        // another format is still re-encoded to PNG through the copy below.
        if (scale >= 1d && bytes.Length > 8 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71)
        {
            return bytes;
        }

        using SKBitmap resized = scale >= 1d
            ? bitmap.Copy()
            : bitmap.Resize(new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale))),
                SKFilterQuality.High);
        using SKData data = resized.Encode(SKEncodedImageFormat.Png, 90);
        // Each target side is kept at least 1 pixel, so very thin images do not collapse to zero.
        return data.ToArray();
    }

    private static IAssistantPlotter Plotter(FileToolContext context)
    {
        // The host may have no plotter; tools that need one fail with an argument error.
        return context.Host.Plotter ?? throw new ToolArgumentException(GetString2957());
    }

    private static Document OpenDocument(FileToolContext context)
    {
        // The host may have no open document; tools that need one fail with an argument error.
        return context.Host.Document ?? throw new ToolArgumentException(GetString1305());
    }

    private static Task<ToolOutcome> ListPrinters(FileToolContext context)
    {
        // Two fixed entries, one for each file output mode, come first. Each printer the plotter
        // reports follows with the printer mode. Without a plotter, only the two fixed entries are
        // returned.
        JsonArray printers = new()
        {
            new JsonObject { [GetString1234()] = GetString2958(), [GetString2959()] = GetString2960(), [GetString1223()] = GetString2961() },
            new JsonObject { [GetString1234()] = GetString2962(), [GetString2959()] = GetString2963(), [GetString1223()] = GetString2964() },
        };
        foreach (string printer in context.Host.Plotter?.Printers ?? Array.Empty<string>())
        {
            printers.Add(new JsonObject { [GetString1234()] = printer, [GetString2959()] = GetString2965(), [GetString1223()] = GetString2966() });
        }
        return Task.FromResult(ToolOutcome.Json(new JsonObject { [GetString2967()] = printers }));
    }

    private static Task<ToolOutcome> ListPaperSizes(FileToolContext context)
    {
        // Lists every known paper size, in the order PaperSizes.All gives them.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [GetString2968()] = JsonExtensions.SelectToJsonArray(PaperSizes.All, PaperSizeToJson),
        }));
    }

    /// <summary>
    /// Margins are written invariantly in the order left, bottom, right, top, joined by one
    /// separator. Sizes without margins get a fixed text instead.
    /// </summary>
    private static JsonNode PaperSizeToJson(PaperSize paper) => new JsonObject
    {
        [GetString1234()] = PaperKey(paper),
        [GetString2608()] = paper.DisplayName,
        [GetString14334()] = paper.Width,
        [GetString14335()] = paper.Height,
        [GetString14336()] = paper.HasMargins
            ? string.Concat(
                paper.MarginLeft.ToString(GetString3397(), CultureInfo.InvariantCulture), GetString4594(),
                paper.MarginBottom.ToString(GetString3397(), CultureInfo.InvariantCulture), GetString4594(),
                paper.MarginRight.ToString(GetString3397(), CultureInfo.InvariantCulture), GetString4594(),
                paper.MarginTop.ToString(GetString3397(), CultureInfo.InvariantCulture))
            : GetString14337(),
    };

    /// The short name a paper size is passed by.
    private static string PaperKey(PaperSize paper)
    {
        // Sizes with margins are keyed by their full display name. Others are keyed by the fourth
        // space-separated word of the display name, prefixed with GetString2970() unless the first
        // word is GetString2969().
        if (paper.HasMargins) return paper.DisplayName;
        string[] parts = paper.DisplayName.Split(' ');
        if (parts[0] != GetString2969()) return GetString2970() + parts[3];
        return parts[3];
    }

    private static Task<ToolOutcome> ListPlotStyles(FileToolContext context)
    {
        // Unlike ListPrinters, this needs a plotter and fails without one.
        PlotStyleLibrary styles = Plotter(context).Styles;
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [GetString2971()] = JsonExtensions.SelectToJsonArray(styles.List(), PlotStyleToJson),
        }));
    }

    /// <summary>
    /// The type entry depends only on whether the style is color dependent.
    /// </summary>
    private static JsonNode PlotStyleToJson(PlotStyleEntry style)
    {
        JsonObject json = new()
        {
            [GetString1234()] = style.Name,
            [GetString1223()] = style.IsColorDependent ? GetString14339() : GetString14338(),
        };
        // Built-in and user styles get their own labels; any other source falls to a shared third
        // label.
        json[GetString1238()] = style.Source switch
        {
            PlotStyleSource.BuiltIn => GetString14340(),
            PlotStyleSource.User => GetString5924(),
            _ => GetString14341(),
        };
        return json;
    }

    /// The layout a tool argument names: the active layout when none is given, <c>null</c> for model space.
    internal static Layout? ResolveLayout(Document doc, string? name)
    {
        // No name means the active layout. Either of the two model-space names, compared
        // case-insensitively, gives null.
        if (name == null) return doc.ActiveLayout;
        if (string.Equals(name, GetString1036(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, GetString1037(), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        Layout? layout = doc.FindLayout(name);
        if (layout == null)
        {
            // The error lists the model-space name first, followed by every layout in order.
            throw new ToolArgumentException(
                $"{GetString1038()}{name}{GetString1039()}{string.Join(GetString205(), doc.OrderedLayouts.Select(candidate => candidate.Name).Prepend(GetString1036()))}{GetString165()}");
        }
        return layout;
    }

    /// A copy of the layout's page setup with the paper, orientation, scale, style sheet, plot area and
    /// lineweight arguments applied.
    internal static PageSetup BuildPageSetup(Document document, Layout? layout, ToolArgs args, PlotStyleLibrary styles)
    {
        // The page is cloned so the arguments never change the layout's or the model's stored
        // setup. For layouts, PlotBatch.Effective picks the setup that is used.
        PageSetup page = (layout == null ? document.ModelPage : PlotBatch.Effective(layout.Page)).Clone();

        string? paperName = args.OptionalString(GetString2681());
        if (paperName != null)
        {
            PaperSize paper = PaperSizes.Named(paperName)
                              ?? throw new ToolArgumentException(GetString2682() + paperName + GetString2683());
            // Orientation is saved before SetPaper and restored after it, so changing only the
            // paper keeps the current orientation.
            bool landscape = page.Landscape;
            page.SetPaper(paper);
            page.SetLandscape(landscape);
        }

        string? orientation = args.OptionalString(GetString2684());
        if (orientation != null)
        {
            // Only GetString2685(), in any case, means landscape; any other value means portrait.
            page.SetLandscape(orientation.Equals(GetString2685(), StringComparison.OrdinalIgnoreCase));
        }

        string? scale = args.OptionalString(GetString236());
        if (scale != null)
        {
            // The fit keyword switches on fit-to-paper; anything else must be two positive
            // invariant numbers separated by one colon.
            if (scale.Trim().Equals(GetString1599(), StringComparison.OrdinalIgnoreCase))
            {
                page.FitToPaper = true;
            }
            else
            {
                string[] parts = scale.Split(':');
                if (parts.Length != 2
                    || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double paperUnits)
                    || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double drawingUnits)
                    || paperUnits <= 0d || drawingUnits <= 0d)
                {
                    throw new ToolArgumentException(GetString2972());
                }

                // In model space, when the insertion units convert to metres, paper units are
                // multiplied by that many millimetres, so the ratio reads as real-world scale. For
                // example, a drawing in metres with 1:100 gives SetScale(1000, 100). Layouts and
                // unitless drawings use a factor of 1.
                double millimetres = layout == null && DrawingUnits.Meters(document.Settings.InsertionUnits) is double metres
                    ? metres * 1000d
                    : 1d;
                page.SetScale(paperUnits * millimetres, drawingUnits);
            }
        }

        string? styleSheet = args.OptionalString(GetString2686());
        if (styleSheet != null)
        {
            if (styleSheet.Trim().Equals(GetString1585(), StringComparison.OrdinalIgnoreCase))
            {
                // The clearing keyword empties the style sheet but leaves PlotWithStyles as it
                // was; LoadStyleTable then finds no sheet and returns null.
                page.StyleSheet = string.Empty;
            }
            else
            {
                // The stored name is the library's own name for the match, not the text the user
                // gave, and naming a style switches style plotting on.
                page.StyleSheet = styles.Find(styleSheet)?.Name
                                  ?? throw new ToolArgumentException(GetString2973() + styleSheet + GetString2974());
                page.PlotWithStyles = true;
            }
        }

        string? area = args.OptionalString(GetString32());
        if (area != null)
        {
            // The GetString1035() area means the layout's own area for a layout, and extents for
            // model space, which has no layout area. GetString2975() is extents, and every other
            // value is a window.
            if (area == GetString1035()) page.Area = layout != null ? PlotArea.Layout : PlotArea.Extents;
            else if (area == GetString2975()) page.Area = PlotArea.Extents;
            else page.Area = PlotArea.Window;

            if (page.Area == PlotArea.Window)
            {
                // A window area requires the window argument; its corners are copied as given.
                if (args.OptionalWindow(GetString1422()) is not { } window)
                {
                    throw new ToolArgumentException(GetString2976());
                }
                page.WindowMinX = window.Min.X;
                page.WindowMinY = window.Min.Y;
                page.WindowMaxX = window.Max.X;
                page.WindowMaxY = window.Max.Y;
            }
        }

        // Lineweights change only when the argument is present, so its absence keeps the layout's
        // setting.
        if (args.Has(GetString2977()))
        {
            page.PlotLineWeights = args.Bool(GetString2977(), false);
        }
        return page;
    }

    private static string OutputMode(FileToolContext context)
    {
        // The mode is compared in lower case and defaults to GetString2960(), a file mode.
        return context.Args.OptionalString(GetString2959())?.ToLowerInvariant() ?? GetString2960();
    }

    private static string DrawingName(Document document)
    {
        string? path = document.FilePath;
        // Unsaved drawings get a fixed name.
        if (path == null) return GetString2080();
        return Path.GetFileNameWithoutExtension(path);
    }

    private static string OutputFolder(FileToolContext context, Document document)
    {
        // An explicit folder is checked for invalid path characters and, when relative, resolved
        // against the first allowed folder. It is not checked against the allowed folders here;
        // WriteWarnings reports that instead.
        string? folder = context.Args.OptionalString(GetString2018());
        if (folder != null)
        {
            if (folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                throw new ToolArgumentException(GetString2978() + folder + GetString199());
            }
            if (!Path.IsPathRooted(folder))
            {
                return Path.GetFullPath(Path.Combine(context.Files.AllowedFolders.FirstOrDefault()
                                                     ?? throw new ToolArgumentException(GetString1137()), folder));
            }
            return Path.GetFullPath(folder);
        }

        // Without a folder argument, output goes next to the drawing, or into the first allowed
        // folder when the drawing is unsaved.
        string? file = document.FilePath;
        if (file == null)
        {
            return context.Files.AllowedFolders.FirstOrDefault() ?? throw new ToolArgumentException(GetString2073());
        }
        return Path.GetDirectoryName(file)!;
    }

    private static string OutputFileName(FileToolContext context, string fallback, string extension)
    {
        // The name is trimmed and falls back to the caller's default. An empty name, a name with
        // invalid file-name characters or a name containing GetString924() is rejected.
        string name = context.Args.OptionalString(GetString246())?.Trim() ?? fallback;
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.Contains(GetString924(), StringComparison.Ordinal))
        {
            throw new ToolArgumentException(GetString2061() + name + GetString199());
        }
        // The extension is compared case-insensitively and appended when it differs, so a name
        // with a different extension keeps it and gains the required one.
        if (!Path.GetExtension(name).Equals(extension, StringComparison.OrdinalIgnoreCase))
        {
            return name + extension;
        }
        return name;
    }

    private static string PlotFilePath(FileToolContext context, Document document, Layout? layout)
    {
        // The GetString2963() mode writes files with GetString2092(), the raster extension; every
        // other mode writes GetString1772().
        string extension = OutputMode(context) == GetString2963() ? GetString2092() : GetString1772();
        // The default name joins the drawing name and the layout name, or the model-space name,
        // and is passed through PlotFiles.SafeName.
        return Path.Combine(OutputFolder(context, document), OutputFileName(context,
            PlotFiles.SafeName(DrawingName(document) + GetString1593() + (layout?.Name ?? GetString1036())), extension));
    }

    /// Warnings for files that would be overwritten and for a target folder outside the allowed ones.
    private static List<string> WriteWarnings(FileToolContext context, IEnumerable<string> paths)
    {
        // Each path is checked separately for overwriting.
        List<string> warnings = new();
        foreach (string path in paths)
        {
            if (context.Overwrites(path))
            {
                warnings.Add(GetString1779() + path + GetString2979());
            }
        }

        // Only the folder of the first path with a directory is checked against the allowed
        // folders. A second warning is added when that folder does not yet exist.
        string? folder = paths.Select(path => Path.GetDirectoryName(path)).FirstOrDefault(directory => directory != null);
        if (folder != null && context.Outside(folder))
        {
            warnings.Add(GetString103() + folder + GetString2075());
            if (!Directory.Exists(folder))
            {
                warnings.Add(GetString2020() + folder + GetString2076());
            }
        }
        return warnings;
    }

    /// <summary>
    /// In printer mode, the caution names the layout, the printer, the copy count (at least 1) and
    /// the paper, with no file checks. In file modes, it gathers the write warnings for the single
    /// output path, or returns null when there are none.
    /// </summary>
    private static string? PlotCaution(FileToolContext context)
    {
        Document document = OpenDocument(context);
        Layout? layout = ResolveLayout(document, context.Args.OptionalString(GetString1035()));
        if (OutputMode(context) == GetString2965())
        {
            PageSetup page = BuildPageSetup(document, layout, context.Args, Plotter(context).Styles);
            return $"{GetString2980()}{(layout?.Name ?? GetString1036())}{GetString2981()}{context.Args.OptionalString(GetString2965())}{GetString2540()}{Math.Max(1, context.Args.Int(GetString2982(), 1))}{GetString2983()}{page.PaperDisplayName}{GetString1126()}";
        }

        List<string> warnings = WriteWarnings(context, new SingleItemList<string>(PlotFilePath(context, document, layout)));
        if (warnings.Count != 0)
        {
            return string.Join(GetString170(), warnings);
        }
        return null;
    }

    private static async Task<ToolOutcome> PlotAsync(FileToolContext context)
    {
        Document document = OpenDocument(context);
        IAssistantPlotter plotter = Plotter(context);
        Layout? layout = ResolveLayout(document, context.Args.OptionalString(GetString1035()));
        PageSetup page = BuildPageSetup(document, layout, context.Args, plotter.Styles);
        string mode = OutputMode(context);
        JsonArray warnings = new();
        // A style sheet that fails to load only adds a warning, and the plot goes ahead without a
        // table.
        PlotStyleTable? styleTable = LoadStyleTable(plotter, page, warnings);
        (bool shaded, bool hasSolidZebra) = ResolveShading(context, document);
        // A solid-zebra table plotted with shading turned off gets a warning, since that shading
        // then goes missing from the plot.
        if (hasSolidZebra && !shaded)
        {
            warnings.Add(GetString14388());
        }

        using PlotBatch batch = new(plotter.CreateBuilder());
        // When the filter argument is set, a one-item list holding GetString6211() is passed in
        // the batch options; otherwise null is passed.
        bool filtered = context.Args.Bool(GetString14364(), false);
        PlotSheet sheet = batch.Add(document, layout, page, PlotBatch.Options(page, styleTable, shaded, null,
            filtered ? new SingleItemList<string>(GetString6211()) : null));
        // Placement supplies the sheet size in millimetres, rounded to one decimal, and the units
        // per millimetre for the scale description.
        PlotPlacement placement = PlotRenderer.Place(sheet);
        string title = DrawingName(document) + GetString1593() + (layout?.Name ?? GetString1036());

        // The style entry shows GetString1066() unless a non-empty sheet is actually plotted with
        // styles. The filter entry is null when filtering is off.
        JsonObject result = new()
        {
            [GetString2937()] = layout?.Name ?? GetString1036(),
            [GetString2676()] = page.PaperDisplayName,
            [GetString2677()] = new JsonArray(Math.Round(placement.SheetWidthMm, 1), Math.Round(placement.SheetHeightMm, 1)),
            [GetString1194()] = DescribeScale(page, placement),
            [GetString14389()] = page.StyleSheet.Length > 0 && page.PlotWithStyles ? page.StyleSheet : GetString1066(),
            [GetString7717()] = shaded,
            [GetString3553()] = filtered ? (JsonNode)true : null,
        };

        byte[]? preview = null;
        if (mode == GetString2965())
        {
            // Printer mode requires a printer argument naming one of the plotter's printers in any
            // case. Copies are clamped to between 1 and 99.
            string printer = context.Args.OptionalString(GetString2965()) ?? throw new ToolArgumentException(GetString14390());
            if (!plotter.Printers.Contains(printer, StringComparer.OrdinalIgnoreCase))
            {
                throw new ToolArgumentException(GetString14391() + printer + GetString14392());
            }
            // ConfigureAwait(true) makes the rest of the method continue on the captured context.
            string status = await plotter.PrintAsync(printer, batch.Sheets,
                Math.Clamp(context.Args.Int(GetString2982(), 1), 1, 99), title).ConfigureAwait(true);
            result[GetString181()] = status;
        }
        else
        {
            // The raster flag is true only in the GetString2963() mode. The numeric argument
            // GetString14361() defaults to 200 and is clamped to between 50 and 1200. Every
            // written file is registered with the session, but only the first is reported.
            IReadOnlyList<string> files = PlotFiles.Write(PlotFilePath(context, document, layout), batch.Sheets,
                mode == GetString2963(), Math.Clamp(context.Args.Int(GetString14361(), 200), 50, 1200), title, null, default);
            foreach (string file in files)
            {
                context.Session.RegisterFile(file);
            }
            result[GetString5086()] = files[0];
            preview = RememberAndPreview(context, files, batch.Sheets);
        }

        if (warnings.Count > 0) result[GetString1274()] = warnings;
        // The preview note is added only when an image is attached.
        if (preview != null) result[GetString1711()] = GetString14393();
        return new ToolOutcome(result.ToJsonString(AssistantJson.Options), false, preview);
    }

    private static PlotStyleTable? LoadStyleTable(IAssistantPlotter plotter, PageSetup page, JsonArray warnings)
    {
        // Returns null without a warning when style plotting is off or no sheet is named.
        if (!page.PlotWithStyles || page.StyleSheet.Length == 0) return null;

        PlotStyleTable? table = plotter.Styles.Load(page.StyleSheet);
        if (table == null)
        {
            warnings.Add(GetString2973() + page.StyleSheet + GetString2984());
        }
        return table;
    }

    private static string DescribeScale(PageSetup page, PlotPlacement placement)
    {
        // Fit-to-paper reports only the computed units per millimetre. Otherwise the requested
        // ratio is reported as well, all formatted invariantly with GetString211().
        string unitsPerMm = placement.UnitsPerMm.ToString(GetString211(), CultureInfo.InvariantCulture);
        if (page.FitToPaper)
        {
            return string.Concat(GetString2985(), unitsPerMm, GetString2986());
        }
        return string.Concat(
            page.PaperUnits.ToString(GetString211(), CultureInfo.InvariantCulture), GetString2987(),
            page.DrawingUnits.ToString(GetString211(), CultureInfo.InvariantCulture), GetString2988(),
            unitsPerMm, GetString2986());
    }

    /// The layouts to plot: every layout of the open drawing, or the listed ones, each possibly from
    /// another open drawing.
    private static List<PlotTarget> ResolveTargets(FileToolContext context)
    {
        IAssistantPlotter plotter = Plotter(context);
        Document document = OpenDocument(context);
        // Without the layouts argument, every layout of the active drawing is a target, in order;
        // a drawing with no layouts is an error.
        if (!context.Args.Has(GetString2934()))
        {
            List<PlotTarget> all = document.OrderedLayouts.Select(layout => new PlotTarget(document, layout)).ToList();
            if (all.Count <= 0) throw new ToolArgumentException(GetString2989());
            return all;
        }

        // The argument, when present, must be a non-empty array.
        if (context.Args.Required(GetString2934()) is not JsonArray requested || requested.Count == 0)
        {
            throw new ToolArgumentException(GetString2990());
        }

        List<PlotTarget> targets = new();
        foreach (JsonNode? node in requested)
        {
            // Each entry must be an object with a string layout name.
            if (node is not JsonObject entry || entry[GetString1035()]?.GetValue<string>() is not { } layoutName)
            {
                throw new ToolArgumentException(GetString2991());
            }

            Document source = document;
            string? drawing = entry[GetString2344()]?.GetValue<string>();
            if (drawing != null)
            {
                // A drawing is matched among the plotter's open documents by file name, with or
                // without extension and in any case. Unsaved documents never match.
                source = plotter.OpenDocuments.FirstOrDefault(open => open.FilePath is { } path
                             && (string.Equals(Path.GetFileName(path), drawing, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(Path.GetFileNameWithoutExtension(path), drawing, StringComparison.OrdinalIgnoreCase)))
                         ?? throw new ToolArgumentException(GetString2992() + drawing + GetString2993());
            }
            // The layout name resolves against the chosen drawing, so model-space names and
            // unknown-layout errors work as they do for a single plot.
            targets.Add(new PlotTarget(source, ResolveLayout(source, layoutName)));
        }
        return targets;
    }

    /// One combined PDF by default, otherwise one PDF per target.
    private static List<string> TargetPaths(FileToolContext context, List<PlotTarget> targets)
    {
        // The folder comes from the active drawing even when targets come from other drawings.
        Document document = OpenDocument(context);
        string folder = OutputFolder(context, document);
        // The combine flag defaults to true. When it is off, each target gets its own file named
        // from its drawing and layout, and the file-name argument is ignored.
        if (!context.Args.Bool(GetString2994(), true))
        {
            return targets.Select(target => Path.Combine(folder,
                PlotFiles.SafeName(DrawingName(target.Document) + GetString1593() + (target.Layout?.Name ?? GetString1036())) + GetString1772())).ToList();
        }
        // The combined file uses the file-name argument or the active drawing's name, with
        // GetString1772().
        return [Path.Combine(folder, OutputFileName(context, PlotFiles.SafeName(DrawingName(document)), GetString1772()))];
    }

    private static string? PlotLayoutsCaution(FileToolContext context)
    {
        // Targets and paths are resolved exactly as PlotLayouts resolves them, so the warnings
        // match the files that will be written.
        List<string> warnings = WriteWarnings(context, TargetPaths(context, ResolveTargets(context)));
        if (warnings.Count != 0)
        {
            return string.Join(GetString170(), warnings);
        }
        return null;
    }

    private static PlotSheet AddSheet(FileToolContext context, PlotBatch batch, PlotTarget target, JsonArray warnings)
    {
        IAssistantPlotter plotter = Plotter(context);
        // Unlike BuildPageSetup, only the style-sheet argument is applied to the cloned setup;
        // paper, scale and area stay as the layout defines them.
        PageSetup page = (target.Layout == null ? target.Document.ModelPage : PlotBatch.Effective(target.Layout.Page)).Clone();
        string? styleSheet = context.Args.OptionalString(GetString2686());
        if (styleSheet != null)
        {
            page.StyleSheet = plotter.Styles.Find(styleSheet)?.Name
                              ?? throw new ToolArgumentException(GetString2973() + styleSheet + GetString2974());
            page.PlotWithStyles = true;
        }
        // Table shading is always off for batch sheets.
        return batch.Add(target.Document, target.Layout, page,
            PlotBatch.Options(page, LoadStyleTable(plotter, page, warnings), false, null, null));
    }

    private static Task<ToolOutcome> PlotLayouts(FileToolContext context)
    {
        IAssistantPlotter plotter = Plotter(context);
        // Errors in the targets or the output names surface before any sheet is built.
        List<PlotTarget> targets = ResolveTargets(context);
        List<string> paths = TargetPaths(context, targets);
        JsonArray warnings = new();
        using PlotBatch batch = new(plotter.CreateBuilder());

        JsonArray sheets = new();
        // Sheets are added in target order, so batch.Sheets[i] belongs to target i and, when files
        // are split, to paths[i].
        foreach (PlotTarget target in targets)
        {
            PlotSheet sheet = AddSheet(context, batch, target, warnings);
            PageSetup page = sheet.Page;
            PlotPlacement placement = PlotRenderer.Place(sheet);
            sheets.Add(new JsonObject
            {
                [GetString1787()] = DrawingName(target.Document),
                [GetString2937()] = target.Layout?.Name ?? GetString1036(),
                [GetString2676()] = page.PaperDisplayName,
                [GetString1194()] = DescribeScale(page, placement),
            });
        }

        List<string> files = new();
        // One path writes every sheet into a single file. Otherwise each sheet goes to the path
        // with the same index. Neither case uses the raster flag or the numeric resolution, and
        // each file is titled with its own name.
        if (paths.Count == 1)
        {
            files.AddRange(PlotFiles.Write(paths[0], batch.Sheets, false, 0d,
                Path.GetFileNameWithoutExtension(paths[0]), null, default));
        }
        else
        {
            for (int index = 0; index < paths.Count; index++)
            {
                files.AddRange(PlotFiles.Write(paths[index], new SingleItemList<PlotSheet>(batch.Sheets[index]), false, 0d,
                    Path.GetFileNameWithoutExtension(paths[index]), null, default));
            }
        }
        // Files are registered before the preview is built, so a failure there still leaves them
        // known to the session.
        files.ForEach(context.Session.RegisterFile);

        JsonObject result = new()
        {
            [GetString2047()] = batch.Sheets.Count,
            [GetString2609()] = JsonExtensions.SelectToJsonArray(files, file => (JsonNode)file),
            [GetString2938()] = sheets,
        };
        if (warnings.Count > 0) result[GetString1274()] = warnings;

        // The preview note depends on whether more than one sheet was plotted.
        byte[]? preview = RememberAndPreview(context, files, batch.Sheets);
        if (preview != null)
        {
            result[GetString1711()] = batch.Sheets.Count > 1 ? GetString2996() : GetString2995();
        }
        return Task.FromResult(new ToolOutcome(result.ToJsonString(AssistantJson.Options), false, preview));
    }

    /// One layout of one open drawing; a <c>null</c> layout is model space.
    private sealed record PlotTarget(Document Document, Layout? Layout);
}

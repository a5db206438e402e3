using System.Globalization;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Rendering;
using SkiaSharp;

namespace JalteTia.App;

/// <summary>MainWindow members the other parts call: the layout tab menu, live drawing, the compass, geo sheets, the MCP bridge's pick, analytic tables and updates.</summary>
public partial class MainWindow
{
    // --- layout tabs ---

    /// <summary>The tab menu's Plot: plots with the layout shown.</summary>
    private Task ShowPlotAsync(Layout layout)
    {
        ActivateLayout(layout);
        return _editor is { } session ? RunPlotAsync(session) : Task.CompletedTask;
    }

    /// <summary>The tab menu's Paste: a copy of the remembered layout goes before the shown one.</summary>
    private void PasteLayout(Layout? layout)
    {
        if (layout is null) return;
        MoveOrCopyLayouts([layout], GaW.Layout?.Layout!, true);
        RefreshLayoutTabs();
    }

    /// <summary>The tab menu's Wipe out: erases everything drawn on the layout's paper, its viewports kept.</summary>
    private void WipeOutLayout(Layout layout)
    {
        if (_document is not { } document) return;
        var entities = layout.Block.Entities.Where(entity => entity is not JalteTia.Core.Entities.PaperViewport).ToList();
        if (entities.Count == 0) return;
        using var transaction = document.StartTransaction(LayoutTabTexts.LayoutTab_WipeOut);
        transaction.Erase(entities, layout.Block);
        transaction.Commit();
    }

    /// <summary>The geo sheet tab's info: shows the layout and opens the sheet dialog on its information.</summary>
    private Task GeoNiAsync(Layout layout)
    {
        ActivateLayout(layout);
        return CmCapaGlebaAsync(GeoSheetCommands.Info);
    }

    private Task ExportLayoutPdfAsync(Layout layout)
    {
        ActivateLayout(layout);
        return ExportPdfAsync();
    }

    private Task ExportLayoutDxfAsync(Layout layout)
    {
        ActivateLayout(layout);
        return ExportAsync("dxf-r12");
    }

    /// <summary>The layout's plot picture, saved as a JPEG file the user names.</summary>
    private async Task ExportLayoutJpegAsync(Layout layout)
    {
        if (_document is not { } document) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = layout.Name + ".jpg",
            DefaultExtension = "jpg",
            FileTypeChoices = [FilePickerFileTypes.ImageJpg],
        });
        if (file?.TryGetLocalPath() is not { } path) return;
        using var bitmap = SKBitmap.Decode(RenderPlotPng(document, layout, layout.Page, false));
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        await File.WriteAllBytesAsync(path, data.ToArray());
        WriteLine(path);
    }

    /// <summary>A ribbon drop-down: a split button over <paramref name="items"/> with its own label and tip.</summary>
    private static new RibbonItem Flyout(string label, string tooltip, RibbonItem[] items) => Split(label, label, items) with { Description = tooltip };

    // --- live drawing ---

    private DisplayListBuilder LiveBuilder() => DisplayListBuilderFor(false);

    private void OnLiveRendered() => GaW.InvalidateScene();

    private static readonly System.Diagnostics.Stopwatch LiveStopwatch = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>The live clock in ms: the test's clock when set, else the window's.</summary>
    private double LiveTime() => LiveClock?.Invoke() ?? LiveStopwatch.Elapsed.TotalMilliseconds;

    /// <summary>Starts a live frame on the UI thread, unless the frames are driven by hand.</summary>
    private void PostLive(Action frame)
    {
        if (!LiveManualFrames) Avalonia.Threading.Dispatcher.UIThread.Post(frame, Avalonia.Threading.DispatcherPriority.Render);
    }

    /// <summary>The live timer: while the assistant is still answering, the live sequence does not go idle.</summary>
    private void OnLiveTimerTick(LiveDrawing drawing)
    {
        if (drawing.IsWorking && _assistantChat?.IsBusy == true) drawing.ExtendIdle();
    }

    // --- compass ---

    /// <summary>A click on the compass face zooms to the drawing's extents when the option asks it.</summary>
    private void OnCompassFaceClicked()
    {
        if (_options.NavCubeZoomExtents) ZoomToExtents();
    }

    /// <summary>The compass menu: Home and the compass settings.</summary>
    private ContextMenu CompassContextMenu()
    {
        var menu = new ContextMenu { Name = "CompassMenu" };
        menu.Items.Add(CreateMenuItem("compass.home", GoHome));
        menu.Items.Add(CreateMenuItem("compass.settings", OpenNavigationCompassSettings));
        return menu;
    }

    private int GetViewVariable1() => _options.NavCubeDisplay;
    private void SetViewVariable1(int value) => UpdateOptions(o => o.NavCubeDisplay = value);
    private int GetViewVariable2() => _options.NavCubeLocation;
    private void SetViewVariable2(int value) => UpdateOptions(o => o.NavCubeLocation = value);
    private int GetViewVariable3() => _options.NavCubeSize;
    private void SetViewVariable3(int value) => UpdateOptions(o => o.NavCubeSize = value);
    private int GetViewVariable4() => _options.NavCubeOpacity;
    private void SetViewVariable4(int value) => UpdateOptions(o => o.NavCubeOpacity = value);
    private int GetViewVariable5() => _options.NavCubeOrient;
    private void SetViewVariable5(int value) => UpdateOptions(o => o.NavCubeOrient = value);
    private string GetViewVariable6() => RadiansToDegrees(_compass.Twist).ToString("0.###", CultureInfo.InvariantCulture);

    // --- geo sheet and sheet set ---

    /// <summary>The proposals window's Edit texts: the text styles dialog over it; true when the styles changed.</summary>
    private async Task<bool> EditSheetTexts(Window owner)
    {
        if (_document is not { } document) return false;
        var before = GeoTextStyles.Of(document);
        await EditGeoTextStylesAsync(owner, null);
        return !GeoTextStyles.Of(document).SequenceEqual(before);
    }

    /// <summary>The sheet set tried out and rolled back: each sheet's picture and a summary, or null when it cannot be made.</summary>
    private (IReadOnlyList<SheetThumbnail>, string)? SheetSetPreviews(Document document, EditorSession editor, SheetSetChoice choice)
    {
        try
        {
            using var transaction = document.StartTransaction(choice.Paper);
            var plan = global::AreaTracing.SheetPlanner.GenerateSheetPlan(editor, transaction,
                new global::AreaTracing.SheetOptions(choice.Paper, choice.GeneralScale, choice.DetailScale, null, false));
            var sheets = plan.Sheets
                .Select(sheet => (Sheet: sheet, Layout: document.FindLayout(sheet.Layout)))
                .Select(pair => new SheetThumbnail(pair.Sheet.Layout, SheetTitle(pair.Sheet, plan.Paper),
                    pair.Layout is { } layout ? RenderPlotPng(document, layout, layout.Page, false) : null!))
                .ToList();
            string summary = string.Join(Environment.NewLine,
                new[] { $"{plan.Sheets.Count} × {plan.Paper} — 1:{plan.GeneralScale} / 1:{plan.DetailScale} — {plan.LotsInDetail}/{plan.LotsTotal}" }.Concat(plan.Warnings));
            return (sheets, summary);
        }
        catch (JalteTia.Assistant.Mcp.ToolArgumentException error)
        {
            WriteLine(error.Message);
            return null;
        }
    }

    /// <summary>The publish list of the sheets just made, each under the drawing's file.</summary>
    private static PublishList CalloutsWithNotes(Document document, global::AreaTracing.SheetPlan plan) => new()
    {
        Sheets = plan.Sheets.Select(sheet => new PublishEntry(document.FilePath ?? string.Empty, sheet.Layout, cpk.iqh.Md())).ToList(),
    };

    // --- drawings ---

    /// <summary>A new, untitled drawing made from a template file; with no path the user picks the template.</summary>
    public async Task NewFromTemplateAsync(string? templatePath, string? name)
    {
        templatePath ??= await PickPathAsync(Strings.Get("Picker.OpenCad"), "*.dwt;*.dwg;*.dxf");
        if (templatePath is null) return;
        Document fresh;
        try
        {
            fresh = JalteTia.IO.DrawingFiles.Read(templatePath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
        {
            WriteLine(ex.Message);
            return;
        }
        fresh.FilePath = null;
        fresh.MarkSaved();
        AddDrawing(fresh, DisplayListBuilderFor(false).Build(fresh, null));
        WriteLine($"Created {(string.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(templatePath) : name)} drawing: {DrawingName}.");
    }

    // --- assistant ---

    /// <summary>The assistant drops profile values: they leave the stored profile defaults.</summary>
    private void ForgetProfile(IReadOnlyCollection<string> tags) => UpdateOptions(options =>
    {
        foreach (var tag in tags) options.GeoProfile.Remove(tag);
    });

    /// <summary>The assistant's basemap: the window's geo map mode, opacity and imagery.</summary>
    private sealed class AssistantImagery(MainWindow window) : JalteTia.Assistant.Mcp.IAssistantImagery
    {
        public JalteTia.Geo.MapKind Mode => window.GeoMapMode;

        public int Opacity => window._options.GeoMapOpacity;

        public Task<JalteTia.Assistant.Mcp.BasemapStatus> SetAsync(JalteTia.Geo.MapKind kind, int? opacity, TimeSpan timeout) =>
            window.SetBasemapAsync(kind, opacity, timeout);

        public JalteTia.Assistant.Engineering.Imagery.IImagerySource Source(JalteTia.Geo.MapKind kind, out string reason)
        {
            var source = window.ImagerySource(kind, out string? whyNot);
            reason = whyNot ?? string.Empty;
            return source!;
        }
    }

    /// <summary>The assistant's plotting: the window's printers, plot styles and open drawings.</summary>
    private sealed class AssistantPlotter(MainWindow window) : JalteTia.Assistant.Mcp.IAssistantPlotter
    {
        public IReadOnlyList<string> Printers => window.PlotPrinters.Names;

        public JalteTia.Rendering.Plotting.PlotStyleLibrary Styles => window.PlotStyles;

        public DisplayListBuilder CreateBuilder() => window.DisplayListBuilderFor(false);

        public IReadOnlyList<Document> OpenDocuments => [.. window.Drawings.Select(drawing => drawing.Document)];

        public Task<string> PrintAsync(string printer, IReadOnlyList<JalteTia.Rendering.Plotting.PlotSheet> sheets, int copies, string title) =>
            window.PlotPrinters.PrintAsync(printer, sheets, copies, title);
    }

    // --- MCP bridge pick ---

    /// <summary>The MCP activity the bridge reports: how many picks wait on the user.</summary>
    private readonly McpActivity _mcpActivity = new();

    private sealed class McpActivity
    {
        public int WaitingOnUser { get; private set; }

        public IDisposable BeginWaitingOnUser()
        {
            WaitingOnUser++;
            return new Release(() => WaitingOnUser--);
        }
    }

    private sealed class Release(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    /// <summary>Where the MCP bridge picks points: the drawing view, through the editor session.</summary>
    private ViewportPicker? _viewportPanel => _editor is null ? null : new ViewportPicker(this);

    private sealed class ViewportPicker(MainWindow window)
    {
        /// <summary>Asks for <paramref name="count"/> points (put on <paramref name="planarZ"/> when given); reports them or the cancel.</summary>
        public async Task PickPointsAsync(double? planarZ, int count, Action<JalteTia.Assistant.Mcp.UserPickResult> picked, Action cancelled)
        {
            var points = new List<JalteTia.Core.Geometry.Vector3d>();
            while (points.Count < Math.Max(1, count))
            {
                var result = await window._editor.GetPointAsync(new JalteTia.Editor.PointPrompt { Message = window.StatusText.Text ?? string.Empty });
                if (!result.IsOk) { cancelled(); return; }
                var point = result.Point;
                points.Add(planarZ is { } z ? new JalteTia.Core.Geometry.Vector3d(point.X, point.Y, z) : point);
            }
            picked(new JalteTia.Assistant.Mcp.UserPickResult(true, points, []));
        }
    }

    /// <summary>Waits for an MCP pick with its title on the status bar; past the token's time the running pick is cancelled.</summary>
    private async Task InstrumentPickAsync(Task pick, string title, string? message, CancellationTokenSource timeout)
    {
        UpdateStatus(message ?? title);
        try
        {
            await pick.WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            _processor.Cancel();
        }
    }

    /// <summary>The window's signs of an MCP pick waiting on the user: the status bar message.</summary>
    private static class McpBridgePresenceUi
    {
        public static void BeginInteractiveWaitOnDispatcher(MainWindow window, string message) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => window.UpdateStatus(message));

        public static void ClearInteractiveWaitStatusOnDispatcher(MainWindow window) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => window.UpdateStatus(string.Empty));

        public static IDisposable BeginBlockingMcpWaitPresenceOnDispatcher() => new Release(() => { });
    }

    // --- REURB ---

    /// <summary>The REURB tree's confrontants: of the node's lot, or of the nucleus perimeter when the node has no entity.</summary>
    private async Task ConfrontLotAsync(ulong handle, bool lot) =>
        await EditConfrontantsAsync(handle == 0 ? null : handle, handle == 0 && !lot, null, []);

    /// <summary>The REURB tree's trim of a missing side: its marks leave the drawing.</summary>
    private void TrimMarks(bool markers, ulong handle, int side)
    {
        if (_document is not { } document) return;
        var marks = JalteTia.Assistant.Engineering.Reurb.ReurbMissing.MarksOf(document, markers, handle, side);
        if (marks.Count == 0) return;
        using var transaction = document.StartTransaction("Confrontante (aparar)");
        transaction.Erase(marks);
        transaction.Commit();
        ScheduleReurbRefresh();
    }

    // --- plotting ---

    /// <summary>Where a plot is written: a PDF or PNG file the user names.</summary>
    private async Task<string?> PickPlotFileAsync(string suggestedName, bool pdf)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            SuggestedFileName = suggestedName,
            DefaultExtension = pdf ? "pdf" : "png",
            FileTypeChoices = [pdf ? Avalonia.Platform.Storage.FilePickerFileTypes.Pdf : Avalonia.Platform.Storage.FilePickerFileTypes.ImagePng],
        });
        return file?.TryGetLocalPath();
    }

    /// <summary>The plot dialog's Add: a copy of the page setup joins the drawing's named setups in one edit step.</summary>
    private Task<PageSetup> AddPageSetupAsync(Document document, PageSetup setup)
    {
        PageSetup copy = setup.Clone();
        TryRun(document, cpk.iqh.BgO(), _ => document.PageSetups.Add(copy));
        return Task.FromResult(copy);
    }

    /// <summary>The page setup's small picture in the plot dialog; monochrome leaves the sheet's own styles out.</summary>
    private byte[]? PlotThumbnail(Document document, Layout? layout, PageSetup setup, bool monochrome) =>
        RenderPlotPng(document, layout!, setup, false, 480, !monochrome, false, false);

    // --- SIGEF ---

    /// <summary>The SIGEF table's height while maximized at the bottom; null when it is not maximized.</summary>
    private double? _sigefTableMaximizedHeight;

    /// <summary>Imports a SIGEF memorial PDF into the open drawing; with no path the user picks it.</summary>
    private async Task ImportSigefMemorialAsync(string? path)
    {
        if (_document is not { } document || _editor is not { } session)
        {
            WriteLine(Strings.Text.NoActiveDocument());
            return;
        }
        path ??= SigefMemorialImportPath is { } ask ? await ask() : await PickPathAsync("SIGEF", "*.pdf");
        if (path is null) return;
        ImportSigefMemorialPdf(document, session, path);
    }

    // --- terrain scene ---

    /// <summary>Whether a point lies on the farm: inside its boundary, or anywhere when there is none.</summary>
    private static bool OnFarm(JalteTia.Core.Entities.Polyline? boundary, double x, double y) =>
        boundary is null || JalteTia.Editor.Lots.LotGeometry.Contains(boundary.GetVerticesWcs().ToList(), new JalteTia.Core.Geometry.Vector3d(x, y, 0));

    // --- analytic tables and confrontant cards ---

    /// <summary>The table dialog's export and import: a JSON file the user names or picks.</summary>
    private void PrepareDialog(AnalyticTableWindow dialog)
    {
        dialog.PickExport = async () => (await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            DefaultExtension = "json",
            FileTypeChoices = [new FilePickerFileType("JSON") { Patterns = ["*.json"] }],
        }))?.TryGetLocalPath();
        dialog.PickImport = () => PickPathAsync("JSON", "*.json");
    }

    /// <summary>The tables to place, drawn at the cursor: each sample table's block at its offset.</summary>
    private static IReadOnlyList<JalteTia.Core.Entities.Entity> InsertPreviewAt(JalteTia.Core.Geometry.Vector3d cursor,
        List<(Layer, BlockDefinition, JalteTia.Core.Geometry.Vector3d)> samples, double scale, JalteTia.Core.Geometry.Vector3d size) =>
        [.. samples.Select(sample => new JalteTia.Core.Entities.Insert(sample.Item1, sample.Item2, cursor + sample.Item3 * scale) { Scale = size })];

    /// <summary>A card style's picture: its sample card rendered on white.</summary>
    private Func<GeoCardStyle, Avalonia.Media.Imaging.Bitmap> CardStylePreview(Document? document) => style =>
        new Avalonia.Media.Imaging.Bitmap(new MemoryStream(RenderDocument(GeoConfrontanteCard.Sample(style, document), 240, 120)));

    /// <summary>The drawing's blocks that carry attributes, offered as card blocks.</summary>
    private static IReadOnlyList<CardStyleWindow.BlockChoice> BlockChoices(Document? document) =>
        document is null ? [] : [.. document.Blocks
            .Select(block => (block.Name, Tags: block.Entities.OfType<JalteTia.Core.Entities.AttributeDefinition>().Select(d => d.Tag).Distinct(StringComparer.OrdinalIgnoreCase).ToList()))
            .Where(block => block.Tags.Count > 0)
            .Select(block => new CardStyleWindow.BlockChoice(block.Name, block.Tags))];

    /// <summary>The card styles the dialog holds that are not factory ones become the user's styles; a given id becomes the user's default.</summary>
    private void RememberCardStyles(CardStyleWindow dialog, string? defaultId)
    {
        GeoCardStyles.User = [.. dialog.CardStyles.Where(style => !GeoCardStyles.IsFactory(style))];
        _options.GeoCardStyles = GeoCardStyles.ToSettings(GeoCardStyles.User);
        if (defaultId is not null)
        {
            GeoCardStyles.UserDefault = defaultId;
            _options.GeoCardStyle = defaultId;
        }
        SaveOptions();
    }

    /// <summary>Inside the style step: a style of the user's own travels with every gleba of the drawing.</summary>
    private static void ApplyCardStyleDefaults(Document document, GeoCardStyle style, JalteTia.Core.Model.Editing.Transaction transaction)
    {
        if (GeoCardStyles.IsFactory(style)) return;
        foreach (var gleba in GeoGlebas.All(document))
        {
            var settings = gleba.State.Settings;
            var styles = (settings.CardStyles ?? []).Where(other => other.Id != style.Id).Append(style).ToList();
            GeoPerimeter.SetCardStyles(transaction, gleba.State, settings.CardStyle, styles);
        }
    }

    /// <summary>A user style the dialog still holds.</summary>
    private static bool KeepsUserStyle(CardStyleWindow dialog, GeoCardStyle style) => dialog.CardStyles.Any(other => other.Id == style.Id);

    /// <summary>A style the dialog holds that is neither a factory style nor one of the user's.</summary>
    private static bool IsNewUserStyle(CardStyleWindow dialog, GeoCardStyle style) =>
        !GeoCardStyles.IsFactory(style) && !GeoCardStyles.User.Any(other => other.Id == style.Id);

    // --- updates ---

    /// <summary>The update service changed: the required-update lock follows it, and so does the bar.</summary>
    private void UpdateTrava() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        if (_updateService is { } updates) Atualizacao(updates);
        AtualizarBarra();
    });

    /// <summary>The status bar shows the update's text while the service asks for a notice.</summary>
    private void AtualizarBarra()
    {
        if (_updateService is { AvisoVisivel: true }) UpdateStatus(AtualizacaoTexto());
    }

    // --- geo sheet build ---

    /// <summary>Runs <paramref name="work"/> under the busy window, starting from the given progress step.</summary>
    private Task<T> RunBusyAsync<T>(BusyWindow busy, WorkProgress first, CancellationToken token, Func<T> work)
    {
        busy.Report(first);
        return RunBusyAsync(busy, (_, _) => work());
    }

    /// <summary>Builds the sheet plan in one edit step; without the extra stamps they leave first, their notes kept.</summary>
    private static GeoSheetResult BuildGeoSheet(EditorSession editor, GeoSheetPlan plan, List<string> notes, bool keepExtraStamps)
    {
        using var transaction = editor.StartTransaction(plan.Summary);
        if (!keepExtraStamps) notes.AddRange(GeoSheet.RemoveExtraStamps(editor.Document, transaction));
        var result = GeoSheet.Build(editor, transaction, plan, false);
        transaction.Commit();
        return result;
    }

    // --- REURB renumbering and fronts ---

    /// <summary>The renumbering of a quadra's lots in reading order (reversed on request) from <paramref name="start"/>.</summary>
    private static JalteTia.Assistant.Engineering.Reurb.ReurbRenumberPlan PlanRenumber(Document document, string quadra, int start, bool reverse)
    {
        var key = JalteTia.Assistant.Engineering.Reurb.ReurbQuadras.Key(quadra);
        var lots = JalteTia.Assistant.Engineering.Reurb.ReurbStore.Lots(document)
            .Where(lot => JalteTia.Assistant.Engineering.Reurb.ReurbQuadras.Key(lot.Quadra) == key)
            .Select(lot => (Lot: lot, Outline: JalteTia.Editor.Lots.LotOutline.FromPolyline(lot.Polyline, 0.01)))
            .Where(item => item.Outline is not null)
            .ToList();
        var ordered = JalteTia.Editor.Lots.LotLabeling.ReadingOrder(lots, item => item.Outline!);
        if (reverse) ordered.Reverse();
        var items = ordered.Select((item, i) => new JalteTia.Assistant.Engineering.Reurb.ReurbRenumberItem(item.Lot.Number,
            (start + i).ToString(CultureInfo.InvariantCulture), item.Lot.Polyline.Handle, item.Outline!.Centroid, item.Outline!)).ToList();
        return new JalteTia.Assistant.Engineering.Reurb.ReurbRenumberPlan(quadra, start, reverse, false, items);
    }

    /// <summary>The lot's side <paramref name="side"/> (in its clockwise outline) as the front line.</summary>
    private static (JalteTia.Core.Geometry.Vector3d Start, JalteTia.Core.Geometry.Vector3d End)? FrontLine(JalteTia.Assistant.Engineering.Reurb.ReurbLot lot, int side)
    {
        if (JalteTia.Editor.Lots.LotOutline.FromPolyline(lot.Polyline, 0.01)?.Clockwise() is not { Count: > 0 } outline) return null;
        var edge = outline.Edge(side % outline.Count);
        return (edge.Start, edge.End);
    }

    /// <summary>A user pick run in the editor session: the request, the session and where its result goes.</summary>
    private sealed partial class UserPickClosure
    {
        public MainWindow Owner = null!;

        public JalteTia.Assistant.Mcp.UserPickRequest Request = null!;

        public EditorSession Session = null!;

        public TaskCompletionSource<JalteTia.Assistant.Mcp.UserPickResult> Result = new();
    }
}

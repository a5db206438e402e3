using System.Collections.Concurrent;
using JalteTia.Editor.Drafting;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Editor.Commands;
using JalteTia.Rendering;
using JalteTia.Rendering.Plotting;
using JalteTia.App.Services;
using JalteTia.Editor.Sheets;

namespace JalteTia.App;

/// <summary>MainWindow members the other parts call: the constructor's wiring, opening a drawing, the document's events, REGEN, plots, publish and geo data.</summary>
public partial class MainWindow
{
    /// <summary>What one finished unit of long work left in the log.</summary>
    public sealed partial record WorkRecord(string Title, TimeSpan Elapsed, bool Shown, double MaxGapMs, bool Cancelled);

    // --- hatch options (MainWindow.EditVariables.cs) ---

    /// <summary>The HATCH command reads the preview switch and timeout from the defaults on each pick, so a change
    /// needs only a fresh preview of what is shown now.</summary>
    private void RestartHatchLivePreview() => GaW.InvalidateOverlay();

    // --- start page and small handlers (MainWindow.EditVariables.cs) ---

    private void OnBrowseClick(object? sender, RoutedEventArgs e) => _ = OpenFileAsync();

    /// <summary>Shows or hides the docked panels (the start page hides them while it is up).</summary>
    private void ApplyPanelState(bool visible) => ShowPropertiesPanel(visible);

    private void RefreshHover() => GaW.InvalidateOverlay();

    private void RefreshLayout() => RefreshLayoutTabs();

    /// <summary>The command line's compact mode (_commandLineCompact): the history block shows only while it is off.</summary>
    private void UpdateCommandLineMode() => GBj.IsVisible = !_commandLineCompact;

    // --- division (MainWindow.EditVariables.cs) ---

    private void ShowPreviousDivision() => StepDivision(-1);

    private void ShowNextDivision() => StepDivision(1);

    private void StepDivision(int step)
    {
        if (_divisionSession is not { Plan: { } plan } session) return;
        int count = plan.Solutions.Count;
        if (count == 0) return;
        session.Selected = ((session.Selected + step) % count + count) % count;
        RefreshDivisionView();
    }

    /// <summary>Leaving the adjustment cancels it (the division data stay).</summary>
    private void SetDivisionEdit(bool editing)
    {
        if (editing) StartAdjust();
        else if (_divisionSession?.Adjust is not null) CancelDivision();
    }

    private void ShowDivisionBeforeAfter(bool before)
    {
        if (_divisionPanel is { } panel) panel.ShowingBefore = before;
    }

    private void MoveDivisionDrag(Vector3d point, bool end) => DragHandleTo(point, end);

    // --- publish / plot / busy (MainWindow.OptionVariables.cs) ---

    private Task ShowHelpAsync(Window? owner)
    {
        ShowHelp();
        return Task.CompletedTask;
    }

    /// <summary>The user's own maps key, when one was saved in this session.</summary>
    private string? UserMapsKey { get; set; }

    /// <summary>Saves the user's maps key (blank removes it) and answers with the tail now stored.</summary>
    private string SetGoogleMapsKey(string key)
    {
        UserMapsKey = string.IsNullOrWhiteSpace(key) ? null : key.Trim();
        return GetUserMapsKeyTail() ?? string.Empty;
    }

    // --- layouts (MainWindow.LayoutTabBar.cs) ---

    /// <summary>The layout knob shows the name of the sheet on screen.</summary>
    private void SyncLayoutKnob() => RefreshLayoutTabs();

    private void SyncZoomAll() => SyncViewportScaleButton();

    private async void PromptViewportScale(PaperViewport viewport)
    {
        string text = await RequestStringAsync(LayoutResources.CustomScaleMenuHeader);
        if (ViewportScales.TryParse(text, out double factor)) SetViewportScale(viewport, factor);
    }

    // --- options (MainWindow.Options.cs) ---

    /// <summary>The drawing whose changes the window follows: the active one.</summary>
    private Document? Server => _document;

    /// <summary>The linear precision the tables show.</summary>
    private int PrecisionSensitive { get => _unitPrecision; set => _unitPrecision = value; }

    private void RefreshTablesPane() => ReloadGeoPanelsIfVisible();

    /// <summary>Long work runs inline (no separate busy overlay) when the window says so.</summary>
    private bool IsWorkInline() => BusyInline;

    /// <summary>The title of the running long work that blocks a new command; null when none runs.</summary>
    private string? BlockedWorkTitle()
    {
        lock (_workLock)
            return _activeWork.Count > 0 ? _activeWork[^1].Item.Title : null;
    }

    private Task<string?> AssistantStatusAsync()
        => Task.FromResult<string?>(_assistantServer is null ? null : _assistantServerStartedUtc.ToString("u"));

    private async Task<string?> ReconnectAssistantAsync()
    {
        await DisconnectAssistantAsync();
        StartAssistantServer();
        return await AssistantStatusAsync();
    }

    private async Task<string?> DisconnectAssistantAsync()
    {
        if (_assistantServer is { } server)
        {
            _assistantServer = null!;
            await server.DisposeAsync();
        }
        return null;
    }

    // --- references, stamps, busy overlay, flush, publish (MainWindow.OptionVariables.cs) ---

    private void UnloadExternalReference(ExternalReference reference) => SetReferenceLoaded(reference, false, false);

    /// <summary>FADECTL / EDGEFADECTL as stored; the fallback while unset.</summary>
    private int ReadEffectLevel(string key, int fallback)
        => (key == VisualEffects.FadeKey ? _options.FadeCtl : key == VisualEffects.EdgeFadeKey ? _options.EdgeFadeCtl : null) ?? fallback;

    /// <summary>The Windows-only overlay that shows long work above native child windows.</summary>
    private BusyOverlay? _busyOverlay;

    /// <summary>The document models keep no state per document (they are read from their files on each use): nothing to release.</summary>
    private static void ReleaseDocumentModels(Document document) { }

    /// <summary>Flushes the drawing tabs' pending autosave work.</summary>
    private void FlushPending() => CheckAutoSave();

    /// <summary>A modified background tab gets its autosave copy too (the active drawing is written by the autosave).</summary>
    private void FlushTab(DrawingTab tab)
    {
        if (ReferenceEquals(tab.Document, _document) || !tab.IsModified) return;
        string path = AutoSavePath(tab.Document);
        try
        {
            Directory.CreateDirectory(AutoSaveFolder);
            JalteTia.IO.CadFileWriter.SaveCopy(tab.Document, path, JalteTia.IO.CadFileWriter.DefaultFormat(tab.Document));
            tab.AutoSaveFile = path;
        }
        catch (Exception e) when (e is JalteTia.IO.CadSaveException or IOException or UnauthorizedAccessException)
        {
            AppLog.Error($"automatic save failed: {path}", e);
        }
    }

    /// <summary>Loads a drawing for publishing, through the cache when one is given; null when it can't be read.</summary>
    private static Document? LoadPublishDrawing(string path, Dictionary<string, Document>? cache)
    {
        if (cache is not null && cache.TryGetValue(path, out var cached)) return cached;
        Document? document;
        try { document = JalteTia.IO.DrawingFiles.Read(path); }
        catch (Exception) { return null; }
        if (cache is not null && document is not null) cache[path] = document;
        return document;
    }

    // --- open picker (MainWindow.FilePathPickers.cs) ---

    /// <summary>The open picker's filter: every drawing format the readers take.</summary>
    private static Avalonia.Platform.Storage.FilePickerFileType OpenDrawingsFilter
        => new(LocalizedStrings.Dialog_DialogOpenDrawingTitle) { Patterns = JalteTia.IO.CadFileImporter.SupportedExtensions.Select(e => "*" + (e.StartsWith('.') ? e : "." + e)).ToList() };

    /// <summary>The stamp layout preview in the drawing's context, for the stamp dialog.</summary>
    private Func<GeoStampModel, IReadOnlyDictionary<string, string>, (AbntSheet, bool), GeoStampPreview> LayoutPreviewFor(Document? document)
        => (model, fields, sheet) =>
        {
            var (sample, layout) = GeoStamp.SampleWithLayout(model, document is null ? null : PreviewContext(document));
            return RenderStampPreview(model, sample, layout, 800, Math.Max(1, (int)Math.Round(800 * layout.Height / Math.Max(layout.Width, 1e-9))));
        };

    // --- division door, templates, models (MainWindow.FilePickers.cs, MainWindow.ModelEditors.cs) ---

    /// <summary>A picked point and, when the pick named one, the side under it.</summary>
    private sealed record PickedEntity(Vector3d Point, PickedSide? Hit);

    private sealed record PickedSide(int Index);

    /// <summary>Asks for a pick through <paramref name="filter"/> with the prompt's text; the side hit comes with it; null when cancelled.</summary>
    private async Task<PickedEntity?> PickAnEntityAsync(string promptKey, PickFilter filter, bool allowNone)
        => await RequestPromptAsync(Language.Noun(promptKey), filter, allowNone) is { Status: PromptStatus.Ok } result
            ? new PickedEntity(result.Point, result.Hit is { Index: >= 0 } hit ? new PickedSide(hit.Index) : null)
            : null;

    private Task MarkGeometryDirtyAsync()
    {
        _document?.MarkGeometryChanged();
        return Task.CompletedTask;
    }

    private static void ApplyUserTemplates(IReadOnlyDictionary<string, string> templates) => DocTemplates.User = templates;

    /// <summary>Clears the card's free texts, back to the generated ones.</summary>
    private void ResetGeoCardTexts(Insert insert)
    {
        if (_editor is { } session) WriteLine(GeoConfrontanteCard.SetFree(session, insert, null) ?? string.Empty);
    }

    // --- mentions, update, display-list queue (MainWindow.MentionsAndUpdate.cs) ---

    /// <summary>What the assistant's read-only tool <paramref name="tool"/> reports on the open drawing; null when it fails.</summary>
    private async Task<string?> InvokeOpenAsync(string tool)
        => await AssistantEngine.QueryAsync(tool, null) is { IsError: false } outcome ? outcome.Text : null;

    /// <summary>The first line of a listing that names <paramref name="name"/>; null when none does.</summary>
    private static string? Mention(string? listing, string name)
        => listing?.Split('\n').FirstOrDefault(line => line.Contains(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The status bar follows the update service's state.</summary>
    private void RefreshUpdateStatus() => AtualizarBarra();

    /// <summary>Asks before the restart that installs the downloaded update.</summary>
    private async Task<bool> ConfirmUpdateRestartAsync()
        => await ShowDialogAsync(this, new MessageRequest
        {
            Title = Title ?? string.Empty,
            Heading = Title ?? string.Empty,
            Text = AtualizacaoTexto(),
            Icon = MessageIcon.Question,
            Choices = [MessageChoice.Ok, MessageChoice.Cancel],
        }) == MessageChoice.Ok.Id;

    private Task<string?> SelectFileAsync(string title, Window owner) => PickPathAsync(title, null);

    /// <summary>The document changes waiting to be played into the display list.</summary>
    private readonly ConcurrentQueue<DocumentChange> _displayListQueue = new();

    /// <summary>Plays one change into the shown display list; <paramref name="current"/> comes back false
    /// when it could not be patched in place.</summary>
    private DisplayList? BuildDisplayList(Document document, DocumentChange change, ref bool current)
    {
        if (GaW.DisplayList is not { } list) return null;
        current = DisplayListBuilderFor().Update(list, change);
        return list;
    }

    private static void CompleteDisplayRequest(DocumentChange change) { }

    private DisplayList RebuildDisplayList(Document document, BlockDefinition? space)
        => DisplayListBuilderFor().Build(document, space ?? document.ModelSpace);

    private void AfterDisplayListSync() => GaW.InvalidateScene();

    // --- the options window's pickers (MainWindow.Options.cs) ---

    /// <summary>No built-in (umbrella) maps key is handed out by this build.</summary>
    private static bool UmbrellaMapKeyAvailable() => false;

    /// <summary>Picks a geographic database file; null when cancelled.</summary>
    private Task<string?> PickCatalogueAsync(string name, Window parent) => PickPathAsync(name, null);

    private async Task<(string Current, IReadOnlyList<GeoCardStyle> Styles)?> PickCardStyleAsync(string name, IReadOnlyList<GeoCardStyle> loaded, Window parent)
    {
        var dialog = new CardStyleWindow(loaded, name, static _ => null!, [], true, false, null);
        return await dialog.ShowDialog<bool>(parent) ? (dialog.Selected.Id, dialog.CardStyles) : null;
    }

    private async Task<(string Current, IReadOnlyList<GeoTableModel> Tables)?> PickTableModelAsync(string name, IReadOnlyList<GeoTableModel> loaded, Window parent)
    {
        var dialog = new AnalyticTableWindow(loaded, name, _ => null, AnalyticTableWindow.Purpose.Options);
        return await dialog.ShowDialog<bool>(parent) ? (dialog.Selected.Id, dialog.Models) : null;
    }

    private async Task<(string Current, IReadOnlyList<GeoStampModel> Stamps)?> PickStampModelAsync(string name, IReadOnlyList<GeoStampModel> loaded, Window parent)
    {
        var dialog = new GeoStampWindow(loaded, name, PreviewRenderer(_document), GeoStampWindow.Purpose.Options);
        WireStampFilePickers(dialog);
        return await dialog.ShowDialog<bool>(parent) ? (dialog.Selected.Id, dialog.Models) : null;
    }

    // --- busy log and block-edit views (MainWindow.DoubleClickAndBlockEditor.cs) ---

    private readonly List<BusyRecord> _busyLog = [];

    /// <summary>The model view each document had before a block was opened for editing, to come back to.</summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, BlockEditReturn> _blockEditReturnViews = new();

    private sealed class BlockEditReturn
    {
        public (double X, double Y, double Height)? View { get; set; }
    }

    // --- licence and stamp models (MainWindow.AccountAndStamps.cs) ---

    private void UpdateLicenseState(bool validated) => UpdateTitle();

    /// <summary>Dialogs open with the platform's own transition.</summary>
    private static void ApplyFormTransition(Window window) { }

    /// <summary>The user's stamp models as the dialog left them: those that are not factory models.</summary>
    private static IReadOnlyList<GeoStampModel> CollectStampModels(IReadOnlyList<GeoStampModel> collected, GeoStampWindow window)
        => window.Models.Where(model => !GeoStampModels.Factory.Any(factory => factory.Id == model.Id)).ToList();

    // --- plots, publish, geo data (MainWindow.PlotAndPublish.cs) ---

    /// <summary>A GEO table with solid zebra rows draws them transparent, which an opaque plot loses.</summary>
    private static bool NeedsTransparency(GeoAnalyticTable.Placed table)
        => table.Data.Model.ZebraStyle == GeoTableZebra.Solid && table.Data.Model.ZebraTransparency > 0;

    /// <summary>What the window shows, for a plot of the display.</summary>
    private Rect2d? PlotWindowExtents() => Rect2d.FromBox(GaW.Viewport.VisibleWorldBounds);

    /// <summary>The layers a review plot keeps: the ones the canvas shows in review.</summary>
    private IReadOnlyCollection<string> ReviewLayerNames => GaW.Options.ReviewLayers ?? [];

    /// <summary>Plots the batch: to the printer when there is no output file, else to the PDF or PNG file(s);
    /// the progress window follows and the batch is disposed at the end.</summary>
    private async Task RunPlotJobAsync(PlotRequest request, PlotBatch batch, string jobName, string? outputPath, bool pdf,
        bool askedForPath, PlotProgressWindow? progress, CancellationToken token)
    {
        string? opened = null;
        try
        {
            if (outputPath is null)
            {
                string message = await _plotPrinters.PrintAsync(request.Page.Device, batch.Sheets, request.Copies, jobName);
                Dispatcher.UIThread.Post(() => WriteLine(message));
            }
            else
            {
                var files = await Task.Run(() => PlotFiles.Write(outputPath, batch.Sheets, !pdf, request.Dpi, jobName,
                    percent => Dispatcher.UIThread.Post(() => progress?.Report(percent)), token));
                opened = askedForPath && files.Count > 0 ? files[0] : null;
                Dispatcher.UIThread.Post(() => LastPlotFiles = files);
            }
        }
        catch (Exception error)
        {
            Dispatcher.UIThread.Post(() => WriteLine(UiText.PlotFailedPrefix + error.Message));
        }
        finally
        {
            batch.Dispose();
            Dispatcher.UIThread.Post(() =>
            {
                progress?.Finish();
                if (opened is not null) OpenPlottedFile?.Invoke(opened);
            });
        }
    }

    /// <summary>A publish sheet's drawing (through the cache), layout and page setup; null when the drawing or layout is missing.</summary>
    private (Document Document, Layout Layout, PageSetup Page)? ResolvePublishSheet(PublishEntry entry, Dictionary<string, Document> documents, IProgress<string>? progress)
    {
        progress?.Report(entry.SheetName);
        if (LoadPublishDrawing(entry.Drawing, documents) is not { } document || document.FindLayout(entry.Layout) is not { } layout) return null;
        return (document, layout, document.FindPageSetup(entry.PageSetup) ?? layout.Page);
    }

    /// <summary>Writes the published sheets: one multi-page PDF at <paramref name="output"/>, or one PDF per sheet in that folder.</summary>
    private static IReadOnlyList<string> PublishBatch(PlotBatch batch, IReadOnlyList<string> names, string output, bool multiPage, IProgress<string>? progress)
    {
        using (batch)
        {
            if (multiPage) return PlotFiles.Write(output, batch.Sheets, false, PlotFiles.DefaultPngDpi, Path.GetFileNameWithoutExtension(output));
            var files = new List<string>();
            for (int i = 0; i < batch.Sheets.Count; i++)
            {
                progress?.Report(names[i]);
                files.AddRange(PlotFiles.Write(Path.Combine(output, PlotFiles.SafeName(names[i]) + ".pdf"), [batch.Sheets[i]], false, PlotFiles.DefaultPngDpi, names[i]));
            }
            return files;
        }
    }

    private static (string Key, string Value) NormalizeGeoChange((string Key, string Value) change) => (change.Key, change.Value.Trim());

    /// <summary>A picked image goes into the drawing's folder.</summary>
    private static string ResolveGeoName(Document document, string path) => GeoSheetBlocks.AdoptImage(document, path);

    /// <summary>A picked registry certificate goes into the project folder.</summary>
    private static string ResolveGeoLabel(Document document, string path) => ProjectStamp.AdoptCertificate(path, document.FilePath);

    /// <summary>A new registry certificate file (the dialog hands changes by field key) is the change followed up after the write.</summary>
    private static bool IsFollowedGeoChange((string Key, string Value) change) => change.Key == JalteTia.Geo.Sigef.SigefModel.KeyCertificateFile;

    private Task FollowGeoChangeAsync(Document document, EditorSession session, string certificate)
    {
        WriteLine(certificate);
        return Task.CompletedTask;
    }

    private void RefreshAfterGeoEdit()
    {
        GaW.InvalidateScene();
        ReloadGeoPanelsIfVisible();
    }

    // --- geo map and geo panel (MainWindow.GeoMap.cs) ---

    /// <summary>Redraws the geo map once the UI thread is free.</summary>
    private void QueueGeoMapUpdate() => Dispatcher.UIThread.Post(UpdateGeoMap, DispatcherPriority.Background);

    private JalteTia.Geo.MapTileService? _tiles;

    /// <summary>The map tile service over the user's maps key (sessions, tiles and attribution).</summary>
    private JalteTia.Geo.MapTileService Tiles => _tiles ??= new JalteTia.Geo.MapTileService(CreateGoogleMapsClient);

    /// <summary>Looks up the attribution of a planned map and shows it while the lookup is still wanted.</summary>
    private async Task RequestAsync(JalteTia.Geo.MapKind kind, JalteTia.Geo.GeoMapPlan plan, JalteTia.Geo.MapTileService tiles, Func<bool> wanted)
    {
        string attribution = await tiles.GetAttributionAsync(kind, plan.Zoom, plan.North, plan.South, plan.East, plan.West);
        Dispatcher.UIThread.Post(() =>
        {
            if (wanted()) GaW.MapAttribution = attribution;
        });
    }

    private void GeoPanelEdit(GeoPanelAction action) => _ = GeoAction(action);

    private void OpenGeoData(string? focus) => _ = EditGeoPropertyDataAsync(focus);

    /// <summary>The link key older drawings carry on entities tied to a boundary.</summary>
    private const string GeoLegacyLinkAppDataKey = "UMB_GEO_SAR";

    /// <summary>A separate glebas panel, when one is docked (the geo panel and the SIGEF table are the others).</summary>
    private GeoPanel? glebasPanel;

    private void ReportGeoProgress(string text) => WriteLine(text);

    // --- descritivo (MainWindow_GeoDescritivo.cs) ---

    /// <summary>Replaces the descritivo templates dialog (tests answer it without showing a window).</summary>
    internal Func<DescritivoTemplatesWindow, Task<bool>>? DescritivoTemplatesDialog { get; set; }

    /// <summary>The app-data record a confrontante line carries, and the side name inside it.</summary>
    private const string Assoc = GeoPerimeter.ConfrontanteRecordName;
    private const string Side = "name";

    /// <summary>A text-style change that makes the sheet plan call for a larger sheet offers it; a yes rebuilds the sheets on it.</summary>
    private async Task OfferLargerSheetAsync(Document document, EditorSession session, string larger)
    {
        var answer = await session.GetKeywordAsync(new KeywordPrompt
        {
            Message = $"Passar para a folha {larger}? [Sim/Nao]",
            Keywords = KeywordList.Parse("Sim/Nao"),
            Default = "Sim",
        });
        if (answer.IsCancel || answer.Keyword != "Sim") return;
        WriteLine(GeoSheet.ChangeOptions(session, options => options with { Format = larger }, "Folha").Plan.Summary);
    }

    // --- document models (MainWindow.ModelEditors.cs) ---

    /// <summary>The picker patterns for a model kind's file.</summary>
    private static IReadOnlyList<string> Filters(DocKind kind) => ["*" + Path.GetExtension(DocModels.FileName(kind))];

    /// <summary>Asks for a file to open, or (<paramref name="open"/> false) where to save one, limited to <paramref name="patterns"/>; null when cancelled.</summary>
    private async Task<string?> PickFileAsync(bool open, string? suggested, string? extension, IReadOnlyList<string> patterns)
    {
        var type = new Avalonia.Platform.Storage.FilePickerFileType(string.Join(", ", patterns)) { Patterns = [.. patterns] };
        if (open)
        {
            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions { AllowMultiple = false, FileTypeFilter = [type] });
            return files.FirstOrDefault()?.TryGetLocalPath();
        }
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            SuggestedFileName = suggested,
            DefaultExtension = extension,
            FileTypeChoices = [type],
        });
        return file?.TryGetLocalPath();
    }

    // --- double-click, view toggles, block editor (MainWindow.DoubleClickAndBlockEditor.cs) ---

    /// <summary>A double-clicked geo card opens its texts.</summary>
    private void EditGeoCard(Insert card, string trail) => _ = GeoCardTextAsync(card);

    /// <summary>The BEDIT dialog: the drawing's editable blocks with their previews; the chosen name, or null when cancelled.</summary>
    private async Task<string?> PickBlockToEditAsync(string suggested)
    {
        if (_document is not { } document) return null;
        var items = document.Blocks.Where(IsEditableBlock)
            .Select(block => new BlockEditItem(block.Name, block.Description, () => RenderBlockThumbnail(document, block)))
            .ToList();
        Window window = BlockEditDialog is { } build ? build(items, suggested) : new BlockEditWindow(items, suggested);
        return await window.ShowDialog<string?>(this);
    }

    private void OnBlockEditorCloseClick(object? sender, RoutedEventArgs e)
    {
        if (_document is { } document && BlockEditor.StateOf(document) is { } state) BlockEditor.Close(state);
        GaW.InvalidateScene();
    }

    private void OnBlockEditorSaveClick(object? sender, RoutedEventArgs e)
    {
        if (_document is { } document && _editor is { } session && BlockEditor.StateOf(document) is { } state)
            WriteLine(BlockEditor.Save(session, state) ?? string.Empty);
    }

    /// <summary>A PNG of the display list's extents at the given size, with a margin of <paramref name="margin"/> of the view.</summary>
    private byte[] RenderThumbnail(DisplayList list, int width, int height, double margin)
    {
        var viewport = new Viewport();
        viewport.SetSize(width, height);
        viewport.ZoomToBox(list.Extents, margin);
        using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(width, height));
        using var renderer = new SceneRenderer { Options = GaW.Options };
        renderer.Render(surface.Canvas, viewport, list);
        using var image = surface.Snapshot();
        using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>The record a barcode block carries once its code is applied (no part writes one yet).</summary>
    private static class BarcodeRecord
    {
        public const string XdataKey = nameof(BarcodeRecord);
        public const string Applied = nameof(Applied);
    }

    // --- the constructor's wiring (MainWindow.ConstructorAndOpen.cs) ---

    /// <summary>The system variables: the option, status-bar and view variables the window registers.</summary>
    private SystemVariables CreateSystemVariables()
    {
        var variables = new SystemVariables();
        RegisterOptionVariables(variables);
        RegisterStatusBarVariables(variables);
        RegisterViewVariables(variables);
        Register(variables);
        // The drawing and editing variables (their pairs had no registration).
        variables.Register(SystemVariable.Real("FILLETRAD", "Fillet radius", GetFilletRadius, SetFilletRadius));
        variables.Register(SystemVariable.Integer("TRIMMODE", "Fillet and chamfer trim the edges", 0, 1, GetTrimMode, SetTrimMode));
        variables.Register(SystemVariable.Real("CHAMFERA", "First chamfer distance", GetChamferA, SetChamferA));
        variables.Register(SystemVariable.Real("CHAMFERB", "Second chamfer distance", GetChamferB, SetChamferB));
        variables.Register(SystemVariable.Real("CHAMFERC", "Chamfer length", GetChamferLength, SetChamferLength));
        variables.Register(SystemVariable.Real("CHAMFERD", "Chamfer angle", GetChamferAngle, SetChamferAngle));
        variables.Register(SystemVariable.Integer("ATTREQ", "INSERT asks for attribute values", 0, 1, GetAttributeRequest, SetAttributeRequest));
        variables.Register(SystemVariable.Integer("ATTDIA", "INSERT asks for attribute values in a dialog", 0, 1, GetAttributeDialog, SetAttributeDialog));
        variables.Register(SystemVariable.Integer("AFLAGS", "Attribute modes of new attribute definitions", 0, 31, GetAttributeModes, SetAttributeModes));
        variables.Register(SystemVariable.Integer("ATTMODE", "Attribute display (0 off, 1 normal, 2 on)", 0, 2, GetAttributeDisplay, SetAttributeDisplay));
        variables.Register(SystemVariable.PositiveReal("TEXTSIZE", "Default text height", GetTextSize, SetTextSize));
        variables.Register(SystemVariable.Integer("PICKSTYLE", "Groups and associative hatches in a pick", 0, 3, GetPickStyle, SetPickStyle));
        variables.Register(SystemVariable.Integer("MIRRTEXT", "MIRROR reflects text", 0, 1, GetMirrorText, SetMirrorText));
        variables.Register(SystemVariable.Integer("OSMODE", "Running object snap modes", 0, 32767, GetOsMode, SetOsMode));
        return variables;
    }

    private void FVW_PromptChanged(object? sender, EventArgs e) => RefreshPrompt();

    /// <summary>Remembers where the canvas was pressed (before the canvas handles the press).</summary>
    private void GaW_PointerPressed(object? sender, PointerPressedEventArgs e) => _lastClickPos = e.GetPosition(GaW);

    private static IEnumerable<Vector3d> GripPointsOf(Entity entity) => entity.GetGripPoints();

    /// <summary>CELTYPE / LINETYPE with no name: the linetype manager.</summary>
    private Task<LineTypeDialogResult?> ShowLineTypeDialogAsync(LineTypeDialogState state, Func<string, IReadOnlyList<LineTypeDialogItem>> readFile)
        => new LineTypeManagerWindow(state, readFile).ShowDialog<LineTypeDialogResult?>(this);

    /// <summary>Runs a drop's handling on the UI thread, after the drop event returns when deferred.</summary>
    private static class Weaver
    {
        public static void Run(MainWindow window, Action<MainWindow> action, bool deferred = false)
        {
            if (deferred) Dispatcher.UIThread.Post(() => action(window));
            else action(window);
        }
    }

    /// <summary>Dropped drawing files open, one after the other.</summary>
    private async void HandleHotspot(MainWindow window, DragEventArgs e)
    {
        var files = e.Data.GetFiles()?.Select(file => file.TryGetLocalPath()).OfType<string>().ToList() ?? [];
        foreach (var path in files.Where(path => JalteTia.IO.CadFileImporter.SupportedExtensions.Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase))))
            await window.OpenFileAsync(path);
    }

    /// <summary>Any key hides the canvas's tooltips; Tab among them keeps them (cycling hover).</summary>
    private void KeyDown_Tips(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Tab) HideToolTip();
    }

    private void KeyUp_Tips(object? sender, KeyEventArgs e) { }

    private void HideToolTip()
    {
        if (FocusManager?.GetFocusedElement() is Control focused) ToolTip.SetIsOpen(focused, false);
    }

    /// <summary>Typing while the canvas has focus goes to the command line.</summary>
    private void OnWindowTextInput(object? sender, TextInputEventArgs e)
    {
        if (e.Handled || string.IsNullOrEmpty(e.Text) || GBO.IsFocused || GaZ.IsEditing || FocusManager?.GetFocusedElement() is TextBox) return;
        GBO.Focus();
        GBO.Text += e.Text;
        GBO.CaretIndex = GBO.Text.Length;
        e.Handled = true;
    }

    // --- opening a drawing (MainWindow.ConstructorAndOpen.cs) ---

    /// <summary>The documents whose open geo areals were already closed.</summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, object> _geoArealsClosed = new();

    /// <summary>A busy window held while a file opens.</summary>
    private sealed record BusyToken(BusyWindow Window);

    private BusyToken? BeginBusy(string title, string text) => new(ShowBusy(text, false));

    private void EndBusy(BusyToken token) => CloseBusy(token.Window);

    /// <summary>What the open had before it started: the drawing then active.</summary>
    private sealed record FileWebSnapshot(Document? Active);

    private FileWebSnapshot WriteWebSnapshot() => new(_document);

    /// <summary>Once another drawing is active, the documents panel follows it.</summary>
    private void FileWebRestore(FileWebSnapshot snapshot)
    {
        if (!ReferenceEquals(snapshot.Active, _document)) RefreshDocumentsPanel();
    }

    /// <summary>Waits for a save in progress to finish.</summary>
    private async Task FlushOpenSavesAsync()
    {
        while (_saveInProgress) await Task.Delay(50);
    }

    /// <summary>The open picker's file types: the drawings the readers take, then any file.</summary>
    private sealed class FileDialogFilters(string name)
    {
        public static FileDialogFilters Cad { get; } = new("CAD");

        public List<FilePickerFileType> For(string[] extensions)
            => [new FilePickerFileType(name) { Patterns = [.. extensions.Select(e => "*" + (e.StartsWith('.') ? e : "." + e))] }, FilePickerFileTypes.All];
    }

    /// <summary>Asks for a file to open among <paramref name="types"/>; null when cancelled.</summary>
    private async Task<string?> PickFileAsync(List<FilePickerFileType> types, string title)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title, AllowMultiple = false, FileTypeFilter = types });
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>A drawing snapshot file: a whole drawing saved for quick viewing.</summary>
    private static class DrawingSnapshot
    {
        public const string Extension = ".snapshot";

        public static Document Read(string path) => JalteTia.IO.DrawingFiles.Read(path);
    }

    /// <summary>Shows a snapshot as the open drawing.</summary>
    private void PaintSnapshot(Document snapshot, string path) => OpenLoaded(snapshot);

    /// <summary>Opens a read drawing in its own tab (dropping an untouched blank one).</summary>
    private void OpenLoaded(Document document) => OpenDrawing(document, DisplayListBuilderFor().Build(document));

    /// <summary>Once references were attached from other files, says how many the drawing now holds.</summary>
    private Task OfferConsolidationAsync(Document document)
    {
        WriteLine($"XREF: {document.Blocks.Count(block => block.IsXref)}");
        return Task.CompletedTask;
    }

    /// <summary>The terrain surfaces follow the newly active drawing.</summary>
    private void PushCivilDocument() => ScheduleSurfacesRefresh();

    /// <summary>The assistant is told which drawing file is now active.</summary>
    private void PushActiveDrawingFile() => _assistantPublishedDrawing = _document?.FilePath ?? string.Empty;

    /// <summary>The geo map follows the newly active drawing.</summary>
    private void ActiveMapFile()
    {
        _failedGeoTiles.Clear();
        UpdateGeoMap();
    }

    /// <summary>A drawing opens showing all of it.</summary>
    private static void FitInitialView(MainWindow window) => window.ZoomToExtents();

    /// <summary>The drawing that opened goes to the recent files.</summary>
    private void AddOpenDrawing(string? path)
    {
        if (_document?.FilePath is { } opened && (path is null || SamePath(path, opened)))
            AddRecentFile(opened);
    }

    // --- the document's events (MainWindow.ConstructorAndOpen.cs) ---

    /// <summary>A change of the active drawing goes into its display lists: the layout's, and the canvas's in place
    /// (a heavy one is queued; one that can't be patched rebuilds the list).</summary>
    private void OnDocumentChanged(object? sender, DocumentChange change)
    {
        if (!ReferenceEquals(sender, _document)) return;
        if (_document!.IsModified) ArmAutoSave();
        OnDocumentChanging(change);
        if (QueueHeavyDisplay(change)) return;
        ApplyDisplayChange(change);
    }

    private void ApplyDisplayChange(DocumentChange change)
    {
        bool patched = true;
        GaW.UpdateDisplayList(list => patched = DisplayListBuilderFor().Update(list, change));
        if (!patched && _document is { } document && GaW.DisplayList is { } shown)
            GaW.SetDisplayList(DisplayListBuilderFor().Build(document, shown.Space), true);
    }

    /// <summary>Opening or closing a block for editing switches the canvas's space.</summary>
    private void OnDocumentSpaceChanged(object? sender, EventArgs e)
    {
        if (ReferenceEquals(sender, _document) && _document is { } document) SyncBlockEditingSpace(document);
    }

    /// <summary>A new geolocation gives a new georeference for the map.</summary>
    private void OnDocumentGeoLocationChanged(object? sender, EventArgs e)
    {
        if (!ReferenceEquals(sender, _document) || _document is not { } document) return;
        geoRef = document.Settings.Geo is { } location ? JalteTia.Geo.Projections.DrawingGeoreference.Create(location)! : null!;
        UpdateGeoSystemButton();
        UpdateGeoMap();
    }

    /// <summary>The drawing's linear precision follows its units.</summary>
    private void OnDocumentUnitsChanged(object? sender, EventArgs e)
    {
        if (!ReferenceEquals(sender, _document) || _document is not { } document) return;
        _linearUnitPrecision = Math.Clamp(document.Settings.LinearUnitPrecision, 0, 8);
        GaW.InvalidateOverlay();
    }

    /// <summary>The colour choices follow the active drawing's layers.</summary>
    private void RefreshColorMenus() => RefreshLayerControls();

    // --- REGEN (MainWindow.ConstructorAndOpen.cs) ---

    /// <summary>Whether REGEN builds with the embedded images measured afresh (the collected build) or reuses them.</summary>
    private static class CacheLog
    {
        public static bool IncludeImageSizes { get; set; }
    }

    /// <summary>REGEN keeps the view where it is; the scene is redrawn around it.</summary>
    private void Center() => GaW.InvalidateScene();

    /// <summary>A layout viewport's last render, by viewport key.</summary>
    private sealed record PaneRender(DisplayList List, Rect2d Bounds);

    private readonly ConcurrentDictionary<string, PaneRender> _paneRenders = new();

    /// <summary>The map drawn behind the drawing, as it stands.</summary>
    private MapUnderlay? MapBehindCanvas() => GaW.Map;

    /// <summary>Puts the rebuilt list on the canvas (keeping the selection), with the map behind it; the layout panes
    /// rendered from the old list are dropped.</summary>
    private DisplayList DisplayBehindCanvas(DisplayList list, MapUnderlay? behind, ConcurrentDictionary<string, PaneRender> panes,
        DraftingSettings drafting, DrawingSettings settings, JalteTia.Core.Text.ITextMeasurer measurer)
    {
        panes.Clear();
        GaW.SetDisplayList(list, true);
        if (behind is not null) GaW.Map = behind;
        return list;
    }

    /// <summary>The list REGEN last showed, and how many times it ran.</summary>
    private DisplayList? _warmList;
    private int _warmGeneration;

    /// <summary>Keeps the list REGEN last showed until it is replaced (the older one is disposed), and counts the runs.</summary>
    private sealed class Preview
    {
        public static Preview Shared { get; } = new();

        public Task WarmAsync(ref DisplayList? shown, ref int generation, CancellationTokenSource cancellation, DisplayList list,
            ConcurrentDictionary<string, PaneRender> panes, DraftingSettings drafting, DrawingSettings settings, JalteTia.Core.Text.ITextMeasurer measurer)
        {
            if (cancellation.IsCancellationRequested) return Task.CompletedTask;
            shown = list;
            generation++;
            return Task.CompletedTask;
        }
    }

    // --- the window's topics (MainWindow.ConstructorAndOpen.cs) ---

    private readonly Dictionary<string, List<Action<MainWindow, object?>>> _topicHandlers = new(StringComparer.Ordinal);

    /// <summary>Runs <paramref name="handler"/> each time <paramref name="topic"/> is published to this window.</summary>
    private void SubscribeTopic(string topic, Action<MainWindow, object?> handler)
    {
        if (!_topicHandlers.TryGetValue(topic, out var handlers)) _topicHandlers[topic] = handlers = [];
        handlers.Add(handler);
    }

    /// <summary>Publishes <paramref name="topic"/> to this window's subscribers, in the order they subscribed.</summary>
    internal void PublishTopics(string topic, object? payload = null)
    {
        if (_topicHandlers.TryGetValue(topic, out var handlers))
            foreach (var handler in handlers.ToList()) handler(this, payload);
    }

    /// <summary>FADECTL while the option is unset (percent).</summary>
    private const int DefaultFadePercent = 50;

    /// <summary>Asks for a point limited by <paramref name="filter"/>; null when cancelled or empty.</summary>
    private async Task<Vector3d?> PickPointAsync(string prompt, PickFilter filter, bool allowEmpty)
        => await RequestPromptAsync(prompt, filter, allowEmpty) is { Status: PromptStatus.Ok } result ? result.Point : null;

    /// <summary>A replaced display list is let go once the canvas shows the new one.</summary>
    private static class FrozenState
    {
        public static void RefreshChrome(DisplayList old) => old.Dispose();
    }

    /// <summary>Redraws the drawing's geo stamps from their model, as one undo step, and says so.</summary>
    private Task WriteGeoStampAsync(Document document, EditorSession session, string message)
    {
        using var transaction = document.StartTransaction(message);
        if (GeoSheet.RefreshStamps(session, transaction) > 0)
        {
            transaction.Commit();
            WriteLine(message);
        }
        return Task.CompletedTask;
    }

    // --- the perimeter proposal (MainWindow.GeoMap.cs) ---

    /// <summary>Shows the chosen extent mode in the extent box.</summary>
    private Task KeChooseExtentAsync(string extent)
    {
        KeExtentMode.SelectedItem = extent;
        return Task.CompletedTask;
    }

    /// <summary>The gleba plate takes the confrontante colours of the open transaction's redraw.</summary>
    private static void SetGeoPlateSameColor(EditorSession session, Document document)
    {
        if (document.ActiveTransaction is { } transaction) GeoPerimeter.RedrawConfrontanteLines(session, transaction);
    }

    /// <summary>Adds the entities to model space as one undo step.</summary>
    private static void AddToModelSpace(EditorSession session, IReadOnlyList<Entity> entities)
    {
        if (entities.Count == 0) return;
        using var transaction = session.StartTransaction(nameof(AddToModelSpace));
        foreach (var entity in entities) transaction.Add(entity, session.Document.ModelSpace);
        transaction.Commit();
    }

    // --- the options host's update and file-association hooks (MainWindow.Options.cs) ---

    /// <summary>The update service's state for the Updates page.</summary>
    private string UpdateStatusText() => _updateService is { } updates ? updates.Situacao : string.Empty;

    /// <summary>Checks for an update now and answers with the service's state (or its error).</summary>
    private async Task<string?> CheckUpdatesNowAsync()
    {
        if (_updateService is not { } updates) return null;
        await updates.VerificarAsync(true);
        return updates.Erro.Length > 0 ? updates.Erro : updates.Situacao;
    }

    /// <summary>The command that opens a drawing in this program, for the file association.</summary>
    private static string FileAssociationCommand(string path) => $"\"{Environment.ProcessPath}\" \"{path}\"";
}

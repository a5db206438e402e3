using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Docking;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Plotting;
using JalteTia.Editor;
using JalteTia.Geo.Points;
using JalteTia.IO;
using JalteTia.Rendering;
using JalteTia.Rendering.Plotting;
using JalteTia.Rendering.Settings;
using JalteTia.Licensing;

namespace JalteTia.App;

public partial class MainWindow
{
    /// <summary>Renders one page of the plot preview at the preview size.</summary>
    internal byte[] RenderPlotPng(Document document, Layout layout, PageSetup page, bool transparent = false)
    {
        return RenderPlotPng(document, layout, page, transparent, PlotPreviewLongSide, true, false, false);
    }

    /// <summary>Shows the plot pages; the host returns the preview window.</summary>
    public Func<IReadOnlyList<PlotPreviewPage>, string, Window>? PlotPreviewDialog
    {
        get => _plotPreviewDialog;
        set => _plotPreviewDialog = value;
    }

    public Task ShowPlotPreviewAsync()
    {
        return PreviewPlotAsync(null, () => SubmitCommandAndFocus(Command.Plot));
    }

    /// <summary>Preview the active layout (or the given one) as a single page.</summary>
    internal Task<bool> PreviewPlotAsync(PlotRequest? request, Action plot, Document? document = null, Layout? layout = null)
    {
        Document? target = document ?? _document;
        if (target == null)
        {
            WriteLine(cpk.iqh.UJ());
            return Task.FromResult(false);
        }

        // The layout argument is honoured only when a document is also given. For the active
        // document, the layout always comes from the live view.
        if (document == null)
        {
            layout = GaW.Layout?.Layout;
        }

        // An explicit request's page wins. Otherwise the page is derived from the target document
        // and layout.
        PageSetup page = request?.Page ?? EffectivePageSetup(target, layout);
        string name = layout?.Name ?? cpk.iqh.Cr();
        bool transparent = request?.Transparency ?? false;
        IReadOnlyList<PlotPreviewPage> pages =
            [new PlotPreviewPage(name, () => RenderPlotPng(target, layout!, page, transparent))];
        return ShowPlotPreviewAsync(pages, name, plot, null);
    }

    internal bool PreviewBeforeExport => _options.PreviewBeforeExport;

    /// <summary>Renders a plot sheet to PNG. The live view's display lists are
    /// reused when the document and layout are the ones on screen.</summary>
    internal byte[] RenderPlotPng(Document document, Layout layout, PageSetup page, bool transparent = false,
        int longSidePixels = 1800, bool useSheetStyles = false, bool filtered = false, bool rebuild = false)
    {
        using (PlotBatch batch = new PlotBatch(DisplayListBuilderFor(false)))
        {
            LayoutFrame? frame = GaW.Layout;
            // The live display lists are reused only when rebuild is off and the document and
            // layout are the exact instances on screen. Any other pair is built from scratch by
            // batch.Add.
            bool live = !rebuild && ReferenceEquals(document, _document) && ReferenceEquals(frame?.Layout, layout);
            PageSetup effective = PlotBatch.Effective(page);
            // With sheet styles off, the table comes from A(effective). With them on, the page's
            // own style sheet is loaded only when plotting with styles is enabled and a sheet name
            // is set. Otherwise the plot has no style table.
            PlotStyleTable? styles = !useSheetStyles
                ? LoadPlotStyleTable(effective)
                : effective.PlotWithStyles && effective.StyleSheet.Length > 0 ? PlotStyles.Load(effective.StyleSheet) : null;
            // A live plot uses the on-screen window from bZ(). A rebuilt plot passes null, so it
            // is not clipped to the current view.
            Rect2d? window = live ? VisibleWorldExtents() : null;
            PlotOptions options = PlotBatch.Options(effective, styles, transparent, window, filtered ? GaW.Options.ReviewLayers : null);

            PlotSheet sheet;
            if (!live)
            {
                sheet = batch.Add(document, layout, page, options);
            }
            else if (frame == null)
            {
                sheet = batch.AddBuilt(document, null, page, GaW.DisplayList, null, options);
            }
            else
            {
                sheet = batch.AddBuilt(document, layout, page, frame.Model, frame.Paper, options);
            }

            return PlotRenderer.Png(sheet, PlotDpi(sheet, longSidePixels), null);
        }
    }

    /// <summary>The resolution that fits the sheet's longer side into the given pixels.</summary>
    internal static double PlotDpi(PlotSheet sheet, int longSidePixels)
    {
        PlotPlacement placement = PlotRenderer.Place(sheet);
        // Divides by at least 1 mm, so a zero-sized placement cannot divide by zero. Example: an
        // A3 sheet with its long side at 420 mm and 1800 pixels gives 1800 × 25.4 / 420 ≈ 108.9
        // dpi.
        return longSidePixels * 25.4 / Math.Max(1d, Math.Max(placement.SheetWidthMm, placement.SheetHeightMm));
    }

    /// <summary>Point profiles, loaded from the settings on first use and saved
    /// back whenever they change.</summary>
    public PointProfileLibrary PointProfiles
    {
        get
        {
            // Lazy load: the Changed handler is hooked exactly once, when the library is first
            // created.
            if (_pointProfiles == null)
            {
                _pointProfiles = PointProfileLibrary.FromJson(_settings.Points);
                _pointProfiles.Changed += SavePointProfiles;
            }

            return _pointProfiles;
        }
    }

    /// <summary>The survey-points palette while it is docked and visible, or <c>null</c>.</summary>
    internal PointsPanel? PointsPanel =>
        Docking.IsVisible(DockManager.PointsPanelId) ? _pointsPanel : null;

    /// <summary>Create the palette's content wired to the open document and
    /// result console.</summary>
    private PointsPanel CreatePointsPanel() => new PointsPanel(
        () => Document, () => Editor, FocusPointEntity)
    { Report = WriteLine };

    /// <summary>Offers the edited chain back to its profile's import script.
    /// Null (the default) declines, so Copilot edits stay in the drawing.</summary>
    public Func<MessageRequest, Task<string?>>? SurveyEditQuestion
    {
        get => _surveyEditQuestion;
        set => _surveyEditQuestion = value;
    }

    /// <summary>Wire the survey edit companions to the window: they act in the
    /// active drawing, so the answer goes through the surface that owns it.</summary>
    private void WireSurveyEdits()
    {
        WirePointCodeTable();
        GeoPerimeter.SurveyEdited += OnSurveyEdited;
        Closed += (_, _) => GeoPerimeter.SurveyEdited -= OnSurveyEdited;
    }

    private void OnSurveyEdited(Transaction tx, EditorSession editor, int count)
    {
        // Edits are ignored unless they come from this window's editor and are real user edits.
        // Trial documents, agent transactions, and the new or opened transactions are skipped, as
        // is the case where fYE is set.
        if (!ReferenceEquals(editor, _editor) || fYE ||
            editor.Document.Trial != null || tx.Name.StartsWith(AgentRunner.TransactionPrefix, System.StringComparison.Ordinal) ||
            tx.Name == Loc.S("tx.new") || tx.Name == Loc.S("tx.opened"))
        {
            return;
        }

        Document document = editor.Document;
        // Posted rather than awaited, so the offer runs on the UI thread after the current
        // transaction handler returns.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = OfferSurveyWritebackAsync(document, count));
    }

    /// <summary>Offer to fold a just-committed survey-chain edit back into the
    /// imported script. On the UI thread, after Copilot's turn ends, so the
    /// profile and the active drawing are settled.</summary>
    private async Task OfferSurveyWritebackAsync(Document document, int count)
    {
        var library = PointProfiles;
        // Returns quietly when the document does not resolve to a profile with an import script.
        if (library.ResolveForDocument(document) is not { } resolution)
        {
            return;
        }

        string question = Loc.S("survey.update_profile",
            count, System.IO.Path.GetFileNameWithoutExtension(resolution.Style.ScriptPath!));
        // Without a question handler, path stays null and the edit is treated as declined.
        string? path = SurveyEditQuestion == null
            ? null
            : await SurveyEditQuestion(new MessageRequest
            {
                Title = Loc.S("survey.edit_title"),
                Heading = question,
                Icon = MessageIcon.Question,
                Choices = [new MessageChoice("yes", Loc.S("common.yes"), IsDefault: true), new MessageChoice("no", Loc.S("common.no"), IsCancel: true)],
            });

        if (path != "yes")
        {
            return; // declined: the edit stays in the drawing
        }

        // Check the target names the same user the profile does — the script
        // verifiably resolves to the identical codes (ModelChainMatcher.Test).
        // Any mismatch, or a drawing without a name, stays a transient edit.
        string? account = resolution.Profile.Survey.CheckAccount;
        // A blank check account counts as a mismatch, so no profile without an account is ever
        // written back.
        if (string.IsNullOrWhiteSpace(account) || !string.Equals(document.ActiveLeceUser(), account,
                System.StringComparison.OrdinalIgnoreCase))
        {
            MessageRequest request = new()
            {
                Title = Loc.S("dlg.points.issues.title"),
                Heading = Loc.S("survey.edit_check_mismatch"),
                Choices = [new MessageChoice("close", Loc.S("survey.edit_close"), IsDefault: true, IsCancel: true)],
            };
            if (SurveyEditQuestion != null)
            {
                await SurveyEditQuestion(request); // the app's styled alert
            }
            return;
        }

        // Scripts inside the profile library folder keep their includes. Scripts elsewhere have
        // includes inlined, so the written file stands on its own. The prefix test ignores case.
        bool local = resolution.ScriptPath.StartsWith(
            System.IO.Path.GetFullPath(library.Folder), System.StringComparison.OrdinalIgnoreCase);
        string back = MscSurveyWriteback.FormatScript(document, resolution.ScriptPath,
            resolution.Profile.Survey.SkipCodePattern, inlineIncludes: !local);
        MscSurveyWriteback.Write(resolution.ScriptPath, back);
        WriteLine(Loc.S("survey.edit_written", count, resolution.ScriptPath));
    }

    /// <summary>Shows the import wizard and returns its plan.</summary>
    public Func<ImportPointsWindow, Task<PointImportPlan>>? ImportPointsDialog
    {
        get => _importPointsDialog;
        set => _importPointsDialog = value;
    }

    /// <summary>Where "Export…" saves; <c>null</c> cancels. The caller chooses
    /// the codec from the chosen file's extension.</summary>
    public Func<string, Task<string?>>? ExportPointsPath
    {
        get => _exportPointsPath;
        set => _exportPointsPath = value;
    }

    /// <summary>Load the point code table from the settings and keep it saved.</summary>
    private void WirePointCodeTable()
    {
        // The code table is stored as a member inside the same points JSON as the profiles, so
        // both are saved together.
        PointCodeTable.Current = PointCodeTable.FromJson(((JsonNode?)_settings.Points)?[cpk.iqh.BgP()]);
        PointCodeTable.Changed += OnPointCodeTableChanged;
        Closed += (_, _) => PointCodeTable.Changed -= OnPointCodeTableChanged;
    }

    private void OnPointCodeTableChanged()
    {
        // Touching PointProfiles makes sure _pointProfiles exists before SavePointProfiles dereferences it.
        _ = PointProfiles;
        SavePointProfiles();
    }

    /// <summary>Write the profiles and the code table back to the settings.</summary>
    private void SavePointProfiles()
    {
        JsonObject json = _pointProfiles.ToJson();
        json[cpk.iqh.BgP()] = PointCodeTable.Current.ToJson();
        // The in-memory settings are updated even when the file cannot be written.
        _settings.Points = json;
        // After a settings load error, nothing is written to disk, so a file that failed to parse
        // is not overwritten.
        if (_settings.LoadError != null)
        {
            return;
        }

        try
        {
            JalteTiaSettings.SaveSection(_settings.WritablePath, cpk.iqh.ajQ(), json);
        }
        catch (Exception error) when (error is System.IO.IOException
                                           or UnauthorizedAccessException
                                           or JsonException)
        {
            WriteLine(cpk.iqh.Bgp() + error.Message);
        }
    }

    public Task ImportPointsAsync() => ImportPointsAsync(null);

    /// <summary>Import into the Model (files passed in skip the wizard).
    /// Offers to delete imported .TXT files afterwards.</summary>
    public async Task ImportPointsAsync(IReadOnlyList<string>? files)
    {
        // The licence gate of the other copy (MainWindow.SigefImport.cs) comes first.
        if (!CheckLicense(LicenseArea.Professional, "Import points"))
        {
            return;
        }
        EditorSession? editor = GetPointEditor();
        if (editor == null)
        {
            return;
        }

        Document document = editor.Document;
        var library = PointProfiles;
        PointImportState state = new PointImportState(library.ToList(), library.DefaultProfile);
        // Files passed in skip both the picker and the wizard. Their profiles are resolved
        // directly.
        bool directFiles = files != null;
        files ??= await PickPointFilesAsync();
        if (files == null)
        {
            return;
        }

        try
        {
            // Resolve against the library in hand (saved profiles plus any
            // pending wizard group) so a throwing script cannot mislabel a
            // profile that was never written to disk.
            PointProfile ResolveInGroup(string path) => state.Resolve(path, document, library);

            PointImportPlan plan = directFiles
                ? PointImportPlan.Resolving(files, ResolveInGroup)
                : await ImportPointsDialog!(new ImportPointsWindow(
                    document, library, ResolveInGroup, files, library.DefaultProfile, state.Groups) { PickFiles = PickPointFilesAsync });

            // The wizard's plan (checked reading, options, deferred files, surface, credential,
            // zoom) goes to the full import.
            if (!directFiles) { await ImportPointsAsync(plan, document, editor); return; }
            await ImportPlanAsync(document, editor, plan);

            // Only files that actually imported are reported. Skipped and blocked files are left
            // out.
            foreach (PointImportPlan.FileOutcome outcome in plan.Files)
            {
                PointImportResult? result = outcome.Result;
                if (result is not { Outcome: ImportFileOutcome.Imported })
                {
                    continue;
                }
                WriteLine(Loc.S("points.imported",
                    System.IO.Path.GetFileName(outcome.File), result.Points.Count));
            }

            Invalidate();
        }
        catch (System.Exception error) when (error is System.IO.IOException
                                                  or System.UnauthorizedAccessException
                                                  or System.FormatException
                                                  or System.ArgumentException
                                                  or ScriptError
                                                  or System.Xml.XmlException
                                                  or System.Text.Json.JsonException
                                                  or System.NotSupportedException) // XLSX/OpenXml
        {
            WriteLine(Loc.S("points.import_failed", error.Message));
        }
    }

    internal async Task ImportPlanAsync(Document document, EditorSession editor, PointImportPlan plan)
    {
        foreach (PointImportPlan.FileOutcome outcome in plan.Files)
        {
            PointImportResult? result = outcome.Result;
            if (result is not { Outcome: ImportFileOutcome.Imported })
            {
                continue;
            }

            // Each imported file becomes its own point cloud on the editor's active layout, styled
            // by the profile that resolved it.
            AddPointCloud(editor, result.Points, result.ProfileUsed!, plan.Options);
        }

        EditorSession.RecordSourceFiles(document, plan.Files.Select(f => f.File));

        // The plan already cleared per-file warnings as they were discovered.
        if (plan.Files.Any(f => f.Result is { Outcome: ImportFileOutcome.NotPointData }))
        {
            WriteLine(Loc.S("points.import_blocked",
                    string.Join(", ", plan.Files.Where(f => f.Result is { Outcome: ImportFileOutcome.NotPointData })
                        .Select(f => System.IO.Path.GetFileName(f.File)))));
        }

        // Only imported text files are offered for deletion. Distinct stops the same path from
        // being asked about or deleted twice.
        IReadOnlyList<string> deletable = [.. plan.Files
                .Select(o => o.Result)
                .Where(r => r is { Outcome: ImportFileOutcome.Imported } && PointProfiles.IsTextFile(r.File))
                .Select(r => r!.File)
                .Distinct()];
        if (deletable.Count > 0)
        {
            string names = string.Join(", ",
                deletable.Select(System.IO.Path.GetFileName));
            MessageRequest request = new()
            {
                Title = Loc.S("points.import_title"),
                Heading = Loc.S("points.delete_ask", names),
                Icon = MessageIcon.Question,
                Choices = [new MessageChoice("yes", Loc.S("common.yes"), IsDefault: true), new MessageChoice("no", Loc.S("common.no"), IsCancel: true)],
            };

            if (await ShowMessage(request) == "yes")
            {
                foreach (string file in deletable)
                {
                    // The file's capture facts are erased before the delete attempt, even if the
                    // delete then fails.
                    PointCaptureQueue.EraseFacts(file);
                    // Files that are locked or not permitted are left in place without an error.
                    try { System.IO.File.Delete(file); }
                    catch (System.IO.IOException) { }
                    catch (System.UnauthorizedAccessException) { }
                }
            }
        }
    }

    /// <summary>Export the Model's current point set through a chosen codec.</summary>
    public async Task ExportPointsAsync()
    {
        EditorSession? editor = GetPointEditor();
        if (editor == null)
        {
            return;
        }

        Document document = editor.Document;
        PointsCommands.CapturedSet model = document.CapturedPoints();
        string? path = await (ExportPointsPath ?? PickPointsExportPathAsync)(System.IO.Path.ChangeExtension(document.FilePath, ".csv"));
        // The path is asked for before the cloud is checked, so an empty point set ends silently
        // after the dialog.
        if (path == null || model.Cloud is not { Count: > 0 } cloud)
        {
            return;
        }

        IPointDataCodec codec = PointCodecs.ForPath(path);
        // A non-null CanSave carries the reason this codec cannot write, and it is reported.
        if (codec.CanSave is { } unsavable)
        {
            WriteLine(Loc.S("points.cannot_save", codec.FormatName, unsavable));
            return;
        }

        if (System.IO.Path.GetExtension(path).Equals(".pnt", System.StringComparison.OrdinalIgnoreCase)
                && new TrueScaleTransform(cloud.ScaleFactor, editor.Document.Settings.InsertionBase).TryCheck(500, 500) is null)
        {
            WriteLine(Loc.S("points.export_twisted"));
            return;
        }

        try
        {
            codec.Save(path,
                new PointSurveyData(cloud.Points, path, editor.Document.ActiveLeceUser(),
                    Path_native.SafeTitle(editor.Document.Title), IsTrusted: true, cloud.Title),
                editor.Document.Settings.InsertionBase,
                editor.Document.BasePointName,
                editor.Document.PointRecords);
            WriteLine(Loc.S("points.exported", cloud.Points.Count, path));
        }
        catch (Exception error) when (error is System.IO.IOException || error is System.UnauthorizedAccessException)
        {
            WriteLine(Loc.S("points.export_failed", error.Message));
        }
    }

    /// <summary>The open point table window, or <c>null</c>.</summary>
    internal PointTableWindow? PointTable => _pointTable;

    /// <summary>Results ▸ Point Table: open (or focus) the COGO point table.</summary>
    public void ShowPointTable()
    {
        // Already open: refresh it, or its cached model lies about the document.
        if (_pointTable is { } open)
        {
            open.Reload();
            open.Activate();
            return;
        }

        var window = new PointTableWindow(() => Document, () => Editor, FocusPointEntity);
        // Clearing the field on close lets the next call build a fresh window.
        window.Closed += (_, _) => _pointTable = null;
        _pointTable = window;
        window.Show(this);
    }

    public void ShowPointsPanel(bool? visible = null)
    {
        // Without an explicit value, visibility is set from B for the panel id.
        Docking.SetVisible(DockManager.PointsPanelId, visible ?? !Docking.IsVisible(DockManager.PointsPanelId));
    }

    private async Task<IReadOnlyList<string>?> PickPointFilesAsync()
    {
        // Multi-select, excluding the app's own outputs (dated screenshots,
        // the session capture log, this window's exports): re-importing one
        // would mutate the drawing as feedback into its own input.
        var dialog = new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Loc.S("dlg.points.upload_title"),
            AllowMultiple = true,
            FileTypeFilter = DocumentStore.SourceFilters(),
        };

        var result = await (TopLevel.GetTopLevel(this)?.StorageProvider ?? StorageProvider).OpenFilePickerAsync(dialog);
        if (result.Count == 0)
        {
            return null;
        }

        // Desktop pickers return local paths.
        var providerHome = EditorSession.OutputFiles();
        return [.. result.Select(f => f.TryGetLocalPath() ?? f.Path.LocalPath)
            .Where(t => !t.StartsWith(providerHome, StringComparison.OrdinalIgnoreCase))];
    }

    /// <summary>Settings profiles, created on first use.</summary>
    public JalteTia.Rendering.Settings.ProfileStore Profiles =>
        _profiles ?? (_profiles = new ProfileStore(_settings));

    /// <summary>Help action for the options panel, set by the host.</summary>
    public Action? OptionsHelp
    {
        get => _optionsHelp;
        set => _optionsHelp = value;
    }

    /// <summary>The live preferences section loaded from the settings.</summary>
    internal JalteTia.Rendering.Settings.JalteTiaSettings.OptionsSection Preferences => _options;

    /// <summary>The first save format the preferences accept, else DWG 2013.</summary>
    public CadSaveFormat DefaultSaveFormat =>
        CadSaveFormat.All.FirstOrDefault(IsPreferredSaveFormat) ?? CadSaveFormat.Dwg2013;

    private void LoadPreferences()
    {
        _options = _settings.Options ?? new JalteTia.Rendering.Settings.JalteTiaSettings.OptionsSection();
        SectionMemory.Load(_options.DialogSections);
        InstallHook<Action<Dictionary<string, bool>>>(cpk.iqh.BgQ(), StoreDialogSections,
            () => SectionMemory.Dirty,
            handler => SectionMemory.Dirty = handler,
            null);
        SectionMemory.LoadValues(_options.DialogState);
        InstallHook<Action<Dictionary<string, string>>>(cpk.iqh.Bgq(), StoreDialogState,
            () => SectionMemory.ValueDirty,
            handler => SectionMemory.ValueDirty = handler,
            null);
        ApplyPreferences();
    }

    /// <summary>Applies the tooltip switch and show delay to every tooltipped
    /// control, including ones created later. Disabling the service mutes all
    /// tooltips.</summary>
    private void ApplyToolTips(bool enabled, int delay)
    {
        _toolTipDelay = delay;
        // The class handler is global and registered once. It reads _toolTipDelay at the time it fires, so
        // later delay changes reach new controls too.
        if (!_toolTipHandlerAdded)
        {
            _toolTipHandlerAdded = true;

            // Every tooltipped control in the app, including ones created
            // after this hook.
            ToolTip.TipProperty.Changed.AddClassHandler<Control>((control, _) => ToolTip.SetShowDelay(control, _toolTipDelay));
        }

        foreach (Control control in this.GetVisualDescendants().OfType<Control>().Where(c => ToolTip.GetTip(c) != null))
        {
            ToolTip.SetShowDelay(control, delay);
        }

        // Applies to this window's tree only. Show delays are still updated while tooltips are
        // disabled.
        ToolTip.SetServiceEnabled(this, enabled);
    }

    private void RefreshLayerViews()
    {
        Gar.Attach(_document, GaW.Options.IsDarkBackground);
        _layerManager?.Reload();
    }

    private void ApplyUiScale()
    {
        if (Avalonia.Application.Current is not { } application)
        {
            return;
        }

        // The scale is clamped to 100–200 percent. Example: 150 gives a factor of 1.5, so a base
        // of 12 becomes 18.0.
        double factor = Math.Clamp(_options.UiScale, 100, 200) / 100.0;
        foreach (string key in SizeToken.All)
        {
            // The first pass removes the application override before reading, so the cached base
            // is the unscaled theme value. Keys with no double resource are skipped from then on.
            if (!_unscaledSizes.ContainsKey(key))
            {
                application.Resources.Remove(key);
                if (this.TryFindResource(key, out object? found) && found is double size)
                {
                    _unscaledSizes[key] = size;
                }
            }

            if (!_unscaledSizes.TryGetValue(key, out double bases))
            {
                continue;
            }

            // A positive command-line font size replaces the base for the code token only. It is
            // still scaled by the factor.
            double value = key == SizeToken.Code && _options.CommandLineFontSize > 0
                ? _options.CommandLineFontSize
                : bases;
            // At a factor of 1 with an unchanged value, the override is removed so the theme
            // default applies.
            if (Math.Abs(factor - 1) < 1e-9 && value == bases)
            {
                application.Resources.Remove(key);
                continue;
            }

            application.Resources[key] = Math.Round(value * factor, 1);
        }

        // Local typing face of the command card. Empty restores the code line's face.
        if (string.IsNullOrWhiteSpace(_options.CommandLineFont))
        {
            application.Resources.Remove(Forms.CardType);
        }
        else
        {
            application.Resources[Forms.CardType] = new Avalonia.Media.FontFamily(_options.CommandLineFont + Loc.S("theme.mono_suffix"));
        }

        ApplyCommandLineAppearance();
    }

    /// <summary>Whether the OS app theme is dark; true off Windows or when the
    /// setting cannot be read.</summary>
    private static bool IsSystemDark()
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(cpk.iqh.BgT());
            string? value = key?.GetValue(cpk.iqh.Bgt()) as string;
            // A missing value counts as dark. The theme is light only when the value equals K().
            return value == null || value != cpk.iqh.K();
        }
        catch (Exception fl) when (fl is System.Security.SecurityException or System.IO.IOException or UnauthorizedAccessException)
        {
            // Registry access failures fall back to dark, matching the non-Windows default.
            return true;
        }
    }

    /// <summary>ACI color (clamped to 1..255) for the settings palette swatch.</summary>
    private static SkiaSharp.SKColor AciSwatch(int index)
    {
        // Out-of-range indexes are clamped to 1–255 rather than rejected.
        var rgb = JalteTia.Core.Colors.AciPalette.ToRgb(Math.Clamp(index, 1, 255));
        return new SkiaSharp.SKColor(rgb.R, rgb.G, rgb.B);
    }

    /// <summary>A window color as a Skia color.</summary>
    private static SkiaSharp.SKColor ToSkColor(JalteTia.Rendering.WindowColor color) => new(color.Rgb.R, color.Rgb.G, color.Rgb.B);
}

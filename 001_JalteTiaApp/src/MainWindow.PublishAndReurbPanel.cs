using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Docking;
using JalteTia.App.Dialogs;
using JalteTia.App.Editing;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Entities;
using JalteTia.Rendering.Text;
using JalteTia.IO;

namespace JalteTia.App;

/// <summary>The shell the ribbon sits in: the document title bar, the ribbon itself,
/// and the canvas it drives.</summary>
public partial class MainWindow : Window, ICadHost
{
    // ── Save As ────────────────────────────────────────────────────────────

    /// <summary>The backup a document snapshots to: its own file name (or, for an untitled
    /// drawing, the name of the tab that holds it) plus a short stable hash of the full path.
    /// The hash keeps two same-named files in different folders apart.</summary>
    public string AutoSavePath(JalteTia.Core.Model.Document document)
    {
        // An untitled drawing has no path, so the tab's name stands in; with no tab found it falls
        // back to a fixed name, so two orphaned untitled documents would share a backup.
        string tabName = Path.GetFileNameWithoutExtension(_drawings.FirstOrDefault(t => t.Document == document)?.Name ?? "Drawing1");   // backs up under the tab's own name
        string baseName = document.FilePath != null ? Path.GetFileNameWithoutExtension(document.FilePath) : tabName;

        // Upper-cased so the same file reached with different letter case hashes the same,
        // matching the case-insensitive path comparisons used elsewhere; the "untitled:" prefix
        // keeps an untitled tab from colliding with a real file of that name.
        string full = (document.FilePath ?? "untitled:" + tabName).ToUpperInvariant();

        // FNV-1a, not string.GetHashCode: .NET randomizes that per process, and this name is
        // what a crashed session is recovered from — it has to mean the same file tomorrow.
        uint hash = 2166136261u;
        // Hashes UTF-16 code units, not bytes, so the value only has to agree with itself across
        // sessions, not with other FNV-1a implementations.
        foreach (char c in full)
        {
            hash ^= c;
            // Multiplication wraps modulo 2^32 because the project does not run checked arithmetic
            // here; the wrap is part of the hash.
            hash *= 16777619u;
        }

        // The x8 format always gives eight hex digits, e.g. "Site_0a1b2c3d.autosave" (the name the
        // recovery dialog lists), so names line up and sort predictably. AutoSaveFolder must be set
        // before this is called.
        return Path.Combine(AutoSaveFolder!, string.Create(CultureInfo.InvariantCulture, $"{baseName}_{hash:x8}.autosave"));
    }

    /// <summary>Drops a closed tab's autosave backup: it belonged to a session that has
    /// ended, and would otherwise be offered as a crash to recover on the next launch.</summary>
    private void DeleteAutoSave(DrawingTab tab)
    {
        string? file = tab.AutoSaveFile;
        if (file == null) return;
        // Only I/O and permission failures are swallowed; a locked or read-only backup is logged
        // and then forgotten anyway, so the tab never retries it.
        try { File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn(Rry.Nu + file + Rry.ag + ex.Message);
        }

        // Cleared even when the delete failed, so a closed tab keeps no reference to a file it no
        // longer owns.
        tab.AutoSaveFile = null;
        // Only clears the last-autosave marker when it still points at this tab's file, so another
        // tab's newer backup is not forgotten.
        if (LastAutoSavePath == file)
            LastAutoSavePath = null;
    }

    /// <summary>Say what's about to be lost before the write. Null when nothing would be
    /// lost in the given format.</summary>
    public static string? NotPreservedNotice(JalteTia.Core.Model.Document document, CadSaveFormat format)
    {
        // Describe decides per format; the lost set itself is format-independent and computed
        // once.
        NotPreservedObjects lost = CadFileWriter.NotPreserved(document);
        string? text = lost.Describe(format);
        if (text == null) return null;
        string what = document.FilePath != null ? Path.GetFileName(document.FilePath) : Rry.fKh;
        return Rry.YS + what + Rry.DrH + lost.CountLostIn(format) + Rry.LS
             + Rry.ClH
             + Rry.CjH + format.ShortName + Rry.DZq + text + Rry.ya
             + Rry.BIW;
    }

    /// <summary>Where a save-a-copy lands: next to the current file, the file name kept,
    /// with the format's own extension.</summary>
    public static string CopyName(string path, CadSaveFormat format)
    {
        return System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(path) ?? string.Empty,
            System.IO.Path.GetFileNameWithoutExtension(path) + Rry.VjH + format.Extension);
    }

    private void UpdateNotPreservedBadge()
    {
        JalteTia.Core.Model.Document? document = this._document;
        // No document means an empty set, which hides the badge below.
        JalteTia.IO.NotPreservedObjects lost = (document == null) ? JalteTia.IO.NotPreservedObjects.Empty : JalteTia.IO.CadFileWriter.NotPreserved(document);
        this.GaD.IsVisible = !lost.IsEmpty;
        // The document check is repeated so the compiler knows it is non-null past this point.
        if (lost.IsEmpty || document == null)
        {
            ToolTip.SetTip(this.GaD, null);
            return;
        }
        JalteTia.IO.CadSaveFormat format = JalteTia.IO.CadFileWriter.DefaultFormat(document);
        // When the default format loses nothing describable, the tooltip falls back to what a DXF
        // 2018 save would lose so the visible badge never shows an empty tip.
        string? text = lost.Describe(format) ?? lost.Describe(JalteTia.IO.CadSaveFormat.Dxf2018);
        ToolTip.SetTip(this.GaD, Rry.BiJ + text + Rry.BiR);
    }

    /// <summary>The Publish dialog, bound at wiring; a host may assign its own.</summary>
    public Func<PublishList, PublishDialogContext, Task>? PublishDialog
    {
        get => _publishDialog;
        set => _publishDialog = value;
    }

    /// <summary>Default the dialog binding so the app always has one; a host
    /// assigns its own implementation after construction.</summary>
    private void InstallDefaultPublishDialog()
    {
        PublishDialog = ShowPublishDialog;
    }

    /// <summary>Snapshot the open document into a plot list — one sheet per layout.</summary>
    internal JalteTia.App.Services.PublishList CreatePublishList()
    {
        JalteTia.App.Services.PublishList list = new JalteTia.App.Services.PublishList();
        JalteTia.Core.Model.Document? document = this._document;
        if (document == null)
            return list;

        // An empty drawing path marks an unsaved document; ResolveDrawing maps it back to an open
        // document.
        string drawing = document.FilePath ?? string.Empty;
        list.Sheets.AddRange(document.OrderedLayouts.Select(layout => new JalteTia.App.Services.PublishEntry
        {
            Drawing = drawing,
            Layout = layout.Name == JalteTia.Core.Model.Layout.ModelName ? Rry.APG : layout.Name,
            SheetName = layout.Name
        }));
        string? path = document.FilePath;
        string folder = path != null
            ? System.IO.Path.GetDirectoryName(path)!
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        list.Output = Path.Combine(folder, (path != null ? Path.GetFileNameWithoutExtension(path) : Rry.KA) + Rry.Bij);
        return list;
    }

    /// <summary>The Publish dialog's context: every hook the dialog calls back into.</summary>
    internal JalteTia.App.Dialogs.PublishDialogContext CreatePublishDialogContext()
    {
        return new JalteTia.App.Dialogs.PublishDialogContext
        {
            AddSheets = BuildPublishEntriesAsync,
            SetupsOf = GetPublishPageSetups,
            Publish = PublishAsync,
            SaveList = PublishList,
            LoadList = ImportPublishListAsync,
            BrowseOutput = ChooseExportTargetAsync,
            Preview = PublishAsync,
            ConfirmPreview = ConfirmPublishAsync,
            Sheet = PreviewSheet
        };
    }

    /// <summary>What the preview window shows of one page: the paper placement of the sheet's
    /// setup and the layout's own render snapshot.</summary>
    private (PaperPreviewInfo Info, byte[] Snapshot)? PreviewSheet(JalteTia.App.Services.PublishEntry entry)
    {
        // A fresh cache per preview, so one sheet's preview never reuses documents read for
        // another call.
        var cache = new Dictionary<string, JalteTia.Core.Model.Document?>(StringComparer.OrdinalIgnoreCase);
        var resolved = ResolveSheet(entry, cache, null);
        if (resolved == null) return null;
        var (document, layout, setup) = resolved.Value;
        JalteTia.Rendering.Plotting.PlotPlacement? placement = this.PlacementFor(document, layout).Invoke(setup);
        if (placement == null) return null;
        return (PaperPreviewInfo.From(placement, setup), this.RenderPlotPng(document, layout, setup, false));
    }

    /// <summary>The read-only page preview of a plot list, resolved against the same
    /// documents Publish would open.</summary>
    internal IReadOnlyList<PlotPreviewPage> PreviewPages(JalteTia.App.Services.PublishList list)
    {
        // One cache shared across all entries, so a drawing listed for several sheets is read from
        // disk once.
        Dictionary<string, JalteTia.Core.Model.Document?> cache = new Dictionary<string, JalteTia.Core.Model.Document?>(StringComparer.OrdinalIgnoreCase);
        List<PlotPreviewPage> pages = new List<JalteTia.App.Dialogs.PlotPreviewPage>();
        foreach (JalteTia.App.Services.PublishEntry entry in list.Sheets)
        {
            (JalteTia.Core.Model.Document, JalteTia.Core.Model.Layout?, JalteTia.Core.Model.PageSetup)? resolved = this.ResolveSheet(entry, cache, null);
            if (resolved.HasValue)
            {
                var (document, layout, setup) = resolved.GetValueOrDefault();
                // Rendering is deferred into a closure so pages only render when the preview shows
                // them.
                pages.Add(new PlotPreviewPage(entry.SheetName, () => this.RenderPlotPng(document, layout, setup, false)));
            }
        }
        return pages;
    }

    /// <summary>Resolve one dialog entry to its document, layout, and a copy of the page setup
    /// it pins. Null when the drawing or layout can't be found.</summary>
    private (JalteTia.Core.Model.Document, JalteTia.Core.Model.Layout?, JalteTia.Core.Model.PageSetup)? ResolveSheet(JalteTia.App.Services.PublishEntry entry, Dictionary<string, JalteTia.Core.Model.Document?>? cache, IProgress<string>? progress)
    {
        JalteTia.Core.Model.Document? document = this.ResolveDrawing(entry.Drawing, cache);

        // A drawing that won't open in memory is a sheet skipped loudly, not wrongly plotted.
        if (document == null)
        {
            progress?.Report(Rry.YI + entry.Drawing + Rry.Bi + entry.SheetName + Rry.JG);
            return null;
        }

        JalteTia.Core.Model.Layout? layout = null;
        if (!string.Equals(entry.Layout, Rry.APG, StringComparison.OrdinalIgnoreCase))
        {
            layout = document.FindLayout(entry.Layout);
            if (layout == null)
            {
                progress?.Report(Rry.aYb + entry.Layout + Rry.YG + Path.GetFileName(entry.Drawing) + Rry.OI);
                return null;
            }
        }

        // The page setup the list pinned, else the default for the layout.
        JalteTia.Core.Model.PageSetup setup;
        // An empty pinned name, or one the drawing no longer has, falls through to the layout
        // default instead of failing the sheet.
        if (entry.PageSetup.Length > 0
            && document.FindPageSetup(entry.PageSetup) is { } pinned)
        {
            setup = pinned;
        }
        else
            setup = EffectivePageSetup(document, layout);
        // Returned as a clone so plotting or previewing can adjust the setup without changing the
        // document's own page setup.
        JalteTia.Core.Model.PageSetup copy = setup.Clone();
        return (document, layout, copy);
    }

    /// <summary>The document a plot-list entry points at: an open drawing when its path
    /// names it, otherwise read from disk once per path into the cache.</summary>
    private JalteTia.Core.Model.Document? ResolveDrawing(string path, Dictionary<string, JalteTia.Core.Model.Document?>? cache)
    {
        // An empty path takes the active document, or the first open one when none is active.
        if (path.Length == 0)
            return _document ?? _drawings.Select(t => t.Document).FirstOrDefault(d => d != null);

        // Open drawings win over disk so unsaved edits are what gets published.
        JalteTia.Core.Model.Document? open = _drawings.Select(t => t.Document).FirstOrDefault(d => d != null && d.FilePath != null && string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (open != null)
            return open;
        // Without a cache, drawings that aren't open are not read at all.
        if (cache == null)
            return null;

        if (!cache.TryGetValue(path, out JalteTia.Core.Model.Document? document))
        {
            document = File.Exists(path) ? JalteTia.IO.DrawingFiles.Read(path) : null;
            // Failed or missing reads are cached as null too, so a bad path is not retried for
            // every sheet.
            cache[path] = document;
        }
        return document;
    }

    /// <summary>The visible REURB panel, or null.</summary>
    internal ReurbPanel? ReurbPanel => this.Docking.IsVisible(cpk.iqh.av()) ? _reurbPanel : null;

    /// <summary>Wire the REURB seams: its input dialogs (confrontants, notices, contour,
    /// label style, lot style), the canvas rollover, and the selection and command
    /// notifications.</summary>
    private void WireReurb()
    {
        JalteTia.Assistant.Engineering.Reurb.ReurbCommands.EnsureRegistered();
        _editorUi.ReurbConfrontantsDialog = RunAsync;
        _editorUi.ReurbConfrontantsAtDialog = RunAsync;
        _editorUi.ReurbNoticesDialog = EditReurbNoticesAsync;
        _editorUi.ReurbContourDialog = RunAllAsync;
        _editorUi.ReurbLabelStyleDialog = EditReurbLabelStyleAsync;
        _editorUi.LotStyleDialog = EditLotLabelStyleAsync;
        CadCanvas.RolloverOverride = TipOf;
        // Resolve the system fonts once now, not under the first hover.
        JalteTia.Rendering.Text.SystemFonts.Preload();
        CadCanvas.RolloverAt = DescribeRollover;
        GaW.SelectionChanged += OnReurbSelectionChanged;
        _processor.ActiveCommandChanged += OnReurbCommandChanged;
        _processor.ActiveCommandChanged += OnCommandStateChanged; _processor.ActiveCommandChanged += OnCommandFinished;
    }

    /// <summary>The REURB lots whose perimeter is in the current selection.</summary>
    internal List<ReurbLot> SelectedLots()
    {
        JalteTia.Core.Model.Document? document = this._document;
        if (document == null)
        {
            return new List<JalteTia.Assistant.Engineering.Reurb.ReurbLot>();
        }
        IReadOnlyList<JalteTia.Core.Entities.Entity> selection = this.GaW.Selection;
        if (selection.Count == 0)
        {
            return new List<JalteTia.Assistant.Engineering.Reurb.ReurbLot>();
        }
        // A hash set keeps the lot filter linear in the number of lots rather than lots times
        // selection.
        HashSet<ulong> handles = (from e in selection select e.Handle).ToHashSet();
        return JalteTia.Assistant.Engineering.Reurb.ReurbStore.Lots(document).Where(lot => handles.Contains(lot.Polyline.Handle)).ToList();
    }

    /// <summary>Light the Reurb contextual tab when the selection resolves to a lot,
    /// while no command owns the ribbon.</summary>
    private void UpdateReurbContextualTab()
    {
        // Hidden whenever a command is active, even if lots are still selected, because the
        // command owns the ribbon then.
        this.GAd.SetContextual(Rry.Bil, !this._processor.IsCommandActive && this.SelectedLots().Count > 0, true);
    }

    /// <summary>Follow a selected lot into the REURB panel — null reads the current
    /// selection. No-op off the REURB mode or with the panel hidden.</summary>
    private void FollowSelectedLot(ulong? handle = default)
    {
        JalteTia.App.Controls.DocumentsPanel? panel = this._documentsPanel;
        // Returns early before reading the selection, so nothing is computed while the panel can't
        // show it.
        if (panel == null || !panel.IsReurbMode || !this.Docking.IsVisible(cpk.iqh.aS()))
        {
            return;
        }
        ulong? lot = handle ?? this.SelectedLots().FirstOrDefault()?.Polyline.Handle;
        if (lot != null)
        {
            ulong value = lot.GetValueOrDefault();
            panel.FollowLot(new ulong?(value));
        }
    }

    /// <summary>When the selection is a single missing-measure marker of a runnable kind and
    /// no command is pending, clear the selection and run the marker.</summary>
    private bool TryRunMissingMark()
    {
        JalteTia.Core.Entities.Entity? entity = null;
        if (!_runningMissingMark && !_processor.IsCommandActive)
        {
            IReadOnlyList<JalteTia.Core.Entities.Entity> selection = GaW.Selection;
            if (selection != null && selection.Count == 1)
                entity = selection[0];
        }
        if (entity == null)
            return false;

        ReurbMissingMark? mark = JalteTia.Assistant.Engineering.Reurb.ReurbMissing.MarkOf(entity);
        if (mark == null || (mark.Kind != Rry.bgO && mark.Kind != Rry.bK))
            return false;

        // This flag is set around the selection clear so the selection-changed handlers that check
        // it don't react to it; this guard's own check at the top rejects re-entry.
        _runningMissingMark = true;
        try
        {
            // The selection is cleared before the command starts so the marker isn't still
            // selected while it runs.
            GaW.SetSelection(Array.Empty<JalteTia.Core.Entities.Entity>());
        }
        finally
        {
            _runningMissingMark = false;
        }
        RunMissingMark(mark.Perimeter, mark.Handle, mark.Side);
        return true;
    }

    /// <summary>Run a missing-measure marker's command in the background.</summary>
    internal void RunMissingMark(bool perimeter, ulong handle, int side)
    {
        BackgroundWork.GuardAsync(Rry.Bib, async () =>
        {
            // Only a perimeter marker with a nonzero side follows into the panel; the same flag is
            // passed on to the command.
            bool follow = perimeter && side != 0;
            await _editorUi.RunAppAsync(Rry.BF + handle + Rry.Ro + side + Rry.OU + follow);
            if (follow)
            {
                // Called with no handle, so it follows whatever lot is selected once the command
                // has finished.
                FollowSelectedLot();
            }
        });
    }
}

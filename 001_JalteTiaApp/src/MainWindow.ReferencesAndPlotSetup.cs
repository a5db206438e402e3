using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Plotting;
using JalteTia.Editor.Commands;
using JalteTia.Rendering.Plotting;
using JalteTia.Rendering.Raster;

namespace JalteTia.App;

/// <summary>Hauptfenster: Ribbon, Zeichenfläche und Statuszeile.
/// Besitzt das Dokument und die Sitzung und verdrahtet sie.</summary>
public partial class MainWindow : Window, ICadHost
{
    /// <summary>Setzt die Verfügbarkeit eines Menüeintrags und gibt ihn zurück.</summary>
    private static MenuItem WithEnabled(MenuItem item, bool enabled)
    {
        item.IsEnabled = enabled;
        return item;
    }

    /// <summary>Baut das Kontextmenü der Zeichenfläche auf und öffnet es.</summary>
    private void OpenCanvasMenu()
    {
        BuildCanvasMenu();
        CanvasMenu.Open(GaW);
    }

    /// <summary>Bereich der Verknüpfungen, wenn er im Dock sichtbar ist, sonst <c>null</c>.</summary>
    internal ExternalReferencesPanel? ExternalReferencesPanel => Docking.IsVisible(cpk.iqh.at()) ? _reportPanel : null;

    /// <summary>Der Test legt hier eine Antwort für die Auswahl der Orthofoto-Datei unter.</summary>
    internal Func<Task<string?>>? PickOrthoFileOverride { get => _pickOrthoFileOverride; set => _pickOrthoFileOverride = value; }

    /// <summary>Verdrahtet die Dialoge des Editors und die Ereignisse der Zeichenfläche.</summary>
    private void WireEditorUi()
    {
        _editorUi.FileDialog = PickFileAsync;
        _editorUi.ImageAdjustDialog = (current, image) => AdjustImageAsync(image, current)!;
        EcwSdk.Folder = _options.EcwSdkFolder;
        GaW.SelectionChanged += (_, _) => UpdateImageContextualTab();
        _processor.ActiveCommandChanged += (_, _) => UpdateImageContextualTab();
    }

    /// <summary>Der Test legt hier einen Dateidialog unter.</summary>
    internal Func<string, string, IReadOnlyList<string>, Task<string?>>? FileDialogOverride { get => _fileDialogOverride; set => _fileDialogOverride = value; }

    /// <summary>Erzeugt den Bereich der Verknüpfungen mit seinen Aktionen.</summary>
    private ExternalReferencesPanel CreateExternalReferencesPanel() => new(() => _document)
    {
        Run = RunCommandText,
        Reload = ReloadReference,
        Unload = reference => SetReferenceLoaded(reference, false, false),
        Detach = DetachReference,
        Browse = reference => _ = RelinkExternalReferenceAsync(reference),
        TogglePathType = ToggleReferencePathType,
    };

    /// <summary>Zeigt oder verbirgt den Bereich der Verknüpfungen im Dock.</summary>
    /// <param name="show">Sichtbar setzen oder verbergen.</param>
    public void ShowExternalReferences(bool show)
    {
        Docking.SetVisible(cpk.iqh.at(), show);
        if (show) _reportPanel?.Refresh();
    }

    /// <summary>Die ausgewählten Rasterbilder; leer, wenn die Auswahl auch andere Objekte enthält.</summary>
    internal List<RasterImage> SelectedRasterImages()
    {
        IReadOnlyList<Entity> selection = GaW.Selection;
        // The list is all or nothing: one entity that is not an image in the selection gives an
        // empty list, so image commands are never applied to a mixed selection.
        return selection.Count > 0 && selection.All(static entity => entity is RasterImage) ? selection.OfType<RasterImage>().ToList() : [];
    }

    // ---------------------------------------------------------------- Bildeinstellungen

    /// <summary>Regler für Helligkeit, Kontrast und Ausblendung des ersten ausgewählten Bildes.</summary>
    private Control BuildImageAdjustPanel()
    {
        RasterImage? first = SelectedRasterImages().FirstOrDefault();
        Grid grid = new() { Name = cpk.iqh.BGr(), ColumnDefinitions = new ColumnDefinitions(cpk.iqh.BdX()), RowDefinitions = new RowDefinitions(cpk.iqh.BdX()), ColumnSpacing = 6, RowSpacing = 2 };
        (string Key, string Caption, int Value, Action<RasterImage, int> Apply)[] rows = [(cpk.iqh.BGS(), cpk.iqh.Et(), first?.Brightness ?? fZq, (RasterImage image, int value) => image.Brightness = value), (cpk.iqh.BGs(), cpk.iqh.Eu(), first?.Contrast ?? fZq, (RasterImage image, int value) => image.Contrast = value), (cpk.iqh.BGT(), cpk.iqh.BGt(), first?.Fade ?? 0, (RasterImage image, int value) => image.Fade = value)];
        for (int row = 0; row < rows.Length; row++)
        {
            var (key, caption, initial, apply) = rows[row];
            TextBlock label = new() { Text = caption };
            label.Classes.Add(cpk.iqh.aPh());
            label.VerticalAlignment = VerticalAlignment.Center;
            ValueBar bar = new() { Name = key + cpk.iqh.BEJ(), Minimum = 0, Maximum = 100, Caption = caption, Width = fXW, Height = 22, Value = initial };
            TextBlock valueText = new() { Name = key + cpk.iqh.Og(), Text = initial.ToString(CultureInfo.InvariantCulture), MinWidth = 24, VerticalAlignment = VerticalAlignment.Center };
            // While dragging, only the number beside the slider changes. The document is edited
            // once, on Committed, so one drag becomes one undo step instead of one per tick.
            bar.ValueChanged += (_, value) => valueText.Text = ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
            // The value is rounded to the nearest integer, so 42.6 is stored as 43, matching the
            // number shown. The caption also names the undo step.
            bar.Committed += (_, value) => ApplyToSelectedImages(caption, image => apply(image, (int)Math.Round(value)));
            ToolTip.SetTip(bar, caption);
            foreach (var (control, column) in new (Control Control, int Column)[] { (label, 0), (bar, 1), (valueText, 2) })
            {
                Grid.SetRow(control, row);
                Grid.SetColumn(control, column);
                grid.Children.Add(control);
            }
        }
        return grid;
    }

    /// <summary>Öffnet einen angeklickten Link.</summary>
    /// <param name="uri">Zu öffnende Adresse.</param>
    internal void OpenLink(string uri)
    {
        ShellOpen(uri);
    }

    /// <summary>Bietet die Bildregisterkarte nur an, wenn kein Befehl läuft und Bilder ausgewählt sind.</summary>
    private void UpdateImageContextualTab()
    {
        GAd.SetContextual(cpk.iqh.BGU(), !_processor.IsCommandActive && SelectedRasterImages().Count > 0, true);
    }

    /// <summary>Wendet eine Änderung als ein Bearbeitungsschritt auf alle ausgewählten Bilder an.</summary>
    /// <param name="name">Name des Bearbeitungsschritts.</param>
    /// <param name="edit">Auszuführende Änderung.</param>
    internal void ApplyToSelectedImages(string name, Action<RasterImage> edit)
    {
        // This does nothing without a session or without an image-only selection, so no empty undo
        // step is recorded.
        if (_editor is not { } session || SelectedRasterImages() is not { Count: > 0 } images) return;
        ImageEdits.Apply(session, name, images, edit);
        GaW.InvalidateScene();
    }

    /// <summary>Schreibt die gespeicherten Herkunftsangaben des ersten ausgewählten Bildes in die Befehlszeile.</summary>
    internal void ShowImageSourceInfo()
    {
        if (SelectedRasterImages() is not { Count: >= 1 } images) return;
        RasterImage image = images[0];
        string? json = image.GetAppData(cpk.iqh.BGu());
        // A missing app-data entry is reported as a message, not treated as an error.
        if (json is null) { WriteLine(cpk.iqh.BGV()); return; }
        try
        {
            JsonNode? node = JsonNode.Parse(json);
            WriteLine(cpk.iqh.BGv() + Path.GetFileName(image.FilePath) + cpk.iqh.BGW() + Field(cpk.iqh.BGw()) + cpk.iqh.BGX() + (Field(cpk.iqh.aJf()) ?? cpk.iqh.BGx()) + cpk.iqh.fe() + (Field(cpk.iqh.BGY()) ?? cpk.iqh.Gk()) + cpk.iqh.BGy() + (Field(cpk.iqh.BGZ()) ?? cpk.iqh.BGz()) + cpk.iqh.eR());
            // A boolean flag in the stored JSON selects one of two message layouts with different
            // fields. If the flag is missing or null, it counts as false.
            WriteLine(node?[cpk.iqh.BgA()]?.GetValue<bool>() ?? false ? cpk.iqh.Bgd() + Field(cpk.iqh.BgB()) + cpk.iqh.BgE() + Field(cpk.iqh.Bge()) + cpk.iqh.BgF() + Field(cpk.iqh.Bgf()) + cpk.iqh.eR() : cpk.iqh.Bga() + Field(cpk.iqh.BgB()) + cpk.iqh.Bgb() + Field(cpk.iqh.BgC()) + cpk.iqh.Bgc() + Field(cpk.iqh.BgD()) + cpk.iqh.eR());

            // A missing key or null node gives null here. In the first line, missing fields fall
            // back to the given placeholders through ??.
            string? Field(string key) => node?[key]?.ToString();
        }
        catch (JsonException) { WriteLine(cpk.iqh.BgG()); }
    }

    /// <summary>Lädt oder entlädt eine Bildverknüpfung als rückgängig machbaren Schritt.</summary>
    /// <param name="reference">Betroffene Verknüpfung.</param>
    /// <param name="load">Laden (<c>true</c>) oder entladen.</param>
    private void SetReferenceLoaded(ExternalReference reference, bool load, bool _)
    {
        if (_document is not { } document) return;
        var unloaded = document.Settings.UnloadedImages;
        // A reference counts as loaded exactly when its saved path is missing from the document's
        // UnloadedImages set. Both the set and the image lookup below key on SavedPath, so
        // changing a reference's path also changes which set entry applies to it.
        bool loaded = !unloaded.Contains(reference.SavedPath);
        // The cached bitmap is dropped and resolved paths are forgotten even when the state does
        // not change, so the next redraw reads the file again from disk.
        if (reference.FoundAt is { } foundAt) GaW.Images.Unload(foundAt);
        GaW.Images.ForgetPaths();
        // When the requested state already holds, no transaction is opened and no undo step is
        // recorded, but the message and the redraw below still happen.
        if (loaded != load)
        {
            using (Transaction transaction = document.StartTransaction(load ? cpk.iqh.BgH() : cpk.iqh.Bgg()))
            {
                // Undo restores the state captured before the change ('loaded'), not the negation
                // of 'load'. This keeps undo correct even if the set is changed elsewhere between
                // recording and undo.
                transaction.Record(() => SetLoaded(load), () => SetLoaded(loaded), true);
                SetLoaded(load);
                // Images are matched to the reference by file path, ignoring case, so paths that
                // differ only in letter case count as the same link.
                foreach (RasterImage image in ExternalReferences.Images(document).Where(image => string.Equals(image.FilePath, reference.SavedPath, StringComparison.OrdinalIgnoreCase)))
                {
                    // The images themselves stay unchanged, but marking them as modified puts them
                    // in the same step, so views that depend on the load state refresh on undo and
                    // redo.
                    transaction.Modify(image);
                }
                transaction.Commit();
            }
        }
        WriteLine(load ? cpk.iqh.aJG() + reference.Name + cpk.iqh.BgI() : cpk.iqh.aJG() + reference.Name + cpk.iqh.Bgh());
        GaW.InvalidateScene();

        void SetLoaded(bool value)
        {
            if (value) unloaded.Remove(reference.SavedPath);
            else unloaded.Add(reference.SavedPath);
        }
    }

    /// <summary>Schaltet den gespeicherten Pfad einer Verknüpfung zwischen relativ und absolut um.</summary>
    /// <param name="reference">Betroffene Verknüpfung.</param>
    private void ToggleReferencePathType(ExternalReference reference)
    {
        // Switching needs the location where the file was found; a reference that was never
        // resolved cannot be converted either way.
        if (_document is not { } document || reference.FoundAt is not { } foundAt)
        {
            WriteLine(cpk.iqh.BgK());
            return;
        }
        // The current form of the saved path decides the direction: a fully qualified path becomes
        // relative to the document, and anything else becomes the absolute path where the file was
        // actually found.
        string path = Path.IsPathFullyQualified(reference.SavedPath) ? ExternalReferences.Relative(document, foundAt) : Path.GetFullPath(foundAt);
        // If conversion gives the same string, nothing is rewritten. The message depends on
        // whether the document has a file path, since without one no relative form can differ.
        if (path == reference.SavedPath)
        {
            WriteLine(document.FilePath is null ? cpk.iqh.BgL() : cpk.iqh.Bgk());
            return;
        }
        RewriteImagePaths(document, reference, path);
        WriteLine(cpk.iqh.Bgl() + reference.Name + cpk.iqh.aG() + path + cpk.iqh.eR());
    }

    /// <summary>Setzt den Pfad aller Bilder der Verknüpfung in einem Bearbeitungsschritt neu.</summary>
    private void RewriteImagePaths(Document document, ExternalReference reference, string path)
    {
        using (Transaction transaction = document.StartTransaction(cpk.iqh.BgM()))
        {
            // The matches are copied with ToList before the loop because each pass changes
            // FilePath, which is the very property the filter compares.
            foreach (RasterImage image in ExternalReferences.Images(document).Where(image => string.Equals(image.FilePath, reference.SavedPath, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // Modify is called before the assignment so the transaction records the image in
                // its old state.
                transaction.Modify(image);
                image.FilePath = path;
            }
            transaction.Commit();
            // Resolved paths are cleared after the commit so the next redraw resolves the new path
            // instead of using a cached one.
            GaW.Images.ForgetPaths();
            GaW.InvalidateScene();
        }
    }

    // ---------------------------------------------------------------- Plotten

    /// <summary>Ordner der benutzereigenen Plotstiltabellen.</summary>
    public static string? PlotStyleUserFolder
    {
        get => _plotStyleUserFolder ?? _plotStyleFolder;
        set => _plotStyleUserFolder = value;
    }

    /// <summary>Installierte Drucker und Plotter.</summary>
    public IPlotPrinters PlotPrinters
    {
        get => _plotPrinters;
        set => _plotPrinters = value;
    }

    /// <summary>Bibliothek der Plotstiltabellen; wird beim ersten Zugriff angelegt.</summary>
    public PlotStyleLibrary PlotStyles
    {
        // The library is created lazily from the user folder at first access. Setting
        // PlotStyleUserFolder afterwards does not rebuild an instance that already exists.
        get => _plotStyles ??= new PlotStyleLibrary(PlotStyleUserFolder, null);
        set => _plotStyles = value;
    }

    /// <summary>Plotdialog.</summary>
    public Func<string, PageSetup, PlotDialogContext, Task<PlotRequest?>>? PlotDialog
    {
        get => _plotDialog;
        set => _plotDialog = value;
    }

    /// <summary>Dialog für die Ausgabedatei eines Plots.</summary>
    public Func<string, bool, Task<string?>>? PlotFileDialog
    {
        get => _plotFileDialog;
        set => _plotFileDialog = value;
    }

    /// <summary>Editor für Plotstiltabellen.</summary>
    public Func<PlotStyleTable, string, Task<string?>>? PlotStyleEditorDialog
    {
        get => _plotStyleEditorDialog;
        set => _plotStyleEditorDialog = value;
    }

    /// <summary>Zuletzt gestarteter Plotauftrag.</summary>
    public Task? LastPlotJob
    {
        get => _lastPlotJob;
        private set => _lastPlotJob = value;
    }

    /// <summary>Dateien des zuletzt gestarteten Plotauftrags.</summary>
    public IReadOnlyList<string>? LastPlotFiles
    {
        get => _lastPlotFiles;
        private set => _lastPlotFiles = value;
    }

    /// <summary>Öffnet eine geplottete Datei.</summary>
    public Action<string>? OpenPlottedFile
    {
        get => _openPlottedFile;
        set => _openPlottedFile = value;
    }

    /// <summary>Wird gerufen, wenn das Fortschrittsfenster eines Plots geöffnet wurde.</summary>
    public Action<PlotProgressWindow>? PlotProgressOpened
    {
        get => _plotProgressOpened;
        set => _plotProgressOpened = value;
    }

    /// <summary>Öffnet eine Adresse oder Datei mit dem Standardprogramm des Systems.</summary>
    private static void ShellOpen(string target)
    {
        try
        {
            ProcessStartInfo startInfo = new(target) { UseShellExecute = true };
            // Only the returned process handle is released; the started program keeps running.
            // Start may return null, for example when an existing process handles the target.
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Warn(cpk.iqh.Bgm() + ex.Message);
        }
    }

    /// <summary>Verdrahtet die Plotdialoge.</summary>
    private void WirePlotDialogs()
    {
        PlotPrinters = new WindowsPlotPrinters();
        PlotDialog = ShowPageSetupDialog!;
        PlotFileDialog = PickPlotFileAsync;
        PlotStyleEditorDialog = ShowPlotStyleTableDialog!;
        OpenPlottedFile = ShellOpen;
        PlotPreviewDialog = (pages, title) => new PlotPreviewWindow(pages, title, null);
        SheetSetDialog = (choice, project, lots, editProject) => new SheetSetWindow(choice, project, lots, editProject);
        SheetSetPreviewDialog = (sheets, summary) => new SheetSetPreviewWindow(sheets, summary);
    }

    /// <summary>Wirksame Seiteneinrichtung eines Layouts oder des Modellbereichs.</summary>
    internal static PageSetup EffectivePageSetup(Document document, Layout? layout)
    {
        return layout is not null ? PlotBatch.Effective(layout.Page) : document.ModelPage;
    }

    /// <summary>Lädt die Plotstiltabelle der Seiteneinrichtung; <c>null</c>, wenn ohne Stile geplottet wird oder die Tabelle fehlt.</summary>
    internal PlotStyleTable? LoadPlotStyleTable(PageSetup setup)
    {
        // An empty style sheet name counts the same as plotting without styles, so no lookup is
        // attempted.
        if (!setup.PlotWithStyles || setup.StyleSheet.Length == 0)
        {
            return null;
        }
        PlotStyleTable? table = PlotStyles.Load(setup.StyleSheet);
        if (table is null)
        {
            WriteLine(cpk.iqh.BgN() + setup.StyleSheet + cpk.iqh.Bgn());
        }
        return table;
    }

    /// <summary>Der sichtbare Ausschnitt der Zeichenfläche in Weltkoordinaten.</summary>
    private Rect2d VisibleWorldExtents()
    {
        var viewport = GaW.Viewport;
        var topLeft = viewport.ScreenToWorld(0, 0);
        var bottomRight = viewport.ScreenToWorld(viewport.Width, viewport.Height);
        // Taking the min and max of both corners keeps the rectangle ordered even if the world Y
        // axis points the other way from the screen's.
        return new Rect2d(Math.Min(topLeft.Item1, bottomRight.Item1), Math.Min(topLeft.Item2, bottomRight.Item2), Math.Max(topLeft.Item1, bottomRight.Item1), Math.Max(topLeft.Item2, bottomRight.Item2));
    }

    /// <summary>Kontext des Plotdialogs für das Dokument und das Layout (<c>null</c> = Modellbereich).</summary>
    /// <param name="plot">Plotten (<c>true</c>) oder nur die Seite einrichten.</param>
    internal PlotDialogContext CreatePlotDialogContext(Document document, Layout? layout, bool plot)
    {
        return new PlotDialogContext
        {
            Printers = PlotPrinters.Names,
            PlotStyles = [.. PlotStyles.List().Select(entry => entry.Name)],
            EditStyle = EditPlotStyleAsync,
            Plot = plot,
            Model = layout is null,
            NamedSetups = [.. document.PageSetups],
            AddSetup = plot ? setup => AddPageSetupAsync(document, setup) : null,
            ImportSetups = plot ? () => PickPageSetupSourceAsync(document) : null,
            Preview = request => PreviewPlotAsync(request, () => _ = PlotAsync(request, document, layout, null), document, layout),
            Place = PlacementFor(document, layout),
            Thumbnail = (setup, monochrome) => PlotThumbnail(document, layout, setup, monochrome),
            ApplyToLayout = plot ? setup => ApplyPageSetup(document, layout, setup) : null,
            Last = _lastPlotRequest,
        };
    }

    /// <summary>Berechnet die Platzierung auf dem Blatt; für das angezeigte Layout gilt der sichtbare Ausschnitt als Anzeige.</summary>
    internal Func<PageSetup, PlotPlacement> PlacementFor(Document document, Layout? layout)
    {
        var view = GaW.Layout;
        // Only the layout now shown in the active document can use what is on screen. For any
        // other layout, the display rectangle is null.
        bool current = ReferenceEquals(document, _document) && ReferenceEquals(view?.Layout, layout);
        // The visible extents are captured once, when the placement function is created, so later
        // pans do not change what the dialog computes.
        Rect2d? display = current ? VisibleWorldExtents() : null;
        // The extents are shared by reference with every call of the returned function, so they
        // can be computed once and reused across page setups.
        Rect2d? extents = null;
        return setup => PlacePlot(setup, document, layout!, display, current, view, ref extents);
    }

    /// <summary>Übernimmt die Seiteneinrichtungen eines anderen Dokuments in einem Bearbeitungsschritt.</summary>
    internal IReadOnlyList<PageSetup> ImportPageSetups(Document target, Document source)
    {
        List<PageSetup> imported = [];
        TryRun(target, cpk.iqh.BgO(), _ =>
        {
            foreach (PageSetup setup in source.PageSetups)
            {
                // Clones are added so the two documents never share a PageSetup instance. The
                // returned list holds the copies in the order of the source.
                PageSetup copy = setup.Clone();
                target.PageSetups.Add(copy);
                imported.Add(copy);
            }
        });
        return imported;
    }

    /// <summary>Weist dem Layout oder dem Modellbereich eine Kopie der Seiteneinrichtung zu.</summary>
    private void ApplyPageSetup(Document document, Layout? layout, PageSetup setup)
    {
        if (layout is null)
        {
            // The model page is assigned directly, outside any undo step, while a layout's page is
            // changed through A as an edit step.
            document.ModelPage = setup.Clone();
            return;
        }
        TryRun(document, cpk.iqh.Bgo(), _ => layout.Page = setup.Clone());
    }
}

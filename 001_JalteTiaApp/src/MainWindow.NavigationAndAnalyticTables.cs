using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalteTia.App.Dialogs;
using JalteTia.App.ViewModels;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Geo.Cadastro;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;

namespace JalteTia.App;

/// <summary>MainWindow members the other parts call: layers, properties and layouts, the title bar, navigation, analytic tables, cadastro technicians and the geo perimeter.</summary>
public partial class MainWindow
{
    // ---- layers, properties, layouts -------------------------------------------------------

    /// <summary>The selected object's layer becomes the current layer.</summary>
    private void SetCurrentObjectLayer()
    {
        if (_document is not { } document || GaW.Selection.Count == 0) return;
        document.SetCurrentLayer(GaW.Selection[0].Layer);
    }

    /// <summary>The layer combo follows the layer table and the current layer.</summary>
    private void RefreshJogCommands() => RefreshLayerCombo();

    /// <summary>The properties table and the compact combos show the selection's rows again;
    /// with "mine" checked only the user's own names are listed.</summary>
    private void RefreshPropertiesPanel()
    {
        var mine = new HashSet<string>(_options.MyProperties, StringComparer.OrdinalIgnoreCase);
        var rows = (_document is { } document ? PropertyPalette.Fields(document, GaW.Selection, _editor) : [])
            .Select(f => new PropertyRow(f.Name, f.Value, mine.Contains(f.Name),
                f.Apply is { } apply ? text => apply(text) : null) { Options = f.Options })
            .ToList();
        PropertiesTable.ItemsSource = PropertiesShowMine.IsChecked == true ? rows.Where(r => r.IsMine).ToList() : rows;
        ShowPropertyRows(rows);
        RefreshLayerCombo();
    }

    /// <summary>A double-click on empty space: in a layout it enters the viewport's model space,
    /// and inside a viewport it goes back to the sheet.</summary>
    private bool RegenDoubleClickResets(Avalonia.Point point)
    {
        if (Canvas.Layout is not { } frame) return false;
        return frame.Active is null ? EnterModelSpace() : EnterPaperSpace();
    }

    /// <summary>The viewport scale button follows the view once the zoom has settled.</summary>
    private void ScheduleZoomRefresh() => Dispatcher.UIThread.Post(SyncViewportScaleButton, DispatcherPriority.Background);

    /// <summary>Reloads the drawing's grid and snap when they no longer match the drafting settings
    /// (an undo or a command changed them); whether they were reloaded.</summary>
    private bool ReloadDocumentSettings(Document document)
    {
        var shown = new GridSnapSettings();
        shown.CopyFrom(document.Settings.GridSnap);
        _drafting.StoreGridSnap(shown);
        static object Key(GridSnapSettings g) => (g.GridMode, g.SnapMode, g.GridX, g.GridY, g.SnapX, g.SnapY, g.GridMajor,
            g.GridDisplay & 15, g.SnapBaseX, g.SnapBaseY, g.SnapAngle, g.IsometricSnap, g.IsoPlane);
        if (Key(shown).Equals(Key(document.Settings.GridSnap))) return false;
        LoadDocumentGridSnap(document);
        return true;
    }

    /// <summary>Everything that shows the drawing's settings is shown again.</summary>
    private void RefreshAfterSettingsReload()
    {
        UpdateStatusToggles();
        ApplyLayoutTabsVisibility();
        RefreshLayoutTabs();
        SyncTabState();
    }

    /// <summary>The controls bound to the drawing's settings snap back to them.</summary>
    private void SettingsChanged() => UpdateStatusToggles();

    /// <summary>The layout tab strip marks the layout now shown.</summary>
    private void SetActiveToolFromLayout() => RefreshLayoutTabs();

    /// <summary>The space button and viewport scale follow the viewport entered.</summary>
    private void SetActiveToolFromViewport() => SyncTabState();

    /// <summary>The space button names the space commands now work in.</summary>
    private void AlignCommandToActiveLayout() => SyncTabState();

    /// <summary>Moves the canvas to a paper layout's frame and list, restoring its view.</summary>
    private DisplayList ShowPaperList(LayoutFrame frame, DisplayList list, (double X, double Y, double Height) view)
    {
        Canvas.SetSpace(list, frame, view);
        return list;
    }

    // ---- title bar -------------------------------------------------------------------------

    private void OnTitleSearchTextChanged(object? sender, TextChangedEventArgs e) => Suggest();

    private void OnTitleSearchKeyDown(object? sender, KeyEventArgs e) => SearchKey(sender, e);

    private void OnTitleSearchGotFocus(object? sender, GotFocusEventArgs e) => Suggest();

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        EnsureWin32TitleBar();
        UpdateTitleBarLayout();
    }

    /// <summary>The quick-access bar is filled from its items.</summary>
    private void SetUpTitleBarCommands() => RebuildQuickAccessBar();

    private void UpdateTitleBarLayout()
    {
        UpdateMaximizeButton();
        UpdateTitleTabs();
    }

    /// <summary>The title's drawing button lists the open drawings as its tip.</summary>
    private void UpdateTitleTabs() =>
        ToolTip.SetTip(titleTabButton, string.Join(Environment.NewLine, _drawings.Select(tab => tab.Name)));

    /// <summary>The application menu: the quick-access commands.</summary>
    private IEnumerable<object> BuildAppMenuItems() =>
        QuickAccessItems.Select(item => (object)MenuItem(item.Label, item.Command, null, item.Icon));

    Control appMenuButton;
    Win32TitleBar? win32TitleBar;

    /// <summary>Puts <paramref name="text"/> on the command line and gives it the focus.</summary>
    private void RunCommandLine(string text)
    {
        GBO.Text = text;
        GBO.Focus();
    }

    /// <summary>The drop-down beside undo or redo: it repeats the step; its menu lists the steps to undo or redo.</summary>
    private Control HistoryDropDown(bool redo)
    {
        var button = Bar(!redo);
        button.ContextRequested += (_, e) =>
        {
            e.Handled = true;
            UndoHistoryMenu(!redo).Open(button);
        };
        return button;
    }

    // ---- account menu ----------------------------------------------------------------------

    private void SignOut() => _ = SignOutWithConfirmationAsync();

    private void OpenOptions() => _ = OnOptionsAsync();

    /// <summary>One line of the account card: an icon and the text.</summary>
    private static TextBlock AccountCardLine(string name, string text, string icon) => new()
    {
        Name = name,
        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        Inlines =
        {
            new Avalonia.Controls.Documents.InlineUIContainer(new Controls.Icon { Kind = icon, Width = 12, Height = 12 }),
            new Avalonia.Controls.Documents.Run(" " + text),
        },
    };

    // ---- analytic table menu ---------------------------------------------------------------

    /// <summary>A model's sample table for the gleba, drawn to a bitmap; null without a gleba or a drawing.</summary>
    private Avalonia.Media.Imaging.Bitmap? TablePreview(GeoTableModel model, GeoGleba? gleba)
    {
        if (gleba is null) return null;
        byte[] png = RenderDocument(GeoAnalyticTable.Sample(model, gleba, 6), 320, 200);
        return png.Length == 0 ? null : new Avalonia.Media.Imaging.Bitmap(new MemoryStream(png));
    }

    /// <summary>The user's models after the chooser: edited ones replaced or added, restored ones dropped.</summary>
    private static IReadOnlyList<GeoTableModel> MergeEditedModels(IReadOnlyList<GeoTableModel> user, AnalyticTableWindow window)
    {
        var edited = window.Models.Where(m => window.Edited.Contains(m.Id)).ToDictionary(m => m.Id);
        var merged = user.Where(m => !window.Restored.Contains(m.Id)).Select(m => edited.GetValueOrDefault(m.Id, m)).ToList();
        merged.AddRange(edited.Values.Where(m => merged.All(x => x.Id != m.Id)));
        return merged;
    }

    /// <summary>Copies the table, or with "toda"/"dxf-all" every table of its family, to the clipboard.</summary>
    private void CopyTable(Insert table, string kind, bool view)
    {
        if (_document is not { } document) return;
        string family = GeoAnalyticTable.Read(table)?.Id ?? string.Empty;
        IReadOnlyList<Entity> tables = kind is "toda" or "dxf-all"
            ? [.. GeoAnalyticTable.Tables(document).Select(p => p.Insert).Where(t => GeoAnalyticTable.Read(t)?.Id == family)]
            : [table];
        JalteTia.Editor.Commands.CadClipboard.Set(document, tables, JalteTia.Editor.Commands.CadClipboard.LowerLeft(document, tables));
        WriteLine(tables.Count.ToString(CultureInfo.InvariantCulture) + " tabela(s) copiada(s).");
    }

    /// <summary>Lists each gleba's tables, for checking them sheet by sheet.</summary>
    private void CheckGlebaMargins(Document document) => _ = ShowGeoTableOverviewAsync(document);

    /// <summary>Whether the sheet page is the layout now open.</summary>
    private bool IsOpenSheet(GeoSheetPage page) => ReferenceEquals(page.Layout, _document?.ActiveLayout);

    // ---- division and remote bridge ---------------------------------------------------------

    /// <summary>Re-divides the open division session, showing each stage on the canvas and in the panel.</summary>
    private Task ResolveDivisionAsync() => _divisionSession is { } session ? session.Calculate(RefreshDivisionView) : Task.CompletedTask;

    /// <summary>Shows or hides the division panel.</summary>
    private void ShowDivisionPanel(bool show) => Docking.SetVisible(cpk.iqh.aT(), show);

    /// <summary>The documents already offered a Dalrodor copy in this session.</summary>
    private readonly HashSet<Document> _dalrodorSuggested = [];

    // ---- navigation bar, cube and canvas menu --------------------------------------------

    private void NavigateBack() => GaW.ZoomPrevious();

    /// <summary>The canvas keeps no forward history, so "forward" zooms into a window the user picks.</summary>
    private void NavigateForward() => RunCommand("_ZOOM _WINDOW");

    private void RunPan() => RunCommand("_PAN");

    private void RunZoom() => RunCommand("_ZOOM");

    /// <summary>Zooms the view in or out about its centre.</summary>
    private void ZoomViewCenter(double factor)
    {
        GaW.Viewport.ZoomAt(GaW.Viewport.Width / 2, GaW.Viewport.Height / 2, factor);
        GaW.InvalidateScene();
    }

    private void OnCubeZoomIn(object? sender, RoutedEventArgs e) => ZoomViewCenter(1.25);

    private void OnCubeZoomOut(object? sender, RoutedEventArgs e) => ZoomViewCenter(0.8);

    /// <summary>Turns the view back to north up.</summary>
    private void OnCubeAzimuth(object? sender, RoutedEventArgs e) => SetViewTwist(0);

    /// <summary>The selection goes to a new terrain surface (the elevation model) or to a new block (the asset library).</summary>
    private void AddSelectionTo(bool surface) => RunCommand(surface ? "_CREATESURFACE" : "_BLOCK");

    /// <summary>The division items for the selected polyline.</summary>
    private void AddDivisionItems(ItemCollection items)
    {
        if (_document is { } document && GaW.Selection is [Polyline polyline])
            AddDivisionMenuItems(items, document, polyline);
    }

    /// <summary>The confrontante form, when the selection holds the drawing's perimeter.</summary>
    private void AddGeoPerimeterItems(ItemCollection items)
    {
        if (_document is not { } document || GeoPerimeter.Read(document) is not { } geo || !GaW.Selection.Contains(geo.Polyline)) return;
        items.Add(MenuAction("DoGeoConfrontante", "Confrontantes do perímetro", () => _ = GeoConfrontanteAsync(), Icons.Gleba));
    }

    /// <summary>The REURB panel at the selected lot.</summary>
    private void AddReurbLotItems(ItemCollection items)
    {
        if (SelectedLots().Count == 0) return;
        items.Add(MenuAction("DoReurbLot", "Mostrar lote no painel REURB", () => FollowSelectedLot(), Icons.Table));
    }

    /// <summary>The 3D view of the selected terrain surface.</summary>
    private void AddTerrainItems(ItemCollection items)
    {
        if (_document is not { } document) return;
        var surface = JalteTia.Assistant.Engineering.Terrain.TerrainSurfaces.All(document).FirstOrDefault(s => GaW.Selection.Contains(s.Insert));
        if (surface is null) return;
        items.Add(MenuAction("DoTerrain3D", "Ver superfície em 3D", () => _ = ShowTerrain3DAsync(surface.Name), Icons.Image));
    }

    /// <summary>The point table, when survey points are selected.</summary>
    private void AddPointItems(ItemCollection items)
    {
        if (_document is not { } document || !PointSurvey.Points(document).Any(p => GaW.Selection.Contains(p.Insert))) return;
        items.Add(MenuAction("DoPointTable", "Tabela de pontos", ShowPointTable, Icons.Table));
    }

    // ---- menus and tool kits ---------------------------------------------------------------

    /// <summary>The documents panel, where the inbox is.</summary>
    private void ShowInbox() => ShowDocuments(true);

    /// <summary>The terrain map under the drawing on or off.</summary>
    private void ToggleGeoMap() => SetGeoMapMode(GeoMapMode == Geo.MapKind.Off ? Geo.MapKind.Terrain : Geo.MapKind.Off);

    /// <summary>The tool kits folded by their title.</summary>
    private readonly Dictionary<string, bool> _collapsedToolKits = [];

    /// <summary>Folds or unfolds one tool kit.</summary>
    private void ToggleToolKit(string name)
    {
        _collapsedToolKits[name] = !_collapsedToolKits.GetValueOrDefault(name);
        BuildToolKits();
    }

    // ---- ribbon extras ---------------------------------------------------------------------

    /// <summary>The blocks panel's overflow holds the layer combo.</summary>
    private Control? PropertiesPanelOverflow() => BuildLayerCombo();

    // ---- publish ---------------------------------------------------------------------------

    /// <summary>A drawing picked for publishing, read once per path.</summary>
    private static Document? LoadPublishDocument(string path, Dictionary<string, Document> cache)
    {
        if (cache.TryGetValue(path, out var document)) return document;
        if (!File.Exists(path)) return null;
        document = JalteTia.IO.DrawingFiles.Read(path);
        cache[path] = document;
        return document;
    }

    /// <summary>The block file a card style takes its block from.</summary>
    private static Document? LoadBlockDocument(string path) =>
        File.Exists(path) ? JalteTia.IO.DrawingFiles.Read(path) : null;

    // ---- analytic tables -------------------------------------------------------------------

    /// <summary>The undo name the table actions record under.</summary>
    private static string JobDossierContext() => GeoAnalyticTable.UndoName;

    /// <summary>Every analytic table of the drawing is rebuilt from its gleba.</summary>
    private Task EnsureAnalyticTableAsync(Document document, EditorSession session)
    {
        int count;
        using (var tr = session.StartTransaction(GeoAnalyticTable.UndoName))
        {
            count = GeoAnalyticTable.Regenerate(session, tr, true);
            tr.Commit();
        }
        WriteLine("Tabelas analíticas atualizadas: " + count.ToString(CultureInfo.InvariantCulture) + ".");
        return Task.CompletedTask;
    }

    /// <summary>Lists the drawing's analytic tables on the command line.</summary>
    private Task ShowGeoTableOverviewAsync(Document document)
    {
        var tables = GeoAnalyticTable.Tables(document);
        if (tables.Count == 0) WriteLine("Nenhuma tabela analítica no desenho.");
        foreach (var placed in tables)
            if (DescribeTable(placed.Insert) is { } text) WriteLine(text);
        return Task.CompletedTask;
    }

    /// <summary>The analytic table to act on: the one selected, else one picked.</summary>
    private async Task<Insert?> PickGeoTableTargetAsync(Document document, EditorSession session)
    {
        var selected = GaW.Selection.Where(IsAnalyticTable).Cast<Insert>().ToList();
        if (selected.Count == 1) return selected[0];
        var pick = await ObjectSelector.PickOneAsync(session,
            PickFilters.Of<Insert>("Selecione a tabela analítica:", GeoAnalyticTable.IsGeoTable, DescribeTable, "Nenhuma tabela analítica no desenho."),
            "Tabela analítica", false);
        return pick?.Item1 as Insert;
    }

    /// <summary>The table chooser for one placed table; null when it is cancelled.</summary>
    private async Task<GeoTableModel?> ChooseTableModelAsync(Insert target, AnalyticTableWindow.Purpose purpose)
    {
        var data = GeoAnalyticTable.Read(target)!;
        var window = new AnalyticTableWindow(GeoTableModels.Available(null), data.Model.Id, _ => null, purpose);
        bool confirmed = await (AnalyticTableDialog?.Invoke(window) ?? window.ShowDialog<bool>(this));
        GBO.Focus();
        return confirmed ? window.Selected : null;
    }

    /// <summary>A model chosen for every table of the target's plan.</summary>
    private async Task<string?> EditGeoLevelsAsync(Document document, EditorSession session, Insert target)
    {
        if (await ChooseTableModelAsync(target, AnalyticTableWindow.Purpose.Change) is not { } model) return null;
        return GeoAnalyticTable.SetModel(session, model, [.. GeoAnalyticTable.SamePlan(document, target).Select(p => p.Insert)], false);
    }

    /// <summary>A model chosen for the target table alone.</summary>
    private async Task<string?> EditGeoTableAsync(Document document, EditorSession session, Insert target)
    {
        if (await ChooseTableModelAsync(target, AnalyticTableWindow.Purpose.Change) is not { } model) return null;
        return GeoAnalyticTable.SetOwn(session, target, model);
    }

    /// <summary>The target table's model goes to the other tables of its plan.</summary>
    private Task<string?> ApplyGeoTableAsync(EditorSession session, Insert target, GeoTableModel? model) =>
        Task.FromResult(GeoAnalyticTable.ApplyToPlan(session, target, model));

    // ---- cadastro technicians ---------------------------------------------------------------

    /// <summary>Opens the Cadastro database now, so the technicians window finds it ready.</summary>
    private static void EnsureCadastroLoaded() => _ = CadastroService.Db;

    /// <summary>Writes the technicians to a JSON file the user picks.</summary>
    private async Task<string> ExportCadastroTechniciansAsync(IReadOnlyList<CadTechnician> technicians, Window owner)
    {
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = "tecnicos.json",
            DefaultExtension = "json",
            FileTypeChoices = [new FilePickerFileType("JSON") { Patterns = ["*.json"] }],
        });
        if (file?.TryGetLocalPath() is not { } path) return string.Empty;
        var rows = technicians.Select(t => CadastroTechnicians.Values(t).ToDictionary(v => v.Key, v => v.Value)).ToList();
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(rows));
        return technicians.Count.ToString(CultureInfo.InvariantCulture) + " técnico(s) exportado(s) para " + path;
    }

    /// <summary>Reads technicians from a JSON file the user picks and merges them into the database.</summary>
    private async Task<string> ImportCadastroTechniciansAsync(Window owner)
    {
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("JSON") { Patterns = ["*.json"] }],
        });
        if (files.FirstOrDefault()?.TryGetLocalPath() is not { } path) return string.Empty;
        var rows = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(await File.ReadAllTextAsync(path)) ?? [];
        int added = 0;
        foreach (var row in rows)
            if (CadastroService.Db.MergeTechnician(CadastroTechnicians.From(key => row.GetValueOrDefault(key, string.Empty))).IsNew)
                added++;
        return rows.Count.ToString(CultureInfo.InvariantCulture) + " técnico(s) lido(s), " + added.ToString(CultureInfo.InvariantCulture) + " novo(s).";
    }

    /// <summary>The signature image the user picks; empty when cancelled.</summary>
    private static async Task<string> PickSignatureImageAsync(Window owner)
    {
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [FilePickerFileTypes.ImageAll],
        });
        return files.FirstOrDefault()?.TryGetLocalPath() ?? string.Empty;
    }

    /// <summary>The signature image cropped to the signature slot's proportion; empty when the crop is cancelled.</summary>
    private static async Task<string> CropSignatureImageAsync(Window owner, string path) =>
        await new ImageCropWindow(BrandSlots.Of(GeoStamp.AssinaturaTag), path).ShowDialog<string?>(owner) ?? string.Empty;

    // ---- geo perimeter ---------------------------------------------------------------------

    /// <summary>"n sides (length m)", for the messages of the perimeter actions.</summary>
    internal static string GeoArea(int sides, double length) =>
        GeoPerimeter.SideCount(sides) + " (" + length.ToString("0.00", CultureInfo.InvariantCulture) + " m)";

    /// <summary>The first corner's prompt options: build from the survey, or take a polyline.</summary>
    internal static readonly KeywordList GeoFirstKeywords = KeywordList.Parse("Nothing/POLYLINE", "Nothing/POLYLINE");

    /// <summary>The next corners' options: take back the last corner, or finish.</summary>
    internal static readonly KeywordList GeoNextKeywords = KeywordList.Parse("UNDO/Done", "UNDO/Done");

    /// <summary>Whether side <paramref name="side"/> carries the action's label.</summary>
    private static bool SideMatches(GeoState state, int side, GeoPanelAction action) =>
        string.Equals(state.Sides[side].Name, action.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>A map corner lies on the drawing plane.</summary>
    private static Vector3d Anchors(Vector3d point) => new(point.X, point.Y, 0);

    /// <summary>Makes the map from the corners, reporting <paramref name="message"/> and the notes.</summary>
    private void CreateGeoMap(Document document, EditorSession session, IReadOnlyList<Vector3d> corners, string message,
        GeoSettings? settings, IReadOnlyList<string>? notes)
    {
        GeoMakeResult result;
        using (var tr = session.StartTransaction("GEO"))
        {
            result = GeoPerimeter.Make(session, tr, corners, settings);
            tr.Commit();
        }
        WriteLine(message);
        foreach (var note in result.Notes.Concat(notes ?? []))
            WriteLine(note);
        _geoPanel?.Reload();
    }

    /// <summary>Proposes the map's envelope from the survey points, to accept, adjust and apply.</summary>
    private Task GeoAddFromSurvey(Document document, EditorSession session, double metersPerUnit, double magnify) =>
        ProposeGeoPerimeterAsync(document, magnify, metersPerUnit, session);

    /// <summary>The precheck's target side opened in the confrontante editor.</summary>
    private Task ResizeGeoVertex(string target, int last) =>
        GeoAction(new GeoPanelAction(GeoPanelActionKind.Edit, target));

    /// <summary>Whether <paramref name="point"/> lies inside the ring (even-odd rule, plan view).</summary>
    internal static bool PieceContains(IReadOnlyList<Vector3d> ring, Vector3d point) =>
        JalteTia.Editor.Lots.LotGeometry.Contains(ring, point);

    // ---- options and project ---------------------------------------------------------------

    /// <summary>The compass dialog's answer written back in the options' own forms.</summary>
    private static void ApplyNavigationCompassSettings(JalteTiaSettings.OptionsSection o, NavigationCompassSettings s)
    {
        o.NavCubeDisplay = s.Display ? 2 : 0;
        o.NavCubeLocation = s.Location;
        o.NavCubeSize = s.Size;
        o.NavCubeOpacity = s.Opacity;
        o.NavCubeCompass = s.Compass;
        o.NavCubeSnapDrag = s.SnapDrag;
        o.NavCubeZoomExtents = s.ZoomExtents;
        o.NavCubeOrient = s.FollowUcs ? 1 : 0;
    }

    /// <summary>The drawing point the project setup reads as the located point: the view's centre.</summary>
    private Vector3d AvailableCoordinateSystems() => new(GaW.Viewport.CenterX, GaW.Viewport.CenterY, 0);

    // ---- REURB wiring ----------------------------------------------------------------------

    /// <summary>A selected missing-measure marker runs; otherwise the REURB tab and panel follow the selection.</summary>
    private void OnReurbSelectionChanged(object? sender, EventArgs e)
    {
        if (TryRunMissingMark()) return;
        UpdateReurbContextualTab();
        FollowSelectedLot();
    }

    private void OnReurbCommandChanged(object? sender, EventArgs e) => UpdateReurbContextualTab();

    // ---- home view -------------------------------------------------------------------------

    /// <summary>Each document's Home pose.</summary>
    private readonly ConditionalWeakTable<Document, HomeSlot> _homeViews = new();

    private sealed class HomeSlot
    {
        public HomeView? View { get; set; }
    }
}

/// <summary>Finds which gleba a point falls in.</summary>
internal static class GeoGlebaRecords
{
    /// <summary>Whether the point lies inside the closed polyline (its vertices, plan view).</summary>
    public static bool Locate(Vector3d point, Polyline polyline) =>
        MainWindow.PieceContains([.. polyline.Vertices.Select(v => v.Location)], point);
}

/// <summary>The vertex count of a side's name, whose vertex names are joined by '-'.</summary>
internal static class GeoTargetText
{
    extension(string target)
    {
        public int VertexCount => target.Split('-').Length;
    }
}

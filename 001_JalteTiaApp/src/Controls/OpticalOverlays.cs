/*
 * Builds the list of a drawing's external references and shows it in a panel that passes actions
 * to the host. ExternalReferences.List gathers raster images from model space, layouts and the
 * other blocks, groups them by file path and resolves each file on disk, giving one row per file.
 * It then adds one row per xref block. ExternalReferencesPanel fetches the document through its
 * callback on each Refresh, keeps the selected row by saved path, and passes the selected image
 * row to the host's callbacks before rebuilding the list. FitHost reports the finite available
 * width to a callback before measuring its child.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Services;
using JalteTia.Rendering;

namespace JalteTia.App.Controls;

public static class ExternalReferences
{
    /// <summary>
    /// These status strings are stored in each row, and Refresh_buttons compares a row's status
    /// against Unloaded to choose the unload button's label.
    /// </summary>
    public const string Loaded = "Carregado";
    public const string Unloaded = "Descarregado";
    public const string NotFound = "Não encontrado";

    /// <summary>
    /// Distinct stops a block reached by more than one of these routes from contributing its images
    /// twice.
    /// </summary>
    public static IEnumerable<RasterImage> Images(Document doc) => new[] { doc.ModelSpace }
        .Concat(doc.Layouts.Select(c => c.Block))
        .Concat(doc.Blocks.Where(c => !c.IsLayout))
        .Distinct()
        .SelectMany(c => c.Entities.OfType<RasterImage>());

    /// <summary>As referências externas do desenho e o que cada uma anuncia.</summary>
    public static List<ExternalReference> List(Document doc)
    {
        // An unsaved drawing has no directory, so path resolution gets null as the base directory.
        var directory = doc.FilePath is { Length: > 0 } documentPath
            ? Path.GetDirectoryName(Path.GetFullPath(documentPath))
            : null;
        var rows = new List<ExternalReference>();
        // Grouping ignores case, so two images whose paths differ only in letter case share one
        // row, and that row's count includes both.
        foreach (var group in Images(doc).GroupBy(
            c => c.FilePath, StringComparer.OrdinalIgnoreCase))
        {
            var file = group.Key;
            // If resolving against the drawing's directory fails, the code looks the name up in
            // the drawing's DocumentFiles, when that exists. A null result means the file was not
            // found.
            var path = RasterImageCache.ResolvePath(file, directory)
                ?? DocumentFiles.For(doc.FilePath)?.Find(file);
            // The unloaded flag only affects the status when a path was found, because NotFound is
            // checked first.
            var unloaded = doc.Settings.UnloadedImages.Contains(file);
            var info = path is null ? null : new FileInfo(path);
            // Takes the first non-null ortho app-data string from the images in the group. Any
            // later ones are ignored.
            var handle = group.Select(c => c.GetAppData(RasterImage.OrthoDataName))
                .FirstOrDefault(c => c is not null);
            string? system = null;
            if (handle is not null)
            {
                try
                {
                    // Reads the "file" property from the app-data JSON. Malformed JSON is caught
                    // and leaves the system value null.
                    system = System.Text.Json.Nodes.JsonNode.Parse(handle)?["file"]?.GetValue<string>();
                }
                catch (System.Text.Json.JsonException) { }
            }
            // For example, "scan.tif" gives "TIF". A name without an extension gives an empty
            // format.
            var format = Path.GetExtension(file).TrimStart('.').ToUpperInvariant();
            // Images that carry ortho data get a message made of the missing text, the format and
            // a suffix. Other images get the generic text followed by the format. Every image row
            // is marked as an image and counts all images in its group.
            rows.Add(new ExternalReference(
                Path.GetFileNameWithoutExtension(file),
                handle is not null
                    ? LocalizationService.Text("MainWindow", "External Reference Missing Message.Missing") + format
                      + LocalizationService.Text("MainWindow", "External Reference Missing Message.Suffix")
                    : LocalizationService.Text("MainWindow", "External Reference Missing Message.Generic") + format,
                path is null
                    ? NotFound
                    : unloaded
                    ? Unloaded
                    : Loaded,
                file,
                path,
                info?.Length,
                info?.LastWriteTime,
                group.Count(),
                true,
                system));
        }
        // Each xref block becomes one row that is not an image, so the panel's action buttons stay
        // disabled for it.
        foreach (var block in doc.Blocks.Where(c => c.IsXref))
        {
            // Counts only inserts placed directly in model space or a layout block. Inserts nested
            // inside other blocks are not counted.
            var inserts = new[] { doc.ModelSpace }.Concat(doc.Layouts.Select(c => c.Block))
                .SelectMany(c => c.Entities).OfType<Insert>().Count(c => c.Block == block);
            // Xref rows are always reported as Loaded and have no resolved path, size or date.
            rows.Add(new ExternalReference(
                block.Name, LocalizationService.Text("MainWindow", "External Reference Not Implemented Message.Xref"),
                Loaded, block.Name, null, null, null, inserts, false, null));
        }
        return rows;
    }

    /// <summary>Caminho relativo ao do desenho quando na mesma unidade; absoluto caso contrário.</summary>
    public static string Relative(Document doc, string full)
    {
        // Without a saved drawing there is nothing to be relative to, so the full path is returned
        // unchanged.
        if (doc.FilePath is not { Length: > 0 }) return full;
        var directory = Path.GetDirectoryName(Path.GetFullPath(doc.FilePath))!;
        // No relative path exists between different roots, such as two drives, so the absolute
        // path is kept.
        if (!string.Equals(Path.GetPathRoot(directory), Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase))
            return full;
        var relative = Path.GetRelativePath(directory, full);
        // If the relative path does not begin with the localized prefix, the localized directory
        // name is put in front of it. Otherwise it is returned as computed.
        return !relative.StartsWith(LocalizationService.Text("MainWindow", "External Reference Relative Directory.Prefix"), StringComparison.Ordinal) ? LocalizationService.Text("MainWindow", "External Reference Relative Directory.Name") + relative : relative;
    }
}

/// <summary>Gerencie Referências Xref. Painel de gerenciamento de xrefs.</summary>
public sealed class ExternalReferencesPanel : DockPanel
{
    /// <summary>
    /// Called on each Refresh. A null document produces an empty list.
    /// </summary>
    readonly Func<Document?> _document;
    readonly ListBox _list = new() { Name = LocalizationService.Text("MainWindow", "External Reference Panel.Name") };
    readonly TextBlock _detail = new() { Name = LocalizationService.Text("MainWindow", "External Reference Detail Name.Name"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 4) };
    readonly Button _reload = new() { Name = LocalizationService.Text("MainWindow", "External Reference Reload.Name"), Content = LocalizationService.Text("MainWindow", "External Reference Reload.Content") };
    readonly Button _unload = new() { Name = LocalizationService.Text("MainWindow", "External Reference Unload.Name"), Content = LocalizationService.Text("MainWindow", "External Reference Unload.Content") };
    readonly Button _detach = new() { Name = LocalizationService.Text("MainWindow", "External Reference Detach.Name"), Content = LocalizationService.Text("MainWindow", "External Reference Detach.Content") };
    readonly Button _browse = new() { Name = LocalizationService.Text("MainWindow", "External Reference Search.Name"), Content = LocalizationService.Text("MainWindow", "External Reference Search.Content") };
    readonly Button _pathType = new() { Name = LocalizationService.Text("MainWindow", "External Reference Path Path.Name"), Content = LocalizationService.Text("MainWindow", "External Reference Path Path.Content") };
    /// <summary>
    /// Receives the command string of the add-menu entry that was clicked.
    /// </summary>
    public Action<string>? Run { get; set; }
    public Action<ExternalReference>? Reload { get; set; }
    public Action<ExternalReference>? Unload { get; set; }
    public Action<ExternalReference>? Detach { get; set; }
    public Action<ExternalReference>? Browse { get; set; }
    public Action<ExternalReference>? TogglePathType { get; set; }
    /// <summary>
    /// Reads back the list set by Refresh. Before the first Refresh it is empty.
    /// </summary>
    public IReadOnlyList<ExternalReference> Rows => _list.ItemsSource as IReadOnlyList<ExternalReference>
                                                     ?? Array.Empty<ExternalReference>();
    public ExternalReference? Selected => _list.SelectedItem as ExternalReference;

    public ExternalReferencesPanel(Func<Document?> document)
    {
        _document = document;
        Name = LocalizationService.Text("MainWindow", "External Reference Names.Name");
        var add = new Button { Name = LocalizationService.Text("MainWindow", "External Reference Add.Name"), Content = LocalizationService.Text("MainWindow", "External Reference Add.Content") };
        var add_menu = new ContextMenu();
        (string Name, string Command, bool Enabled)[] commands =
            [(LocalizationService.Text("MainWindow", "External Reference Attach.Name"), LocalizationService.Text("MainWindow", "External Reference Attach.Content"), false), (LocalizationService.Text("MainWindow", "External Reference Attach.Name"), LocalizationService.Text("MainWindow", "External Reference Attach.Content"), true), (LocalizationService.Text("MainWindow", "External Reference Overlay.Name"), LocalizationService.Text("MainWindow", "External Reference Overlay.Content"), true), (LocalizationService.Text("MainWindow", "External Reference Attach.Name"), LocalizationService.Text("MainWindow", "External Reference Attach.Content"), false)];
        // Each tuple becomes one menu entry. Disabled entries get a tooltip, and their click
        // handler is never reached.
        foreach (var command in commands)
        {
            var item = new MenuItem { Header = command.Name, IsEnabled = command.Enabled };
            // The foreach variable is new on each pass, so each handler sends its own entry's
            // command.
            item.Click += (_, _) => Run?.Invoke(command.Command);
            if (!command.Enabled) ToolTip.SetTip(item, LocalizationService.Text("MainWindow", "External Reference Under Development.Pending"));
            add_menu.Items.Add(item);
        }
        add.Click += (_, _) => add_menu.Open(add);
        var manage = new Button { Name = LocalizationService.Text("MainWindow", "External References Manager.Name"), Content = LocalizationService.Text("MainWindow", "External References Manager.Content") };
        // The manage button reloads every image row. Unlike Act, it does not rebuild the list
        // afterwards.
        manage.Click += OnReload_Click;
        var navbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(6, 4) };
        navbar.Children.Add(add);
        navbar.Children.Add(manage);
        DockPanel.SetDock(navbar, Dock.Top);
        var actions = new WrapPanel { Margin = new Thickness(6, 2) };
        foreach (var button in (Button[])[_reload, _unload, _detach, _browse, _pathType])
        {
            button.Margin = new Thickness(0, 0, 4, 4);
            actions.Children.Add(button);
        }
        var pane = new DockPanel();
        DockPanel.SetDock(actions, Dock.Top);
        pane.Children.Add(actions);
        pane.Children.Add(_detail);
        DockPanel.SetDock(pane, Dock.Bottom);
        // Changing the selection updates which buttons are enabled and the detail text.
        _list.SelectionChanged += (_, _) => Refresh_buttons();
        _list.KeyDown += (_, e) =>
        {
            // Delete detaches only image rows, and marks the key as handled so it goes no further.
            if (e.Key == Key.Delete && Selected is { IsImage: true } reference)
            {
                e.Handled = true;
                Detach?.Invoke(reference);
            }
        };
        _reload.Click += (_, _) => Act(Reload);
        _unload.Click += (_, _) => Act(Unload);
        _detach.Click += (_, _) => Act(Detach);
        _browse.Click += (_, _) => Act(Browse);
        _pathType.Click += (_, _) => Act(TogglePathType);
        // DockPanel lays out children in the order they are added, so the list is added last and
        // fills the space left between the top bar and the bottom pane.
        Children.Add(navbar);
        Children.Add(pane);
        Children.Add(_list);
        Refresh_buttons();
    }

    /// <summary>Repinta a lista a partir do desenho.</summary>
    public void Refresh()
    {
        // The selected row's saved path is remembered so that selection survives the rebuild.
        var kept = Selected?.SavedPath;
        var rows = _document() is { } document ? ExternalReferences.List(document) : new List<ExternalReference>();
        _list.ItemsSource = rows;
        // Restores the row whose saved path matches, ignoring case. Otherwise it selects the first
        // row, or nothing if the list is empty.
        _list.SelectedItem = rows.FirstOrDefault(c => string.Equals(c.SavedPath, kept, StringComparison.OrdinalIgnoreCase)) ?? rows.FirstOrDefault();
        Refresh_buttons();
    }

    /// <summary>Selecciona a referencia cujo caminho salvo corresponde.</summary>
    public void Select(string savedPath)
    {
        // If no row matches, the selection is cleared.
        _list.SelectedItem = Rows.FirstOrDefault(c =>
            string.Equals(c.SavedPath, savedPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Does nothing unless an image row is selected. After the action, the list is rebuilt so
    /// status and paths reflect what the host changed.
    /// </summary>
    void Act(Action<ExternalReference>? action)
    {
        if (Selected is not { IsImage: true } reference) return;
        action?.Invoke(reference);
        Refresh();
    }

    void Refresh_buttons()
    {
        var reference = Selected;
        // A null selection or an xref row disables all five action buttons.
        var image = reference?.IsImage == true;
        foreach (var button in (Button[])[_reload, _unload, _detach, _browse, _pathType])
            button.IsEnabled = image;
        // An empty list shows the no-references label. A list with rows but no selection shows
        // blank details.
        if (reference is null) { _detail.Text = Rows.Count == 0 ? LocalizationService.Text("MainWindow", "External Reference No Label.Label") : string.Empty; return; }
        // An unloaded row gets the alternate label on the unload button, so the same button serves
        // both states.
        _unload.Content = reference.Status == ExternalReferences.Unloaded ? LocalizationService.Text("MainWindow", "External Reference Not Found.Missing") : LocalizationService.Text("MainWindow", "External Reference Unload.Content");
        // The label follows whether the saved path is fully qualified, matching the toggle the
        // button requests.
        _pathType.Content = Path.IsPathFullyQualified(reference.SavedPath) ? LocalizationService.Text("MainWindow", "External Reference Path Path.Content") : LocalizationService.Text("MainWindow", "External Reference Full Path Path.Content");
        var detail = new List<string> { LocalizationService.Text("MainWindow", "External Reference Detail Name.Label") + reference.Name,
            LocalizationService.Text("MainWindow", "External Reference Detail Status.Label") + reference.Status,
            LocalizationService.Text("MainWindow", "External Reference Detail Type Text.Text") + reference.Kind,
            LocalizationService.Text("MainWindow", "External Reference Inserts.Text") + reference.Count };
        // Size and date lines appear only when their text is non-empty, which happens only for
        // rows with a resolved file.
        if (reference.SizeText.Length > 0) detail.Add(LocalizationService.Text("MainWindow", "External Reference Size Text.Size") + reference.SizeText);
        if (reference.DateText.Length > 0) detail.Add(LocalizationService.Text("MainWindow", "External Reference Date Text.Date") + reference.DateText);
        detail.Add(LocalizationService.Text("MainWindow", "External Reference Detail Path.Label") + reference.SavedPath);
        // Shows the resolved path, or a localized placeholder when the file was not found.
        detail.Add(LocalizationService.Text("MainWindow", "External Reference Full Path.Text") + (reference.FoundAt ?? LocalizationService.Text("MainWindow", "External Reference Full Path.Missing")));
        if (reference.System is { Length: > 0 } system) detail.Add(LocalizationService.Text("MainWindow", "External Reference System Label.Label") + system);
        _detail.Text = string.Join(Environment.NewLine, detail);
    }

    void OnReload_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Recarrega todas as imagens da lista.
        foreach (var reference in Rows.Where(c => c.IsImage))
            Reload?.Invoke(reference);
    }
}

/// <summary>Informa a largura disponível antes de medir o conteúdo.</summary>
public sealed class FitHost : Decorator
{
    public Action<double>? Fit { get; set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An infinite width, as when measured inside an unbounded container, is not reported. The
        // child is still measured as usual.
        if (double.IsFinite(availableSize.Width)) Fit?.Invoke(availableSize.Width);
        return base.MeasureOverride(availableSize);
    }
}

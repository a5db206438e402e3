using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.App.ViewModels;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.IO;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.IO;
using JalteTia.Rendering;
using JalteTia.Rendering.Gpu;

namespace JalteTia.App;

public partial class MainWindow : Window, Commands.ICadHost
{
    /// <summary>
    /// Builds one dashboard card for a recent drawing: thumbnail on top, then name, saved date and
    /// pin button. The path is stored on the card's Tag and captured by every handler, so each card
    /// stays bound to the path it was built for.
    /// </summary>
    private Border BuildFileCard(string path)
    {
        // Pinned state is captured per-card at build time — the
        // RebuildFileCards rebuild-on-(un)pin path keeps this
        // fresh enough for the user.
        bool pinned = IsPinned(path);

        // The ToolTip carries the "Pin" / "Unpin" text; the
        // is-pinned class carries the state.
        var pinButton = new Button
        {
            Name = AutomationPelrimex.FileCardPin,
            Classes = { "secondary", "small" },
            Content = new JalteTia.App.Controls.Icon { Kind = JalteTia.App.Controls.IconKind.Pin },
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Top,
        };
        pinButton.Classes.Set("is-pinned", pinned);
        ToolTip.SetTip(pinButton, pinned ? L10n.Tr(Part173X.s_Unpin) : L10n.Tr(Part173X.m_Pin));
        pinButton.Click += (_, _) => { TogglePin(path); RefreshRecentFiles(); };

        bool isProject = JalteTia.IO.CadSaveFormat.IsProjectPath(path);

        // Thumbnail: the cached PNG, rendered first when it is missing.
        // Falls back to a placeholder when no PNG exists or the bitmap
        // can't be decoded.
        string pngPath = ThumbnailPath(path);
        // Rendering is attempted only when no PNG is on disk, so a stale thumbnail stays until
        // something else overwrites it. The second File.Exists check below covers a render that
        // wrote nothing, such as an empty drawing.
        if (!File.Exists(pngPath))
            RenderAndCachePngIfMissing(path, pngPath);
        Control thumb;
        if (File.Exists(pngPath))
        {
            try
            {
                // Bitmap reads the file right away, so a truncated or corrupt PNG fails here and
                // lands in the catch rather than at draw time.
                thumb = new Avalonia.Controls.Image
                {
                    Source = new Avalonia.Media.Imaging.Bitmap(pngPath),
                    Stretch = Avalonia.Media.Stretch.UniformToFill,
                };
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException)
            {
                thumb = BuildThumbnailPlaceholder(path);
            }
        }
        else
        {
            thumb = BuildThumbnailPlaceholder(path);
        }

        // Saved dates come from the file's modified timestamp — files
        // that don't exist get the no-date text instead.
        bool exists = File.Exists(path);
        // The date is formatted with a fixed culture, not the user's current culture, so every
        // card shows the same date layout on any machine.
        string saved = exists
            ? File.GetLastWriteTime(path).ToString(FileCardDateFormat, CultureInfo.GetCultureInfo(FileCardDateCulture))
            : FileCardNoDate;
        var nameText = new TextBlock
        {
            Text = Path.GetFileName(path),
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        var dateText = new TextBlock { Text = saved };
        dateText.Classes.Add(FileCardDateClass);
        dateText.Classes.Add(FileCardDateSecondaryClass);
        var metadata = new StackPanel { Spacing = 1 };
        metadata.Children.Add(nameText);
        metadata.Children.Add(dateText);

        // DockPanel pins the Pin button to the right edge of the
        // metadata row; the brand icon + filename + timestamp flow
        // left to right in the remaining space.
        var dock = new DockPanel { Margin = new Thickness(8, 6, 4, 8) };
        // The right-docked pin button is added before the other children. DockPanel takes the last
        // child as fill, so metadata must stay the final child to take the remaining width.
        DockPanel.SetDock(pinButton, Dock.Right);
        dock.Children.Add(pinButton);
        if (isProject)
        {
            var brandIcon = new JalteTia.App.Controls.BrandIcon
            {
                Name = AutomationPelrimex.FileCardBrandIcon,
                Kind = BrandIconKind.JalteTia,

                Width = 24,
                Height = 24,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(brandIcon, L10n.Tr(Part183.Tooltip_ProjectDrawing));
            DockPanel.SetDock(brandIcon, Dock.Left);
            dock.Children.Add(brandIcon);
        }
        dock.Children.Add(metadata);

        // Card border holding the thumbnail on top and name+date below.
        var container = new Border
        {
            Name = AutomationPelrimex.FileCard,
            Classes = { "card" },
            // Stash the path on the card Border so handlers can find it
            // via sender.Tag without walking the visual tree.
            Tag = path,
        };
        var stack = new StackPanel();
        var previewFrame = new Border { Classes = { "preview-frame" }, Child = thumb };
        stack.Children.Add(previewFrame);
        stack.Children.Add(dock);
        container.Child = stack;
        // A missing file still gets a card; is-missing lets styles mark it, and the context menu
        // is built knowing the file is gone.
        container.Classes.Set("is-missing", !exists);

        container.ContextMenu = CreateRecentFileMenu(path, pinned, exists);
        ToolTip.SetTip(container, path);
        container.PointerPressed += (_, e) => OnFileCardPointerPressed(container, path, e);
        return container;
    }

    // On-disk path for a card's cached thumbnail PNG. Keyed by a hash of
    // the normalised path, not the path itself, to keep filenames short
    // and ASCII.
    internal string ThumbnailPath(string path)
    {
        // Thumbnails sit beside the writable profile file. Without a directory for it, they fall
        // back under the application base directory.
        string baseDir = Path.GetDirectoryName(_settings.WritablePath) ?? AppContext.BaseDirectory;
        // Upper-casing the full path before hashing makes paths that differ only in case or
        // relative form share one cache file. Only the first 16 hex characters of the SHA-1 are
        // kept, which is 64 bits, so a filename looks like "3FA2…".png.
        string key = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))).Substring(0, 16);
        return Path.Combine(baseDir, "thumbnails", key + ".png");
    }

    // Renders the display list once and saves the bitmap as PNG at pngPath.
    internal static void RenderAndCacheThumbnail(DisplayList list, string pngPath)
    {
        // A null result means an empty drawing; no file and no directory are created then.
        byte[]? png = RenderThumbnailBytes(list, ThumbnailWidth, ThumbnailHeight);
        if (png == null) return;
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(pngPath)!);
        System.IO.File.WriteAllBytes(pngPath, png);
    }

    // Shared PNG-bytes pipeline, sized to the caller's dimensions.
    // Returns null when the drawing is empty.
    internal static byte[]? RenderThumbnailBytes(
        DisplayList list,
        int width,
        int height,
        RenderOptions? options = null,
        BoundingBox3d? region = null,
        double paddingFraction = 0.06)
    {
        BoundingBox3d extents = list.Extents;
        // This returns early on empty extents, but the zoom below may use a caller-supplied region
        // instead of these extents.
        if (extents.IsEmpty) return null;
        // Fit the drawing's extents into the frame with a thin margin
        // so strokes don't clip against the edge.
        var viewport = new Viewport();
        viewport.SetSize(width, height);
        // With the default padding of 0.06, roughly 6% margin is kept around the fitted box.
        viewport.ZoomToBox(region ?? list.Extents, paddingFraction);
        // Synchronous image loading makes raster images finish before the single render pass,
        // instead of arriving after the snapshot is taken.
        var cache = new RasterImageCache { Synchronous = true };
        try
        {
            using var renderer = new SceneRenderer { Images = cache };
            if (options != null) renderer.Options = options;
            using var surface = SkiaSharp.SKSurface.Create(
                new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
            // The canvas must be fully rendered before Snapshot. PNG quality 90 is passed,
            // although PNG encoding is lossless.
            renderer.Render(surface.Canvas, viewport, list, null, true);
            using var image = surface.Snapshot();
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
            return data.ToArray();
        }
        finally
        {
            cache.Dispose();
        }
    }

    // Render the drawing's display list into the thumbnail cache for path.
    // Failures are logged, not thrown.
    private void CacheThumbnail(DisplayList list, string path)
    {
        // No thumbnail is cached while the profile failed to load, because the cache directory
        // comes from that profile.
        if (list is null || path == null || _settings.LoadError != null) return;
        try { RenderAndCacheThumbnail(list, ThumbnailPath(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { AppLog.Warn(L10n.Tr(Part106X.ex_Could) + path + L10n.Tr(Part106X.s__colon) + ex.Message); }
    }

    public IReadOnlySet<string> StatusBarHidden => _statusBarHidden;

    public bool IsCleanScreen => _cleanScreenState is not null;

    // A non-zero value is clamped to ±limit; zero falls back.
    private static int ClampOrDefault(int value, int limit, int fallback)
    {
        // Example: value 7, limit 4 gives 4; value -9 gives -4; value 0 returns the fallback
        // unclamped.
        if (value != 0) return Math.Clamp(value, -limit, limit);
        return fallback;
    }

    // === Status-bar control show/hide ===
    // Reads the persisted hidden set (when interface layouts are
    // restored) and keeps only names that match a status-bar item.
    private void LoadStatusBarVisibility()
    {
        _statusBarHidden.Clear();
        // Store values win over the profile's copy. When layouts are not restored, the defaults
        // are used instead.
        var persisted = RestoreInterfaceLayout
            ? JalteTia.App.Docking.InterfaceLayoutStore.LoadStatusBarHidden() ?? _settings.StatusBarHidden
            : null;
        var hidden = persisted ?? DefaultStatusBarHidden.ToList();
        foreach (var s in hidden)
        {
            // Names that no longer match a status-bar item are dropped, so stale persisted entries
            // cannot hide anything.
            if (StatusBarItems.Any(i => i.Item1 == s))
                _statusBarHidden.Add(s);
        }
        ApplyStatusBarVisibility();
    }

    // Walks StatusBarItems and applies the visible flag to each
    // matching status-bar control.
    private void ApplyStatusBarVisibility()
    {
        foreach (var (control, _) in StatusBarItems)
        {
            var c = this.FindControl<Control>(control);
            if (c is null) continue;
            c.IsVisible = !_statusBarHidden.Contains(control);
        }
        // These footer readouts are driven by the hidden set directly rather than through the item
        // loop.
        GAn.IsVisible = !_statusBarHidden.Contains(AutomationPelrimex.StatusBarFooterCoords);
        GAP.IsVisible = !_statusBarHidden.Contains(AutomationPelrimex.StatusBarFooterUnits);
        GAQ.IsVisible = !_statusBarHidden.Contains(AutomationPelrimex.StatusBarFooterGrips);
        GAr.IsVisible = !_statusBarHidden.Contains(AutomationPelrimex.StatusBarFooterProgress);
    }

    // Shows or hides one status-bar item and persists the hidden set.
    public void SetStatusBarItemVisible(string control, bool visible)
    {
        // Unknown names are ignored, so the persisted set only ever holds real item names.
        if (!StatusBarItems.Any(i => i.Item1 == control)) return;
        if (visible) _statusBarHidden.Remove(control); else _statusBarHidden.Add(control);
        ApplyStatusBarVisibility();
        // The set is saved in StatusBarItems order, not HashSet order, so the stored list is
        // stable between saves.
        JalteTia.App.Docking.InterfaceLayoutStore.SaveStatusBarHidden(
            StatusBarItems.Select(i => i.Item1)
                .Where(_statusBarHidden.Contains).ToList());
    }

    // Status-bar context menu: a disabled heading, one checkable item
    // per status-bar control, and a trailing action item.
    internal ContextMenu BuildStatusBarContextMenu()
    {
        var sm = new ContextMenu { Name = AutomationPelrimex.StatusBarMenu };

        sm.Items.Add(new MenuItem
        {
            Header = L10n.Tr(Part106X.s_Audible_chimes),
            IsEnabled = false,
        });
        sm.Items.Add(new Separator());

        foreach (var (control, name) in StatusBarItems)
        {
            var item = new MenuItem
            {
                Name = AutomationPelrimex.StatusBarMenuPrefix + control,
                Header = name,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = !_statusBarHidden.Contains(control),
                // Keeps the menu open so several entries can be
                // toggled in one visit.
                StaysOpenOnClick = true,
            };
            // The handler reads IsChecked after the click has toggled it, so this is the new
            // state.
            item.Click += (_, _) => SetStatusBarItemVisible(control, item.IsChecked);
            sm.Items.Add(item);
        }

        sm.Items.Add(new Separator());
        sm.Items.Add(MenuCommand(L10n.Tr(Part179.StatusbarManageItems),
            ShowStatusBarItemsDialog, null, AutomationPelrimex.StatusBarManageConfigureItems));

        return sm;
    }

    private void OnStatusBarMenuClick(object? sender, RoutedEventArgs e) =>
        BuildStatusBarContextMenu().Open(Gae);

    // Re-reads the status-bar readouts and toggle states.
    private void RefreshStatusBarToggles()
    {
        if (GAx is null) return;
        // With no document, units fall back to 2. The 3.5 is a sample distance, used only to show
        // the current unit format.
        int units = _document?.Settings.LinearUnits ?? 2;
        GAx.Text = UnitFormat.Distance(3.5, units, _unitPrecision, 0, false);
        GAv.Text = AnnotationScaleLabel;
        GAU.IsChecked = _projection == 1;
        // These toggles treat a positive value as on; zero and negatives are off, matching
        // ToggleVariable's sign flip.
        GAu.IsChecked = _fangle > 0;
        GAw.IsChecked = _osmode > 0;
        GAY.IsChecked = _modeOrtho > 0;
        GAZ.IsChecked = GaW.ActiveRenderer.StartsWith(UiText.VideoGpu, StringComparison.Ordinal);
        GAz.IsChecked = IsCleanScreen;
    }

    // ---- System-variable plumbing for the status-bar toggles ----
    // Each variable reads / writes the same field the status-bar
    // toggle touches, so both surfaces stay in step.
    private void RegisterStatusBarVariables(Commands.SystemVariables variables)
    {
        variables.Register(SystemVariable.Integer(
            AppVariableNames.Projection, L10n.Tr(Part187X.m_ProjectionDescription),

            min: 0, max: 1,
            () => _projection,
            SetProjectionMode));
        variables.Register(SystemVariable.Integer(
            AppVariableNames.Fangle, L10n.Tr(Part187X.m_AngularSnapDescription),

            min: -4, max: 4,
            () => _fangle,
            SetFangle));
        variables.Register(SystemVariable.Integer(
            AppVariableNames.ModeNote, L10n.Tr(Part187X.m_AmodeDescription),

            min: -2, max: 2,
            () => _osmode,
            SetOsmode));
        variables.Register(SystemVariable.Integer(
            AppVariableNames.ModeOrtho, L10n.Tr(Part187X.m_OrthoDescription),

            min: -2, max: 2,
            () => _modeOrtho,
            SetModeOrtho));
        variables.Register(new SystemVariable(
            AppVariableNames.AnnotationScale, L10n.Tr(Part188X.m_ProjectScaleDescription),

            get: () => AnnotationScaleLabel,
            set: TrySetAnnotationScale));
    }

    // The document's annotation scale label; the fallback text when
    // there is no document or no scale.
    internal string AnnotationScaleLabel =>
        _document?.Settings.AnnotationScale ?? L10n.Tr(Part188X.s_Empty);

    // Set the project scale to the 1:N denominator and reconcile
    // every annotation to it. 0 and negatives are ignored.
    public void SetProjectScale(int denominator)
    {
        // Requires an open document and editor; without them, or for a non-positive denominator,
        // nothing changes or is reported.
        if (_document is not { } doc || _editor is not { } ed || denominator <= 0)
            return;
        ReportProjectScaleChange(ApplyProjectScale(doc, ed, denominator));
    }

    private static ProjectScaleChange ApplyProjectScale(
        Document doc, EditorSession ed, int denominator)
    {
        using Transaction tr = doc.StartTransaction(AppVariableNames.AnnotationScale);
        ProjectScaleChange result = GeoSheet.ApplyScale(ed, tr, denominator, true);
        tr.Commit();
        return result;
    }

    /// <summary>
    /// Report a completed scale change, refresh the status-bar readout
    /// and reload the open dialogs that show scale state.
    /// </summary>
    private void ReportProjectScaleChange(ProjectScaleChange result)
    {
        WriteLine(result.Summary);
        RefreshStatusBarToggles();
        _xrefDialog?.Reload();
        _fmSheetDialog?.Reload();
    }

    /// <summary>The dialog used to edit custom scales; null until
    /// wired.</summary>
    internal Func<CustomScalesWindow, Task<bool>>? CustomScalesDialog
    {
        get => _cadCustomScalesDialog;
        set => _cadCustomScalesDialog = value;
    }

    /// <summary>The stored custom scales: positive, deduplicated and
    /// in ascending order.</summary>
    internal IReadOnlyList<int> StoredCustomScales()
    {
        var keep = new List<int>();
        // Example: stored [50, 0, 20, 50, -5] gives [20, 50].
        foreach (int scale in _options.CustomScales.Where(n => n > 0)
            .Distinct().Order())
            keep.Add(scale);
        return [.. keep];
    }

    // Project scale menu: one radio item per standard or stored
    // custom scale (plus the current one), then a Custom... entry.
    internal ContextMenu BuildProjectScaleContextMenu()
    {
        var m = new ContextMenu { Name = AutomationPelrimex.StatusNoteMenu };

        int current = _document?.Settings.Project.ScaleDenominator ?? 0;
        // The current scale is appended so it still shows as checked even when it is neither
        // standard nor stored. Non-positive values, including 0 for no document, are filtered out.
        foreach (int n in ProjectScale.Standard.Concat(StoredCustomScales()).Append(current)
                                         .Where(n => n > 0).Distinct().Order())
        {
            // A per-iteration copy keeps each Click handler's denominator fixed.
            int denominator = n;
            var one = new MenuItem
            {
                Name = AutomationPelrimex.StatusNotePrefix + denominator.ToString(CultureInfo.InvariantCulture),
                Header = Part190T.ew + denominator.ToString(CultureInfo.InvariantCulture),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = denominator == current,
                IsEnabled = _document is not null,
            };
            one.Click += (_, _) => SetProjectScale(denominator);
            m.Items.Add(one);
        }

        m.Items.Add(new Separator());
        var custom = new MenuItem
        {
            Name = AutomationPelrimex.StatusNoteCustom,
            Header = L10n.Tr(Part106X.s_Custom___),
        };
        custom.Click += OnCustomScaleClick;
        m.Items.Add(custom);

        return m;
    }

    private void OnProjectScaleClick(object? sender, RoutedEventArgs e) =>
        BuildProjectScaleContextMenu().Open(GAV);

    // Flips an integer mode variable between its positive (on) and
    // negative (off) form and reports the new state.
    private void ToggleVariable(string name, int current, string onMessage, string offMessage)
    {
        if (Variables.TryGet(name, out SystemVariable variable))
        {
            // This keeps the magnitude and flips only the sign, so the chosen mode survives off
            // and on. Example: 3 becomes -3 and back to 3. Zero stays 0 and reports the on
            // message.
            variable.TrySet((current > 0 ? -Math.Abs(current) : Math.Abs(current))
                .ToString(CultureInfo.InvariantCulture));
            WriteLine(current > 0 ? offMessage : onMessage);
        }
    }

    private void OnProjectionClick(object? sender, RoutedEventArgs e)
    {
        // Projection toggles its field directly between 0 and 1, not through ToggleVariable.
        _projection = _projection == 1 ? 0 : 1;
        RefreshStatusBarToggles();
        WriteLine($"PROJMODE = {_projection}");
    }

    private void OnFangleClick(object? sender, RoutedEventArgs e) =>
        ToggleVariable(AppVariableNames.Fangle, _fangle, L10n.Tr(Part106X.s_ANGBASE_enabled_horizontal), L10n.Tr(Part106X.s_ANGBASE_disabled));

    private void OnOsmodeClick(object? sender, RoutedEventArgs e) =>
        ToggleVariable(AppVariableNames.ModeNote, _osmode, L10n.Tr(Part106X.parenN_ANG_enabled_horizontalConst), L10n.Tr(Part106X.parenN_ANG_disabled));

    private void OnModeOrthoClick(object? sender, RoutedEventArgs e) =>
        ToggleVariable(AppVariableNames.ModeOrtho, _modeOrtho, L10n.Tr(Part106X.s_ORTHO_enabled), L10n.Tr(Part106X.s_ORTHO_disabled));

    // ---- Quick Properties pane ----
    internal bool QuickPropertiesVisible => GBd.IsVisible;

    internal IReadOnlyList<PropertyRow> QuickPropertyRows =>
        GBF.ItemsSource as IReadOnlyList<PropertyRow> ?? Array.Empty<PropertyRow>();

    private void ShowQuickProperties(
        IReadOnlyList<Entity> entities,
        IReadOnlyList<string> rows,
        int selectedIndex)
    {
        IReadOnlyList<Entity> sel = GaW.Selection;
        // Hiding also clears the remembered selection, so the next show repositions the pane.
        if (_modeOrtho <= 0 || sel.Count == 0 || _processor.IsCommandActive
            || _document is null)
        {
            GBd.IsVisible = false;
            _quickEntities = null;
            _quickUserMoved = false;
            return;
        }
        // Comparing by element order means a reordered selection counts as new and moves the pane.
        bool sameSelection = _quickEntities is not null
            && _quickEntities.Length == sel.Count
            && _quickEntities.SequenceEqual(sel);
        // Once the user has closed or moved the pane for this selection, it is not reopened or
        // moved until the selection changes.
        if (sameSelection && _quickUserMoved) return;
        var fields = PropertyPalette.QuickFields(_document, entities, _editor)
            .Select(f => new PropertyRow(f)).ToList();
        PropertyRow.Attach(fields, CreatePropertyCommitter(entities, false));
        // The flag keeps the programmatic ItemsSource and SelectedIndex changes from firing the
        // list-value handler. The finally block clears it even when assignment throws.
        _suppressQuickListSync = true;
        try
        {
            GBe.ItemsSource = rows;
            GBe.SelectedIndex = selectedIndex;
        }
        finally { _suppressQuickListSync = false; }
        GBF.ItemsSource = fields;
        if (!sameSelection)
        {
            _quickEntities = sel.ToArray();
            _quickUserMoved = false;
            // Anchor above and right of the last click, flipping
            // whichever axis overflows.
            int height = QpFixedHeight + fields.Count * 23;
            double w = GBd.Width;
            var bounds = Gav.Bounds;
            double left = _lastClickPos.X + QpGap;
            double top = _lastClickPos.Y - QpGap - height;
            if (left + w > bounds.Width) left = _lastClickPos.X - QpGap - w;
            if (top < 0) top = _lastClickPos.Y + QpGap;
            // After flipping, the margin is clamped into the host bounds. If the pane is larger
            // than the host, it pins to 0.
            GBd.Margin = new Thickness(
                Math.Max(0, Math.Min(left, bounds.Width - w)),
                Math.Max(0, Math.Min(top, bounds.Height - height)),
                0, 0);
        }
        GBd.IsVisible = true;
    }

    private void OnQuickPropertiesCloseClick(object? sender, RoutedEventArgs e)
    {
        // Marking the pane as moved keeps it closed until the selection changes.
        _quickUserMoved = true;
        GBd.IsVisible = false;
        // Hand the keyboard back to the canvas.
        GaW.Focus();
    }

    private void OnQuickPropertiesListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressQuickListSync) return;
        _quickPropertiesListValue = GBe.SelectedItem as string;
        ApplyQuickPropertiesListValue();
    }
}

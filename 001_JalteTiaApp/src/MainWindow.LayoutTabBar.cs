/*
 * Manages the layout sheets of the drawing on screen. A new sheet is seeded with a page and,
 * optionally, a viewport framed on the drawing. Canvas zoom and pan are written back into the
 * document or into the viewport being viewed through. Screen clicks are routed into and out of
 * viewports, and the layout tab strip, menus and scale button are rebuilt from the document. Tab
 * edits (new, rename, delete, move, copy, import) each run through RunInDocument as one step.
 * Shared state is GaW.Layout (the frame on screen and its Active viewport), layoutTabSelection,
 * and the syncingFrame flag, which stops the canvas writing back while code restores its view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Rendering;
using Point = Avalonia.Point;

namespace JalteTia.App;

/// <summary>Main application window.</summary>
public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Give a freshly created layout a page and, when the options ask for one and the sheet
    /// has none yet, a viewport framed on the drawing, added as one undoable step.
    /// </summary>
    private void SeedLayout(Document model, Layout layout, DisplayList? model3d)
    {
        // A layout already recorded in _layoutVisits is left untouched, so seeding happens only
        // for one not yet visited.
        LayoutVisit carriedOver;
        if (_layoutVisits.TryGetValue(layout, out carriedOver))
        {
            return;
        }
        // The page is assigned directly rather than through a transaction, so the document is
        // flagged modified by hand.
        if (layout.Page.IsEmpty)
        {
            layout.Page = PageSetup.Default();
            model.MarkModified();
        }

        // Only a layout whose Handle is 0 gets the dialog; posting it lets the dialog open after
        // the current work finishes, and its task result is discarded.
        if (_options.LayoutPageSetupOnNew && layout.Handle == 0)
        {
            Dispatcher.UIThread.Post(() => _ = ShowPageSetupAsync(layout));
        }
        // No viewport is added when the option is off, a transaction is already open, the
        // assistant created this layout, or the sheet already holds a PaperViewport.
        if (!_options.LayoutCreateViewport ||
            model.ActiveTransaction is not null ||
            AssistantEngine.Session.IsCreatedLayout(layout) ||
            layout.Block.Entities.Any(entity => entity is PaperViewport))
        {
            return;
        }

        // The new viewport is centred on the printable area and sized to fill it.
        Rect2d printable = layout.Page.Printable;
        PaperViewport created = new(
            model.CurrentLayer,
            new Vector3d((printable.MinX + printable.MaxX) / 2, (printable.MinY + printable.MaxY) / 2, 0),
            printable.Width,
            printable.Height)
        {
            Id = layout.NextViewportId()
        };
        // A missing display list counts as an empty drawing.
        BoundingBox3d modelBounds = model3d?.Extents ?? BoundingBox3d.Empty;
        if (modelBounds.IsEmpty)
        {
            // With nothing to frame, the view covers the printable area itself, centred at half
            // its width and height.
            created.ViewHeight = printable.Height;
            created.ModelCenter = new Vector3d(printable.Width / 2, printable.Height / 2, 0);
        }
        else
        {
            // Both spans are floored at 1e-9 so a drawing that is a single point or a straight
            // line still gets a positive view height.
            double dx = Math.Max(modelBounds.Max.X - modelBounds.Min.X, 1e-9);
            double dy = Math.Max(modelBounds.Max.Y - modelBounds.Min.Y, 1e-9);
            // The greater of the two fits: a cover would clip a drawing elongated past the sheet.
            created.ViewHeight = Math.Max(dy, dx * printable.Height / printable.Width) * 1.02;
            created.ModelCenter = new Vector3d((modelBounds.Min.X + modelBounds.Max.X) / 2, (modelBounds.Min.Y + modelBounds.Max.Y) / 2, 0);
        }
        using Transaction t = model.StartTransaction(LayoutResources.LayoutCreateCommand);
        t.Add(created, layout.Block);
        t.Commit();
    }

    /// <summary>
    /// Keep the document in step with the canvas transform: in model space the home view,
    /// while viewing through a viewport that viewport's centre and height.
    /// </summary>
    private void SyncFrameFromCanvas()
    {
        // Runs on every canvas sync, before any of the early returns below.
        SyncZoomAll();
        // syncingFrame is set while code restores the view itself; writing back then would echo
        // the value straight back into the document.
        if (!syncingFrame && GaW.Layout is null && _document is { } model)
        {
            // Model space: whatever zoom or pan did to the home view is what opens next time.
            Viewport home = GaW.Viewport;
            model.Settings.GridSnap.ViewCenter = new Vector3d(home.CenterX, home.CenterY, 0);
            model.Settings.GridSnap.ViewHeight = home.Height / home.Scale;
        }
        // The rest applies only on a sheet that has an active viewport.
        if (syncingFrame || GaW.Layout is not { } layout || layout.Active is not { } active || _document is not { } target)
        {
            return;
        }
        // A display-locked viewport keeps its model view, so zooming moves the sheet's paper view
        // around it instead.
        if (active.DisplayLocked)
        {
            layout.PaperView = LayoutFrame.PaperFor(GaW.Viewport, active);
        }
        else
        {
            (Vector3d, double) before = (active.ViewCenter, active.ViewHeight);
            LayoutFrame.WriteBack(LayoutViewport(layout), GaW.Viewport, active);
            // The viewport is touched only when centre or height changed beyond a tolerance of
            // 1e-9 of the view height; with height 100 that is 1e-7, so rounding noise does not
            // mark the entity changed.
            if (Moved(before.Item1, active.ViewCenter, active.ViewHeight) ||
                Math.Abs(before.Item2 - active.ViewHeight) > active.ViewHeight * 1e-9)
            {
                target.TouchEntity(active);
            }
        }
        SyncPaneRect();
        SyncViewportScaleButton();
    }

    /// <summary>
    /// The tolerance scales with the view height, so the same test suits tiny and huge drawings.
    /// </summary>
    private static bool Moved(Vector3d a, Vector3d b, double height) =>
        Math.Abs(a.X - b.X) > height * 1e-9 || Math.Abs(a.Y - b.Y) > height * 1e-9;

    /// <summary>The screen bounds of the viewport being viewed through; none outside one.</summary>
    private void SyncPaneRect()
    {
        LayoutFrame? frame = GaW.Layout;
        // PaneRect is null on the model tab and on a sheet with no active viewport.
        GaW.PaneRect = frame?.Active is { } active ? LayoutFrame.ScreenRect(LayoutViewport(frame), active.Bounds) : null;
    }

    /// <summary>
    /// Route a screen point on a sheet: enter the topmost viewport under it, or go back
    /// to the sheet when it lies outside the viewport being viewed through.
    /// Returns whether the canvas changed.
    /// </summary>
    private bool TryRouteToViewport(Point point)
    {
        LayoutFrame? frame = GaW.Layout;
        if (frame is null)
        {
            return false;
        }
        // While a viewport is active the canvas shows model space, so the point is mapped through
        // the sheet's own viewport to get sheet coordinates.
        Viewport overview = frame.Active is null ? GaW.Viewport : LayoutViewport(frame);
        (double wx, double wy) = overview.ScreenToWorld(point.X, point.Y);
        // Topmost viewport under the point.
        PaperViewport? target = frame.Layout.Viewports.LastOrDefault(candidate => Inside(candidate.Bounds, wx, wy));
        if (frame.Active is null)
        {
            // On the bare sheet, a hit enters that viewport and a miss does nothing.
            return target is not null && EnterModelSpace(target);
        }
        // A click inside the viewport already active changes nothing.
        if (target == frame.Active)
        {
            return false;
        }
        // Outside every viewport goes back to the sheet; inside another viewport switches to it.
        return target is null ? EnterPaperSpace() : EnterModelSpace(target);
    }

    /// <summary>
    /// Edges count as inside.
    /// </summary>
    private static bool Inside(Rect2d box, double x, double y) =>
        x >= box.MinX && x <= box.MaxX && y >= box.MinY && y <= box.MaxY;

    /// <summary>
    /// Bring the layout's cached display list up to date with a document change, rebuilding it
    /// when the change cannot be applied in place, and leave a viewport that can no longer be active.
    /// </summary>
    private void OnDocumentChanging(DocumentChange change)
    {
        LayoutFrame? frame = GaW.Layout;
        Document? model = _document;
        if (frame is null || model is null)
        {
            return;
        }
        // Picks the cached list other than the one the canvas is showing now.
        DisplayList drawn = ReferenceEquals(GaW.DisplayList, frame.Model) ? frame.Paper : frame.Model;
        if (drawn is null)
        {
            return;
        }
        bool patched = true;
        // patched starts true and takes the result of the in-place update when the callback runs.
        GaW.UpdateLayoutList(drawn, list => patched = DisplayListBuilderFor().Update(list, change));
        if (!patched)
        {
            // When the change cannot be patched in, the whole list for the same space is rebuilt
            // and put back in the slot it came from, with null passed for the other slot.
            DisplayList model3d = DisplayListBuilderFor(false).Build(model, drawn.Space);
            bool toModel = ReferenceEquals(drawn, frame.Model);
            GaW.ReplaceLayoutList(toModel ? model3d : null, toModel ? null : model3d);
        }
        PaperViewport? current = frame.Active;
        // A change can leave the active viewport no longer activatable, for example after its
        // removal, and the canvas then leaves it.
        if (current is not null && !frame.Layout.CanActivate(current))
        {
            LeavePaperSpace(false);
        }
    }

    /// <summary>A drawing tab is leaving the screen: keep the sheet it is parked on.</summary>
    private void ParkLayout(DrawingTab tab)
    {
        // Null when the tab was on the model tab.
        tab.ParkedLayout = GaW.Layout?.Layout;
        if (tab.ParkedLayout is not null)
        {
            ShowLayout(null);
        }
    }

    /// <summary>A drawing tab is coming on screen: its sheet, its saved one the first time, or none.</summary>
    private void RestoreLayout(DrawingTab tab)
    {
        // The first time a tab comes on screen it opens the sheet named in the document; later it
        // returns to the sheet it was parked on.
        Layout? layout = tab.Restored
            ? tab.ParkedLayout
            : tab.Document.SavedLayoutName is { } name ? tab.Document.FindLayout(name) : null;
        tab.Restored = true;
        tab.ParkedLayout = null;
        // The Contains check covers a sheet deleted while the tab was off screen.
        if (layout is not null && tab.Document.Layouts.Contains(layout))
        {
            ShowLayout(layout);
            return;
        }
        // The tab's layout went while its drawing was parked: it reopens on the model tab.
        RefreshLayoutTabs();
        SyncTabState();
    }

    private void RefreshLayoutTabs()
    {
        if (LayoutTabStrip is null)
        {
            return;
        }
        // The strip is rebuilt from scratch: one toggle and one marker path per sheet, so it holds
        // two children per layout.
        LayoutTabStrip.Children.Clear();
        Layout? current = GaW.Layout?.Layout;
        modelTab.IsChecked = current is null;
        if (_document is not { } model)
        {
            return;
        }
        // Sheets the drawing no longer holds leave the selection.
        layoutTabSelection.RemoveAll(layout => !model.Layouts.Contains(layout));
        foreach (Layout layout in model.OrderedLayouts)
        {
            ToggleButton tab = new() { Classes = { LayoutResources.LayoutTabClass }, Content = layout.Name, IsChecked = layout == current, Tag = layout };
            // Each foreach iteration has its own layout variable, so each handler opens its own
            // sheet.
            tab.Click += (_, _) => ShowLayout(layout);
            WireLayoutTab(tab, layout);
            LayoutTabStrip.Children.Add(tab);
            LayoutTabStrip.Children.Add(new Avalonia.Controls.Shapes.Path { Classes = { LayoutResources.LayoutTabMarkerClass } });
        }
    }

    private void SyncTabState()
    {
        if (spaceButton is null)
        {
            return;
        }
        LayoutFrame? frame = GaW.Layout;
        // The button reads as paper only on a sheet with no active viewport; on the model tab and
        // inside a viewport it reads as model.
        spaceButton.Content = frame is not null && frame.Active is null ? LayoutResources.PaperTabName : LayoutResources.ModelTabName;
        SyncViewportScaleButton();
        SyncLayoutKnob();
    }

    /// <summary>The viewport being viewed through, or else the single selected viewport that is not the paper view.</summary>
    public PaperViewport? ViewportScaleTarget => FindViewportScaleTarget();

    private PaperViewport? FindViewportScaleTarget()
    {
        LayoutFrame? frame = GaW.Layout;
        if (frame is null)
        {
            return null;
        }
        // The viewport being viewed through wins over the selection.
        if (frame.Active is { } active)
        {
            return active;
        }
        // Exactly one selected entity is needed; a multi-selection or the sheet's paper view gives
        // no target.
        return GaW.Selection.Count == 1 && GaW.Selection.First() is PaperViewport selected && !selected.IsPaperView
            ? selected
            : null;
    }

    private void SyncViewportScaleButton()
    {
        if (viewportScaleButton is null)
        {
            return;
        }
        PaperViewport? viewport = FindViewportScaleTarget();
        viewportScaleButton.IsVisible = viewport is not null;
        if (viewport is null)
        {
            return;
        }
        string name = ViewportScales.NameOf(viewport.Scale);
        // A scale that matches no named standard is shown as a formatted ratio.
        string label = name == LayoutResources.CustomScaleName ? FormatScale(viewport.Scale) : name;
        Document? model = _document;
        // Only the drawing's main viewport gets a suffix, chosen by whether its display is locked.
        string suffix = model is not null && GeoSheet.MainViewport(model) == viewport
            ? viewport.DisplayLocked ? LayoutResources.LockedMainViewportSuffix : LayoutResources.UnlockedMainViewportSuffix
            : string.Empty;
        viewportScaleButton.Content = string.Concat(label, suffix);
    }

    private static string FormatScale(double scale)
    {
        // Written as a negated test so NaN also takes the reduction branch. Example: 0.02 shows
        // the prefix followed by 50, while 2 shows 2 followed by the suffix.
        if (!(scale >= 1))
        {
            return LayoutResources.ScaleRatioPrefix + (1 / scale).ToString(LayoutResources.ScaleNumberFormat, CultureInfo.InvariantCulture);
        }
        return scale.ToString(LayoutResources.ScaleNumberFormat, CultureInfo.InvariantCulture) + LayoutResources.ScaleRatioSuffix;
    }

    private void OnModelTabClick(object? sender, RoutedEventArgs e)
    {
        ShowLayout(null);
        GBO.Focus();
    }

    private void OnSpaceButtonClick(object? sender, RoutedEventArgs e)
    {
        // Cycles through the three states: model tab to the first sheet, sheet to its viewport,
        // viewport back to the sheet.
        LayoutFrame? frame = GaW.Layout;
        if (frame is null)
        {
            // With no sheets in the drawing the click does nothing but refocus.
            if (_document?.OrderedLayouts.FirstOrDefault() is { } first)
            {
                ShowLayout(first);
            }
        }
        else if (frame.Active is null)
        {
            EnterModelSpace(null);
        }
        else
        {
            EnterPaperSpace();
        }
        // Focus goes back to GBO so keyboard input continues there after the click.
        GBO.Focus();
    }

    private void OnLayoutMenuClick(object? sender, RoutedEventArgs e)
    {
        ContextMenu menu = new();
        MenuItem model = new()
        {
            Header = LayoutResources.ModelMenuHeader,
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = GaW.Layout is null
        };
        model.Click += OnModelTabClick;
        menu.Items.Add(model);
        foreach (Layout layout in _document?.OrderedLayouts ?? Array.Empty<Layout>())
        {
            MenuItem item = new()
            {
                Header = layout.Name,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = layout == GaW.Layout?.Layout
            };
            item.Click += (_, _) => ShowLayout(layout);
            menu.Items.Add(item);
        }
        // The entry for layout tabs is offered only when the tabs option is off.
        if (!_options.LayoutTabs)
        {
            menu.Items.Add(new Separator());
            MenuItem tabs = new() { Header = LayoutResources.LayoutTabsMenuHeader };
            tabs.Click += OnLayoutTabsMenuItemClick;
            menu.Items.Add(tabs);
        }
        menu.Open(sender as Control);
    }

    private void OnNewLayoutClick(object? sender, RoutedEventArgs e)
    {
        NewLayout();
        GBO.Focus();
    }

    private void OnViewportScaleClick(object? sender, RoutedEventArgs e)
    {
        PaperViewport? viewport = FindViewportScaleTarget();
        if (viewport is null)
        {
            return;
        }
        ContextMenu menu = new();
        // Stored custom denominators become factors, for example 75 becomes 1/75, and are kept
        // only when they match no standard name. Reductions come first, then enlargements, each
        // ascending.
        IOrderedEnumerable<(string, double)> scales = ViewportScales.Standard
            .Concat(StoredCustomScales()
                .Select(denominator => (FormatScale(1d / denominator), 1d / denominator))
                .Where(scale => ViewportScales.NameOf(scale.Item2) == LayoutResources.CustomScaleName))
            .OrderBy(scale => scale.Item2 > 1)
            .ThenBy(scale => scale.Item2);
        bool matched = false;
        foreach ((string name, double factor) in scales)
        {
            // A scale counts as current within a relative tolerance of 1e-6.
            bool current = Math.Abs(factor - viewport.Scale) <= factor * 1e-6;
            matched |= current;
            MenuItem item = new()
            {
                Header = name,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = current
            };
            item.Click += (_, _) => SetViewportScale(viewport, factor);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        MenuItem custom = new()
        {
            Header = LayoutResources.CustomScaleMenuHeader,
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = !matched
        };
        custom.Click += (_, _) => PromptViewportScale(viewport);
        menu.Items.Add(custom);
        menu.Open(viewportScaleButton);
    }

    /// <summary>Give a viewport a new scale as one undoable step, and keep the canvas on it while viewing through it.</summary>
    public void SetViewportScale(PaperViewport viewport, double factor)
    {
        // Zero or negative factors are ignored.
        if (_document is not { } model || GaW.Layout is not { } frame || factor <= 0)
        {
            return;
        }
        using (Transaction t = model.StartTransaction(LayoutResources.ViewportScaleCommand))
        {
            // The viewport is recorded before it is changed so undo can restore its old scale.
            t.Modify(viewport, frame.Layout.Block);
            viewport.Scale = factor;
            t.Commit();
        }
        // When the viewport is no longer among the sheet's entities after the commit, the canvas
        // leaves it if it was active and the panels reload.
        if (!frame.Layout.Block.Entities.Contains(viewport))
        {
            if (viewport == frame.Active)
            {
                EnterPaperSpace();
            }
            _geoPanel?.Reload();
            RefreshPropertiesPanel();
        }
        else if (viewport == frame.Active)
        {
            (double, double, double) view = LayoutFrame.Derive(LayoutViewport(frame), viewport).Snapshot();
            // The flag keeps any canvas sync set off by Restore from writing back; finally clears
            // it even if Restore throws.
            syncingFrame = true;
            try
            {
                GaW.Viewport.Restore(view);
            }
            finally
            {
                syncingFrame = false;
            }
        }
        GaW.InvalidateScene();
        SyncViewportScaleButton();
    }

    /// <summary>
    /// Returns the live list itself, so it reflects later selection changes.
    /// </summary>
    public IReadOnlyList<Layout> TabSelection => layoutTabSelection;

    /// <summary>The sheets a tab action applies to: the whole selection when the tab is in it, else the tab alone.</summary>
    private List<Layout> TabActionTargets(Layout layout)
    {
        if (!layoutTabSelection.Contains(layout))
        {
            return [layout];
        }
        // Targets come back in sheet order, not in the order they were selected.
        return (_document?.OrderedLayouts.Where(layoutTabSelection.Contains) ?? Array.Empty<Layout>()).ToList();
    }

    private void OnLayoutsChanged(object? sender, EventArgs arguments)
    {
        // Events from a drawing other than the one on screen are ignored.
        if (sender != _document || _document is not { } model)
        {
            return;
        }
        // When the sheet on screen was removed, the canvas is taken off it before the tabs are
        // rebuilt.
        if (GaW.Layout is { } frame && !model.Layouts.Contains(frame.Layout))
        {
            ApplyActiveLayout(null!, false, false);
        }
        RefreshLayoutTabs();
        if (GaW.Layout is not null)
        {
            GaW.InvalidateScene();
        }
    }

    /// <summary>Add a blank sheet as one undoable step.</summary>
    public Layout? NewLayout()
    {
        // Stays null unless the action passed to RunInDocument ran.
        Layout? result = null;
        RunInDocument(target =>
        {
            string newName = LayoutResources.NewLayoutName;
            // Uses the base name if it is free (ignoring case); otherwise tries base2, base3 and
            // so on. With base and base2 taken the sheet gets base3.
            for (int number = 2; target.Layouts.Any(layout => layout.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)); number++)
            {
                newName = $"{LayoutResources.NewLayoutName}{number}";
            }
            // Relies on RunInDocument having a transaction open, since ActiveTransaction is used
            // without a check.
            result = LayoutEdits.Create(target.ActiveTransaction!, target, newName);
        });
        return result;
    }

    /// <summary>
    /// Validate, then apply a tab-strip rename. A rejected name comes back for the
    /// strip to explain; an accepted one is reported with the old name.
    /// </summary>
    public string? RenameLayout(Layout layout, string name)
    {
        // With no drawing open, null is returned although nothing was renamed.
        if (_document is not { } model)
        {
            return null;
        }
        string issue = LayoutEdits.ValidateName(model, name, layout);
        if (issue is not null)
        {
            WriteLine(issue);
            return issue;
        }
        string oldName = layout.Name;
        // The rename is logged only when the step ran and the name actually changed.
        if (RunInDocument(_ => layout.Name = name) && oldName != layout.Name)
        {
            WriteLine($"LAYOUT \"{oldName}\" -> \"{layout.Name}\"");
        }
        return null;
    }

    public void DeleteLayout(Layout layout) => DeleteLayouts([layout]);

    /// <summary>One undoable removal of every named sheet.</summary>
    public void DeleteLayouts(IReadOnlyList<Layout> layouts)
    {
        // All removals share one RunInDocument call, so they undo together; selection is cleared
        // and names logged only when it reports success.
        if (RunInDocument(target =>
        {
            foreach (Layout layout in layouts)
            {
                LayoutEdits.Delete(target.ActiveTransaction!, target, layout);
            }
        }))
        {
            layoutTabSelection.Clear();
            foreach (Layout layout in layouts)
            {
                WriteLine($"LAYOUT \"{layout.Name}\" DELETED");
            }
        }
    }

    /// <summary>Move the named sheets before one anchor, or (copy) clone each as a new sheet.
    /// Returns the sheets that ended up where asked, clones included.</summary>
    public IReadOnlyList<Layout> MoveOrCopyLayouts(IReadOnlyList<Layout> layouts, Layout before, bool copy)
    {
        List<Layout> placed = [];
        RunInDocument(target =>
        {
            // Cleared at the start so the list holds only what this run of the action placed.
            placed.Clear();
            if (copy)
            {
                foreach (Layout layout in layouts)
                {
                    // Name the clone before inserting it.
                    string cloneName;
                    // Clone names start at "(2)": with "Sheet (2)" taken, the clone becomes "Sheet
                    // (3)".
                    int n = 1;
                    do { cloneName = $"{layout.Name} ({++n})"; }
                    while (target.Layouts.Any(existing => existing.Name.Equals(cloneName, StringComparison.OrdinalIgnoreCase)));
                    Layout clone = LayoutEdits.Create(target.ActiveTransaction!, target, cloneName, layout);
                    // A clone goes before the anchor, or right after its source when the anchor is
                    // null or missing.
                    int index = before is null ? -1 : target.OrderedLayouts.ToList().IndexOf(before);
                    LayoutEdits.Move(target.ActiveTransaction!, target, clone, index >= 0 ? index : target.OrderedLayouts.ToList().IndexOf(layout) + 1);
                    placed.Add(clone);
                }
            }
            else
            {
                // The anchor's index is taken with the moved sheet left out; a null anchor moves
                // the sheet to the end via int.MaxValue.
                foreach (Layout layout in layouts)               { LayoutEdits.Move(target.ActiveTransaction!, target, layout, before is null ? int.MaxValue : target.OrderedLayouts.Where(l => l != layout).ToList().IndexOf(before));   placed.Add(layout); }
            }
        });
        if (copy)
        {
            // Sources pair with clones by position; Zip stops at the shorter list.
            foreach ((Layout source, Layout clone) in layouts.Zip(placed))
            {
                WriteLine($"LAYOUT \"{source.Name}\" COPIED TO \"{clone.Name}\"");
            }
        }
        return placed;
    }

    /// <summary>Bring named source sheets into this drawing as one undoable step, and return the ones that landed.</summary>
    public IReadOnlyList<Layout> ImportLayouts(Document source, IEnumerable<string> names)
    {
        // Names not found in the source drawing are dropped.
        List<Layout> wanted = names.Select(source.FindLayout).OfType<Layout>().ToList();
        List<Layout> imported = [];
        if (wanted.Count > 0)
        {
            RunInDocument(target =>
            {
                imported.Clear();
                foreach (Layout layout in wanted)
                {
                    // A source name that is valid here is kept; otherwise a copy name is made from
                    // it.
                    imported.Add(LayoutEdits.Create(target.ActiveTransaction!, target, LayoutEdits.ValidateName(target, layout.Name) is null ? layout.Name : LayoutEdits.CopyName(target, layout.Name), layout));
                }
            });
        }
        return imported;
    }

    public void SelectAllLayoutTabs()
    {
        layoutTabSelection.Clear();
        // Selection becomes every sheet in document order.
        layoutTabSelection.AddRange(_document?.OrderedLayouts ?? Array.Empty<Layout>());
        RefreshLayoutTabs();
    }

    /// <summary>Ctrl/Cmd+click toggles a layout tab in the multi-selection.</summary>
    private void ToggleLayoutTabSelection(Layout layout)
    {
        // Remove returns false when the sheet was not selected, so the same call adds it.
        if (!layoutTabSelection.Remove(layout))
        {
            layoutTabSelection.Add(layout);
        }
        RefreshLayoutTabs();
    }
}

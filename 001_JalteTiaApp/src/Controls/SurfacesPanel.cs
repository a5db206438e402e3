/*
 * Builds an Avalonia dock panel that shows each terrain surface of the current document as a tree
 * of its parts: style, point tables, associated file or raster, breaklines, boundaries and hand
 * edits. Below the surfaces comes a branch of the point tables that hold points. Every tree item
 * carries a SurfaceNode or PointGroupNode tag. MenuOf turns a SurfaceNode's kind into context-menu
 * entries whose term lists go to the Act callback, while point-table entries go to RunSequence and
 * the display menu goes to Run. Refresh rebuilds the whole tree from the document delegate and
 * reselects the earlier node by surface name, kind and value, and each selection change rewrites
 * the readout and enables or disables the header buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Model;
using JalteTia.Core.Terrain;

namespace JalteTia.App.Controls;

/// <summary>
/// Lists the drawing's terrain surfaces as a tree of their parts, with a row of tools above it
/// and a readout for the selected surface underneath.
/// </summary>
public sealed class SurfacesPanel : DockPanel
{
    /// <summary>
    /// Called afresh on every refresh, menu build and readout, so the panel reflects whatever
    /// document the delegate returns at that moment; a null result leaves every list empty.
    /// </summary>
    private readonly Func<Document?> _document;
    private readonly TreeView _tree;
    private readonly TextBlock _readout;
    /// <summary>
    /// Holds the Edit, Rebuild and Help buttons in that order; the header takes them by index 0 to
    /// 2, and UpdateReadout enables or disables all of them together.
    /// </summary>
    private readonly List<Button> _buttons = [];
    /// <summary>
    /// Replaced as a whole by Refresh; Rows hands it out read-only.
    /// </summary>
    private List<SurfaceRow> _rows = [];
    private List<PointGroupInfo> _groups = [];

    public SurfacesPanel(Func<Document?> document)
    {
        Name = "SurfacesPanel";
        _document = document;
        _tree = new TreeView { Name = "SurfacesList" };
        _readout = new TextBlock
        {
            Name = "SurfaceReadout",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(6, 4)
        };
        // The display button opens a menu of terrain commands; the other buttons act on the selected surface.
        var view = new Button { Name = "HouseView", Content = "Display ▾" };
        var contextMenu = new ContextMenu();
        // Each entry's kind is captured per iteration and passed to Run on click.
        foreach (var (title, kind) in (ReadOnlySpan<(string Title, string Kind)>)
                 [("Triangles", RoutePanel.KindTriangles), ("Contours", RoutePanel.KindContours),
                  ("Triangles and contours", RoutePanel.KindBoth), ("Nothing", RoutePanel.KindNothing)])
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => Run?.Invoke(kind);
            contextMenu.Items.Add(item);
        }
        // The menu opens against the button on a normal click, not only on right-click.
        view.Click += (_, _) => contextMenu.Open(view);

        // Each tuple is the control name, the caption and the single term sent to Act.
        foreach (var (name, label, kind) in (ReadOnlySpan<(string, string, string)>)
                 [("HouseEdit", "Edit…", "edit"),
                  ("HouseRebuild", "Rebuild", "rebuild"),
                  ("HouseHelp", "Explain the cut and fill", "help")])
        {
            var button = new Button { Name = name, Content = label };
            button.Click += (_, _) =>
            {
                // A click does nothing unless a surface node is selected, for example when the
                // point-table branch is highlighted.
                var row = Selected;
                if (row is not null)
                    Act?.Invoke(row, new[] { kind });
            };
            _buttons.Add(button);
        }

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(6, 4),
            Children =
            {
                view,
                _buttons[0], _buttons[1], _buttons[2]
            }
        };
        // The header docks on top and the readout at the bottom, and the tree is added last so the
        // DockPanel gives it the space that remains.
        DockPanel.SetDock(header, Dock.Top);
        // The cap keeps long statistics from crowding out the tree, and turning off horizontal
        // scrolling makes the text wrap to the panel's width.
        var readout = new ScrollViewer
        {
            MaxHeight = 190,
            Content = _readout,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        DockPanel.SetDock(readout, Dock.Bottom);
        _tree.SelectionChanged += (_, _) => UpdateReadout();
        // A double click on a surface edits it; Enter shows its statistics.
        _tree.DoubleTapped += (_, _) =>
        {
            var node = SelectedNode;
            // Only a surface's top node edits on a double click; the nodes for its parts ignore
            // it.
            if (node is not null && node.Kind == "definition")
                Act?.Invoke(node.Row, new[] { "edit" });
        };
        _tree.KeyDown += (_, e) =>
        {
            // Enter is marked handled only when a surface is selected, so every other key, and
            // Enter with no selection, passes on to the tree.
            if (e.Key != Key.Enter)
                return;
            var row = Selected;
            if (row is null)
                return;
            e.Handled = true;
            Act?.Invoke(row, new[] { "statistics" });
        };
        Children.Add(header);
        Children.Add(readout);
        Children.Add(_tree);
        // Before the first Refresh there are no rows, so this shows the empty-drawing message and
        // disables the buttons.
        UpdateReadout();
    }

    /// <summary>The culture counts in the tree are written in</summary>
    private static readonly CultureInfo NumberCulture = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>Runs a terrain command by name</summary>
    public Action<string>? Run { get; set; }

    /// <summary>Edits or views one surface, handing in the terms it names</summary>
    public Action<SurfaceRow, IReadOnlyList<string>>? Act { get; set; }

    /// <summary>Every bound surface this drawing holds</summary>
    public IReadOnlyList<SurfaceRow> Rows => _rows;

    /// <summary>The highlighted place in the tree</summary>
    public SurfaceNode? SelectedNode => (_tree.SelectedItem as TreeViewItem)?.Tag as SurfaceNode;

    /// <summary>The picked surface, or none</summary>
    public SurfaceRow? Selected => SelectedNode?.Row;

    /// <summary>Every place in the tree that runs a command, in the order one reads down the panel</summary>
    public IReadOnlyList<SurfaceNode> Nodes =>
        new List<SurfaceNode>(Descendants(_tree.Items).Select(b => b.Tag).OfType<SurfaceNode>());

    /// <summary>The commands offered for one place in the tree</summary>
    public IReadOnlyList<(string Title, IReadOnlyList<string> Terms, bool? Checked)> MenuOf(SurfaceNode node)
    {
        var surface = node.Row.Surface;
        var definition = surface.Definition;
        // Entries tied to points, triangles, LandXML and breaklines are offered only for TIN
        // surfaces, and grids skip them.
        var model = definition.Kind == TerrainKind.Tin;
        var rows = new List<(string, IReadOnlyList<string>, bool?)>();
        switch (node.Kind)
        {
            case "definition":
                rows.Add(("Properties…", new[] { "edit" }, null));
                rows.Add(("Delete…", new[] { "delete" }, null));
                if (model && definition.Points is not null)
                    rows.Add(("Its points…", new[] { "points" }, null));
                if (model)
                    rows.Add(("LandXML file…", new[] { "landxml" }, null));
                rows.Add(("Rebuild", new[] { "rebuild" }, null));
                rows.Add(("Rebuild on its own", new[] { "set", "auto-rebuild", "toggle" }, definition.AutoRebuild));
                if (model)
                {
                    rows.Add(("Points", new[] { "set", "points", "toggle" }, definition.Style.ShowPoints));
                    rows.Add(("Triangles", new[] { "set", "triangles", "toggle" }, definition.Style.ShowTriangles));
                }
                rows.Add(("Associate", new[] { "associate" }, null));
                rows.Add(("Statistics", new[] { "statistics" }, null));
                rows.Add(("Explain the cut and fill", new[] { "help" }, null));
                rows.Add(("Export…", new[] { "export" }, null));
                rows.Add(("Move on screen", new[] { "move" }, null));
                break;
            case "dtm-style":
                rows.Add(("Points…", new[] { "points" }, null));
                rows.Add(("Rebuild", new[] { "rebuild" }, null));
                rows.Add(("Rebuild on its own", new[] { "set", "auto-rebuild", "toggle" }, definition.AutoRebuild));
                break;
            case "groups":
                if (definition.Points is not null)
                    rows.Add(("Options…", new[] { "points" }, null));
                break;
            case "group":
                {
                    var group = node.Value;
                    // The placeholder row that PointGroupsOf adds for a surface with no named
                    // groups has an empty value, so it gets no menu.
                    if (group is not { Length: > 0 })
                        break;
                    // The default points group is addressed as all, and any other table by its own
                    // name. The command flips the table's current state: a hidden table Survey
                    // gives frgroup, Survey, show and is drawn unchecked.
                    var showing = string.Equals(group, TerrainBreaklines.GroupPoints, StringComparison.OrdinalIgnoreCase);
                    var hidden = _document() is { } drawing && PointGroups.Find(drawing, group)?.Hidden is true;
                    rows.Add(("Show this table", new[] { "frgroup", showing ? "all" : group, hidden ? "show" : "hide" }, hidden is false));
                    // Taking a table out is offered only while the surface lists more than one.
                    if (definition.Points is { Groups: { Count: > 1 } })
                        rows.Add(("Take it out of the surface…", new[] { "frsurface", "remove", group }, null));
                    break;
                }
            case "associated-file":
                if (!model)
                    break;
                rows.Add(("Options…", new[] { "landxml" }, null));
                break;
            case "breakline-folder":
                if (!model)
                    break;
                rows.Add(("Options…", new[] { "breaklines", "options" }, null));
                // Remove all appears only when at least one breakline is not marked Deleted.
                if (definition.Breaklines.Any(b => b.Kind != "Deleted"))
                    rows.Add(("Remove all", new[] { "breaklines", "remove", "all" }, null));
                break;
            case "line-break-item":
                {
                    var name = node.Value;
                    if (name is { Length: > 0 })
                        rows.Add(("Remove", new[] { "breaklines", "remove", name }, null));
                    break;
                }
            case "deleted-breakline":
                if (!model)
                    break;
                rows.Add(("Restore…", new[] { "restore-breaklines" }, null));
                if (definition.Breaklines.Any(b => b.Kind == "Deleted"))
                    rows.Add(("Remove all", new[] { "breaklines", "remove", "deleted" }, null));
                break;
            case "clip-list":
                rows.Add(("Add an outer boundary…", new[] { "boundaries", "add-outer" }, null));
                rows.Add(("Add a hide boundary…", new[] { "boundaries", "add-hide" }, null));
                if (model)
                {
                    rows.Add(("Hide the boundaries", new[] { "boundaries", "hide" }, null));
                    rows.Add(("Show the boundaries", new[] { "boundaries", "show" }, null));
                }
                // Existing boundaries take precedence. Only when there are none and the raster's
                // clip list has six or more entries is Drop the corners offered.
                if (definition.Boundaries.Count > 0)
                    rows.Add(("Remove them all…", new[] { "boundaries", "remove", "all" }, null));
                else if (definition.Raster?.Clip is { Count: >= 6 })
                    rows.Add(("Drop the corners", new[] { "boundaries", "remove" }, null));
                break;
            case "limits":
                {
                    var name = node.Value;
                    if (name is not { Length: > 0 })
                        break;
                    // The index is found by name without regard to case and is -1 when no boundary
                    // matches.
                    var index = definition.Boundaries.ToList().FindIndex(
                        b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
                    rows.Add(("Remove", new[] { "boundaries", "remove", name }, null));
                    // For the second of three boundaries (index 1), Move up sends 1 and Move down
                    // sends 3. The first gets no Move up, the last no Move down, and a name not
                    // found gets only Remove.
                    if (index > 0)
                        rows.Add(("Move up", new[] { "boundaries", "move", name, index.ToString(CultureInfo.InvariantCulture) }, null));
                    if (index >= 0 && index < definition.Boundaries.Count - 1)
                        rows.Add(("Move down", new[] { "boundaries", "move", name, (index + 2).ToString(CultureInfo.InvariantCulture) }, null));
                    break;
                }
            case "editing":
                if (definition.Edits.Count > 0)
                    rows.Add(("Clear the edits", new[] { "frsurface", "clear-edits" }, null));
                break;
        }

        return rows;
    }

    /// <summary>Reloads everything in it and keeps whatever one was highlighted when it started</summary>
    public void Refresh()
    {
        // Captured before the items are cleared, because clearing drops the selection.
        var kept = SelectedNode;
        // Each surface becomes a row labelled Grid or TIN with an up-to-date status.
        _rows = _document() is { } document
            ? [.. TerrainSurfaces.All(document).Select(b => new SurfaceRow(b, b.Definition.Kind == TerrainKind.Grid ? "Grid" : "TIN", b.Definition.OutOfDate ? "out of date" : "up to date"))]
            : [];
        _tree.Items.Clear();
        TreeViewItem? again = null;
        foreach (var row in _rows)
        {
            var item = ItemFor(row);
            _tree.Items.Add(item);
            // The match is by surface name, ignoring case, then inside that surface's subtree by
            // the same kind and value. If that part no longer exists, the surface's top item is
            // used. When names repeat, the last match wins.
            if (kept is not null && string.Equals(row.Name, kept.Row.Name, StringComparison.OrdinalIgnoreCase))
                again = Descendants(new[] { item }).FirstOrDefault(candidate =>
                    candidate.Tag is SurfaceNode node && node.Kind == kept.Kind && node.Value == kept.Value) ?? item;
        }

        // Point tables that hold points are listed after the surfaces.
        _groups = _document() is { } drawing
            ? [.. PointGroups.All(drawing).Where(g => g.Points > 0)]
            : [];
        if (_groups.Count > 0)
        {
            // The branch's tag has no group, which marks it as the container rather than one
            // table.
            var loose = new TreeViewItem
            {
                Name = "PointGroups",
                Header = Pair(Icon.Point, "Point tables"),
                IsExpanded = true,
                Tag = new PointGroupNode(null)
            };
            foreach (var group in _groups)
                loose.Items.Add(IdFor(group));
            _tree.Items.Add(loose);
        }

        // With nothing kept, the first top-level item is chosen, and nothing when the tree is
        // empty. If that item is the point-table branch, Selected stays null and the buttons stay
        // disabled.
        _tree.SelectedItem = again
            ?? _tree.Items.OfType<TreeViewItem>().FirstOrDefault();
        UpdateReadout();
    }

    /// <summary>The point tables listed under the surfaces</summary>
    public IReadOnlyList<PointGroupInfo> PointGroupRows => _groups;

    /// <summary>Runs a command given as its terms</summary>
    public Action<IReadOnlyList<string>>? RunSequence { get; set; }

    /// <summary>The command that hides or shows a point table</summary>
    public static IReadOnlyList<string> ToggleCommand(PointGroupInfo group, bool show) =>
        new[] { "frgroup", group.IsAll ? "all" : group.Name, show ? "show" : "hide" };

    /// <summary>One table the drawing holds, with a check box that shows or hides it and its commands</summary>
    private TreeViewItem IdFor(PointGroupInfo group)
    {
        // The check box starts ticked when the table is visible and is not re-synced later; the
        // next Refresh rebuilds it.
        var shown = new CheckBox
        {
            Name = "GroupShown",
            IsChecked = !group.Hidden,
            Content = PointGroups.Label(group),
            Tag = group,
            Padding = new Thickness(4, 0)
        };
        ToolTip.SetTip(shown, "Hide or show this table");
        // Avalonia toggles the box before raising Click, so IsChecked is already the wanted state:
        // ticked sends show, unticked sends hide.
        shown.Click += (_, _) => RunSequence?.Invoke(ToggleCommand(group, shown.IsChecked ?? false));
        var item = new TreeViewItem
        {
            Header = shown,
            Tag = new PointGroupNode(group)
        };
        var menu = new ContextMenu();
        foreach (var (title, terms) in GroupMenu(group))
        {
            var row = new MenuItem { Header = title };
            row.Click += (_, _) => RunSequence?.Invoke(terms);
            menu.Items.Add(row);
        }

        item.ContextMenu = menu;
        return item;
    }

    /// <summary>The commands offered for one point table, in the order they read</summary>
    public static IReadOnlyList<(string Title, IReadOnlyList<string> Terms)> GroupMenu(PointGroupInfo group)
    {
        // The group that covers every point is addressed as all, while the options that name one
        // parcel plan take the table's own name.
        var all = group.IsAll;
        var name = all ? "all" : group.Name;
        var rows = new List<(string, IReadOnlyList<string>)>
        {
            (group.Hidden ? "Put it back" : "Hide it", ToggleCommand(group, group.Hidden)),
            ("Walk to it", new[] { "zoomroute", name })
        };
        if (!all)
            rows.Add(("Leave its parcel plan out…", new[] { "frroute", "points-last", group.Name }));
        // Packing and the label options appear only for tables that are not already compact.
        if (!group.Compact)
            rows.Add(("Pack its joints in close…", new[] { "frcompact", "points-compact", name }));
        // The all group gets points-front with no name. A named table gets points-presets only
        // when it is not compact.
        if (all)
            rows.Add(("Put the parcel plan back on top…", new[] { "frroute", "points-front" }));
        else if (!group.Compact)
            rows.Add(("Connect the joints up again…", new[] { "frroute", "points-presets", group.Name }));

        if (!group.Compact)
        {
            rows.Add(("Show the measured height…", new[] { "frlabels", name, "elevation" }));
            rows.Add(("Show its joint number…", new[] { "frlabels", name, "point", "only" }));
            rows.Add(("Show the point and its height…", new[] { "frlabels", name, "both", "only" }));
            rows.Add(("Say nothing at the joints…", new[] { "frlabels", name, "none", "only" }));
            rows.Add(("Place them in a list here…", new[] { "frlabels", name, "list" }));
        }

        return rows;
    }

    /// <summary>Highlights a surface by its name</summary>
    public void Select(string name) =>
        _tree.SelectedItem = _tree.Items.OfType<TreeViewItem>().FirstOrDefault(item =>
            item.Tag is SurfaceNode node && string.Equals(node.Row.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Highlights a piece of one by its kind and value, opening the branches above it</summary>
    public bool Select(string name, string kind, string? value = null)
    {
        // A null value matches any value of that kind, so the first such node of the named surface
        // is taken in reading order.
        var item = Descendants(_tree.Items).FirstOrDefault(node =>
            node.Tag is SurfaceNode place && place.Kind == kind
                && (value is null || place.Value == value)
                && string.Equals(place.Row.Name, name, StringComparison.OrdinalIgnoreCase));
        // Returns false and leaves the current selection untouched when nothing matches.
        if (item is null)
            return false;

        // Each ancestor item is expanded so the chosen node is visible; the loop ends at the
        // TreeView, which is not a TreeViewItem.
        for (var parent = item.Parent as TreeViewItem; parent is not null; parent = parent.Parent as TreeViewItem)
            parent.IsExpanded = true;
        _tree.SelectedItem = item;
        return true;
    }

    /// <summary>
    /// Walks depth first, parent before children, lazily, and reaches items inside collapsed
    /// branches too.
    /// </summary>
    private static IEnumerable<TreeViewItem> Descendants(System.Collections.IEnumerable items)
    {
        foreach (var item in items.OfType<TreeViewItem>())
        {
            yield return item;
            foreach (var child in Descendants(item.Items))
                yield return child;
        }
    }

    /// <summary>
    /// A 16-pixel icon and its caption, centred in one row, form the header of every tree item.
    /// </summary>
    private static Control Pair(string kind, string text) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Icon { Kind = kind, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
            }
        };

    private static string IconFor(SurfaceRow row)
    {
        // An out-of-date surface shows the warning icon whatever its kind, and any kind other than
        // Grid gets the triangulation icon.
        if (row.Surface.Definition.OutOfDate)
            return "warning";
        if (row.Kind != "Grid")
            return Icon.Triangulation;
        return Icon.Grid;
    }

    /// <summary>
    /// Boundary kinds other than the three named ones fall back to the outer-boundary icon.
    /// </summary>
    private static string IconFor(TerrainBoundary boundary) =>
        boundary.Kind switch
        {
            "Outer" => "boundary-outer",
            "Hide" => "boundary-hide",
            "Show" => "boundary-show",
            _ => "boundary-outer"
        };

    /// <summary>A node of the tree with the commands that belong to it on its context menu</summary>
    private TreeViewItem ItemFor(SurfaceNode node, string name, string detail, bool open = false)
    {
        var item = new TreeViewItem { Header = Pair(name, detail), Tag = node, IsExpanded = open };
        // The menu and its check marks are read once, when the item is built, and Refresh rebuilds
        // them. Nodes with no commands get no context menu at all.
        var commands = MenuOf(node);
        if (commands.Count > 0)
        {
            var menu = new ContextMenu();
            foreach (var (title, terms, check) in commands)
            {
                var row = new MenuItem { Header = title };
                if (check is not null)
                {
                    row.ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox;
                    row.IsChecked = check.Value;
                }

                // Every entry hands its owning surface and its own term list to Act.
                row.Click += (_, _) => Act?.Invoke(node.Row, terms);
                menu.Items.Add(row);
            }

            item.ContextMenu = menu;
        }

        return item;
    }

    private TreeViewItem ItemFor(SurfaceRow row)
    {
        var definition = row.Surface.Definition;
        var model = new SurfaceNode(row, "definition", null);
        var name = IconFor(row);
        // Example header: a TIN named Ground that is out of date reads Ground (TIN · needs
        // updating).
        var item = ItemFor(model, name, $"{row.Name}{" ("}{row.Kind}{(definition.OutOfDate ? " · needs updating" : string.Empty)}{")"}", open: true);
        // The style node is the parent of every other part, so the surface node has this single
        // child.
        var place = ItemFor(new SurfaceNode(row, "dtm-style", null), Icon.Display, "The view, the style and the heights", open: true);
        item.Items.Add(place);
        if (definition.Kind == TerrainKind.Tin)
        {
            var layers = PointGroupsOf(definition);
            var table = ItemFor(new SurfaceNode(row, "groups", null), Icon.Point, $"{"Which points it is made of ("}{layers.Count}{")"}", open: true);
            foreach (var (group, label) in layers)
                table.Items.Add(ItemFor(new SurfaceNode(row, "group", group), "point-group", label));
            place.Items.Add(table);

            // Association is read from the insert's LandXmlLink app data. A link with no known
            // file reads Associated, file unknown.
            var link = row.Surface.Insert.GetAppData("LandXmlLink");
            var associated = link is { Length: > 0 };
            place.Items.Add(ItemFor(new SurfaceNode(row, "associated-file", null),
                Icon.Dtm, !associated
                    ? "Associated: none"
                    : definition.LandXmlFile is { } file ? "Associated (" + file + ")" : "Associated, file unknown"));
        }
        else
        {
            // Grid surfaces show the background branch instead, with one child naming the raster
            // file when there is one.
            var website = ItemFor(new SurfaceNode(row, "imagery", null), Icon.Web, "Website background", open: true);
            var picture = definition.Raster;
            if (picture is not null)
                website.Items.Add(ItemFor(new SurfaceNode(row, "raster", picture.Path), "image", Path.GetFileName(picture.Path)));
            place.Items.Add(website);
        }

        if (definition.Kind == TerrainKind.Tin)
        {
            // Breaklines marked Deleted are left out of the folder and counted on their own. With
            // five breaklines, two of them Deleted, the folder reads (3) and the next node reads
            // Taken off by hand (2).
            var breaklines = definition.Breaklines.Where(b => b.Kind != "Deleted").ToList();
            var fold = ItemFor(new SurfaceNode(row, "breakline-folder", null), Icon.Breakline, $"{"Breaklines it is made of ("}{breaklines.Count}{")"}", open: true);
            foreach (var breakline in breaklines)
                fold.Items.Add(ItemFor(new SurfaceNode(row, "line-break-item", breakline.Name), "line", TerrainBreaklines.Label(breakline)));
            place.Items.Add(fold);
            var removed = definition.Breaklines.Count - breaklines.Count;
            place.Items.Add(ItemFor(new SurfaceNode(row, "deleted-breakline", null),
                Icon.Move, "Taken off by hand (" + removed.ToString("N0", NumberCulture) + ")"));
        }

        // The caption counts the boundaries when there are any. Otherwise it notes a clip to the
        // raster's corners when the clip list has six or more entries, or else shows the general
        // hint.
        var boundaries = ItemFor(new SurfaceNode(row, "clip-list", null), Icon.Boundary,
            definition.Boundaries.Count > 0
                ? $"{"Boundaries ("}{definition.Boundaries.Count}{")"}"
                : definition.Raster is { Clip.Count: >= 6 } ? "Clipped to the raster's corners" : "Where to read the surface from, and where to cut it",
            open: true);
        foreach (var boundary in definition.Boundaries)
            boundaries.Items.Add(ItemFor(new SurfaceNode(row, "limits", boundary.Name), IconFor(boundary), TerrainBreaklines.Label(boundary)));
        place.Items.Add(boundaries);
        // The edits node starts collapsed, unlike the other branches.
        place.Items.Add(ItemFor(new SurfaceNode(row, "editing", null), "edit", $"{"Adjustments by hand ("}{definition.Edits.Count}{")"}", open: false));
        return item;
    }

    /// <summary>Which point tables make up this surface, and the label to show for each</summary>
    private List<(string Group, string Label)> PointGroupsOf(TerrainDefinition definition)
    {
        var rows = new List<(string Group, string Label)>();
        var points = definition.Points;
        // A surface without a points definition lists no tables.
        if (points is null)
            return rows;

        var drawing = _document();
        foreach (var group in points.Groups)
        {
            // A table the drawing cannot find is shown under its raw name.
            var info = drawing is null ? null : PointGroups.Find(drawing, group);
            rows.Add((group, info is null ? group : PointGroups.Label(info)));
        }

        // With no named tables, one row with an empty group name describes the selection rule
        // instead. Handles come first, then codes, then layers: codes A with B excluded reads
        // codes A, not B.
        if (points.Groups.Count == 0)
        {
            var rule = points.Handles.Count > 0
                ? points.Handles.Count.ToString("N0", NumberCulture) + " points by where they are from"
                : points.Codes.Count > 0 || points.ExcludeCodes.Count > 0
                    ? "codes " + string.Join(", ", points.Codes.Concat(points.ExcludeCodes.Select(c => "not " + c)))
                    : points.Layers.Count > 0 ? "on " + string.Join(", ", points.Layers)
                    : "what a surface draws, held out";
            rows.Add((string.Empty, rule));
        }

        return rows;
    }

    private void UpdateReadout()
    {
        var row = Selected;
        // The header buttons follow the selection, enabled only while a surface node is picked.
        foreach (var button in _buttons)
            button.IsEnabled = row is not null;
        if (row is null || _document() is not { } document)
        {
            // The empty-drawing message appears only when there are no surfaces at all; a drawing
            // with surfaces but nothing picked shows a blank readout.
            _readout.Text = Rows.Count == 0
                ? "No terrain model in this drawing."
                : string.Empty;
            return;
        }

        var definition = row.Surface.Definition;
        var lines = new List<string>
        {
            definition.Name + " (" + row.Kind + ")"
        };
        if (definition.Description.Length > 0)
            lines.Add(definition.Description);
        // The statistics are built from the surface together with the model that TerrainSurfaces
        // finds for its insert in this document.
        lines.Add(TerrainForms.StatisticsText(row.Surface, TerrainSurfaces.Model(document, row.Surface.Insert)));
        // The contour interval is formatted to two decimals, followed by how many lines lie
        // between heavier ones and whether smoothing is on.
        lines.Add($"{"Drawn every "}{TerrainPick.FormatNumber(definition.Style.Interval, 2)}{" m, with a heavier line every "}{definition.Style.MajorEvery}{" lines"}{(definition.Style.Smooth ? ", smoothed." : ".")}");
        lines.Add("Heights: " + (definition.AutoRebuild ? "they follow the points again on their own." : "they stay as they are made until one asks for them again."));
        _readout.Text = string.Join(Environment.NewLine, lines);
    }
}

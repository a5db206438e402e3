/*
 * Renders a table preview of parsed point-file rows, with a line-number column, one header button
 * per data column, a final remark column, and a summary label docked below. Show rebuilds the
 * whole grid from the given rows and column roles and stores the valid and rejected counts in
 * public properties. Clicking a header opens a role menu, and picking a role runs ChooseRole.
 * ChooseRole computes a new role list and raises ColumnsChanged without touching Columns or the
 * grid, so a listener must call Show again to display the change.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia;
using JalteTia.Geo.Points;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalteTia.App.Controls;

public sealed class PointFilePreview : DockPanel
{
    public const int MaxRows = 60;

    private readonly Grid grid = new() { Name = "UM-PointPreview" };
    private readonly TextBlock countLabel = new() { Name = "UM-PointPreview-Count", Classes = { "Muted" }, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Header buttons in column order. Each Show clears and refills this list, and HeaderLabels
    /// reads it.
    /// </summary>
    private readonly List<Button> headerButtons = new();

    /// <summary>
    /// Roles offered at the top level of every header menu. Every other role from PointFields.All
    /// goes into the submenu.
    /// </summary>
    private static readonly PointField[] MainFields =
    [
        PointField.Name, PointField.North, PointField.East, PointField.Elevation, PointField.Description, PointField.Ignore
    ];

    public PointFilePreview()
    {
        Name = "UM-PointPreview-Panel";
        DockPanel.SetDock(countLabel, Dock.Bottom);
        Children.Add(countLabel);
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            Child = new ScrollViewer { Name = "UM-PointPreview-Scroll", HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = grid }
        };
        // Binding to resource observables lets the brushes follow later resource changes instead
        // of being read once.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("SurfaceBorder"));
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SurfaceCard"));
        Children.Add(border);
    }

    public event Action<IReadOnlyList<PointField>>? ColumnsChanged;

    public IReadOnlyList<PointField> Columns { get; private set; } = Array.Empty<PointField>();

    /// <summary>
    /// Strips the "  ▾" suffix that Show appends to each header, so a header "X  ▾" reads back as
    /// "X".
    /// </summary>
    public IReadOnlyList<string> HeaderLabels
        => headerButtons.Select(static b => ((b.Content as string) ?? string.Empty).Replace("  ▾", string.Empty, StringComparison.Ordinal)).ToList();

    public int ValidRows { get; private set; }

    public int ErrorRows { get; private set; }

    public IReadOnlyList<string> Errors { get; private set; } = Array.Empty<string>();

    public string CountText => countLabel.Text ?? string.Empty;

    /// <summary>
    /// Roles outside the main set fall back to PointFields.Label.
    /// </summary>
    public static string RoleLabel(PointField field) => field switch
    {
        PointField.Name => "Nomer",
        PointField.North => "oruy",
        PointField.East => "Zye",
        PointField.Elevation => "Vbrn",
        PointField.Description => "Codo",
        PointField.Ignore => "jrresiw bfd",
        _ => PointFields.Label(field)
    };

    public void Show(IReadOnlyList<PreviewRow> rows, IReadOnlyList<PointField> columns, (int Total, int Skipped)? total = null, string? note = null)
    {
        Columns = columns;
        grid.Children.Clear();
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        headerButtons.Clear();

        // The data column count is the larger of the role count and the widest Data, Discarded or
        // Invalid row. Comment and header rows never widen the grid. With 3 roles and a 5-cell
        // data row this gives 5. DefaultIfEmpty(0) keeps Max from throwing when no row has those
        // kinds.
        var columnCount = Math.Max(columns.Count, rows.Count == 0 ? 0 : rows.Where(static r => r.Kind is PreviewRowKind.Data or PreviewRowKind.Discarded or PreviewRowKind.Invalid).Select(static r => r.Cells.Count).DefaultIfEmpty(0).Max());

        // Column 0 holds line numbers and columns 1 to columnCount hold data. The star column at
        // columnCount + 1 holds remarks and takes the leftover width.
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        for (var c = 0; c < columnCount; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { MinWidth = 64 });
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 80 });

        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var corner = new TextBlock { Text = "#" };
        corner.Classes.Add("NhsKicker");
        corner.Margin = new Thickness(6, 3);
        corner.VerticalAlignment = VerticalAlignment.Center;
        Place(corner, 0, 0);

        for (var c = 0; c < columnCount; c++)
        {
            // A per-iteration copy, because a for loop shares c across iterations and every click
            // handler would otherwise see its final value.
            var column = c;
            // Columns past the end of the role list are treated as Ignore.
            var role = c < columns.Count ? columns[c] : PointField.Ignore;
            var head = new Button { Name = "UM-PointPreview-Head-" + c.ToString(CultureInfo.InvariantCulture), Content = RoleLabel(role) + "  ▾", Padding = new Thickness(6, 1), Margin = new Thickness(1, 1), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, FontWeight = role == PointField.Ignore ? FontWeight.Normal : FontWeight.SemiBold };
            ToolTip.SetTip(head, "Column " + (c + 1).ToString(CultureInfo.InvariantCulture) + ": " + PointFields.Label(role) + " — click for pick");
            // The menu is rebuilt on every click, so its checked item always matches the current
            // Columns.
            head.Click += (_, _) => BuildRoleMenu(column).Open(head);
            headerButtons.Add(head);
            Place(head, 0, c + 1);
        }

        var valid = 0;
        var errors = new List<string>();
        var shown = 0;

        foreach (var info in rows)
        {
            if (info.Kind == PreviewRowKind.Blank)
                continue;
            // Blank rows take no grid row, so the grid row index is the count of shown rows, with
            // row 0 kept for the headers.
            shown++;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var rejected = info.Kind == PreviewRowKind.Invalid;
            var muted = info.Kind is PreviewRowKind.Discarded
                || info.Kind is PreviewRowKind.Comment
                || info.Kind is PreviewRowKind.Header;
            // Only Data rows count as points; discarded, header and comment rows are shown but not
            // counted.
            valid += info.Kind == PreviewRowKind.Data ? 1 : 0;
            Place(Cell(info.Line.ToString(CultureInfo.InvariantCulture), rejected, true), shown, 0);
            if (info.Kind is PreviewRowKind.Comment)
            {
                // A comment row shows only its first cell, spanning all data columns.
                var comment = Cell(info.Cells.Count > 0 ? info.Cells[0] : string.Empty, false, true);
                Grid.SetColumnSpan(comment, columnCount);
                Place(comment, shown, 1);
            }
            else
            {
                // Cells past columnCount are dropped, and shorter rows leave their remaining cells
                // empty.
                for (var c = 0; c < System.Math.Min(columnCount, info.Cells.Count); c++)
                {
                    var value = info.Cells[c];
                    // Cells in columns with no role or the Ignore role are muted, as are whole
                    // discarded, comment and header rows.
                    var skipped = c >= columns.Count || columns[c] == PointField.Ignore;
                    Place(Cell(value, rejected, muted || skipped), shown, c + 1);
                }
            }
            var remark = info.Kind switch
            {
                PreviewRowKind.Invalid => info.Error ?? "can not read",
                PreviewRowKind.Discarded => "Discarded line",
                PreviewRowKind.Comment => "Comment line",
                PreviewRowKind.Header => "Header line",
                _ => string.Empty
            };
            if (remark.Length > 0)
            {
                // Rejected remarks get the danger colour, and other remarks are muted.
                var remarkBlock = Cell(remark, rejected, !rejected);
                remarkBlock.Name = rejected ? "UM-PointPreview-Row-Error" : null;
                Place(remarkBlock, shown, columnCount + 1);
            }
            // A null Error still adds an entry, ending in ": ", while the grid remark for that row
            // shows "can not read".
            if (rejected)
                errors.Add("Line " + info.Line + ": " + info.Error);
        }

        ValidRows = valid;
        ErrorRows = errors.Count;
        Errors = errors;
        // The counts use Czech number formatting, so N0 groups thousands with Czech separators.
        var culture = CultureInfo.GetCultureInfo("cs");
        var countPart = errors.Count == 0
            ? string.Create(culture, $"{valid:N0} {(valid == 1 ? "point" : "points")}, {shown:N0} rows")
            : string.Create(culture, $"{valid:N0} {(valid == 1 ? "point" : "points")} · {errors.Count:N0} rejected · {shown:N0} rows");
        // This part appears only when the caller passes the tuple. For example, (120, 3) gives
        // "File: 120 lines in the file · 3 skipped · ".
        var totalPart = total is { } t ? string.Create(culture, $"File: {t.Total:N0} {(t.Total == 1 ? "line" : "lines")} in the file · {t.Skipped:N0} {(t.Skipped == 1 ? "skipped" : "skipped")} · ") : string.Empty;
        countLabel.Text = totalPart + countPart + "." + (note is { Length: > 0 } ? " · " + note : string.Empty);
    }

    /// <summary>
    /// The row and column attached properties are set before the control is added to the grid.
    /// </summary>
    private void Place(Control c, int row, int col)
    {
        Grid.SetRow(c, row);
        Grid.SetColumn(c, col);
        grid.Children.Add(c);
    }

    private TextBlock Cell(string text, bool rejected, bool muted)
    {
        var t = new TextBlock { Text = text, Margin = new Thickness(6, 1), VerticalAlignment = VerticalAlignment.Center };
        // Rejected styling wins over muted when both flags are set.
        if (rejected)
            t.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("DangerWarmAccent"));
        else if (muted)
            t.Classes.Add("Muted");
        return t;
    }

    private ContextMenu BuildRoleMenu(int column)
    {
        var menu = new ContextMenu { Name = "UM-PointPreview-Menu" };
        // Columns beyond the role list count as Ignore, matching Show.
        var role = column < Columns.Count ? Columns[column] : PointField.Ignore;
        foreach (var field in MainFields)
            menu.Items.Add(BuildRoleItem(field, role, column));
        menu.Items.Add(new Separator());
        var more = new MenuItem { Header = "Accept another column as" };
        foreach (var entry in PointFields.All.Where(static f => !MainFields.Contains(f.Item1)))
            more.Items.Add(BuildRoleItem(entry.Item1, role, column));
        menu.Items.Add(more);
        return menu;
    }

    private MenuItem BuildRoleItem(PointField field, PointField role, int column)
    {
        // Radio toggles with IsChecked mark the column's current role in the menu.
        var item = new MenuItem
        {
            Header = field == PointField.Ignore ? "Skip" : PointFields.Label(field),
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = field == role
        };
        item.Click += (_, _) => ChooseRole(column, field);
        return item;
    }

    /// <summary>
    /// Works on a copy of Columns and reports the result through ColumnsChanged. For example, with
    /// [Name, North, East], ChooseRole(2, North) swaps the roles and yields [Name, East, North].
    /// ChooseRole(2, Ignore) yields [Name, North, Ignore], which the trim shortens to [Name,
    /// North].
    /// </summary>
    public void ChooseRole(int column, PointField role)
    {
        var columns = Columns.ToList();
        // Pads the list with Ignore so an index past its end can be assigned.
        while (columns.Count <= column)
            columns.Add(PointField.Ignore);
        var previous = columns[column];
        // Picking the role a column already has raises no event.
        if (previous == role)
            return;
        if (role != PointField.Ignore)
        {
            // A role other than Ignore is taken from the column that held it, and that column
            // receives this column's previous role.
            var other = columns.IndexOf(role);
            if (other >= 0)
                columns[other] = previous;
        }
        columns[column] = role;
        // Trailing Ignore entries are trimmed, since Show treats missing roles as Ignore anyway.
        while (columns.Count > 0 && columns[^1] == PointField.Ignore)
            columns.RemoveAt(columns.Count - 1);
        ColumnsChanged?.Invoke(columns);
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Floating spreadsheet of every surveyed point in the drawing — AutoCAD's
/// Point Table. The table is a view over the live point blocks, so editing a
/// cell patches the block through a session change.
/// </summary>
/// <remarks>
/// The renderer virtualises the view, so a large job stays smooth. Column
/// headers sort the rows; double-click (or F2) edits a cell; Enter commits,
/// Escape cancels; a rejected edit reports why in the footer rather than
/// silently discarding what the user typed.
/// </remarks>
public sealed class PointTableWindow : UmbrellaWindow
{
    /// <summary>Fixed row height. The grid line up relies on every row agreeing.</summary>
    public const double RowHeight = 20;

    /// <summary>The culture the footer counts are formatted under.</summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-US");

    /// <summary>Column widths, wider where the text is.</summary>
    private static readonly double[] Widths = { 110, 110, 120, 80, 190, 130 };

    private readonly Func<Document?> _document;
    private readonly Func<EditorSession?> _session;
    private readonly Action<Entity>? _zoom;
    private readonly ListBox _list;
    private readonly TextBox _filter;
    private readonly ComboBox _group;
    private readonly TextBlock _footer;
    private readonly Grid _headers;
    /// <summary>
    /// Maps a table row index to its on-screen grid. Only rows that are currently built appear
    /// here, so BeginEdit returns null for rows that are scrolled out of view.
    /// </summary>
    private readonly Dictionary<int, Grid> _rows = new();
    private PointTable? _pointTable;
    private int[] _view = Array.Empty<int>();
    private bool _loading;
    /// <summary>
    /// At most one cell is edited at a time. The value holds the row, the column and the editor box
    /// that replaced the cell's text.
    /// </summary>
    private (int Row, PointTableColumn Column, TextBox Box)? _editing;

    /// <summary>Creates the window over an empty drawing with no session.</summary>
    public PointTableWindow()
        : this(() => new Document(), () => null, null) { }

    /// <summary>Creates the window over the current drawing and session.</summary>
    /// <param name="document">The drawing being viewed; read at every reload.</param>
    /// <param name="session">The active session, used to apply cell edits.</param>
    /// <param name="zoom">How to select and zoom to a point block on its graphics.</param>
    public PointTableWindow(Func<Document?> document, Func<EditorSession?> session, Action<Entity>? zoom)
    {
        _document = document;
        _session = session;
        _zoom = zoom;

        Name = "pointtable";
        Title = "Point Table";
        Width = 800;
        Height = 520;
        MinWidth = 520;
        MinHeight = 260;
        CanResize = true;
        AllowMaximize = true;
        HelpSection = "elevation";

        _list = new ListBox
        {
            Name = "table",
            Background = Brushes.Transparent,
            SelectionMode = SelectionMode.Single
        };
        _list.Classes.Add("key");

        _filter = new TextBox
        {
            Name = "filter",
            Watermark = "Filter points"
        };
        _filter.Classes.Add("key");

        _group = new ComboBox
        {
            Name = "group",
            Width = 190
        };
        _group.Classes.Add("key");

        _footer = new TextBlock
        {
            Name = "summary",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 3),
            TextWrapping = TextWrapping.Wrap
        };
        _footer.Classes.Add("hint");

        _headers = new Grid
        {
            Name = "headers",
            Height = RowHeight
        };

        _filter.PropertyChanged += OnFilterPropertyChanged;
        _group.SelectionChanged += OnGroupChanged;
        _list.ItemTemplate = new FuncDataTemplate<PointTableRow>(BuildTemplate);
        _list.SelectionChanged += OnRowSelected;
        _list.KeyDown += OnListKeyDown;

        var copy = new Button
        {
            Name = "copy",
            Content = Strings.Copy,
            MinWidth = 80,
            Margin = new Thickness(4, 0, 0, 0)
        };
        ToolTip.SetTip(copy, Strings.PointTableCopyHint);
        copy.Click += OnCopyClick;

        var controls = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(6, 6, 6, 4)
        };
        _group.Margin = new Thickness(4, 0, 0, 0);
        Grid.SetColumn(_group, 1);
        Grid.SetColumn(copy, 2);
        controls.Children.Add(_filter);
        controls.Children.Add(_group);
        controls.Children.Add(copy);

        BuildHeaders();

        // Left alignment keeps the body at the sum of the column widths, so wide tables scroll
        // sideways. The outer vertical scrollbar is disabled so the ListBox does its own vertical
        // scrolling over rows it has virtualised.
        var body = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left };
        var headerBorder = new Border { Classes = { "panel" }, Child = _headers };
        DockPanel.SetDock(headerBorder, Dock.Top);
        body.Children.Add(headerBorder);
        body.Children.Add(_list);

        var scroll = new ScrollViewer
        {
            Name = "scroll",
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = body
        };

        var frame = new DockPanel();
        DockPanel.SetDock(controls, Dock.Top);
        DockPanel.SetDock(_footer, Dock.Bottom);
        frame.Children.Add(controls);
        frame.Children.Add(_footer);
        // Added last, so it fills the space left between the controls docked at the top and the
        // footer docked at the bottom.
        frame.Children.Add(scroll);
        Content = frame;

        Reload();
    }

    /// <summary>The loaded table, null when there is no drawing.</summary>
    public PointTable? Table => _pointTable;

    /// <summary>The rows on screen, in display order.</summary>
    public IReadOnlyList<int> View => _view;

    /// <summary>What the footer currently says.</summary>
    public string Footer => _footer.Text ?? string.Empty;

    /// <summary>Current sort column.</summary>
    public PointTableColumn SortColumn { get; private set; }

    /// <summary>Whether the current sort is descending.</summary>
    public bool SortDescending { get; private set; }

    /// <summary>Query typed into the filter box.</summary>
    public string Filter
    {
        get => _filter.Text ?? string.Empty;
        set => _filter.Text = value;
    }

    /// <summary>
    /// Re-reads the point blocks and rebuilds the grid, preserving the filter,
    /// group and sort. Called on open and after an external edit to the drawing.
    /// </summary>
    public void Reload()
    {
        CancelEdit();
        // While set, the ItemsSource and SelectedIndex changes below raise selection events that
        // would each call Refresh. The flag mutes them so one Refresh runs after the try block.
        _loading = true;
        try
        {
            // The document delegate is read fresh on every reload, and a null drawing leaves no
            // table.
            _pointTable = _document() is { } document ? PointTable.Load(document) : null;
            var selected = _group.SelectedItem as string;
            var groups = new List<string> { Strings.PointTableAllPoints };
            if (_document() is { } document1)
                groups.AddRange(PointGroups.All(document1).Where(g => !g.IsAll).Select(g => g.Name));
            _group.ItemsSource = groups;
            // Restore the previous group only when it is still offered past the "all points" entry
            // at index 0. A group that vanished, or was never chosen, falls back to index 0.
            _group.SelectedIndex = selected is not null && groups.IndexOf(selected) is > 0 and var index ? index : 0;
        }
        finally
        {
            _loading = false;
        }
        Refresh();
    }

    /// <summary>Sorts by a column; choosing the same column again reverses it.</summary>
    public void SortBy(PointTableColumn column)
    {
        // Picking the same column flips the direction. Picking a new column always starts
        // ascending.
        SortDescending = column == SortColumn && !SortDescending;
        SortColumn = column;
        MarkSortHeader();
        Refresh();
    }

    /// <summary>Applies the filter, group and sort and rebuilds the rows and footer.</summary>
    private void Refresh()
    {
        CancelEdit();
        // Replacing ItemsSource makes the template build new row grids, and those register
        // themselves again. Old entries would point at discarded containers.
        _rows.Clear();
        if (_pointTable is not { } table)
        {
            _view = Array.Empty<int>();
            _list.ItemsSource = null;
            _footer.Text = "No drawing is open.";
            return;
        }

        // Index 0 is the "all points" entry, which means no group filter.
        var group = _group.SelectedIndex > 0 ? _group.SelectedItem as string : null;
        _view = table.View(_filter.Text, group, SortColumn, SortDescending);
        _list.ItemsSource = new RowList(_view);
        // The counts use en-US grouping, so 1234 of 20000 reads "1,234 of 20,000".
        _footer.Text = table.Count != 0
            ? string.Create(Culture, $"{_view.Length:N0} of {table.Count:N0} points shown. Click a header to sort; double-click a cell or press F2 to edit it.")
            : "The drawing has no point blocks.";
    }

    /// <summary>
    /// Puts a cell into edit mode, focuses the editor and returns it, or null
    /// when the cell cannot be edited.
    /// </summary>
    public TextBox? BeginEdit(int row, PointTableColumn column)
    {
        if (_pointTable is not { } table || !_rows.TryGetValue(row, out var rowGrid))
            return null;

        // Any edit already open on another cell is closed without applying it before this one
        // starts.
        CancelEdit();
        // Relies on each row holding exactly one TextBlock per column. Single throws if a column
        // has none or several.
        var display = rowGrid.Children.OfType<TextBlock>().Single(c => Grid.GetColumn(c) == (int)column);
        display.IsVisible = false;

        var box = new TextBox
        {
            Name = "cell",
            Text = table.Text(row, column) == Strings.None ? string.Empty : table.Text(row, column)
        };
        box.Classes.Add("key");
        _editing = (row, column, box);
        box.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Escape)
            {
                EndEdit(e.Key == Key.Enter ? box.Text : null);
                e.Handled = true;
            }
        };
        box.LostFocus += (_, _) =>
        {
            // Enter and Escape have already cleared _editing before the box loses focus. This
            // identity check stops that later LostFocus, or one from an older box, from committing
            // a second time.
            if (_editing is { } editing && ReferenceEquals(editing.Box, box))
                EndEdit(box.Text);
        };
        Grid.SetColumn(box, (int)column);
        rowGrid.Children.Add(box);
        // The box is not yet in the visual tree here, so focusing must wait until it is attached.
        box.AttachedToVisualTree += (_, _) =>
        {
            box.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            box.SelectAll();
        };
        return box;
    }

    /// <summary>
    /// Ends the open edit, applying <paramref name="value"/> when it is not
    /// null (null cancels). A rejected value is reported in the footer.
    /// </summary>
    public void EndEdit(string? value)
    {
        if (_editing is not { } editing)
            return;
        // Cleared before anything else, so removing the editor in RefreshRow cannot re-enter
        // through LostFocus. That event sees no matching edit and does nothing.
        _editing = null;

        string? rejected = null;
        if (value is not null && _pointTable is { } table)
            rejected = _session() is { } session
                ? table.Edit(session, editing.Row, editing.Column, value)
                : "No editing session is active.";

        // Runs whether the edit is committed, rejected or cancelled. It removes the editor box and
        // shows the value the table now holds.
        RefreshRow(editing.Row);
        if (rejected is not null)
        {
            // A rejected edit leaves the footer message in place and skips the success message
            // below.
            _footer.Text = Strings.PointTableError + rejected;
            return;
        }

        // Only a non-null value that was accepted reaches this line. Cancelling leaves the footer
        // unchanged.
        if (value is not null && _pointTable is { } table1)
            _footer.Text = string.Format(Culture, "‘{0}’ set to {1}.", table1.Text(editing.Row, PointTableColumn.Number), PointTable.Headers[(int)editing.Column].ToLowerInvariant());
    }

    /// <summary>Ends an open edit without applying it.</summary>
    private void CancelEdit()
    {
        if (_editing is not { } editing)
            return;
        _editing = null;
        RefreshRow(editing.Row);
    }

    /// <summary>Rebuilds one row's display plate from the current cell values.</summary>
    private void RefreshRow(int row)
    {
        if (!_rows.TryGetValue(row, out var rowGrid) || _pointTable is not { } table)
            return;
        // ToList takes a snapshot, because the loop removes children from the collection it is
        // reading. Everything that is not a TextBlock counts as an editor.
        foreach (var editor in rowGrid.Children.Where(c => c is not TextBlock).ToList())
            rowGrid.Children.Remove(editor);
        foreach (TextBlock cell in rowGrid.Children.OfType<TextBlock>())
        {
            cell.IsVisible = true;
            // The grid column index doubles as the PointTableColumn value. Widths, Headers and the
            // enum must keep the same order and length.
            cell.Text = table.Text(row, (PointTableColumn)Grid.GetColumn(cell));
        }
    }

    /// <summary>The grid's column definitions.</summary>
    private static ColumnDefinitions BuildColumns()
    {
        var columns = new ColumnDefinitions();
        foreach (var width in Widths.Select(w => new ColumnDefinition(w, GridUnitType.Pixel)))
            columns.Add(width);
        return columns;
    }

    /// <summary>Columns whose text is digits read as numbers, right-aligned.</summary>
    private static bool IsNumeric(int column) => column is 1 or 2 or 3;

    /// <summary>Builds the sticky header strip once.</summary>
    private void BuildHeaders()
    {
        _headers.ColumnDefinitions = BuildColumns();
        for (var d = 0; d < PointTable.Headers.Length; d++)
        {
            // The loop variable is copied into a local so each click handler sorts by its own
            // column.
            int column = d;
            var button = new Button
            {
                Name = "headers" + (PointTableColumn)column,
                Classes = { "panel" },
                Height = RowHeight,
                MinHeight = 0,
                Padding = new Thickness(4, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = IsNumeric(column) ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(),
                CornerRadius = new CornerRadius()
            };
            button.Click += (_, _) => SortBy((PointTableColumn)column);
            Grid.SetColumn(button, column);
            _headers.Children.Add(button);
        }
        MarkSortHeader();
    }

    /// <summary>Marks the header of the sorted column.</summary>
    private void MarkSortHeader()
    {
        foreach (var button in _headers.Children.OfType<Button>())
        {
            int column = Grid.GetColumn(button);
            // The sorted column shows ▲ when ascending and ▼ when descending. Every other header
            // shows its bare title.
            button.Content = PointTable.Headers[column] + (column == (int)SortColumn ? SortDescending ? " ▼" : " ▲" : string.Empty);
        }
    }

    /// <summary>
    /// Builds one point's row. Cells are ordinary text columns so the three
    /// numeric columns stay aligned; double-clicking a cell edits it.
    /// </summary>
    private Control BuildRow(PointTableRow row)
    {
        // A null row, or no loaded table, yields an empty placeholder panel instead of a row.
        if (row is null || _pointTable is not { } table)
            return new Panel();

        var panel = new Grid
        {
            ColumnDefinitions = BuildColumns(),
            Height = RowHeight,
            Background = Brushes.Transparent,
            Tag = row
        };
        for (var d = 0; d < PointTable.Headers.Length; d++)
        {
            var cell = new TextBlock
            {
                Text = table.Text(row.Row, (PointTableColumn)d),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = IsNumeric(d) ? TextAlignment.Right : TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Padding = new Thickness(4, 0)
            };
            Grid.SetColumn(cell, d);
            panel.Children.Add(cell);
        }

        panel.DoubleTapped += (_, e) =>
        {
            // The column is found by walking the fixed widths. For example, x = 150 passes the
            // first edge at 110 and stops at the next edge, 220, giving column 1. Any x beyond 740
            // lands in the last column.
            var x = e.GetPosition(panel).X;
            var column = 0;
            var edge = Widths[0];
            while (column < Widths.Length - 1 && x > edge)
                edge += Widths[++column];
            BeginEdit(row.Row, (PointTableColumn)column);
            e.Handled = true;
        };
        _rows[row.Row] = panel;
        panel.DetachedFromVisualTree += (_, _) =>
        {
            // A recycled or detached container removes its entry only if it is still the
            // registered panel for that row. The row being edited keeps its entry, so EndEdit can
            // still find it.
            if (_rows.TryGetValue(row.Row, out var current) && ReferenceEquals(current, panel) && _editing?.Row != row.Row)
                _rows.Remove(row.Row);
        };
        return panel;
    }

    private Control BuildTemplate(PointTableRow row, INameScope scope) => BuildRow(row);

    private void OnFilterPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextBox.TextProperty && !_loading)
            Refresh();
    }

    private void OnGroupChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loading)
            Refresh();
    }

    /// <summary>Zooms to the point block of the newly selected row.</summary>
    private void OnRowSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes during an edit do not zoom. With several added items, the last one
        // wins.
        if (_editing is not null || _pointTable is not { } table || e.AddedItems.Count == 0)
            return;
        // Compact rows have no owner block to zoom to, so they are skipped.
        if (e.AddedItems[e.AddedItems.Count - 1] is PointTableRow row && !table.IsCompact(row.Row))
            _zoom?.Invoke(table.Owner(row.Row));
    }

    /// <summary>F2 edits the first cell of the selected row.</summary>
    private void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F2 && _list.SelectedItem is PointTableRow row)
        {
            BeginEdit(row.Row, PointTableColumn.Number);
            e.Handled = true;
        }
    }

    /// <summary>Copies the rows on screen, with a header line, as tab-separated text.</summary>
    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        if (_pointTable is not { } table || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
            return;
        var lines = new List<string> { string.Join("\t", PointTable.Headers) };
        lines.AddRange(_view.Select(r => string.Join("\t", Enumerable.Range(0, PointTable.Headers.Length).Select(c => table.Text(r, (PointTableColumn)c)))));
        await clipboard.SetTextAsync(string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// A fixed, read-only row list. Rows are materialised lazily and memoised,
    /// and Count is reported cheaply — what keeps the first paint smooth.
    /// </summary>
    private sealed class RowList : IList
    {
        readonly int[] _rows;
        readonly PointTableRow?[] _cache;

        public RowList(int[] rows)
        {
            _rows = rows;
            _cache = new PointTableRow?[_rows.Length];
        }

        public int Count => _rows.Length;
        public bool IsFixedSize => true;
        public bool IsReadOnly => true;
        public bool IsSynchronized => false;
        public object SyncRoot => this;

        public object? this[int index]
        {
            // Each row object is built on first access and then reused. Repeated reads return the
            // same instance, which IndexOf depends on.
            get => _cache[index] ??= new PointTableRow(index, _rows[index]);
            set => throw new NotSupportedException();
        }

        public int IndexOf(object? value)
        {
            // The row must be the very instance this list created. Rows from an earlier RowList
            // with the same position are rejected.
            if (value is not PointTableRow row || row.Position >= _rows.Length || !ReferenceEquals(_cache[row.Position], row))
                return -1;
            return row.Position;
        }

        public bool Contains(object? value) => IndexOf(value) >= 0;

        public IEnumerator GetEnumerator()
        {
            for (var d = 0; d < _rows.Length; d++)
                yield return this[d];
        }

        public void CopyTo(Array array, int index)
        {
            for (var d = 0; d < _rows.Length; d++)
                array.SetValue(this[d], index + d);
        }

        public int Add(object? value) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
        public void Insert(int index, object? value) => throw new NotSupportedException();
        public void Remove(object? value) => throw new NotSupportedException();
        public void RemoveAt(int index) => throw new NotSupportedException();
    }
}

/*
 * Shows a document's points as a filterable, sortable table and writes in-place Name and Type
 * edits back to the document. Reload turns the provider's points into row models (allRows). Filter
 * narrows them by the toolbar, orders them and rebinds the list. The list template registers each
 * built row grid in rowGrids, which BeginEdit, ShowCell and SetColumnWidth look up. A committed
 * cell edit changes the row model, then Apply collects every pending row edit, runs them in one
 * transaction and reloads. The widths array holds the column widths shared by the header and every
 * row, and header splitter drags feed back into it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Geo.Points;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The Points table: a table of project points with an id / type filter toolbar, a footer and a resizable,
/// sortable column header. Name and Type are editable in place (double-click / F2 → an edit control in the
/// cell; Enter or focus loss applies, Esc cancels); an applied edit goes through a single undo transaction,
/// then the table reloads. The header sort is display-only; selecting a row zooms to the point.
/// Reusable: it needs a document provider (which may return null) and an editor-session provider.
/// </summary>
public sealed class PointsPanel : DockPanel
{
    /// <summary>
    /// Used for both the header and each row grid, so header and rows line up vertically.
    /// </summary>
    public const double RowHeight = 20;
    public const double SplitterWidth = 4;

    /// <summary>
    /// Header index i corresponds to the PointsColumn value cast from i in BuildHeader, and each
    /// column sits at grid column 2*i.
    /// </summary>
    public static readonly string[] Headers = ["Nome", "Tipo", "Cota", "Precisão"];

    /// <summary>
    /// TypeLabels[k] is the label for TypeOrder[k]; the cell editor and EndEdit translate between
    /// them by index.
    /// </summary>
    private static readonly string[] TypeLabels = ["P", "M", "V"];
    private static readonly SigefVertexType[] TypeOrder =
    [
        SigefVertexType.Point, SigefVertexType.Monument, SigefVertexType.Virtual,
    ];

    /// <summary>
    /// Elevation and precision are formatted with this culture, e.g. 12.5 shows as "12,500" with
    /// "F3".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Natural sort: digit runs compare as numbers (leading zeros ignored, so "02" equals
    /// "2"), everything else case-insensitively.
    /// </summary>
    private sealed class NaturalComparer : System.Collections.Generic.IComparer<string>
    {
        public static readonly NaturalComparer Instance = new();

        public int Compare(string? a, string? b)
        {
            a ??= string.Empty;
            b ??= string.Empty;
            var i = 0;
            var j = 0;
            // When the loop ends, at least one string has been consumed; the final comparison on
            // remaining lengths puts a prefix first ("a" before "ab").
            while (i < a.Length && j < b.Length)
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    var startA = i;
                    var startJ = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are trimmed so that a longer digit run means a larger number.
                    // "2" vs "10" compares by length (1 < 2), so "a2" sorts before "a10".
                    var na = a[startA..i].TrimStart('0');
                    var nb = b[startJ..j].TrimStart('0');
                    // Equal-length digit runs compare ordinally, which matches numeric order for
                    // digits. An all-zero run trims to empty, so it equals another all-zero run.
                    var cmp = na.Length != nb.Length
                        ? na.Length.CompareTo(nb.Length)
                        : string.CompareOrdinal(na, nb);
                    if (cmp != 0) return cmp;
                }
                else
                {
                    // Non-digit characters, or a digit facing a non-digit, compare one character
                    // at a time after upper-casing, so "abc" equals "ABC".
                    var cmp = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (cmp != 0) return cmp;
                    i++;
                    j++;
                }
            // When one string runs out first, it is shorter and sorts first. "02" vs "2" reaches
            // both ends and returns 0.
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }

    private readonly Func<Document?> documentProvider;
    private readonly Func<EditorSession?> sessionProvider;
    private readonly Action<Entity> zoomTo;                 // zoom to an entity
    private readonly ListBox list;                          // ItemsSource = visibleRows
    private readonly ComboBox typeBox;                      // type filter: all / P / M / V
    private readonly TextBox filterBox;                     // id filter (applied on typing)
    private readonly TextBlock footer;                      // footer counters
    private readonly Grid header;                           // the column header (labels + splitters)
    private readonly double[] widths = [96, 52, 60, 56];    // the column widths
    /// <summary>
    /// Maps each row model to the grid its template built. It is cleared on every Filter, because
    /// rebinding rebuilds the row controls. A row without an entry cannot be edited or resized.
    /// </summary>
    private readonly Dictionary<PointPanelRow, Grid> rowGrids = new();
    private List<PointPanelRow> allRows = [];               // all rows
    private List<PointPanelRow> visibleRows = [];           // the visible ones, in display order
    /// <summary>
    /// While this is set, selection changes do not zoom. It must be cleared by EndEdit or
    /// CommitEdit before a new edit starts.
    /// </summary>
    private (PointPanelRow Row, PointsColumn Column)? editing;   // the cell being edited (in place), if any
    private Action<string>? report;
    private PointsColumn sortColumn = PointsColumn.Name;
    private bool sortDescending;

    /// <summary>
    /// With the default providers, rows come from an empty new document and there is no session, so
    /// Apply reports that nothing is open whenever there are edits.
    /// </summary>
    public PointsPanel() : this(
        () => new Document(),
        () => null,
        _ => { })
    {
    }

    /// <param name="document">The current document, if one is open.</param>
    /// <param name="session">The active editor session.</param>
    /// <param name="zoom">Zooms the editor to an entity.</param>
    public PointsPanel(
        Func<Document?> document,
        Func<EditorSession?> session,
        Action<Entity> zoom)
    {
        documentProvider = document;
        sessionProvider = session;
        zoomTo = zoom;
        Name = "PointsPanel";

        list = new ListBox { Name = "PointsList", Background = Brushes.Transparent, SelectionMode = SelectionMode.Multiple };
        list.Classes.Add("points");
        typeBox = new ComboBox
        {
            Name = "PointsType", Width = 88,
            ItemsSource = new[] { "Todos", "Locais (P)", "Controle (M)", "Vértices (V)" },
            SelectedIndex = 0,
        };
        typeBox.Classes.Add("dim");
        filterBox = new TextBox { Name = "PointsFilter", Watermark = "id contém…" };
        filterBox.Classes.Add("dim");
        footer = new TextBlock { Name = "PointsFooter", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 3), TextWrapping = TextWrapping.Wrap };
        footer.Classes.Add("miniInfo");
        header = new Grid { Name = "PointsHeader", Height = RowHeight };

        // Both toolbar controls refilter immediately; the id filter reacts to every Text change
        // rather than to Enter.
        typeBox.SelectionChanged += (_, _) => Filter();
        filterBox.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
                Filter();
        };
        list.ItemTemplate = new FuncDataTemplate<PointPanelRow>((row, _) => BuildRow(row));
        // Zooms only to the last newly added item, so multi-select adds zoom once. Selection
        // changes during an in-place edit are ignored.
        list.SelectionChanged += (_, e) =>
        {
            if (editing is null && e.AddedItems is { Count: > 0 } added &&
                added[added.Count - 1] is PointPanelRow row)
                zoomTo(row.Insert);
        };
        // F2 always edits the Name cell of the selected row; the Type cell is reached only by
        // double-tapping.
        list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.F2 && list.SelectedItem is PointPanelRow row)
            {
                BeginEdit(row, PointsColumn.Name);
                e.Handled = true;
            }
        };

        // The header is built before the rows so the sort arrow is already on the header label
        // when Reload first fills the list.
        BuildHeader();
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(4, 4, 4, 2),
        };
        typeBox.Margin = new Thickness(4, 0, 0, 0);
        Grid.SetColumn(typeBox, 1);
        grid.Children.Add(filterBox);
        grid.Children.Add(typeBox);
        Children.Add(Docked(grid, Dock.Top));
        Children.Add(Docked(footer, Dock.Bottom));
        // Left alignment keeps the table as wide as the summed column widths; the ScrollViewer
        // scrolls horizontally when that exceeds the panel.
        var stack = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left };
        stack.Children.Add(Docked(new Border { Classes = { "tableHeader" }, Child = header }, Dock.Top));
        stack.Children.Add(list);
        Children.Add(new ScrollViewer { Name = "PointsScroll", HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = stack });

        Reload();
    }

    /// <summary>Receives apply summary strings.</summary>
    public Action<string>? Report { get => report; set => report = value; }
    /// <summary>The visible rows, in display order.</summary>
    public IReadOnlyList<PointPanelRow> Rows => visibleRows;
    /// <summary>The footer text (counters / apply summary).</summary>
    public string Footer => footer.Text ?? string.Empty;
    /// <summary>The current display sort.</summary>
    public PointsColumn SortColumn { get => sortColumn; private set => sortColumn = value; }
    public bool SortDescending { get => sortDescending; private set => sortDescending = value; }
    public IReadOnlyList<double> ColumnWidths => widths;

    /// <summary>
    /// Sorts by <paramref name="column"/>; clicking the current sort column flips the direction.
    /// A display-only sort.
    /// </summary>
    public void SortBy(PointsColumn column)
    {
        // Choosing the current column again flips the direction. Choosing a new column always
        // starts ascending.
        SortDescending = column == SortColumn && !SortDescending;
        SortColumn = column;
        // ApplySort only relabels the header buttons; Filter then reorders the rows.
        ApplySort();
        Filter();
    }

    /// <summary>Rebuilds the rows from the document's points.</summary>
    public void Reload()
    {
        // Discards any pending in-place edit without restoring cells, since the rebuilt rows
        // replace the old grids.
        editing = null;
        var doc = documentProvider();
        if (doc is null)
        {
            allRows = [];
            Filter();
            footer.Text = "Nenhum ponto (nada aberto).";
            return;
        }

        // Every reload builds fresh row models, so any edits held in the previous rows are
        // dropped.
        allRows = PointSurvey.Points(doc).Select(x => new PointPanelRow(x.Item1, x.Item2)).ToList();
        Filter();
    }

    private void Filter()
    {
        var typeFilter = typeBox.SelectedIndex switch
        {
            1 => (SigefVertexType?)SigefVertexType.Point,
            2 => SigefVertexType.Monument,
            3 => SigefVertexType.Virtual,
            _ => null,
        };
        var idFilter = filterBox.Text?.Trim() ?? string.Empty;
        // Both filters must pass. The id match is a case-insensitive substring of the trimmed
        // text, and empty text matches every row.
        IEnumerable<PointPanelRow> rows = allRows.Where(c =>
            (typeFilter is null || c.Type == typeFilter.Value) &&
            (idFilter.Length == 0 || c.Id.Contains(idFilter, StringComparison.OrdinalIgnoreCase)));
        // Missing elevation sorts as double.MinValue (first when ascending) and missing precision
        // as double.MaxValue (last when ascending). A type not in TypeOrder gets index -1 and
        // sorts before P.
        visibleRows = (SortColumn switch
        {
            PointsColumn.Type => OrderBy(rows, c => Array.IndexOf(TypeOrder, c.Type)),
            PointsColumn.Elevation => OrderBy(rows, c => c.Point.Elevation ?? double.MinValue),
            PointsColumn.Precision => OrderBy(rows, c => c.Precision ?? double.MaxValue),
            _ => SortDescending
                ? rows.OrderByDescending(c => c.Id, NaturalComparer.Instance)
                : rows.OrderBy(c => c.Id, NaturalComparer.Instance),
        }).ThenBy(c => c.Id, NaturalComparer.Instance).ToList();   // by clicked column, ties by id

        rowGrids.Clear();
        list.ItemsSource = visibleRows;
        // The footer shows "x de y" only when a filter hides some rows, e.g. 3 of 10.
        footer.Text = allRows.Count == 0
            ? "Nenhum ponto de projeto."
            : visibleRows.Count != allRows.Count
                ? $"{visibleRows.Count} de {allRows.Count} ponto(s)."
                : $"{allRows.Count} ponto(s) de projeto.";
    }

    /// <summary>
    /// Applies the current direction to a key; Filter chains the id tie-break onto the result.
    /// </summary>
    private IOrderedEnumerable<PointPanelRow> OrderBy<TKey>(IEnumerable<PointPanelRow> rows, Func<PointPanelRow, TKey> key) =>
        SortDescending ? rows.OrderByDescending(key) : rows.OrderBy(key);

    /// <summary>
    /// Applies the pending row edits (a batch of <see cref="PointEdit"/>s), then reloads. Returns how many points
    /// were updated; the summary goes to the footer (and to <see cref="Report"/>).
    /// </summary>
    public int Apply()
    {
        // Edits are collected from allRows, so pending changes in rows hidden by the filter are
        // applied too.
        var edits = allRows.Select(c => c.Edit()).OfType<PointEdit>().ToList();
        if (edits.Count == 0)
        {
            // With nothing to apply, the table still reloads, which refreshes it from the
            // document.
            Reload();
            return 0;
        }

        var doc = documentProvider();
        // The session is requested only when a document exists; either one missing leaves the
        // edits pending in the rows.
        var session = doc is null ? null : sessionProvider();
        if (doc is null || session is null)
        {
            footer.Text = "Nenhum ponto (nada aberto).";
            return 0;
        }

        PointUpdateResult result;
        // All edits share one transaction named "Editar pontos", which the using block disposes
        // after the commit.
        using (var tx = doc.StartTransaction("Editar pontos"))
        {
            result = PointSurvey.Update(session, tx, edits, true);
            tx.Commit();
        }
        // The reload happens after the commit so the rows show the updated points. The footer is
        // set afterwards, so the summary replaces the counters.
        Reload();
        var msg = $"{result.Updated} ponto(s) atualizado(s)" +
                  (result.Errors.Count > 0 ? " | " + string.Join(" | ", result.Errors) : string.Empty);
        footer.Text = msg;
        Report?.Invoke(msg);
        return result.Updated;
    }

    /// <summary>Shows the in-place edit control for the cell; Enter or focus loss applies, Escape cancels.</summary>
    public Control? BeginEdit(PointPanelRow row, PointsColumn column)
    {
        // Only the Name and Type columns are editable, and only for rows whose grid has been
        // built. Otherwise the method returns null and nothing changes.
        if (column is not (PointsColumn.Name or PointsColumn.Type) || !rowGrids.TryGetValue(row, out var grid))
            return null;

        // An edit already open in another cell is dropped and its display restored, without being
        // applied.
        CommitEdit();
        editing = (row, column);
        // The display TextBlock sits at grid column 2*column; the editor is placed in that same
        // column over the hidden text.
        var display = grid.Children.OfType<TextBlock>().Single(tb => Grid.GetColumn(tb) == 2 * (int)column);
        display.IsVisible = false;

        Control editor;
        if (column == PointsColumn.Name)
        {
            var box = new TextBox { Name = "CellEditName", Text = row.Id };
            box.Classes.Add("cellEdit");
            box.KeyDown += (_, e) =>
            {
                if (e.Key is Key.Enter or Key.Escape)
                {
                    EndEdit(e.Key == Key.Enter ? box.Text : null);
                    e.Handled = true;
                }
            };
            // The row check keeps a late focus loss from ending a newer edit on another row.
            box.LostFocus += (_, _) =>
            {
                if (editing is { } cell && cell.Row == row)
                    EndEdit(box.Text);
            };
            editor = box;
        }
        else
        {
            var combo = new ComboBox { Name = "CellEditType", ItemsSource = TypeLabels, SelectedIndex = Array.IndexOf(TypeOrder, row.Type) };
            combo.Classes.Add("cellEdit");
            combo.SelectionChanged += (_, _) =>
            {
                // Picking the row's current type does nothing. A different type ends the edit with
                // that type's label.
                if (editing is not null && combo.SelectedIndex >= 0 && TypeOrder[combo.SelectedIndex] != row.Type)
                    EndEdit(TypeLabels[combo.SelectedIndex]);
            };
            // Closing the drop-down cancels. If a new type was already picked, editing is null by
            // then and the check skips the call.
            combo.DropDownClosed += (_, _) =>
            {
                if (editing is { } cell && cell.Row == row)
                    EndEdit(null);
            };
            editor = combo;
        }

        Grid.SetColumn(editor, Grid.GetColumn(display));
        grid.Children.Add(editor);
        // Focus and opening the drop-down wait until the editor is in the visual tree, where they
        // can take effect.
        editor.AttachedToVisualTree += (_, _) =>
        {
            editor.Focus();
            if (editor is ComboBox combo)
                combo.IsDropDownOpen = true;
        };
        return editor;
    }

    /// <summary>Ends the in-place edit: applies the value to the row model, or shows the row's
    /// current values when cancelled; then removes the edit controls.</summary>
    public void EndEdit(string? value)
    {
        // Does nothing when no edit is open, so a second call (for example Enter followed by focus
        // loss) is harmless.
        if (editing is not (var row, var column))
            return;
        editing = null;
        if (value is not null)
        {
            if (column == PointsColumn.Name)
                row.Id = value;
            else
            {
                // An unknown label leaves the type unchanged.
                var index = Array.IndexOf(TypeLabels, value);
                if (index >= 0)
                    row.Type = TypeOrder[index];
            }
            // A row that now differs from its point triggers Apply, which reloads the table, so
            // the old cell is not restored here. An unchanged row simply shows its cell again.
            if (row.Edit() is not null)
            {
                Apply();
                return;
            }
        }
        ShowCell(row);
    }

    private void CommitEdit()
    {
        if (editing is not (var pending, _))
            return;
        editing = null;
        ShowCell(pending);
    }

    private void ShowCell(PointPanelRow row)
    {
        if (!rowGrids.TryGetValue(row, out var grid))
            return;
        // Everything except the display TextBlocks is treated as an edit control and removed. The
        // list is copied first because Children is modified inside the loop.
        foreach (var edit in grid.Children.Where(c => c is not TextBlock).ToList())
            grid.Children.Remove(edit);
        foreach (var tb in grid.Children.OfType<TextBlock>())
            tb.IsVisible = true;
    }

    /// <summary>
    /// Builds eight definitions: data column i at index 2*i and a fixed SplitterWidth gap at 2*i+1,
    /// e.g. 96, 4, 52, 4, 60, 4, 56, 4.
    /// </summary>
    private ColumnDefinitions Columns()
    {
        var definitions = new ColumnDefinitions();
        foreach (var width in widths)
        {
            definitions.Add(new ColumnDefinition(width, GridUnitType.Pixel));
            definitions.Add(new ColumnDefinition(SplitterWidth, GridUnitType.Pixel));
        }
        return definitions;
    }

    private void BuildHeader()
    {
        header.ColumnDefinitions = Columns();
        for (var i = 0; i < Headers.Length; i++)
        {
            var column = (PointsColumn)i;
            var button = new Button
            {
                Name = "PointsSort" + column,
                Classes = { "columnHeader" },
                Height = RowHeight,
                MinHeight = 0,
                Padding = new Thickness(4, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = i >= 2 ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent, BorderThickness = default, CornerRadius = default,
            };
            button.Click += (_, _) => SortBy(column);
            Grid.SetColumn(button, 2 * i);
            header.Children.Add(button);

            var splitter = new GridSplitter
            {
                Name = "PointsSplit" + column,
                ResizeDirection = GridResizeDirection.Columns,
                Background = Brushes.Transparent,
                MinWidth = 4,
            };
            Grid.SetColumn(splitter, 2 * i + 1);
            header.Children.Add(splitter);
            // The loop variable is copied so each PropertyChanged handler resizes its own column.
            var index = i;
            // When a splitter drag changes a header column's absolute width, the new width is
            // pushed into widths and every row grid.
            header.ColumnDefinitions[2 * i].PropertyChanged += (_, e) =>
            {
                if (e.Property == ColumnDefinition.WidthProperty &&
                    header.ColumnDefinitions[2 * index].Width is { IsAbsolute: true, Value: var width })
                    SetColumnWidth((PointsColumn)index, width);
            };
        }
        ApplySort();
    }

    /// <summary>Resizes a column (all rows follow, shared table layout).</summary>
    public void SetColumnWidth(PointsColumn column, double width)
    {
        var i = (int)column;
        // Widths are clamped to at least 24 pixels. Unchanged widths (within 0.01) return early,
        // which stops the header's PropertyChanged from looping back.
        width = Math.Max(24, width);
        if (Math.Abs(widths[i] - width) < 0.01)
            return;
        widths[i] = width;
        // The header is written only when it differs, because a drag has usually already set it.
        if (Math.Abs(header.ColumnDefinitions[2 * i].Width.Value - width) > 0.01)
            header.ColumnDefinitions[2 * i].Width = new GridLength(width);
        foreach (var grid in rowGrids.Values)
            grid.ColumnDefinitions[2 * i].Width = new GridLength(width);
    }

    private void ApplySort()
    {
        foreach (var button in header.Children.OfType<Button>())
        {
            // Header buttons sit at even grid columns, so halving the column gives the header
            // index.
            var i = Grid.GetColumn(button) / 2;
            button.Content = Headers[i] + (i == (int)SortColumn ? (SortDescending ? " ▼" : " ▲") : string.Empty);
        }
    }

    private Control BuildRow(PointPanelRow row)
    {
        // A null item gets an empty placeholder that is not registered in rowGrids.
        if (row is null)
            return new Panel();

        var grid = new Grid
        {
            ColumnDefinitions = Columns(),
            Height = RowHeight,
            Background = Brushes.Transparent,
            Tag = row,
        };
        // The latest grid built for a row replaces any earlier one, so lookups reach the current
        // control.
        rowGrids[row] = grid;
        string[] cells =
        [
            row.Id,
            TypeLabels[Math.Max(0, Array.IndexOf(TypeOrder, row.Type))],
            row.Point.Elevation?.ToString("F3", Pt) ?? "—",
            row.Precision?.ToString("F3", Pt) ?? "—",
        ];
        for (var i = 0; i < cells.Length; i++)
        {
            var text = new TextBlock { Text = cells[i], VerticalAlignment = VerticalAlignment.Center, TextAlignment = i >= 2 ? TextAlignment.Right : TextAlignment.Left, TextTrimming = TextTrimming.CharacterEllipsis, Padding = new Thickness(4, 0) };
            Grid.SetColumn(text, 2 * i);
            grid.Children.Add(text);
        }
        grid.DoubleTapped += (_, e) =>
        {
            var x = e.GetPosition(grid).X;
            // The Type column spans from just past the first splitter to the end of the second
            // splitter. With widths 96 and 52, x in (100, 156] edits Type, and any other x edits
            // Name.
            BeginEdit(row, x > widths[0] + 4 && x <= widths[0] + widths[1] + 8 ? PointsColumn.Type : PointsColumn.Name);
            e.Handled = true;
        };
        return grid;
    }

    private static Control Docked(Control c, Dock d) { DockPanel.SetDock(c, d); return c; }
}

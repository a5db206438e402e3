using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

public sealed partial class SigefTablePanel : DockPanel
{
  /// <summary>
  /// Brings the header and key views in line with the rows view. When <paramref name="fromKeyView"/>
  /// is set, the key view's vertical offset is first carried over to the rows view.
  /// </summary>
  private void SyncScroll(bool fromKeyView)
  {
    // Re-entrancy guard: setting an Offset below raises scroll-changed events that call back here,
    // so a nested call returns at once instead of bouncing offsets between the views.
    if (syncingScroll)
    {
      return;
    }
    syncingScroll = true;
    try
    {
      if (fromKeyView)
      {
        // The 0.01 tolerance skips writes for sub-pixel differences, which would otherwise raise
        // further scroll events with no visible change.
        if (Math.Abs(sideScroller.Offset.Y - bodyScroller.Offset.Y) > 0.01)
        {
          bodyScroller.Offset = new Vector(bodyScroller.Offset.X, sideScroller.Offset.Y);
        }
      }
      if (Math.Abs(headerScroller.Offset.X - bodyScroller.Offset.X) > 0.01)
      {
        // The header view follows only the horizontal offset; its vertical offset is always kept
        // at 0.
        headerScroller.Offset = new Vector(bodyScroller.Offset.X, 0);
      }
      if (Math.Abs(sideScroller.Offset.Y - bodyScroller.Offset.Y) > 0.01)
      {
        // The key view follows only the vertical offset, so the first column stays fixed while
        // rows scroll sideways.
        sideScroller.Offset = new Vector(0, bodyScroller.Offset.Y);
      }
    }
    finally
    {
      // Cleared in finally so that an exception while setting an offset cannot leave syncing
      // switched off for good.
      syncingScroll = false;
    }
  }

  /// <summary>Scrolls the rows view so that the cell of <paramref name="row"/> in <paramref name="column"/> is on screen.</summary>
  public void ShowCell(int row, SigefColumn column)
  {
    ScrollCellIntoView(row, column, true);
  }

  private void ScrollCellIntoView(int row, SigefColumn column, bool retryWhenUnmeasured)
  {
    // Rows that are missing or hidden have no on-screen position, so there is nothing to scroll
    // to.
    if (!rowMarks.TryGetValue(row, out var cells) || !cells.Item2.IsVisible)
    {
      return;
    }
    Size viewport = bodyScroller.Viewport;
    if (viewport.Height <= 0 || viewport.Width <= 0)
    {
      // Before the first layout pass the viewport is zero. The scroll is retried once after
      // layout, and the false flag stops it from re-posting forever.
      if (retryWhenUnmeasured)
      {
        Dispatcher.UIThread.Post(() => ScrollCellIntoView(row, column, false), DispatcherPriority.Loaded);
      }
      return;
    }
    // The row's top is counted from visible rows only, since hidden rows take no height. For
    // example, three visible rows above it at RowHeight 24 give 72.
    double rowTop = rowMarks.Count(e => e.Key < row && e.Value.Item2.IsVisible) * RowHeight;
    // When a horizontal scrollbar is present it covers the bottom of the viewport, so that height
    // is kept free when bringing a row up from below.
    double scrollbarAllowance = bodyScroller.Extent.Width > viewport.Width + 0.5 ? HorizontalScrollbarRoom : 0;
    double offsetY = bodyScroller.Offset.Y;
    if (rowTop < offsetY)
    {
      offsetY = rowTop;
    }
    else if (rowTop + RowHeight > offsetY + viewport.Height - scrollbarAllowance)
    {
      offsetY = rowTop + RowHeight - viewport.Height + scrollbarAllowance;
    }
    double offsetX = bodyScroller.Offset.X;
    int index = Columns.ToList().FindIndex(c => c.Item1 == column);
    // Index 0 is the key column, which lives in the fixed key grid, so only the vertical offset
    // applies to it.
    if (index > 0)
    {
      // Widths are summed from column 1, because the main grid starts after the key column. Each
      // visible column adds its 4-pixel gutter; a hidden one adds nothing.
      double left = Enumerable.Range(1, index - 1).Sum(i => ColumnWidth(i) + (IsHiddenAt(i) ? 0 : 4));
      double right = left + ColumnWidth(index) + 4;
      // A cell wider than the viewport is aligned to its left edge, so its start stays on screen.
      if (left < offsetX || right - left > viewport.Width)
      {
        offsetX = left;
      }
      else if (right > offsetX + viewport.Width)
      {
        offsetX = right - viewport.Width;
      }
    }
    // Clamped at 0 because the row or column arithmetic can produce a negative offset.
    bodyScroller.Offset = new Vector(Math.Max(0, offsetX), Math.Max(0, offsetY));
    // Passing false means the rows view is the source here, so the header and key views follow it.
    SyncScroll(false);
  }

  /// <summary>Columns of the key grid: the first column and its resize gutter.</summary>
  private ColumnDefinitions KeyColumnDefinitions()
  {
    ColumnDefinitions definitions = new ColumnDefinitions();
    definitions.Add(new ColumnDefinition(columnWidths[0], GridUnitType.Pixel));
    definitions.Add(new ColumnDefinition(4, GridUnitType.Pixel));
    return definitions;
  }

  private bool IsHiddenAt(int index)
  {
    return hiddenColumns.Contains(Columns[index].Item1);
  }

  /// <summary>The width a column takes on screen: its own, or none while hidden.</summary>
  private double ColumnWidth(int index)
  {
    if (!IsHiddenAt(index))
    {
      return columnWidths[index];
    }
    return 0;
  }

  /// <summary>Columns of the main grid: each column after the first with its resize gutter.</summary>
  private ColumnDefinitions MainColumnDefinitions()
  {
    ColumnDefinitions definitions = new ColumnDefinitions();
    foreach (ColumnDefinition definition in Enumerable.Range(1, Columns.Count - 1).SelectMany(ColumnPair))
    {
      definitions.Add(definition);
    }
    return definitions;
  }

  /// <summary>Rebuilds both header grids: the group band above, the column titles below, and a resize thumb per column.</summary>
  private void BuildHeader()
  {
    keyHeader.Children.Clear();
    headerRowGrid.Children.Clear();

    keyHeader.ColumnDefinitions = KeyColumnDefinitions();
    // Two header rows of RowHeight: the group band on top and the column titles below.
    keyHeader.RowDefinitions = new RowDefinitions($"{RowHeight}{cpk.iqh.vH()}{RowHeight}");
    Border keyCell = HeaderCell(Groups[0].Item1, TextAlignment.Left);
    // The first group's title spans both rows and the gutter, standing as the key column's whole
    // header.
    Grid.SetRowSpan(keyCell, 2);
    Grid.SetColumnSpan(keyCell, 2);
    keyHeader.Children.Add(keyCell);
    AddResizeThumb(keyHeader, 0, 1);

    headerRowGrid.ColumnDefinitions = MainColumnDefinitions();
    headerRowGrid.RowDefinitions = new RowDefinitions($"{RowHeight}{cpk.iqh.vH()}{RowHeight}");
    int column = 1;
    foreach (var (title, span) in Groups.Skip(1))
    {
      Border groupCell = HeaderCell(title, TextAlignment.Center);
      // Each data column takes two grid columns (width, gutter). A group starting at column c
      // therefore begins at grid column 2*(c-1) and spans 2*span.
      Grid.SetColumn(groupCell, 2 * (column - 1));
      Grid.SetColumnSpan(groupCell, 2 * span);
      headerRowGrid.Children.Add(groupCell);
      column += span;
    }

    for (int index = 1; index < Columns.Count; index++)
    {
      Border titleCell = HeaderCell(Columns[index].Item2, NumericColumns.Contains(Columns[index].Item1) ? TextAlignment.Right : TextAlignment.Left);
      Grid.SetRow(titleCell, 1);
      Grid.SetColumn(titleCell, 2 * (index - 1));
      Grid.SetColumnSpan(titleCell, 2);
      titleCell.IsVisible = !IsHiddenAt(index);
      headerRowGrid.Children.Add(titleCell);
      // Each thumb sits in its column's gutter, so hiding the column also hides its thumb.
      AddResizeThumb(headerRowGrid, index, 2 * (index - 1) + 1).IsVisible = !IsHiddenAt(index);
    }
  }

  private static Border HeaderCell(string text, TextAlignment alignment)
  {
    Border cell = new Border
    {
      ClipToBounds = true,
      BorderThickness = new Thickness(0, 0, 1, 1),
      Child = new TextBlock
      {
        Text = text,
        FontWeight = FontWeight.SemiBold,
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = alignment,
        Margin = new Thickness(6, 0),
      },
    };
    cell.Bind(Border.BorderBrushProperty, cell.GetResourceObservable(cpk.iqh.rD()));
    cell.Bind(Border.BackgroundProperty, cell.GetResourceObservable(cpk.iqh.aAH()));
    return cell;
  }

  /// <summary>Adds to <paramref name="grid"/> the thumb that resizes column <paramref name="index"/>; a double click fits the column.</summary>
  private Thumb AddResizeThumb(Grid grid, int index, int gridColumn)
  {
    Thumb thumb = new Thumb
    {
      Name = cpk.iqh.aAh() + Columns[index].Item1.ToString(),
      Background = Brushes.Transparent,
      Cursor = new Cursor(StandardCursorType.SizeWestEast),
      Width = 8,
      Margin = new Thickness(-2, 0),
    };
    // The width is clamped in SetColumnWidth, so dragging past the limits simply stops the column
    // from changing.
    thumb.DragDelta += (_, e) => SetColumnWidth(Columns[index].Item1, columnWidths[index] + e.Vector.X);
    // The change callback fires once when the drag ends, not on every delta.
    thumb.DragCompleted += (_, _) => columnWidthsChanged?.Invoke();
    thumb.AddHandler(InputElement.PointerPressedEvent, (object? _, PointerPressedEventArgs e) =>
    {
      if (e.ClickCount == 2)
      {
        FitColumn(Columns[index].Item1);
        e.Handled = true;
      }
    }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
    Grid.SetColumn(thumb, gridColumn);
    Grid.SetRowSpan(thumb, 2);
    grid.Children.Add(thumb);
    return thumb;
  }

  /// <summary>Sets the column's width to fit its title and every cell it currently shows.</summary>
  public void FitColumn(SigefColumn column)
  {
    int index = Columns.ToList().FindIndex(c => c.Item1 == column);
    if (index < 0)
    {
      return;
    }
    // The header text is measured in SemiBold to match HeaderCell, plus room for its 6-pixel side
    // margins.
    double width = MeasureText(Columns[index].Item2, FontWeight.SemiBold) + 12;
    foreach (var ((_, cellColumn), cell) in cellTexts)
    {
      if (cellColumn == column && !string.IsNullOrEmpty(cell.Text))
      {
        width = Math.Max(width, MeasureText(cell.Text, cell.FontWeight) + cell.Margin.Left + cell.Margin.Right + 8);
      }
    }
    SetColumnWidth(column, Math.Ceiling(width));
    columnWidthsChanged?.Invoke();

    static double MeasureText(string text, FontWeight weight)
    {
      TextBlock probe = new TextBlock { Text = text, FontWeight = weight };
      probe.Measure(Size.Infinity);
      return probe.DesiredSize.Width;
    }
  }

  /// <summary>True while the column is not hidden.</summary>
  public bool IsColumnVisible(SigefColumn column) => !hiddenColumns.Contains(column);

  /// <summary>Shows or hides a single column.</summary>
  public void SetColumnVisible(SigefColumn column, bool visible)
  {
    SetVisible([column], visible, true);
  }

  /// <summary>Shows or hides every column of a group.</summary>
  public void SetGroupVisible(string group, bool visible)
  {
    SetVisible(GroupColumns(group), visible, true);
  }

  /// <summary>A group's columns, in the order the table lists them: each group starts where the groups before it end.</summary>
  public static IReadOnlyList<SigefColumn> GroupColumns(string group)
  {
    int start = 0;
    foreach (var (title, count) in Groups)
    {
      if (title == group)
      {
        List<SigefColumn> columns = new List<SigefColumn>();
        columns.AddRange(Columns.Skip(start).Take(count).Select(c => c.Item1));
        return columns;
      }
      start += count;
    }
    return Array.Empty<SigefColumn>();
  }

  /// <summary>The names of the columns currently hidden, in the table's order.</summary>
  public IReadOnlyList<string> HiddenColumns()
  {
    List<string> names = new List<string>();
    names.AddRange(Columns.Where(c => hiddenColumns.Contains(c.Item1)).Select(c => c.Item1.ToString()));
    return names;
  }

  /// <summary>Hides exactly the columns named; names that are not a column are ignored.</summary>
  public void LoadHiddenColumns(IEnumerable<string> names)
  {
    List<SigefColumn> columns = (names ?? Array.Empty<string>()).Select(n => Enum.TryParse<SigefColumn>(n, out var c) ? (SigefColumn?)c : null).OfType<SigefColumn>().ToList();
    // Cleared first so the loaded set replaces the hidden columns instead of adding to them.
    hiddenColumns.Clear();
    SetVisible(columns, false, false);
  }

  private void SetVisible(IEnumerable<SigefColumn> columns, bool visible, bool notify = true)
  {
    bool changed = false;
    // The key column is never hidden; requests for it are dropped.
    foreach (var column in columns.Where(c => c != Columns[0].Item1))
    {
      changed |= visible ? hiddenColumns.Remove(column) : hiddenColumns.Add(column);
    }
    // A no-change request returns early only when notifying. Loading always rebuilds, because hiddenColumns
    // was already cleared beforehand.
    if (!changed && notify)
    {
      return;
    }
    BuildHeader();
    SigefSnapshot snapshot = Snapshot;
    if (snapshot != null) { Rebuild(snapshot); }
    if (notify)
    {
      hiddenColumnsChanged?.Invoke();
    }
  }

  /// <summary>The column menu items: a check item per group after the first, each followed by a check item per column of it.</summary>
  public List<MenuItem> ColumnMenuItems()
  {
    List<MenuItem> items = new List<MenuItem>();
    foreach (var (group, _) in Groups.Skip(1))
    {
      var groupColumns = GroupColumns(group);
      MenuItem groupItem = new MenuItem();
      groupItem.Name = cpk.iqh.aAI() + group;
      groupItem.Header = group;
      groupItem.FontWeight = FontWeight.SemiBold;
      groupItem.ToggleType = MenuItemToggleType.CheckBox;
      // A group shows as checked while any of its columns is visible.
      groupItem.IsChecked = groupColumns.Any(IsColumnVisible);
      groupItem.Click += (sender, _) => SetGroupVisible(group, ((MenuItem)sender!).IsChecked);
      items.Add(groupItem);
      foreach (var column in groupColumns)
      {
        MenuItem columnItem = new MenuItem();
        columnItem.Name = cpk.iqh.aAi() + column.ToString();
        columnItem.Header = cpk.iqh.aAJ() + Columns.First(c => c.Item1 == column).Item2;
        columnItem.ToggleType = MenuItemToggleType.CheckBox;
        columnItem.IsChecked = IsColumnVisible(column);
        columnItem.Click += (sender, _) => SetColumnVisible(column, ((MenuItem)sender!).IsChecked);
        items.Add(columnItem);
      }
    }
    return items;
  }

  /// <summary>Sets a column's width, clamped to 28–800, in the header and in every row.</summary>
  public void SetColumnWidth(SigefColumn column, double width)
  {
    int index = Columns.ToList().FindIndex(c => c.Item1 == column);
    // The clamp runs before the equality test, so a request outside 28–800 that lands on the
    // current limit changes nothing.
    width = Math.Clamp(width, 28, 800);
    if (index < 0 || Math.Abs(columnWidths[index] - width) < 0.01)
    {
      return;
    }
    columnWidths[index] = width;
    // The stored width is kept even for a hidden column; the grid gets 0, so unhiding restores the
    // previous width.
    GridLength length = new GridLength(ColumnWidth(index));
    if (index == 0)
    {
      keyHeader.ColumnDefinitions[0].Width = length;
    }
    else
    {
      headerRowGrid.ColumnDefinitions[2 * (index - 1)].Width = length;
    }
    foreach (var (keyCell, rowCell) in rowMarks.Values)
    {
      Grid grid = (Grid)(index == 0 ? keyCell : rowCell).Child!;
      // Every row grid mirrors the header layout, so the same column index is used in the key or
      // rows cell.
      grid.ColumnDefinitions[index == 0 ? 0 : 2 * (index - 1)].Width = length;
    }
  }

  /// <summary>The row's value for the column as shown: numbers of the aligned columns are reformatted, everything else is shown as it is.</summary>
  public static string Display(SigefRow row, SigefColumn column)
  {
    string value = row.Value(column);
    // Parsing and formatting both use SheetCulture, so the result does not depend on the user's culture.
    // Values that fail to parse are shown unchanged.
    if (!NumericColumns.Contains(column) || !double.TryParse(value, System.Globalization.NumberStyles.Float, SheetCulture, out double number))
    {
      return value;
    }
    return number.ToString(cpk.iqh.Yn(), SheetCulture);
  }
}

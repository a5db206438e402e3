using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Colors;
using JalteTia.Geo.Points;
using JalteTia.Geo.Sigef;

namespace JalteTia.App.Dialogs;

public sealed partial class SigefTablePanel : DockPanel
{
    /// <summary>Monta as linhas a partir do estado do diálogo. Linhas são recriadas a cada mudança.</summary>
    private void Rebuild(SigefSnapshot snap)
    {
        // Cells, text blocks and row borders are recreated on every rebuild, so all lookup maps
        // are emptied along with the panels.
        rightColumn.Children.Clear();
        leftColumn.Children.Clear();
        cellBorders.Clear();
        cellTexts.Clear();
        rowMarks.Clear();
        rowsWithIssues.Clear();

        // seleções de linhas (e a célula ativa) que sumiram com alguma operação
        selectedRows.RemoveWhere(i => i >= snap.Rows.Count);
        // The active cell is dropped when its row no longer exists. Column changes are not checked
        // here.
        if (activeCell is { } a && a.Item1 >= snap.Rows.Count) activeCell = null;

        hintText.IsVisible = snap.State is null;
        hintText.Text = Phrases.ImportForData;

        // índice de pendências: uma busca por linha, antes da varredura
        var byRow = snap.Report.Issues.Where(i => i.VertexIndex >= 0).ToLookup(i => i.VertexIndex!.Value);
        foreach (var row in snap.Rows)
        {
            var rowIssues = byRow[row.Index].ToList();
            // rowsWithIssues holds the rows that have any issue, and the issue filter reads it.
            if (rowIssues.Count > 0) rowsWithIssues.Add(row.Index);

            var left = new Grid { ColumnDefinitions = KeyColumnDefinitions(), Height = RowHeight };
            var right = new Grid { ColumnDefinitions = MainColumnDefinitions(), Height = RowHeight };
            // Column 0 goes into the left grid and the rest into the right grid. Each cell spans
            // two grid columns, so column k sits at 2*(k-1) there.
            for (int k = 0; k < Columns.Count; k++)
            {
                var cell = Cell(row, k, rowIssues);
                cell.IsVisible = !IsHiddenAt(k);
                Grid.SetColumnSpan(cell, 2);
                if (k == 0) left.Children.Add(cell);
                else
                {
                    Grid.SetColumn(cell, 2 * (k - 1));
                    right.Children.Add(cell);
                }
            }

            if (!row.Side.IsEmpty)   // barra colorida pela cor da linha
            {
                var rgb = AciPalette.ToRgb(row.Color, true);
                var bar = new Border
                {
                    Name = $"sigef-bar-{row.Index}",
                    Width = 4,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = new SolidColorBrush(Color.FromRgb(rgb.R, rgb.G, rgb.B)),
                    IsHitTestVisible = false,
                };
                ToolTip.SetTip(bar, row.Side.Name);
                left.Children.Add(bar);
            }

            var l = new Border { Name = $"sigef-left-{row.Index}", Child = left, Tag = row };
            var r = new Border { Name = $"sigef-right-{row.Index}", Child = right, Tag = row };
            rowMarks[row.Index] = (l, r);
            leftColumn.Children.Add(l);
            rightColumn.Children.Add(r);
        }

        rightColumn.Children.Add(new Border { Height = HorizontalScrollbarRoom, IsHitTestVisible = false }); // folga da barra de rolagem
        leftColumn.Children.Add(new Border { Height = 38, IsHitTestVisible = false });
        UpdateRowSelection();
        UpdateIssueFilter();
        MontarAbas(snap);
    }

    /// <summary>Célula da grade: texto, borda pelo recurso do tema, marcador de pendência
    /// crítica/aviso e clique.</summary>
    private Border Cell(SigefRow row, int column, List<SigefIssue> issues)
    {
        var key = Columns[column].Item1;
        var txt = new TextBlock { Text = Display(row, key), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(column == 0 ? 9 : 5, 0, 5, 0), TextAlignment = NumericColumns.Contains(key) ? TextAlignment.Right : TextAlignment.Left, FontStyle = key == SigefColumn.Limite && row.LimitAutomatic || key == SigefColumn.Descritivo && !row.DescritivoManual ? FontStyle.Italic : FontStyle.Normal };
        var markCanvas = new Panel();
        markCanvas.Children.Add(txt);

        // borda à direita e inferior pintada pelo recurso do tema
        var b = new Border { Name = $"sigef-cell-{row.Index}-{key}", Child = markCanvas, Background = Brushes.Transparent, BorderThickness = new Thickness(0, 0, 1, 1) };
        b.Bind(Border.BorderBrushProperty, b.GetResourceObservable(Tokens.InputBorder));

        var marked = issues.Where(i => SigefSheet.ColumnsOf(i, row).Contains(key)).ToList();
        if (marked.Count > 0)
        {
            // If any issue in the cell is critical, the marker shows critical. Otherwise it shows
            // a warning.
            var severity = marked.Any(i => i.Severity == SigefSeverity.Error) ? SigefSeverity.Error : SigefSeverity.Warning;
            var mark = new Avalonia.Controls.Shapes.Path { Name = Phrases.ErrorMark, Data = Avalonia.Media.StreamGeometry.Parse("M9,0 L18,9 L9,18 L0,9 Z"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
            mark.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, mark.GetResourceObservable(severity == SigefSeverity.Error ? Tokens.Danger : Tokens.Warn));
            markCanvas.Children.Add(mark);
            // The severity is stored on the border's Tag.
            b.Tag = severity;
            ToolTip.SetTip(b, string.Join(Phrases.LineSeparator, marked.Select(i => i.Message)));
        }
        else if (key == SigefColumn.Limite && row.LimitAutomatic && row.Cells.Limit.Length > 0)
        {
            ToolTip.SetTip(b, Phrases.AutoLimitHint);
        }

        // código do ponto: itálico quando há um tipo sugerido
        if (key == SigefColumn.Tipo && SuggestedType(row) is { } suggested)
        {
            txt.Text = SigefCatalog.Code(suggested) + " FX";
            txt.FontStyle = FontStyle.Italic;
            txt.Classes.Add(JalteTia.UI.Shell.ColorRt.p);
            ToolTip.SetTip(b, $"Codificação {row.Cells.Name} → {SigefCatalog.Code(suggested)}");
        }

        // These are copied into locals so the click handler keeps this cell's row and column.
        int rowIndex = row.Index; var clickedColumn = key;
        b.PointerPressed += (_, e) => CellPressed(rowIndex, clickedColumn, e);
        cellBorders[(row.Index, key)] = b;
        cellTexts[(row.Index, key)] = txt;
        return b;
    }

    /// <summary>Pinta o fundo das linhas (seleção e faixas alternadas) e põe o realce na célula ativa.</summary>
    private void UpdateRowSelection()
    {
        foreach (var (index, (left, right)) in rowMarks)
        {
            foreach (var b in new[] { left, right })
            {
                // Selection takes priority over striping. Odd-index rows get the alternate band.
                if (selectedRows.Contains(index)) b.Bind(Border.BackgroundProperty, b.GetResourceObservable(Tokens.Selection));   // linha selecionada
                else if (index % 2 == 1) b.Bind(Border.BackgroundProperty, b.GetResourceObservable(Tokens.Band));  // faixa alternada
                else b.Bind(Border.BackgroundProperty, b.GetResourceObservable(Tokens.RowBackground));
            }
        }

        Panel? active = activeCell is { } cell ? Cell(cell.Item1, cell.Item2)?.Child as Panel : null;
        // When both overlays already sit in the active cell, nothing is rebuilt. Otherwise they
        // are detached from the old cell before new ones are made.
        if (active != null && fillHandle.Parent == active && activeCellFrame.Parent == active) return;
        (fillHandle.Parent as Panel)?.Children.Remove(fillHandle);
        (activeCellFrame.Parent as Panel)?.Children.Remove(activeCellFrame);
        if (active != null)
        {
            fillHandle = CreateFillHandle();
            activeCellFrame = Moldura();
            active.Children.Add(fillHandle);
            active.Children.Add(activeCellFrame);
        }
    }

    /// <summary>Com o filtro de pendências ligado, mostra só as linhas que têm pendências.</summary>
    private void UpdateIssueFilter()
    {
        bool onlyIssues = onlyProblems.IsChecked.GetValueOrDefault();
        foreach (var (index, (left, right)) in rowMarks)
        {
            // With the filter off, every row is shown. With it on, only rows in rowsWithIssues are shown.
            left.IsVisible = right.IsVisible = !onlyIssues || rowsWithIssues.Contains(index);
        }
    }

    /// <summary>Seleciona as linhas indicadas que forem aceitas.</summary>
    public void SelectRows(IEnumerable<int> rows)
    {
        selectedRows.Clear();
        foreach (int i in rows.Where(rowMarks.ContainsKey)) selectedRows.Add(i);
        // The anchor is the lowest selected row, or -1 when nothing was accepted. At -1,
        // Shift-click falls back to a plain click.
        anchorRow = selectedRows.Count > 0 ? selectedRows.Min : -1;
        UpdateRowSelection();
    }

    /// <summary>Define a célula ativa.</summary>
    private void SetCell(int row, SigefColumn column)
    {
        activeCell = (row, column);
        UpdateRowSelection();
    }

    // seleção por clique/ctrl, intervalo por shift, célula ativa e edição.
    private void CellPressed(int row, SigefColumn column, PointerPressedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(this);
        if (point.Properties.IsRightButtonPressed)
        {
            // A right click keeps the current selection when the row is already in it, so a
            // context action can apply to every selected row.
            if (!selectedRows.Contains(row)) SelectRows([row]);
            SetCell(row, column);
            return;
        }

        copyTarget.Focus();
        var mod = e.KeyModifiers;
        // The column anchor is kept during a Shift click and reset by any other click, or when it
        // has not been set yet.
        if (!mod.HasFlag(KeyModifiers.Shift) || blockStartColumn is null) blockStartColumn = column;

        if (mod.HasFlag(KeyModifiers.Shift) && anchorRow >= 0)
        {
            // SelectRows resets anchorRow to the lowest selected row, so the Shift anchor is saved here
            // and restored afterwards. With anchor 5 and a click on row 2, rows 2 to 5 are
            // selected and the anchor stays at 5, not 2.
            int anchor = anchorRow;
            // Rows hidden by the issue filter are left out of a Shift range.
            SelectRows(Enumerable.Range(Math.Min(anchor, row), Math.Abs(row - anchor) + 1).Where(IsRowVisible));
            anchorRow = anchor;
        }
        else if (mod.HasFlag(KeyModifiers.Control))
        {
            // Ctrl toggles the row: it is removed if present and added otherwise. The clicked row
            // then becomes the anchor.
            if (!selectedRows.Remove(row)) selectedRows.Add(row);
            anchorRow = row;
        }
        else
        {
            // A plain click on an already selected row in a column listed in SingleClickColumns keeps the
            // selection, so a multi-row selection survives starting an edit.
            if (!selectedRows.Contains(row) || !SingleClickColumns.Contains(column)) SelectRows([row]);
            anchorRow = row;
        }

        SetCell(row, column);
        // An index past the end of the rows gives null, and then no zoom happens.
        if (Snapshot?.Rows.ElementAtOrDefault(row) is { } picked) Zoom?.Invoke([picked.Vertex.Position]);
        // Editing starts only on a click with no modifiers, and only in an SingleClickColumns column or on a
        // double click.
        if (mod == KeyModifiers.None && (SingleClickColumns.Contains(column) || e.ClickCount >= 2)) BeginEdit(row, column);
        e.Handled = true;
    }

    /// <summary>
    /// Indica se a tecla, vinda da grade, é tratada pelo painel: setas, Enter, Esc, F2
    /// e Ctrl+A, Ctrl+C, Ctrl+D e Ctrl+V.
    /// </summary>
    public bool HandlesKey(KeyEventArgs e)
    {
        // Only keys whose source is the grid itself or one of its descendants are handled, so text
        // boxes elsewhere keep their keys.
        bool inGrid = e.Source is Visual v && (v == copyTarget || copyTarget.IsVisualAncestorOf(v));
        return inGrid && (e.Key is Key.Enter or Key.Escape or Key.Left or Key.Up or Key.Right or Key.Down or Key.F2 ||
               (e.Key is Key.A or Key.C or Key.D or Key.V && e.KeyModifiers.HasFlag(KeyModifiers.Control)));
    }
}

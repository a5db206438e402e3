using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Geometry;
using JalteTia.Geo.Sigef;

namespace JalteTia.App.Dialogs;

public sealed partial class SigefTablePanel
{
    // ---- Próximo problema: ciclo pela lista do diagnóstico -------------------

    /// <summary>Próximo problema do diagnóstico — cicla pela lista dele, levando o cursor até a célula — e o devolve
    /// (null sem diagnóstico). Todo problema do projeto, inclusive o de outra gleba.</summary>
    public SigefIssue NextProblem()
    {
        var snap = Snapshot;
        if (snap?.Report is not { Issues.Count: > 0 }) return null;
        // The index advances before reading, so the first call after a reset shows issue 0; the
        // modulo wraps the last back to the first, e.g. with 3 issues 2 goes to 0.
        lastIssue = (lastIssue + 1) % snap.Report.Issues.Count;
        var issue = snap.Report.Issues[lastIssue];
        if (!snap.OfActive(issue))                                                // envolve outra gleba: traz ela
        {
            var gleba = snap.Glebas.FirstOrDefault(g => snap.SheetOf(g) == issue.Sheet);
            if (gleba is not null)
            {
                // SelectGleba resets the problem cursor, so the index is kept and put back to
                // continue the cycle from the same issue; the snapshot is re-read because the
                // selection replaced it.
                var keep = lastIssue;
                SelectGleba(gleba.Number);
                lastIssue  = keep;
                snap = Snapshot;
            }
        }
        var tab = SigefSheet.TabOf(issue);
        SelectTab(tab);
        statusBar.Text = $"{lastIssue + 1}/{snap.Report.Issues.Count}  {IssueText(issue)}";

        if (tab == SigefSheet.TabVertices && issue.VertexIndex is int i
                                 && snap.Rows.ElementAtOrDefault(i) is { } rowOk)
        {
            var col = SigefSheet.ColumnsOf(issue, rowOk).FirstOrDefault();
            SelectRows(new[] { i });
            SetCell(i, col);
            ShowCell(i, col);
            ShowColumnSelectFeedback(i, col);
            Zoom?.Invoke(new[] { rowOk.Vertex.Position });
        }
        else if (SigefSheet.FieldKeyOf(issue) is { } key && FieldEditor(key) is { } ctl)
        {
            ctl.Focus();
        }
        return issue;
    }

    // ---- Blocos seguidos: a série e o preenchimento até ela ------------------

    /// <summary>Texto de status da última prévia de preenchimento.</summary>
    public string FillPreview
    {
        get => fillPreview;
        private set => fillPreview = value;
    }

    // ---- A tabela em colunas -------------------------------------------------

    /// <summary>Alça de preenchimento no canto da marquise da seleção atual.</summary>
    Border CreateFillHandle()
    {
        var handle = new Border
        {
            Name                = "MarqueeCorner", Width = 7, Height = 7,
            Margin              = new Thickness(0, 0, -1, -1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment   = VerticalAlignment.Bottom,
            Cursor              = new Cursor(StandardCursorType.Cross),
        };
        handle.Bind(Border.BackgroundProperty, handle.GetResourceObservable("AccentBrush"));
        ToolTip.SetTip(handle, "Preenche o intervalo em série: repete, cresce ou completa conforme o que está escrito");
        handle.PointerPressed  += OnFillHandlePressed;
        handle.PointerMoved    += OnFillHandleMoved;
        handle.PointerReleased += OnFillHandleReleased;
        handle.PointerCaptureLost += (_, _) => fillDragging = false;
        return handle;
    }
    /// <summary>Dá o foco à célula <c>row</c>/<c>column</c>. <c>blockFrom</c> fixa a coluna-âncora do bloco
    /// (sem ela, a própria coluna), e a ponta móvel segue a célula.</summary>
    public void FocusCell(int row, SigefColumn column, SigefColumn? blockFrom = null)
    {
        // Without an explicit anchor the block collapses to the focused column.
        blockStartColumn = blockFrom ?? column;
        SetCell(row, column);
    }

    void ResetFillHandle()
    {
        // Resetting clears the drag state and restores the handle's default tooltip after a
        // preview replaced it.
        fillDragging = false;
        fillTargetRow = -1;
        ClearFillPreview();
        ToolTip.SetIsOpen(activeCellFrame, false);
        ToolTip.SetTip(activeCellFrame, "Preenche o intervalo em série: repete, cresce ou completa conforme o que está escrito");
    }
    int RowAt(double y)
    {
        var rows = rowMarks.Where(kv => kv.Value.Item2.IsVisible).OrderBy(kv => kv.Key).ToList();
        if (rows.Count == 0) return -1;
        foreach (var (index, (_, cell)) in rows)
        {
            // Rows are scanned in index order, and the first whose bottom lies below y is taken; a
            // point past the last row falls to the last visible row.
            if (y < cell.Bounds.Bottom) return index;
        }
        return rows[^1].Key;
    }
    IEnumerable<int> VisibleRows(int from, int to)
    {
        return Enumerable.Range(from, Math.Max(0, to - from + 1)).Where(IsRowVisible);
    }

    // ---- Planilha: texto e células -------------------------------------------

    /// <summary>Índice da coluna na faixa das <c>Columns</c>.</summary>
    static int ColumnIndex(SigefColumn column)
    {
        var columns = Columns.ToList();
        return columns.FindIndex(c => c.Column == column);
    }

    /// <summary>O texto de uma célula.</summary>
    static string CellText(SigefRow row, SigefColumn column)
    {
        return row.Value(column);
    }

    /// <summary>Retira do lote o que não aceita escrita.</summary>
    static void DropUnwritable(SigefSnapshot snap, List<(int Row,
        SigefColumn Column, string Text)> cells)
    {
        // Only indices inside the current rows are tested; a row index beyond them is kept in the
        // batch.
        cells.RemoveAll(cell => snap.Rows.Count > cell.Row && !AcceptsWrite(cell.Column, snap.Rows[cell.Row]));
    }
    /// <summary>Intervalo e coluna atuais (seleção, depois célula ativa); null sem célula ativa.</summary>
    (int Row1, int Row2, SigefColumn Column)? CurrentRange()
    {
        if (activeCell is not { } active) return null;
        // A multi-row selection counts only if the active cell is inside it; otherwise the range
        // is just the active cell.
        if (selectedRows.Count > 1 && selectedRows.Contains(active.Row))
        {                             // o intervalo, se contínuo entre linhas visíveis (filtro pode pular)
            var visible = selectedRows.Where(IsRowVisible).ToList();
            // With a filter on, the selected visible rows must be all the visible rows between the
            // first and last, or the fill would jump over rows that are shown but not selected;
            // e.g. selection {2,5} with 3 and 4 visible falls back to the active row.
            if (visible.Count > 0 && VisibleRows(visible[0], visible[^1]).Count() == visible.Count)
                return (visible[0], visible[^1], active.Column);
        }
        return (active.Row, active.Row, active.Column);
    }

    /// <summary>Planeja o preenchimento da seleção até <c>toRow</c> na coluna ativa: as linhas visíveis do intervalo
    /// são a fonte, as visíveis até <c>toRow</c> o destino. <c>invert</c> (Shift) troca a escolha entre série e
    /// cópia. Null com o texto do motivo em <c>error</c> se não dá.</summary>
    public FillPlan PlanFill(int toRow, bool invert, out string error)
    {
        error = null;
        var snap = Snapshot;
        if (snap is not { Rows.Count: > 0 }
            || CurrentRange() is not (var row1, var row2, var column)
            || toRow >= row1 && toRow <= row2)
            return null;
        if (column is SigefColumn.E or SigefColumn.N && !CoordinatesUnlocked)
        {
            error = "Coordenadas estão travadas — ative o cadeado " + Chip.Lock + " da barra (Ctrl+L) para editar";
            return null;
        }
        var down = toRow > row2;
        var sources = VisibleRows(row1, row2).ToList();
        var targets = down
            ? VisibleRows(row2 + 1, Math.Min(toRow, snap.Rows.Count - 1)).ToList()
            : VisibleRows(Math.Max(0, toRow), row1 - 1).Reverse().ToList();
        // Filling upward walks away from the selection, so sources and targets are both ordered
        // from the edge nearest the fill outward; the series then continues in that direction.
        if (!down) sources.Reverse();
        if (targets.Count == 0) return null;
        var values = sources.Select(r => CellText(snap.Rows[r], column)).ToList();
        // The vertex column is a series by default even from a single value; other columns need
        // two or more values and must not be in CopiedByDefaultColumns. Shift flips this default.
        var seriesByDefault = column == SigefColumn.Vertice || !CopiedByDefaultColumns.Contains(column) && values.Count > 1;
        // Columns in AlwaysCopiedColumns are always copied, whatever Shift says, and a series is used only when
        // the values actually form one.
        var series = !AlwaysCopiedColumns.Contains(column) && seriesByDefault != invert && FillSeries.HasSeries(values);
        var cells = targets.Zip(FillSeries.Extend(values, targets.Count, series)).ToList();
        // The whole batch is checked before anything is written; any error cancels the plan.
        error = ValidarEdicoes(snap, [.. cells.Select(cell => (cell.First, column, cell.Second))]);
        return error != null ? null : new(column, cells, series);
    }
    /// <summary>Sombreia as células que o preenchimento até <c>toRow</c> escreveria e devolve o texto de status.</summary>
    public string PreviewFill(int toRow, bool invert = false)
    {
        ClearFillPreview();
        var plan = PlanFill(toRow, invert, out var error);
        if (plan is null)
        {
            FillPreview = error ?? string.Empty;
        }
        else
        {
            foreach (var (row, _) in plan.Cells)
            {
                if (Cell(row, plan.Column)?.Child is not Panel panel) continue;
                var shade = new Border { Name = "FillPreviewShade", IsHitTestVisible = false, Opacity = 0.25 };
                shade.Bind(Border.BackgroundProperty, shade.GetResourceObservable("AccentBrush"));
                // The shade goes in at index 0 so it sits under the cell content, and it ignores
                // hit testing so the cell stays clickable.
                panel.Children.Insert(0, shade);
                fillPreviewShades.Add(shade);
            }
            FillPreview = $"{plan.Cells[^1].Item2}  —  {plan.Cells.Count} células" + (plan.Series ? ", em série" : ", cópia");
        }
        // The tooltip opens only while the handle is being dragged and there is some text to show.
        if (fillDragging && FillPreview.Length > 0)
        {
            ToolTip.SetTip(activeCellFrame, FillPreview);
            ToolTip.SetIsOpen(activeCellFrame, true);
        }
        return FillPreview;
    }
    void ClearFillPreview()
    {
        foreach (var shade in fillPreviewShades)
            (shade.Parent as Panel)?.Children.Remove(shade);
        fillPreviewShades.Clear();
    }
    /// <summary>Preenche da seleção até <c>toRow</c>; sem plano, mostra o motivo e devolve 0.</summary>
    public int FillTo(int toRow, bool invert = false)
    {
        ClearFillPreview();
        var plan = PlanFill(toRow, invert, out var error);
        if (plan is null)
        {
            if (error != null) Mensagem(error);
            return 0;
        }
        return AplicarEdicoes(plan.Cells.Select(cell => (cell.Item1, plan.Column, cell.Item2)).ToList());
    }
    /// <summary>Preenche da seleção até a última linha visível.</summary>
    public int FillToEnd(bool invert = false)
    {
        // With no visible row the maximum is -1, which the check below always turns into the "no
        // rows below" message.
        var last = rowMarks.Where(kv => kv.Value.Item2.IsVisible).Select(kv => kv.Key).DefaultIfEmpty(-1).Max();
        if (CurrentRange() is not (_, var row2, _) || last <= row2)
        {
            Mensagem("Não há linhas abaixo da seleção para preencher");
            return 0;
        }
        return FillTo(last, invert);
    }
    /// <summary>Copia para baixo: a primeira linha da seleção vai às demais; com uma só linha, vem a visível de cima.</summary>
    public int FillSelectionDown()
    {
        var snap = Snapshot;
        if (snap is not { Rows.Count: > 0 } || activeCell is not { } active) return 0;
        List<int> rows = selectedRows.Count > 1 && selectedRows.Contains(active.Row) ? selectedRows.Where(IsRowVisible).ToList() : [active.Row];
        // With a single row the source is the nearest visible row above it; for row 0 there is
        // none and -1 stops the copy.
        var source = rows.Count > 1 ? rows[0] : VisibleRows(0, active.Row - 1).DefaultIfEmpty(-1).Last();
        if (source < 0)
        {
            Mensagem("Não há linha acima para copiar");
            return 0;
        }
        var text = CellText(snap.Rows[source], active.Column);
        // A single row is itself the target; with several, the first is the source and only the
        // rest are written.
        var targets = rows.Count <= 1 ? rows : rows.Skip(1);
        return AplicarEdicoes(targets.Select(row => (row, active.Column, text)).ToList());
    }
    /// <summary>Colunas do bloco: da coluna-âncora à coluna da célula ativa, na ordem das <c>Columns</c>.</summary>
    List<SigefColumn> BlockColumns()
    {
        if (activeCell is not { } active) return new();
        var anchor = blockStartColumn ?? active.Column;
        var from = ColumnIndex(anchor);
        var to = ColumnIndex(active.Column);
        // The block spans anchor to active column in either direction, e.g. indices 5 and 2 give
        // columns 2 through 5.
        return Columns.Skip(Math.Min(from, to)).Take(Math.Abs(from - to) + 1).Select(c => c.Column).ToList();
    }
    List<int> BlockRows()
    {
        return activeCell is { } active
            ? (selectedRows.Count > 1 && selectedRows.Contains(active.Row) ? selectedRows.Where(IsRowVisible).ToList() : new(1) { active.Row })
            : new();
    }
    /// <summary>Copia o bloco da seleção ou da célula como texto (colunas por TAB), guarda-o e o devolve.</summary>
    public string CopyBlock()
    {
        if (Snapshot is not { Rows.Count: > 0 } snap)
            return string.Empty;
        var columns = BlockColumns();
        var text = string.Join("\r\n", BlockRows().Select(i => string.Join("\t", columns.Select(column => CellText(snap.Rows[i], column)))));
        lastCopiedBlock = text;
        return text;
    }
    /// <summary>Cola um bloco TAB/nova-linha a partir da primeira coluna do bloco: um valor único vai a cada célula
    /// do bloco; senão as linhas da seleção (ou as visíveis a partir dela) recebem as do texto, repetidas em ciclo.</summary>
    public int PasteBlock(string text)
    {
        if (Snapshot is not { Rows.Count: > 0 } snap || activeCell is null) return 0;
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        // A trailing newline would leave an empty last line, so it is dropped; a text made only of
        // an empty line keeps it.
        if (lines.Count > 1 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);   // trailing
        var tsv = lines.Select(line => line.Split('\t')).ToList();
        var columns = BlockColumns();
        var rows = BlockRows();
        var updates = new List<(int Row,
            SigefColumn Column, string Text)>();
        // A single cell with no tab or newline is spread over every cell of the block.
        if (tsv is [[var value]])                                   // valor único: vai a cada célula do bloco
            updates.AddRange(rows.SelectMany(i => columns.Select(column => (i, column, value))));
        else
        {
            // When the selection has fewer rows than the pasted text, the block grows downward
            // over the visible rows from the first selected one, taking as many as the text has
            // lines; a selection at least as large keeps its rows and the text lines repeat in a cycle (k %
            // tsv.Count).
            var rows2 = rows.Count >= tsv.Count ? rows : VisibleRows(rows[0], snap.Rows.Count - 1).Take(tsv.Count).ToList();
            var start = ColumnIndex(columns[0]);
            for (var k = 0; k < rows2.Count; k++)
            {
                var rowParts = tsv[k % tsv.Count];
                // Parts past the last column of the table are dropped.
                for (var j = 0; j < rowParts.Length && start + j < Columns.Count; j++)
                    updates.Add((rows2[k], Columns[start + j].Column, rowParts[j]));
            }
        }
        return AplicarEdicoes(updates);
    }
}

/*
 * Drives keyboard navigation, inline cell editing and bulk edits on the SIGEF sheet panel. Key
 * handlers and public actions resolve a (row, column) target from activeCell or the row selection.
 * BeginEdit then swaps the display cell for a combo box, autocomplete box or text box, and EndEdit
 * reads the value back, widens it to the selected rows through EditTargetRows and writes it with
 * CommitCells. Writes go through RunEdit, mostly with SigefSheet.SetCells inside a session and
 * transaction. editingCell is the shared flag that blocks shortcuts while an editor is open and
 * makes EndEdit act once per edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Entities;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;

#nullable enable

namespace JalteTia.App.Dialogs;

public sealed partial class SigefTablePanel : DockPanel
{
    /// <summary>Atalhos só com foco na folha, fora de campos de edição.</summary>
    public void OnTableKey(object? sender, KeyEventArgs e)
    {
        // Shortcuts are ignored while a cell editor is open or the sheet has no rows, so the
        // editor keeps its own Enter and Escape keys.
        if (editingCell is not null || Snapshot is not { Rows.Count: > 0 } snapshot) return;
        // Without an active cell, the target is the lowest selected row (or row 0) in the Vertice
        // column; e.g. rows {3, 7} selected gives (3, Vertice).
        var (row, column) = activeCell ?? (selectedRows.Count > 0 ? selectedRows.Min : 0, SigefColumn.Vertice);
        var columnIndex = Columns.ToList().FindIndex(item => item.Item1 == column);
        switch (e.Key)
        {
            case Key.F2:
            case Key.Enter:
                BeginEdit(row, column);
                break;
            // Escape collapses a multi-row selection back to the current row.
            case Key.Escape:
                SelectRows(new[] { row });
                break;
            case Key.Up:
            case Key.Down:
                var direction = e.Key == Key.Up ? -1 : 1;
                // Steps past rows that IsRowVisible rejects; e.g. going down from row 4 with rows
                // 5 and 6 hidden, target ends at 7.
                var target = row + direction;
                while (target >= 0 && target < snapshot.Rows.Count && !IsRowVisible(target)) target += direction;
                // If no visible row remains before either end, the selection stays as it was, but
                // the key is still marked handled.
                if (target < 0 || target >= snapshot.Rows.Count) break;
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && anchorRow >= 0)
                {
                    // The anchor is put back after SelectRows so that repeated Shift steps keep
                    // extending from the same row; anchor 2 and target 5 select rows 2 to 5, minus
                    // hidden ones.
                    var anchor = anchorRow;
                    SelectRows(Enumerable.Range(Math.Min(anchor, target), Math.Abs(target - anchor) + 1).Where(IsRowVisible));
                    anchorRow = anchor;
                }
                else SelectRows(new[] { target });
                // The active cell follows the new row in the same column and is scrolled into
                // view.
                SetCell(target, column);
                ShowCell(target, column);
                break;
            case Key.Left:
            case Key.Right:
                var delta = e.Key == Key.Left ? -1 : 1;
                var nextColumn = columnIndex + delta;
                while (nextColumn > 0 && nextColumn < Columns.Count && IsHiddenAt(nextColumn)) nextColumn += delta;
                // Stepping past either edge keeps the current column, e.g. Right from the last
                // column stays put.
                nextColumn = nextColumn >= Columns.Count || nextColumn < 0 ? columnIndex : nextColumn;
                // O ponto da seleção fica na coluna pedida; o Shift expande a área mantendo o ponto de partida.
                if (!e.KeyModifiers.HasFlag(KeyModifiers.Shift) || blockStartColumn is null)
                    blockStartColumn = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? column : Columns[nextColumn].Item1;
                SetCell(row, Columns[nextColumn].Item1);
                ShowCell(row, Columns[nextColumn].Item1);
                break;
            case Key.A when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                // Ctrl+A selects only the rows that IsRowVisible accepts.
                SelectRows(snapshot.Rows.Select(r => r.Index).Where(IsRowVisible));
                break;
            case Key.C when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                // The copy task is passed to FireAndForget instead of awaited, so the key handler
                // returns at once.
                FireAndForget(CopyBlock());
                break;
            case Key.V when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                PasteBlock();
                break;
            case Key.D when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                FillSelectionDown();
                break;
            default:
                // Unhandled keys return before e.Handled is set, so other handlers still receive
                // them.
                return;
        }
        e.Handled = true;
    }

    private ContextMenu CreateContextMenu()
    {
        // Only the Opening handler is attached here; the menu is created without items.
        var menu = new ContextMenu { Name = "SigefTableContextMenu" };
        menu.Opening += OnContextMenuOpening;
        return menu;
    }

    public static SigefVertexType? SuggestedType(SigefRow row)
    {
        // A suggestion is offered only when the row has a point whose type is still Unknown; the
        // point's name is what SigefCatalog.SuggestType judges.
        if (row.Vertex.Point is not { VertexType: SigefVertexType.Unknown } point) return null;
        return SigefCatalog.SuggestType(point.Name);
    }

    /// <summary>Aceita de uma vez todos os vértices com tipo preditivo confiável. Retorna quantos foram alterados.</summary>
    public int AcceptSuggestedTypes()
    {
        // Without a document nothing is edited and 0 is returned.
        if (documentProvider() is not { } document) return 0;
        // Item1 of the RunEdit result is the count the edit delegate reports.
        return RunEdit((session, transaction) => ApplySuggestedTypes(session, transaction, document)).Item1;
    }

    /// <summary>Seleciona todos os segmentos com o confrontante da linha pedida.</summary>
    public void SelectConfrontante(int row)
    {
        // Rows out of range or without a confrontante side are ignored.
        if (Snapshot?.Rows.ElementAtOrDefault(row) is not { Side: { IsEmpty: false } } source) return;
        // Matching is by Side equality, so every segment of the same neighbour is selected,
        // whether visible or not.
        SelectRows(Snapshot.Rows.Where(r => r.Side == source.Side).Select(r => r.Index));
        SetCell(row, SigefColumn.Limite);
    }

    /// <summary>Aplica o limite da linha a todos os segmentos do mesmo confrontante.</summary>
    public int ApplyLimitToConfrontante(int row)
    {
        if (Snapshot?.Rows.ElementAtOrDefault(row) is not { Side: { IsEmpty: false } } source) return 0;
        // When the source limit is automatic, an empty rule is written instead of the cell text.
        var rule = source.LimitAutomatic ? string.Empty : source.Cells.Limit;
        // The targets include the source row itself.
        var rows = Snapshot.Rows.Where(r => r.Side == source.Side).Select(r => r.Index).ToList();
        return RunEdit((session, transaction) =>
            SigefSheet.SetCells(session, transaction, rows.Select(affected => (affected, SigefColumn.Limite, rule)).ToList())).Item1;
    }

    private void ShowColumnSelectFeedback(int row, SigefColumn column)
    {
        // Any earlier flash is stopped and removed first, so at most one feedback border is shown.
        copiedFlashTimer?.Stop();
        if (copiedFlash?.Parent is Panel oldPanel) oldPanel.Children.Remove(copiedFlash);
        if (Cell(row, column)?.Child is not Panel panel) return;
        var feedback = new Border { Name = "ColumnCopiedFeedback", IsHitTestVisible = false, Opacity = .6 };
        copiedFlash = feedback;
        feedback.Bind(Border.BackgroundProperty, feedback.GetResourceObservable("DockPanelBrush"));
        // Inserted at index 0 so it is drawn beneath the cell's content.
        panel.Children.Insert(0, feedback);
        var step = 0;
        // Every 140 ms FadeColumnCopiedFeedback receives the next step number, starting at 1;
        // keeping the timer in copiedFlashTimer lets a later call stop it.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        copiedFlashTimer = timer;
        timer.Tick += (_, _) => FadeColumnCopiedFeedback(panel, feedback, timer, ++step);
        timer.Start();
    }

    /// <summary>
    /// A multi-row edit applies only when the edited row belongs to a selection of two or more rows
    /// and the column is not Vertice, N or E; e.g. with {2, 3, 4} selected, editing row 3 in Limite
    /// targets all three, while editing row 5 targets only 5.
    /// </summary>
    private List<int> EditTargetRows(int row, SigefColumn column) =>
        selectedRows.Count > 1 && selectedRows.Contains(row) && column is not (SigefColumn.Vertice or SigefColumn.N or SigefColumn.E)
            ? selectedRows.ToList() : new List<int> { row };

    /// <summary>Entra em edição da célula: texto, lista de opções ou confrontantes sugeridos.</summary>
    public Control? BeginEdit(int row, SigefColumn column)
    {
        if (Snapshot?.Rows.ElementAtOrDefault(row) is not { } source) return null;
        if (Cell(row, column) is not { Parent: Grid grid } cell) return null;
        // The active cell is set even when coordinates are locked, so keyboard navigation
        // continues from that cell.
        activeCell = (row, column);
        // N and E stay read-only until CoordinatesUnlocked is set; the refusal goes to the status
        // bar and no editor is created.
        if ((column is SigefColumn.N or SigefColumn.E) && !CoordinatesUnlocked)
        {
            statusBar.Text = "Coordenadas bloqueadas para evitar alterações acidentais.";
            return null;
        }
        ShowCell(row, column);
        // From here on, editingCell blocks the table shortcuts until EndEdit clears it.
        editingCell = (row, column);
        var original = source.Value(column);
        Control editor;
        if (column is SigefColumn.Tipo or SigefColumn.Metodo or SigefColumn.Limite)
        {
            // Tipo offers a fixed list of three options, Metodo the catalog method codes and
            // Limite the LimitOptions list.
            IReadOnlyList<string> options = column switch
            {
                SigefColumn.Tipo => new[] { "TYPE_OPTION_1", "TYPE_OPTION_2", "TYPE_OPTION_3" },
                SigefColumn.Metodo => SigefCatalog.Methods.Select(item => item.Code).ToList(),
                _ => LimitOptions
            };
            var combo = new ComboBox
            {
                Name = "SigefInlineEditText",
                ItemsSource = options,
                SelectedItem = column == SigefColumn.Limite && source.LimitAutomatic ? "Automática" : original,
                Classes = { "SigefEditInput" }
            };
            // Picking an item commits at once; the DropDownClosed call that follows finds
            // editingCell already cleared and does nothing, while closing without a choice
            // cancels.
            combo.SelectionChanged += (_, _) => EndEdit(combo.SelectedItem as string);
            combo.DropDownClosed += (_, _) => EndEdit(null);
            editor = combo;
        }
        // As confrontações já revelam quais nomes o caderno usa; digitar basta para sugerir um deles.
        else if (column == SigefColumn.Confrontante)
        {
            var autoComplete = new AutoCompleteBox
            {
                Name = "SigefInlineEditText",
                Text = original,
                ItemsSource = Snapshot.State?.Confrontantes.ToList() ?? new List<string>(),
                MinimumPrefixLength = 0,
                FilterMode = AutoCompleteFilterMode.ContainsOrdinal,
                Classes = { "SigefEditInput" }
            };
            autoComplete.KeyDown += (_, event_) =>
            {
                // Esc fica com o editor: só deve fechar a lista de sugestões, sem desfazer o texto.
                if (event_.Key != Key.Enter) return;
                EndEdit(autoComplete.Text);
                event_.Handled = true;
            };
            // Leaving the box commits its text, so clicking elsewhere saves rather than cancels.
            autoComplete.LostFocus += (_, _) => EndEdit(autoComplete.Text);
            editor = autoComplete;
        }
        else
        {
            var textBox = new TextBox { Name = "SigefInlineEditText", Text = original, Classes = { "SigefEditInput" } };
            // Return commits and Escape cancels through CommitTextKey; losing focus commits as
            // well.
            textBox.KeyDown += (_, event_) => CommitTextKey(event_, () => textBox.Text ?? string.Empty);
            textBox.LostFocus += (_, _) => EndEdit(textBox.Text);
            editor = textBox;
        }
        // The display cell is hidden, and the editor takes its grid column and spans two columns
        // of the row grid.
        cell.IsVisible = false;
        Grid.SetColumn(editor, Grid.GetColumn(cell));
        Grid.SetColumnSpan(editor, 2);
        // Focus is deferred until the editor is attached, because an unattached control cannot
        // take focus. The caret goes to the end of the text. The handler is subscribed before the
        // editor is added, since adding it to a shown sheet attaches it at once.
        editor.AttachedToVisualTree += (_, _) => { editor.Focus(); if (editor is TextBox text) text.CaretIndex = text.Text?.Length ?? 0; };
        grid.Children.Add(editor);
        return editor;
    }

    /// <summary>
    /// Only Return and Escape are consumed, and the text delegate is read only on Return; other
    /// keys reach the TextBox as usual.
    /// </summary>
    private void CommitTextKey(KeyEventArgs e, Func<string> text)
    {
        if (e.Key is not (Key.Return or Key.Escape)) return;
        EndEdit(e.Key == Key.Return ? text() : null);
        e.Handled = true;
    }

    public void EndEdit(string? value)
    {
        // Returns when no edit is open, so the overlapping calls from key, selection and
        // focus-loss handlers take effect only once.
        if (editingCell is not { } editing) return;
        var (row, column) = editing;
        // Cleared before committing, so focus changes caused by the commit cannot re-enter this
        // edit.
        editingCell = null;
        if (value is not null && Snapshot is { } snapshot)
        {
            // Targets whose value already equals the new one are dropped; retyping the same text
            // leaves no targets and ends in Reload.
            var targets = EditTargetRows(row, column)
                .Where(target => snapshot.Rows.ElementAtOrDefault(target) is { } affected && affected.Value(column) != value).ToList();
            if (targets.Count > 0)
            {
                CommitCells(targets, column, value);
                // Focus returns to copyTarget on both paths so the sheet shortcuts work again
                // after editing.
                copyTarget.Focus();
                return;
            }
        }
        // Cancelled or unchanged edits end in Reload rather than a write.
        Reload();
        copyTarget.Focus();
    }

    public bool CommitCell(int row, SigefColumn column, string? value) => CommitCells([row], column, value);

    public bool CommitCells(IReadOnlyList<int> rows, SigefColumn column, string? value)
    {
        // The coordinate lock is checked here too, because CommitCell and CommitCells can be
        // called without BeginEdit; the message goes to LastErrors and the status bar.
        if ((column is SigefColumn.N or SigefColumn.E) && !CoordinatesUnlocked)
        {
            LastErrors = ["Coordenadas bloqueadas para evitar alterações acidentais."];
            statusBar.Text = LastErrors[0];
            return false;
        }
        return RunEdit((session, transaction) =>
            SigefSheet.SetCells(session, transaction, rows.Select(row => (row, column, value ?? string.Empty)).ToList())).Item1 > 0;
    }

    /// <summary>Copia o valor da célula para as linhas abaixo dela. Retorna quantas foram alteradas.</summary>
    public int FillDown(int row, SigefColumn column)
    {
        // Fails with no snapshot, a column outside FillableColumns, or the last row; e.g. with 10
        // rows, row 9 has nothing below.
        if (Snapshot is not { } snapshot || !SigefSheet.FillableColumns.Contains(column) || row >= snapshot.Rows.Count - 1)
        {
            // The message tells a non-fillable column apart from the lack of a row below; with no
            // snapshot and a fillable column, the latter is reported.
            LastErrors = [SigefSheet.FillableColumns.Contains(column) ? "Copiar para baixo precisa de uma linha abaixo." : "Esta coluna não admite copiar para baixo."];
            statusBar.Text = LastErrors[0];
            return 0;
        }
        var value = CellText(snapshot.Rows[row], column);
        // Targets every row after the source, visible or not; e.g. row 2 of 6 gives targets 3, 4
        // and 5.
        var changes = Enumerable.Range(row + 1, snapshot.Rows.Count - row - 1).Select(target => (target, column, value)).ToList();
        DropUnwritable(snapshot, changes);
        // Once DropUnwritable has pruned the list, an empty result returns 0 without starting an
        // edit.
        if (changes.Count == 0) return 0;
        return RunEdit((session, transaction) => SigefSheet.SetCells(session, transaction, changes)).Item1;
    }
}

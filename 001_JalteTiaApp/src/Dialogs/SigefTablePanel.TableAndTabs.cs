/*
 * Builds the table view of the SIGEF panel and applies batches of cell edits to the drawing. The
 * view has a toolbar (coordinate lock, add point, batch attributes), a 2×2 grid of header, id
 * column and body scrollers whose offsets are kept in step, and a strip with one tab per gleba. An
 * edit batch is narrowed first: coordinate cells are dropped while the lock is on, then
 * `DropUnwritable` removes more. Confrontante names are then checked against existing point names,
 * and only a batch that passes goes to `RunEdit`. Cells, texts and row marks are read back through
 * the `cellBorders`, `cellTexts` and `rowMarks` dictionaries. Column widths are saved under the
 * enum names.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Geo.Sigef;
using JalteTia.IO;
using JalteTia.Rendering;
using JalteTia.App.Services.Sigef;

namespace JalteTia.App.Dialogs;

/// <summary>Widgets de coluna/cabeçalho + construção da tabela e das abas.</summary>
public sealed partial class SigefTablePanel : DockPanel
{
    /// <summary>
    /// Changes the caller's list in place and returns the first item of `RunEdit`'s result, or 0
    /// when nothing was written because there is no snapshot, no cell is left, or validation
    /// failed.
    /// </summary>
    private int AplicarEdicoes(List<(int row, SigefColumn column, string text)> cells)
    {
        if (Snapshot == null) return 0;
        var avisos = new List<string>();
        // While coordinates are locked, E and N cells are removed and a warning is kept. For
        // example, a batch of 3 cells with one E cell goes on with 2 cells.
        if (!CoordinatesUnlocked && cells.RemoveAll(c =>
                c.column is SigefColumn.E or SigefColumn.N) > 0)
        {
            avisos.Add("coordenadas bloqueadas");
        }

        // When the lock removed every cell, the first warning is shown, or the generic message if
        // there was none.
        if (cells.Count == 0)
        {
            Mensagem(avisos.FirstOrDefault() ?? "célula bloqueada");
            return 0;
        }

        DropUnwritable(Snapshot, cells);
        // DropUnwritable(Snapshot, cells) may remove further cells, so the count is checked again before
        // validation and the transaction.
        if (cells.Count == 0) return 0;
        var erro = ValidarEdicoes(Snapshot, cells);
        // One validation error rejects the whole batch, so no cell of it is written.
        if (erro != null) { Mensagem(erro); return 0; }
        // The cells are written into the drawing's own entities inside the edit's transaction.
        var id = RunEdit(
            (JalteTia.Editor.EditorSession session, JalteTia.Core.Model.Editing.Transaction tr) =>
                SigefSheet.SetCells(session, tr, cells));
        // Warnings are joined with " · " together with the strings in the second item of
        // `RunEdit`'s result.
        if (avisos.Count > 0)
        {
            Mensagem(string.Join(" · ", avisos.Concat(id.Item2)));
        }
        return id.Item1;
    }

    /// <summary>
    /// Erro bloqueante para o lote (nome vazio/duplicado no conjunto),
    /// null quando pode seguir.
    /// </summary>
    private string? ValidarEdicoes(
        SigefSnapshot snap, IReadOnlyList<(int row, SigefColumn column, string text)> cells)
    {
        // Only Confrontante cells are checked, so a batch without them always passes.
        var nomes = cells.Where(c => c.column == SigefColumn.Confrontante).ToList();
        if (nomes.Count == 0) return null;
        var linhas = nomes.Select(c => c.row).ToHashSet();
        var doc = documentProvider();
        // Collects the names of the surveyed points, without case, but leaves out each point whose
        // insert is the same object as the vertex insert of a row being edited. That way a row
        // keeps or recases its own name without a conflict. With no document the set is empty.
        var ocupados = doc == null
            ? new HashSet<string>()
            : PointSurvey.Points(doc).Where(p => !snap.Rows.Any(r => linhas.Contains(r.Index) && ReferenceEquals(r.Vertex.Insert, p.Item1)))
                .Select(p => p.Item2.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Also catches duplicates inside the batch: "A1" on one row and "a1" on another fail on
        // the second `Add`.
        var proprios = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var nome in nomes.Select(c => c.text))
        {
            if (ocupados.Contains(nome) || !proprios.Add(nome))
                return "marco '" + nome + "' já existe";
        }
        return null;
    }

    private void Mensagem(string texto)
    {
        // Replaces `LastErrors` with just this message and shows the same text in the status bar.
        LastErrors = [texto];
        statusBar.Text = texto;
    }

    /// <summary>
    /// Borda do realce de célula: fina, só a moldura — os traços da coluna
    /// (borda direita, agrupamento) precisam seguir visíveis por baixo.
    /// </summary>
    private static Border Moldura()
    {
        // Not hit-testable, so clicks reach the cell under the frame. The brush follows the
        // `FocusRing` resource through an observable rather than being read once.
        var moldura = new Border { Name = "cell-focus", BorderThickness = new Thickness(1), IsHitTestVisible = false };
        moldura.Bind(Border.BorderBrushProperty, moldura.GetResourceObservable(Tokens.FocusRing));
        return moldura;
    }

    /// <summary>
    /// Both events forward to private delegates, so subscribers attach to the same fields the class
    /// invokes.
    /// </summary>
    public event Action? ColumnWidthsChanged
    {
        add => columnWidthsChanged += value;
        remove => columnWidthsChanged -= value;
    }

    public event Action? HiddenColumnsChanged
    {
        add => hiddenColumnsChanged += value;
        remove => hiddenColumnsChanged -= value;
    }

    public bool CoordinatesUnlocked
    {
        // The lock state lives only in the check box. An indeterminate (null) state counts as
        // locked.
        get => coordinateLock.IsChecked == true;
        set => coordinateLock.IsChecked = value;
    }

    /// <summary>
    /// Returns the same collection instance that `Limpar` clears, not a copy.
    /// </summary>
    public IReadOnlyCollection<int> SelectedRows => selectedRows;
    public (int row, SigefColumn column)? FocusedCell => activeCell;
    public bool OnlyProblems
    {
        get => onlyProblems.IsChecked == true;
        set => onlyProblems.IsChecked = value;
    }

    /// <summary>
    /// Lookups return null for any row or column that currently has no built cell.
    /// </summary>
    public Border? Cell(int row, SigefColumn column) => cellBorders.GetValueOrDefault((row, column));

    public TextBlock? CellBlock(int row, SigefColumn column)
        => cellTexts.GetValueOrDefault((row, column));

    public string? CellText(int row, SigefColumn column) => CellBlock(row, column)?.Text;

    public SigefSeverity? CellMark(int row, SigefColumn column)
        => Cell(row, column)?.Tag as SigefSeverity?;

    public bool IsRowVisible(int row)
        => rowMarks.TryGetValue(row, out var pair) && pair.Item2.IsVisible;

    /// <summary>
    /// Keys are enum names so saved widths survive column reordering; the i-th column definition of
    /// headerRowGrid is assumed to line up with Columns[i].
    /// </summary>
    public Dictionary<string, double> ColumnWidths()
        => Columns.Select((c, i) => (Name: Enum.GetName(c.Column)!, Width: headerRowGrid.ColumnDefinitions[i].Width.Value))
            .ToDictionary(t => t.Name, t => t.Width);

    public void LoadColumnWidths(IReadOnlyDictionary<string, double>? widths)
    {
        // A null dictionary changes nothing. Keys that are not `SigefColumn` names are skipped.
        foreach (var (key, value) in widths ?? new Dictionary<string, double>())
        {
            if (Enum.TryParse<SigefColumn>(key, out var column))
            {
                SetColumnWidth(column, value);
            }
        }
    }


    private Control MontarTabela()
    {
        // When the lock changes, `MouseApply` runs first. If the lock was just opened while a
        // block start column and an active cell exist, editing resumes on that cell's row in that
        // column. Row selection visuals are refreshed last.
        coordinateLock.IsCheckedChanged += (_, _) =>
        {
            MouseApply();
            // O valor informado antes do desbloqueio é validado e aplicado agora.
            if (CoordinatesUnlocked && blockStartColumn is SigefColumn column && activeCell is { } cell)
            {
                BeginEdit(cell.Row, column);
            }
            UpdateRowSelection();
        };
        var adicionarLote = new Button { Name = "add-point", Content = "+ ponto", Classes = { "flat" } };
        ToolTip.SetTip(adicionarLote, "Adiciona um ponto às linhas selecionadas.");
        // The task from `ConfirmarTudo` is discarded, so the click handler does not wait for it.
        adicionarLote.Click += (_, _) => _ = ConfirmarTudo();
        var separadorAtributos = new TextBlock { Classes = { "meta" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0), Text = "·" };
        activeCellFrame = Moldura();
        var spAtributos = new MenuFlyout();
        // The menu is rebuilt from `SigefWorkspace.CampoCOD` on each opening. Each item applies
        // its attribute to the Confrontante column of the selected rows.
        spAtributos.Opening += (_, _) =>
        {
            blockStartColumn = null;    // o atributo não herda coluna de uma edição antiga
            spAtributos.Items.Clear();
            foreach (var atributo in SigefWorkspace.CampoCOD)
            {
                var item = new MenuItem { Header = atributo };
                item.Click += (_, _) => AplicarLote(SigefColumn.Confrontante, atributo);
                spAtributos.Items.Add(item);
            }
        };
        var lote = new Button
        {
            Name = "batch-attributes",
            Content = "Atributos ▾",
            Classes = { "flat" },
            Flyout = spAtributos
        };
        ToolTip.SetTip(lote, "Aplica um atributo comum às linhas selecionadas.");
        var barra = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(6, 2),
            Children = { coordinateLock, adicionarLote, lote, filterNotice, separadorAtributos }
        };
        BuildHeader();
        // The top scroller shows the column headers, the side scroller the fixed id column, and
        // the body scroller the cells.
        headerScroller.Content = headerRowGrid;
        sideScroller.Content = leftColumn;
        bodyScroller.Content = rightColumn;

        // The body drives the others: its horizontal offset goes to the header and its vertical
        // offset to the id column. Scrolling the id column pushes its vertical offset back to the
        // body. Header scrolling feeds back nothing.
        bodyScroller.ScrollChanged += (_, _) =>
        {
            headerScroller.Offset = headerScroller.Offset.WithX(bodyScroller.Offset.X);
            sideScroller.Offset = sideScroller.Offset.WithY(bodyScroller.Offset.Y);
        };
        sideScroller.ScrollChanged += (_, _) => bodyScroller.Offset = bodyScroller.Offset.WithY(sideScroller.Offset.Y);

        // The top-left `keyHeader` stays fixed. The header row scrolls only horizontally and the
        // id column only vertically.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        grade.Children.Add(keyHeader); Grid.SetRow(keyHeader, 0); Grid.SetColumn(keyHeader, 0);
        grade.Children.Add(headerScroller); Grid.SetRow(headerScroller, 0); Grid.SetColumn(headerScroller, 1);
        grade.Children.Add(sideScroller); Grid.SetRow(sideScroller, 1); Grid.SetColumn(sideScroller, 0);
        grade.Children.Add(bodyScroller); Grid.SetRow(bodyScroller, 1); Grid.SetColumn(bodyScroller, 1);
        // `copyTarget` wraps the whole grid, so keyboard handling and the context menu cover every
        // cell.
        copyTarget.Child = grade;
        copyTarget.KeyDown += OnTableKey;
        copyTarget.ContextMenu = CreateContextMenu();

        var tabela = new DockPanel();
        DockPanel.SetDock(barra, Dock.Top);
        DockPanel.SetDock(hintText, Dock.Top);
        DockPanel.SetDock(glebaTabs, Dock.Bottom);
        tabela.Children.Add(barra);
        tabela.Children.Add(hintText);
        tabela.Children.Add(glebaTabs);
        // `copyTarget` is added last so it takes the space left between the top bars and the
        // bottom tabs.
        tabela.Children.Add(copyTarget);
        return tabela;
    }

    /// <summary>Texto das abas visíveis; vazio quando ocultas.</summary>
    public IReadOnlyList<string> SheetTabs =>
        glebaTabs.IsVisible ? glebaTabs.Children.OfType<ToggleButton>().Select(t => (string)t.Tag!).ToList() : [];

    private void MontarAbas(SigefSnapshot snap)
    {
        glebaTabs.Children.Clear();
        // Tabs show only when there is more than one gleba. A single gleba leaves the strip empty
        // and hidden.
        glebaTabs.IsVisible = snap.Glebas.Count > 1;
        if (!glebaTabs.IsVisible) return;
        foreach (var gleba in snap.Glebas)
        {
            if (glebaTabs.Children.Count > 0)
            {
                // A separator goes before every tab except the first.
                glebaTabs.Children.Add(new Avalonia.Controls.Shapes.Path { Classes = { "sep" } });
            }

            var sheet = snap.SheetOf(gleba);
            // A gleba with an empty sheet gets no issue lookup, no status mark and the "(sem
            // identificação)" label.
            var issues = sheet.Length == 0 ? new List<SigefIssue>() : snap.IssuesOfSheet(sheet).ToList();
            var total = issues.Count(i => i.Severity == SigefSeverity.Error);
            // The mark is "×" if any issue is an error, "⚠" if there are issues but no errors, and
            // "✓" if there are none. With 2 errors and 1 warning: total is 2, the mark is "×", the
            // badge is "3" and the tooltip shows "2 erro(s), 1 aviso(s)".
            var chave = sheet.Length == 0 ? string.Empty : total > 0 ? "×" : issues.Count > 0 ? "⚠" : "✓";
            var acima = sheet.Length == 0 ? gleba.Name + " (sem identificação)" : sheet + " · " + gleba.Name;
            var marca = new TextBlock { Text = chave, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0) };
            marca.Bind(TextBlock.ForegroundProperty, marca.GetResourceObservable(total > 0 ? "Danger" : issues.Count > 0 ? "WarningBrush" : "SuccessBrush"));
            var badge = new TextBlock
            {
                Text = issues.Count == 0 ? string.Empty : issues.Count.ToString(SheetCulture),
                Classes = { "meta" },
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3, 0, 0, 0)
            };
            var aba = new ToggleButton
            {
                Name = "sheet-" + gleba.Number,
                Classes = { "tab" },
                IsChecked = gleba.Polyline == snap.State?.Polyline,
                Tag = string.Join(" · ", new[] { acima, chave, badge.Text }.Where(s => !string.IsNullOrEmpty(s)))
            };
            aba.Content = new StackPanel { Orientation = Orientation.Horizontal,
                Children = { new TextBlock { Text = acima, VerticalAlignment = VerticalAlignment.Center }, marca, badge } };
            var dica = $"{gleba.Name} — parcela {gleba.Parcela}, lado {gleba.Lado.ToLowerInvariant()} · {gleba.State.Vertices.Count} vértices";
            var detalhe = sheet.Length != 0
                ? issues.Count != 0
                    ? $"\n{total} erro(s), {issues.Count - total} aviso(s)"
                    : "\nSem problemas"
                : "\nFolha sem identificação";
            ToolTip.SetTip(aba, dica + detalhe);
            // The number is copied into a local so each click handler selects its own gleba.
            var numero = gleba.Number;
            aba.Click += (_, _) => SelectGleba(numero);
            glebaTabs.Children.Add(aba);
        }
    }

    private void Limpar()
    {
        // Resets the selection, sets the anchor to -1, clears the active cell and block column,
        // and scrolls the body back to the origin before redrawing the selection.
        selectedRows.Clear(); anchorRow = -1; activeCell = null; blockStartColumn = null; bodyScroller.Offset = default;
        UpdateRowSelection();
    }

    /// <summary>Offset vertical do miolo e da coluna fixa de ids.</summary>
    public (double Body, double Header) VerticalScroll => (bodyScroller.Offset.Y, sideScroller.Offset.Y);
}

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

namespace JalteTia.App.Dialogs;

/// <summary>Widgets de coluna/cabeçalho + construção da tabela e das abas.</summary>
public sealed partial class SigefTablePanel : DockPanel
{
    private int AplicarEdicoes(List<(int row, SigefColumn column, string text)> cells)
    {
        if (Snapshot == null) return 0;
        var avisos = new List<string>();
        // Coordinate cells are removed from the batch while the lock is on; if anything else is
        // left, the rest still applies and the notice is shown after the commit.
        if (!CoordinatesUnlocked && cells.RemoveAll(c =>
                c.column is SigefColumn.X or SigefColumn.Y) > 0)
        {
            avisos.Add("coordenadas bloqueadas");
        }

        // Empty batch, either from the start or after the coordinate filter: the message names the
        // lock when that was the cause, otherwise a generic locked-cell notice, and nothing is
        // written.
        if (cells.Count == 0)
        {
            Mensagem(avisos.FirstOrDefault() ?? "célula bloqueada");
            return 0;
        }

        A(Snapshot, cells);
        // A(Snapshot, cells) may remove further cells, so the count is checked again before
        // validation and the transaction.
        if (cells.Count == 0) return 0;
        // Validation runs over the whole batch before any write, so a single bad name rejects
        // every cell in it.
        var erro = ValidarEdicoes(Snapshot, cells);
        if (erro != null) { Mensagem(erro); return 0; }
        var id = A(
            (JalteTia.Editor.EditorSession session, JalteTia.Core.Model.Editing.Transaction tr) =>
                JalteTia.Assistant.Engineering.LevantamentoStore.Edit(
                    session.Document, bloco =>
                    {
                        // The survey is recovered from the stored block and reapplied inside the
                        // same transaction, so the document edit and the derived geometry are
                        // committed together.
                        var re = JalteTia.Assistant.Engineering.LevantamentoStore.Recover(
                            bloco, session.Project.ProjectDir);
                        var falhas = LevantamentoPipeline.Reaplicar(re.Levantamento, session.Document, tr);
                        return (ChangedPelrimex: (IReadOnlyList<ulong>)falhas, Extra: (object?)null);
                    }));
        // Notices from the filter are shown together with the messages returned by the edit,
        // joined by " · "; with no notices, the messages from the edit are not shown here.
        if (avisos.Count > 0)
        {
            Mensagem(string.Join(" · ", avisos.Concat(id.Item2)));
        }
        // Returns the first item of the edit result; every early exit above returns 0.
        return id.Item1;
    }

    /// <summary>
    /// Erro bloqueante para o lote (nome vazio/duplicado no conjunto),
    /// null quando pode seguir.
    /// </summary>
    private string? ValidarEdicoes(
        SigefSnapshot snap, IReadOnlyList<(int row, SigefColumn column, string text)> cells)
    {
        // Only Confrontacao cells carry point names; a batch without them skips the name check
        // entirely.
        var nomes = cells.Where(c => c.column == SigefColumn.Confrontacao).ToList();
        if (nomes.Count == 0) return null;
        var linhas = nomes.Select(c => c.row).ToHashSet();
        var doc = fgX();
        // Points on rows being renamed are excluded from the taken set, so a point can keep its
        // own name or two rows can swap names in one batch.
        var ocupados = doc == null
            ? new HashSet<string>()
            : PointSurvey.Points(doc).Where(p => !linhas.Contains(p.Item1.Id))
                .Select(p => p.Item2.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Comparison ignores case in both sets, so "M-1" and "m-1" count as a duplicate, whether
        // against the document or within the batch.
        var proprios = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var nome in nomes.Select(c => c.text))
        {
            // The first collision stops the check, so only one name is reported even when several
            // clash.
            if (ocupados.Contains(nome) || !proprios.Add(nome))
                return "marco '" + nome + "' já existe";
        }
        return null;
    }

    private void Mensagem(string texto)
    {
        // Replaces rather than appends, so only the latest message is kept.
        LastErrors = [texto];
        fHb.Text = texto;
    }

    /// <summary>
    /// Borda do realce de célula: fina, só a moldura — os traços da coluna
    /// (borda direita, agrupamento) precisam seguir visíveis por baixo.
    /// </summary>
    private static Border Moldura() => new()
    {
        Name = "cell-focus",
        BorderThickness = new Thickness(1),
        IsHitTestVisible = false,
        [!Border.BorderBrushProperty] =
            Res.Observe(App.Brushes.FocusRing)
    };

    public event Action? ColumnWidthsChanged
    {
        add => fhJ += value;
        remove => fhJ -= value;
    }

    public event Action? HiddenColumnsChanged
    {
        add => fhj += value;
        remove => fhj -= value;
    }

    public bool CoordinatesUnlocked
    {
        get => fhc.IsChecked == true;
        set => fhc.IsChecked = value;
    }

    public IReadOnlyCollection<int> SelectedRows => fhG;
    public (int row, SigefColumn column)? FocusedCell => fhH;
    public bool OnlyProblems
    {
        get => fHB.IsChecked == true;
        set => fHB.IsChecked = value;
    }

    public Border? Cell(int row, SigefColumn column) => fhE.GetValueOrDefault((row, column));

    public TextBlock? CellBlock(int row, SigefColumn column)
        => fhe.GetValueOrDefault((row, column));

    public string? CellText(int row, SigefColumn column) => CellBlock(row, column)?.Text;

    public SigefSeverity? CellMark(int row, SigefColumn column)
        => Cell(row, column)?.Tag as SigefSeverity?;

    public bool IsRowVisible(int row)
        => fhF.TryGetValue(row, out var pair) && pair.Body.IsVisible;

    /// <summary>
    /// Keys are enum names so saved widths survive column reordering; the i-th column definition of
    /// fHZ is assumed to line up with Columns[i].
    /// </summary>
    public Dictionary<string, double> ColumnWidths()
        => Columns.Select((c, i) => (Name: Enum.GetName(c.Column)!, Width: fHZ.ColumnDefinitions[i].Width.Value))
            .ToDictionary(t => t.Name, t => t.Width);

    /// <summary>
    /// Unknown keys are skipped, so widths saved for a column that no longer exists do not fail the
    /// load; null loads nothing.
    /// </summary>
    public void LoadColumnWidths(IReadOnlyDictionary<string, double>? widths)
    {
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
        // Pending pointer input is applied first; then a coordinate typed while the lock was on is
        // committed now that the lock is off.
        fhc.IsCheckedChanged += (_, _) =>
        {
            MouseApply();
            // O valor informado antes do desbloqueio é validado e aplicado agora.
            if (CoordinatesUnlocked && fHS is SigefColumn column)
            {
                Commit(column == SigefColumn.X ? fHT : fHU, false, column);
            }
            Restaurar();
        };
        var adicionarLote = new Button { Name = "add-point", Content = "+ ponto", Classes = { "flat" } };
        ToolTip.SetTip(adicionarLote, "Adiciona um ponto às linhas selecionadas.");
        adicionarLote.Click += (_, _) => _ = ConfirmarTudo();
        var separadorAtributos = new TextBlock { Classes = { "meta" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0), Text = "·" };
        fHR = Moldura();
        var spAtributos = new MenuFlyout();
        spAtributos.Opening += (_, _) =>
        {
            // Cleared so a batch attribute never goes to the column of an earlier, unfinished
            // edit.
            fHS = null;    // o atributo não herda coluna de uma edição antiga
            // Rebuilt on every opening so the menu follows the current CampoCOD list.
            spAtributos.Items.Clear();
            foreach (var atributo in SigefWorkspace.CampoCOD)
            {
                var item = new MenuItem { Header = atributo };
                item.Click += (_, _) => AplicarLote(SigefColumn.Confrontacao, atributo);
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
            Children = { fhc, adicionarLote, lote, fhD, separadorAtributos }
        };
        H();
        fhA.Content = fHZ;
        fha.Content = fHY;
        fhB.Content = fHy;

        // The body drives both frozen panes: the header follows horizontal scroll, the id column
        // follows vertical scroll.
        fhB.ScrollChanged += (_, _) =>
        {
            fhA.Offset = fhA.Offset.WithX(fhB.Offset.X);
            fha.Offset = fha.Offset.WithY(fhB.Offset.Y);
        };
        // Only the vertical link goes back from the id column; the header is not linked back to
        // the body.
        fha.ScrollChanged += (_, _) => fhB.Offset = fhB.Offset.WithY(fha.Offset.Y);

        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        grade.Children.Add(fHz); Grid.SetRow(fHz, 0); Grid.SetColumn(fHz, 0);
        grade.Children.Add(fhA); Grid.SetRow(fhA, 0); Grid.SetColumn(fhA, 1);
        grade.Children.Add(fha); Grid.SetRow(fha, 1); Grid.SetColumn(fha, 0);
        grade.Children.Add(fhB); Grid.SetRow(fhB, 1); Grid.SetColumn(fhB, 1);
        fhb.Child = grade;
        fhb.KeyDown += OnTableKey;
        fhb.ContextMenu = i();

        // With DockPanel, the last child fills the remaining space, so the table must be added
        // after the toolbar, the bar under it and the tabs.
        var tabela = new DockPanel();
        DockPanel.SetDock(barra, Dock.Top);
        DockPanel.SetDock(fhd, Dock.Top);
        DockPanel.SetDock(fhk, Dock.Bottom);
        tabela.Children.Add(barra);
        tabela.Children.Add(fhd);
        tabela.Children.Add(fhk);
        tabela.Children.Add(fhb);
        return tabela;
    }

    /// <summary>Texto das abas visíveis; vazio quando ocultas.</summary>
    public IReadOnlyList<string> SheetTabs =>
        fhk.IsVisible ? fhk.Children.OfType<ToggleButton>().Select(t => (string)t.Tag!).ToList() : [];

    private void MontarAbas(SigefSnapshot snap)
    {
        fhk.Children.Clear();
        // With one parcel or none, the tabs are hidden and the table shows that parcel alone.
        fhk.IsVisible = snap.Glebas.Count > 1;
        if (!fhk.IsVisible) return;
        foreach (var gleba in snap.Glebas)
        {
            // Separators go only between tabs, never before the first one.
            if (fhk.Children.Count > 0)
            {
                fhk.Children.Add(new Avalonia.Controls.Shapes.Path { Classes = { "sep" } });
            }

            var sheet = snap.SheetOf(gleba);
            // A parcel with no sheet identifier has no issues to count and gets an empty mark
            // instead of ✓.
            var issues = sheet.Length == 0 ? new List<SigefIssue>() : snap.IssuesOfSheet(sheet).ToList();
            var total = issues.Count(i => i.Severity == SigefSeverity.Error);
            // Errors take priority over warnings; e.g. 2 errors and 3 warnings give "×" with the
            // badge showing 5.
            var chave = sheet.Length == 0 ? string.Empty : total > 0 ? "×" : issues.Count > 0 ? "⚠" : "✓";
            var acima = sheet.Length == 0 ? gleba.Name + " (sem identificação)" : sheet + " · " + gleba.Name;
            var marca = new TextBlock { Text = chave, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0) };
            marca.Bind(TextBlock.ForegroundProperty, marca.GetResourceObservable(total > 0 ? "Danger" : issues.Count > 0 ? "WarningBrush" : "SuccessBrush"));
            var badge = new TextBlock
            {
                Text = issues.Count == 0 ? string.Empty : issues.Count.ToString(fgw),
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
            // The number is copied into a local so each click handler activates its own parcel.
            var numero = gleba.Number;
            aba.Click += (_, _) => Ativar(numero);
            fhk.Children.Add(aba);
        }
    }

    private void Limpar()
    {
        fhG.Clear(); fhg = -1; fhH = null; fHS = null; fhB.Offset = default;
        A(false);
    }

    /// <summary>Offset vertical do miolo e da coluna fixa de pelrimex.</summary>
    public (double Body, double Header) VerticalScroll => (fhB.Offset.Y, fha.Offset.Y);
}

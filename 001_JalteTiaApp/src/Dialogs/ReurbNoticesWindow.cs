/*
 * A dialog for tracking the notices sent to each confrontant of the document's memorial, and for
 * writing the letters and the tracking report. It works on a clone of the nucleus passed in. Load
 * builds one Row per notice item. Selecting a row copies that row's notice into the detail
 * controls (RefreshDetail), and CommitDetail copies the controls back into the same notice object.
 * PersistAll upserts every row's confrontant into the clone; save, report and letter generation
 * each call it only after a commit. The _loading flag silences the selection handlers while the
 * code itself changes the list or the controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Model;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Acompanhamento das notificações aos confrontantes do memorial: status, data, forma, prova e
/// observações de cada um, com geração das cartas e do relatório do acompanhamento.
/// </summary>
public sealed class ReurbNoticesWindow : UmbrellaWindow
{
    private const double HeaderHeight = 24;
    private const double LabelWidth = 96;

    /// <summary>
    /// The document only supplies the context and default output folder for the notice helpers; the
    /// window never edits it.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// A private clone made in the constructor, so edits and upserts stay here until a caller reads
    /// Nucleus.
    /// </summary>
    private readonly ReurbNucleus _nucleus;
    /// <summary>
    /// Bound as the list's ItemsSource, so adding or replacing an entry redraws the matching card
    /// through the item template.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = new();
    private readonly ListBox _list = new() { Name = TestPelrimex.ReurbNoticesList, Background = Brushes.Transparent };
    private readonly ComboBox _status = new() { Name = TestPelrimex.ReurbNoticesStatus, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox _date = new() { Name = TestPelrimex.ReurbNoticesDate, Watermark = "dd/mm/aa", Width = 110, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _form = new() { Name = TestPelrimex.ReurbNoticesForm, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox _proof = new() { Name = TestPelrimex.ReurbNoticesProof, Watermark = "PDF, JPG ou PNG?", IsReadOnly = true };
    private readonly TextBox _note = new() { Name = TestPelrimex.ReurbNoticesNote, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 56 };
    private readonly TextBlock _title = new() { Name = TestPelrimex.ReurbNoticesTitle, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _subtitle = new() { Name = TestPelrimex.ReurbNoticesSubtitle, Classes = { "Small", "Muted" }, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _hint = new() { Name = TestPelrimex.ReurbNoticesHint, Classes = { "Small", "Muted" }, TextWrapping = TextWrapping.Wrap, Text = "Uma carta por confrontante: destinatário, localização e153 1.00 0 1.3412 349.5158 27.4656 1055.5464 neste memorial." };
    private readonly TextBlock _summary = new() { Name = TestPelrimex.ReurbNoticesSummary, Classes = { "Small", "Muted" }, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    private readonly StackPanel _detail;
    /// <summary>
    /// True while code, not the user, changes the list or detail controls; the handlers return
    /// early so a refill cannot commit half-loaded values.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The row whose notice the detail controls are editing, or null when nothing is selected or
    /// the list is empty.
    /// </summary>
    private Row? _selection;

    /// <summary>Núcleo com os confrontantes atualizados.</summary>
    public ReurbNucleus Nucleus => _nucleus;
    /// <summary>
    /// Becomes true only through OnSave; closing with the "Fechar" button leaves it false.
    /// </summary>
    public bool Result { get; private set; }
    public DialogFooter Footer { get; }
    /// <summary>
    /// Exposes the last status line shown, which can be the count summary or a report or letters
    /// message.
    /// </summary>
    public string Summary => _summary.Text ?? string.Empty;

    public ReurbNoticesWindow(Document doc, ReurbNucleus nucleus)
    {
        _doc = doc;
        // Cloning keeps the caller's nucleus unchanged if the dialog is closed without saving.
        _nucleus = nucleus.Clone();
        Title = "Memorial urbanístico – Notificações aos confrontantes";
        CanResize = true; Width = 900; Height = 520; MinWidth = 780; MinHeight = 420;
        HelpCommand = "reurb-notificacoes";
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Both combo boxes list labels in the same order as ReurbNotice.Statuses and
        // ReurbNotice.Forms, so a SelectedIndex maps straight back to a key by position.
        _status.ItemsSource = ReurbNotice.Statuses.Select(static o => o.Label).ToList();
        _form.ItemsSource = ReurbNotice.Forms.Select(static o => o.Label).ToList();
        _list.ItemsSource = _rows;
        // Each row is drawn by Card, not by Row.ToString.
        _list.ItemTemplate = new FuncDataTemplate<Row>((row, _) => Card(row));
        // Troca de seleção mostra o detalhe do novo confrontante; troca de status grava o detalhe e
        // atualiza esse item (texto + ícone do status) na hora. O hint fica fixo: ele descreve a área
        // inteira, não só o item selecionado.
        _list.SelectionChanged += OnRowSelected;
        // Only the status combo commits on change; date, form, proof and note edits reach the
        // notice at the next commit, which runs on row change, status change, proof pick, save,
        // report or letter generation.
        _status.SelectionChanged += OnDetailChanged;
        var pick = new Button { Name = TestPelrimex.ReurbNoticesPick, Content = "...", Margin = new Thickness(6, 0, 0, 0) };
        ToolTip.SetTip(pick, "Escolher a prova da entrega.");
        pick.Click += OnPickProof;
        // The text box fills the star column and the "..." button sits in the Auto column, with a
        // 6 px gap between them.
        var proofRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,Auto") };
        proofRow.Children.Add(_proof);
        proofRow.Children.Add(pick);
        Grid.SetColumn(pick, 2);
        var holder = new FieldGrid(2, false, LabelWidth) { RowSpacing = 4 };
        _status.Width = 220; _form.Width = 220;
        holder.Add("Status", _status);
        holder.Add("Data da entrega", _date);
        holder.Add("Forma da entrega", _form);
        holder.Add("Arquivo da prova", proofRow, wide: true);
        holder.Add("Observações", _note, wide: true);
        _detail = new StackPanel { Name = TestPelrimex.ReurbNoticesDetail, Spacing = 6 };
        var header = new StackPanel { Spacing = 2 };
        header.Children.Add(_title);
        header.Children.Add(_subtitle);
        _detail.Children.Add(header);
        _detail.Children.Add(new SectionHeader("Monitoramento do confrontante", "clipboard-check", "Status, data, forma e prova da entrega.", null, holder, true));

        var dataHeader = BookHeaderRow();
        var bookBorder = new Border { Name = TestPelrimex.ReurbNoticesBookBorder, BorderThickness = new Thickness(1) };
        var bookPanel = new DockPanel();
        bookPanel.Children.Add(dataHeader);
        bookPanel.Children.Add(_list);
        bookBorder.Child = bookPanel;
        DockPanel.SetDock(dataHeader, Dock.Top);
        // Border and background come from theme resources through observables, so they follow a
        // theme switch without rebuilding the window.
        bookBorder.Bind(Border.BorderBrushProperty, bookBorder.GetResourceObservable(CadTheme.BorderKey));
        bookBorder.Bind(Border.BackgroundProperty, bookBorder.GetResourceObservable(CadTheme.Panel));
        var leftPanel = new DockPanel { Margin = new Thickness(10, 10, 5, 10) };
        DockPanel.SetDock(_summary, Dock.Top);
        leftPanel.Children.Add(_summary);
        leftPanel.Children.Add(bookBorder);
        var rightPanel = new DockPanel { Margin = new Thickness(5, 10, 10, 10) };
        DockPanel.SetDock(_hint, Dock.Bottom);
        rightPanel.Children.Add(_hint);
        rightPanel.Children.Add(new ScrollViewer { Content = _detail, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        // The two columns share width 13:10, so at the default 900 px width the left list gets
        // about 509 px and the detail about 391 px; the minimums of 380 and 370 add up to 750,
        // which is under the window's MinWidth of 780.
        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(13, GridUnitType.Star) { MinWidth = 380 },
                new ColumnDefinition(10, GridUnitType.Star) { MinWidth = 370 }
            }
        };
        body.Children.Add(leftPanel);
        body.Children.Add(rightPanel);
        Grid.SetColumn(rightPanel, 1);

        Footer = new DialogFooter("Salvar acompanhamento", "Fechar", 88, true);
        Footer.Ok.Name = TestPelrimex.ReurbNoticesSave; Footer.Cancel.Name = TestPelrimex.ReurbNoticesCancel;
        var report = new Button { Name = TestPelrimex.ReurbNoticesReport, Content = "Relatório" };
        ToolTip.SetTip(report, "Gerar o relatório consolidado (Excel) do acompanhamento de todos os confrontantes.");
        report.Click += OnReport;
        var full = new Button { Name = TestPelrimex.ReurbNoticesExtra, Content = "Gerar cartas…" };
        ToolTip.SetTip(full, "Criar as cartas .docx de todos os confrontantes (com a prova anexada), mais o relatório do acompanhamento.");
        full.Click += OnGenerateAll;
        Footer.Actions.Children.Add(full);
        Footer.Actions.Children.Add(report);
        Footer.Ok.Click += OnSave;
        // Closes with false without committing or persisting anything.
        Footer.Cancel.Click += (_, _) => Close(false);
        var root = new DockPanel();
        DockPanel.SetDock(Footer, Dock.Bottom);
        root.Children.Add(Footer);
        root.Children.Add(body);
        Content = root;

        // Runs last, after every control and handler is wired, so the first selection fills a
        // detail panel that already exists.
        Load();
    }

    private void Load()
    {
        var items = ReurbNotices.List(ReurbContext.Of(_doc), _nucleus);
        // Clearing the collection changes the list selection; with the flag on, OnRowSelected
        // ignores it instead of committing into a stale row.
        _loading = true;
        _rows.Clear();
        foreach (var item in items) _rows.Add(new Row(item));
        _loading = false;

        RefreshSummary();
        // Setting index 0 raises SelectionChanged with the flag off, and OnRowSelected then sets
        // _selection and fills the detail; an empty list is cleared by hand instead.
        if (_rows.Count > 0) _list.SelectedIndex = 0; else { _selection = null; RefreshDetail(); }
    }

    private void RefreshSummary()
    {
        // Counts rows whose status is confidential, for the summary line; the notice model
        // (ReurbNotice.Statuses) has no confidential status, so none is counted.
        var confidential = 0;
        // With no rows a fixed message replaces the count; otherwise the count is followed by the
        // confidential part.
        _summary.Text = _rows.Count == 0
            ? "Nenhum confrontante no memorial."
            : ReurbText.Count(_rows.Count, "nenhum confrontante", "confrontante", false) + (confidential > 0 ? "; " + ReurbText.Count(confidential, "marcado(s) como confidencial(is)", "marcado(s) como confidencial(is)", false) : "; sem confidenciais") + ".";
    }

    private void RefreshDetail()
    {
        _loading = true;
        // Disabling the whole panel stops edits when no confrontant is selected.
        _detail.IsEnabled = _selection is not null;
        if (_selection is null)
        {
            _title.Text = "Selecione um confrontante";
            _subtitle.Text = string.Empty;
            _status.SelectedIndex = -1; _date.Text = string.Empty; _form.SelectedIndex = -1; _proof.Text = string.Empty; _note.Text = string.Empty;
            _loading = false;
            return;
        }
        var confrontant = _selection.Item.Confrontant;
        // A blank or whitespace-only name is shown as "Sem nome"; the same rule applies in Card.
        _title.Text = confrontant.Name.Trim().Length > 0 ? confrontant.Name.Trim() : "Sem nome";
        _subtitle.Text = ReurbText.Join(" · ", "Lote " + _selection.Item.Span,
            confrontant.Registration.Trim().Length > 0 ? "Matrícula " + confrontant.Registration.Trim() : null,
            confrontant.Address);
        ToolTip.SetTip(_title, _title.Text);
        var notice = _selection.Item.Notice;
        // A key not found in the list gives -1, which Math.Max turns into 0; the first entry is
        // then shown, and the next commit stores that entry's key.
        _status.SelectedIndex = Math.Max(0, ReurbNotice.Statuses.ToList().FindIndex(o => o.Key == notice.Status));
        _date.Text = notice.Date;
        _form.SelectedIndex = Math.Max(0, ReurbNotice.Forms.ToList().FindIndex(o => o.Key == notice.Form));
        _proof.Text = notice.ProofPath;
        _note.Text = notice.Note;
        _loading = false;
    }

    /// <summary>
    /// Copies the detail controls into the selected notice, then refreshes that row's card and the
    /// summary.
    /// </summary>
    private void CommitDetail()
    {
        // Skips when nothing is selected or while controls are being filled, so RefreshDetail
        // never writes its own half-set values back.
        if (_selection is null || _loading) return;
        var notice = _selection.Item.Notice;
        // An out-of-range index leaves the stored status as it was, as when the combo is cleared
        // to -1.
        var s = _status.SelectedIndex; if (s >= 0 && s < ReurbNotice.Statuses.Count) notice.Status = ReurbNotice.Statuses[s].Key;
        // The date is stored trimmed as typed; no format check is made against the dd/mm/aa
        // watermark.
        notice.Date = _date.Text?.Trim() ?? string.Empty;
        var f = _form.SelectedIndex; if (f >= 0 && f < ReurbNotice.Forms.Count) notice.Form = ReurbNotice.Forms[f].Key;
        notice.ProofPath = _proof.Text?.Trim() ?? string.Empty;
        notice.Note = _note.Text?.Trim() ?? string.Empty;
        // Mesma referência segue selecionada na lista: só relê o ícone/status sem trocar a linha.
        var index = _rows.IndexOf(_selection);
        if (index >= 0)
        {
            // Replacing an item can drop the list selection, so the index is saved before the
            // replace and restored after it with the flag on to keep OnRowSelected from firing.
            var selected = _list.SelectedIndex;
            _loading = true;
            _rows[index] = _selection; // dispara atualização do item na lista
            _list.SelectedIndex = selected;
            _loading = false;
        }
        // Rebuilds the summary text, which also replaces any report or letters message shown
        // there.
        RefreshSummary();
    }

    /// <summary>
    /// Writes every row's confrontant into the cloned nucleus, not just the selected one; callers
    /// commit first so the current edits are included.
    /// </summary>
    private void PersistAll()
    {
        foreach (var row in _rows) ReurbConfrontantBook.Upsert(_nucleus, row.Item.Confrontant);
    }

    /// <summary>
    /// Order matters: the outgoing row is committed while _selection still points to it, and only
    /// then is the new row taken and shown.
    /// </summary>
    private void OnRowSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        CommitDetail();
        _selection = _list.SelectedItem as Row;
        RefreshDetail();
    }

    private void OnDetailChanged(object? sender, SelectionChangedEventArgs e) { if (!_loading) CommitDetail(); }

    /// <summary>
    /// Does nothing when no row is selected or the picker is cancelled; the filter allows PDF,
    /// JPEG, JPG, PNG, GIF and TIF.
    /// </summary>
    private async void OnPickProof(object? sender, RoutedEventArgs e)
    {
        if (_selection is null) return;
        var files = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Prova da entrega",
            AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Prova da entrega") { Patterns = new[] { "*.pdf", "*.jpeg", "*.png", "*.jpg", "*.gif", "*.tif" } } }
        });
        if (files.Count == 0) return;
        // Falls back to the file name when the picked item has no local path; the commit then
        // stores it in the selected notice.
        _proof.Text = files[0].TryGetLocalPath() ?? files[0].Name;
        CommitDetail();
    }

    /// <summary>
    /// Commits, persists, then closes with true, which is the only path that sets Result.
    /// </summary>
    private void OnSave(object? sender, RoutedEventArgs e) { CommitDetail(); PersistAll(); Result = true; Close(true); }

    private void OnReport(object? sender, RoutedEventArgs e) => BuildReport();

    /// <summary>
    /// Writes the report from the in-memory row items after the commit and persist, then shows the
    /// saved path in the summary line.
    /// </summary>
    private void BuildReport()
    {
        CommitDetail();
        PersistAll();
        var context = ReurbContext.Of(_doc);
        var items = new List<ReurbNoticeItem>();
        foreach (var row in _rows) items.Add(row.Item);
        var path = ReurbNotices.WriteReport(context, items, ReurbNotices.DefaultFolder(_doc));
        _summary.Text = "Relatório do acompanhamento salvo em " + path + ".";
    }

    /// <summary>
    /// Unlike BuildReport, this lists the items again from the nucleus after persisting, so the
    /// letters and report reflect the upserted state; the rows on screen are not reloaded.
    /// </summary>
    private void OnGenerateAll(object? sender, RoutedEventArgs e)
    {
        CommitDetail();
        PersistAll();
        var context = ReurbContext.Of(_doc);
        var items = ReurbNotices.List(context, _nucleus);
        if (items.Count == 0) { _summary.Text = "Nenhum confrontante no memorial."; return; }
        var folder = ReurbNotices.DefaultFolder(_doc);
        // Writes the letters and then the report into the same default folder; the summary reports
        // the letter file count and the folder.
        var paths = ReurbNotices.WriteLetters(context, items, folder, true, true);
        ReurbNotices.WriteReport(context, items, folder);
        _summary.Text = "Cartas geradas (" + ReurbText.Files(paths.Count) + ") em " + folder + ".";
    }

    /// <summary>
    /// Shared by the header and every card so their columns line up: fixed pixel widths from Cols,
    /// with the name column taking the remaining star width, which leaves Cols[1] unread.
    /// </summary>
    private static ColumnDefinitions BookColumns() => new()
    {
        new ColumnDefinition(Cols[0], GridUnitType.Pixel), new(1, GridUnitType.Star),
        new ColumnDefinition(Cols[2], GridUnitType.Pixel), new ColumnDefinition(Cols[3], GridUnitType.Pixel)
    };

    private static Border BookHeaderRow()
    {
        var grid = new Grid { ColumnDefinitions = BookColumns(), MinHeight = HeaderHeight, Margin = new Thickness(10, 0) };
        // Header labels take columns 0 to 3 in the same order as Card's cells.
        foreach (var (label, column) in new[] { ("Lote", 0), ("Confrontante", 1), ("Matrícula", 2), ("Status", 3) })
        {
            var t = new TextBlock { Text = label, Classes = { "Small", "Muted" }, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(t, column); grid.Children.Add(t);
        }
        var border = new Border { Child = grid };
        border.Classes.Add("PanelHeader");
        return border;
    }

    /// <summary>
    /// Pixel widths for the Lote, Matrícula and Status columns at positions 0, 2 and 3.
    /// </summary>
    private static readonly double[] Cols = { 70, 1, 104, 118 };

    /// <summary>
    /// Builds one list card: lot, name, registration and a status icon with its label.
    /// </summary>
    private static Control Card(Row? row)
    {
        // A null item gets an empty border rather than an exception.
        if (row is null) return new Border();
        var confrontant = row.Item.Confrontant;
        var status = row.Item.Notice.Status;
        var grid = new Grid { ColumnDefinitions = BookColumns(), MinHeight = 22, Margin = new Thickness(4, 0) };
        grid.Children.Add(Cell(row.Item.Span, 0));
        grid.Children.Add(Cell(confrontant.Name.Trim().Length > 0 ? confrontant.Name.Trim() : "Sem nome", 1));
        grid.Children.Add(Cell(confrontant.Registration.Trim().Length > 0 ? confrontant.Registration.Trim() : "—", 2));
        var stack = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new Icon { Kind = StatusIcon(status), Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(new TextBlock { Text = StatusLabel(status), Classes = { "Muted" }, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        // The tooltip shows the status label, or the raw key when the key is not in Statuses.
        ToolTip.SetTip(stack, ReurbNotice.Statuses.FirstOrDefault(o => o.Key == status)?.Label ?? status);
        Grid.SetColumn(stack, 3); grid.Children.Add(stack);
        return grid;
    }

    /// <summary>Ícone do status: entregue (notificado) e pendente têm ícone próprio; os demais, o ícone neutro.</summary>
    public static string StatusIcon(string status) => status switch
    {
        ReurbNotice.Sent => "check-circle",
        ReurbNotice.Pending => "clock",
        _ => "circle"
    };

    /// <summary>
    /// A status shows its label, or the raw key when it is unknown (the notice model has no
    /// presumed delivery).
    /// </summary>
    private static string StatusLabel(string status) => ReurbNotice.Statuses.FirstOrDefault(o => o.Key == status)?.Label ?? status;

    /// <summary>
    /// Each cell trims with an ellipsis and repeats its full text in a tooltip, so a cut-off value
    /// can still be read.
    /// </summary>
    private static TextBlock Cell(string text, int column)
    {
        var t = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0) };
        ToolTip.SetTip(t, text); Grid.SetColumn(t, column); return t;
    }

    /// <summary>
    /// Wraps one notice item; CommitDetail replaces a row with the same reference, so equality is
    /// by reference.
    /// </summary>
    private sealed class Row(ReurbNoticeItem item)
    {
        public ReurbNoticeItem Item => item;
        /// <summary>
        /// Joins lot, name, registration and status label (or raw key) with " · " into one line of
        /// text.
        /// </summary>
        public override string ToString()
        {
            var status = ReurbNotice.Statuses.FirstOrDefault(o => o.Key == item.Notice.Status)?.Label ?? item.Notice.Status;
            return $"{item.Span} · {item.Confrontant.Name} · {item.Confrontant.Registration} · {status}";
        }
    }
}

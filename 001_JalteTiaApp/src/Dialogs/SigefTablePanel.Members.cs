using Avalonia;
using Avalonia.Controls;
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Threading;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Shared members of the panel: the sheet keys, the table's columns and groups, and the toolbar's
/// handlers.
/// </summary>
public sealed partial class SigefTablePanel
{
    // The four sheet keys are SigefSheet's tab ids, in the order SigefSheet.Tabs lists them, so
    // the toggle row (built from SigefSheet.Tabs) and the bodies share one set of keys.
    public const string TabIdMem = SigefSheet.TabImovel;
    public const string TabPa = SigefSheet.TabDetentor;
    public const string TabSummary = SigefSheet.TabGlebas;
    public const string TabReport = SigefSheet.TabVertices;

    /// <summary>One table row's height; the header has two rows of it.</summary>
    public const double RowHeight = 24;

    /// <summary>The fixed chrome above the rows: toolbar, sheet toggles and the two header rows.</summary>
    public const double ChromeHeight = 40 + 30 + 2 * RowHeight;

    /// <summary>The table's columns, in the order <see cref="SigefColumn"/> declares them, with their titles and widths.</summary>
    static IReadOnlyList<(SigefColumn Column, string Title, double Width)> TableColumns =>
        Enum.GetValues<SigefColumn>().Select(c => (c, c.ToString(), c switch
        {
            SigefColumn.Vertice => 110d,
            SigefColumn.E or SigefColumn.N => 120d,
            SigefColumn.H => 80d,
            SigefColumn.SigmaE or SigefColumn.SigmaN or SigefColumn.SigmaH => 64d,
            SigefColumn.Confrontante => 200d,
            SigefColumn.Descritivo => 240d,
            _ => 100d,
        })).ToList();

    /// <summary>The header's group band: each group's title and how many columns it covers,
    /// together covering <see cref="Columns"/> in order; the first is the key column alone.</summary>
    public static readonly IReadOnlyList<(string Title, int Count)> Groups =
    [
        (nameof(SigefColumn.Vertice), 1),
        ("Ponto", 8),
        ("Limite", 5),
    ];

    static Grid BuildTableGrid(string name) => new()
    {
        Name = name,
        // Two lanes of label + input with a gap between them (see AddField).
        ColumnDefinitions = new ColumnDefinitions("Auto,Auto,24,Auto,Auto"),
        Margin = new Thickness(10, 6),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
    };

    static Border BuildCopyHint() => new()
    {
        Name = "SigefCopyHint",
        IsVisible = false,
        IsHitTestVisible = false,
        Padding = new Thickness(6, 2),
        Child = new TextBlock(),
    };

    /// <summary>The vertices sheet: the report's summary line, the issue stepper and the
    /// only-problems filter above the rows table.</summary>
    Control BuildReportTab()
    {
        _issueList.Click += (_, _) => NextProblem();
        onlyProblems.IsCheckedChanged += (_, _) =>
        {
            filterNotice.IsVisible = OnlyProblems;
            UpdateIssueFilter();
        };
        var report = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { _summary, _issueList, onlyProblems } };
        var body = new DockPanel();
        DockPanel.SetDock(report, Dock.Top);
        body.Children.Add(report);
        body.Children.Add(MontarTabela());
        return body;
    }

    /// <summary>Fills each sheet toggle's mark and issue count from the snapshot.</summary>
    void RefreshTabCounts()
    {
        foreach (var (key, (label, count)) in tabLabels)
        {
            var issues = Snapshot?.IssuesOf(key).Count() ?? 0;
            label.Text = Snapshot?.Mark(key) ?? string.Empty;
            count.Text = issues > 0 ? issues.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        }
    }

    void OnMaximizeClick(object? sender, RoutedEventArgs e) => SetMaximized(Maximize?.Invoke(null) ?? IsMaximized);

    void OnWindowModeClick(object? sender, RoutedEventArgs e) => SetMaximized(Maximize?.Invoke(!IsMaximized) ?? IsMaximized);

    void OnCloseClick(object? sender, RoutedEventArgs e) => IsVisible = false;

    void OnScalarToggled(object? sender, RoutedEventArgs e) => Reload();

    void OnGlebaSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var index = glebaPicker.SelectedIndex;
        // A selection made while the picker is filled from the snapshot is not the user's.
        if (!filling && index >= 0 && index < glebas.Count && !ReferenceEquals(glebas[index].Polyline, Snapshot?.State?.Polyline))
            SelectGleba(glebas[index].Number);
    }

    void OnPrimaryClick(object? sender, RoutedEventArgs e) => Reload();

    void OnSecondaryClick(object? sender, RoutedEventArgs e) => Run?.Invoke("SIGEF");

    void OnTertiaryClick(object? sender, RoutedEventArgs e) => Run?.Invoke("SIGEF");

    /// <summary>The status text is trimmed to the bar, so its whole text goes to the tooltip.</summary>
    void OnStatusBarPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextBlock.TextProperty) ToolTip.SetTip(statusBar, string.IsNullOrEmpty(statusBar.Text) ? null : statusBar.Text);
    }

    /// <summary>Numbers on the sheet are read and written in the invariant culture.</summary>
    static readonly CultureInfo SheetCulture = CultureInfo.InvariantCulture;

    /// <summary>The property fields placed in the right-hand lane of their grid.</summary>
    static readonly HashSet<string> RightLaneFields = new(StringComparer.Ordinal) { "nome_imovel", "natureza_area", "cns", "matricula", "cpf_cnpj", "par", "tipo_coordenada", "hemisferio" };

    /// <summary>Raised while the fields and rows are filled from a snapshot, so their handlers skip committing.</summary>
    bool filling;

    /// <summary>The issue <see cref="NextProblem"/> last showed; -1 before the first.</summary>
    int lastIssue = -1;

    /// <summary>The cell being edited in place, or null.</summary>
    (int Row, SigefColumn Column)? editingCell;

    /// <summary>True while a cell is open for editing in place; the host skips reloading then.</summary>
    public bool IsEditing => editingCell is not null;

    /// <summary>The glebas table below the property fields.</summary>
    readonly Grid glebaTable = new() { Name = "SigefGlebaTable", Margin = new Thickness(10, 6), HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>The active perimeter's one-line summary.</summary>
    readonly TextBlock perimeterLine = new() { Name = "SigefPerimeterLine", Margin = new Thickness(10, 2), TextWrapping = TextWrapping.Wrap };

    /// <summary>The report's summary line.</summary>
    readonly Label _summary = new() { Name = "SigefReportSummary", Margin = new Thickness(8, 4) };

    /// <summary>Steps through the report's issues; enabled while there are any.</summary>
    readonly Button _issueList = new() { Name = "SigefNextIssue", Content = "Próximo problema", Margin = new Thickness(8, 0) };

    /// <summary>The numeric columns: right-aligned and shown in a fixed format.</summary>
    static readonly HashSet<SigefColumn> NumericColumns = [SigefColumn.E, SigefColumn.N, SigefColumn.H, SigefColumn.SigmaE, SigefColumn.SigmaN, SigefColumn.SigmaH];

    /// <summary>Room kept below the rows for the horizontal scrollbar.</summary>
    const double HorizontalScrollbarRoom = 18;

    /// <summary>Set while the scroll views are being brought in line (see SyncScroll).</summary>
    bool syncingScroll;

    /// <summary>The key column's header cell, left of the column headers.</summary>
    readonly Grid keyHeader = new() { Name = "SigefKeyHeader" };

    /// <summary>The active cell, or null.</summary>
    (int Row, SigefColumn Column)? activeCell;

    /// <summary>The column a block selection starts from, or null for the active cell's own.</summary>
    SigefColumn? blockStartColumn;

    /// <summary>The lock that keeps the coordinate columns from being edited.</summary>
    readonly CheckBox coordinateLock = new() { Name = "SigefCoordinateLock", Content = "Editar coordenadas", VerticalAlignment = VerticalAlignment.Center };

    /// <summary>Shows only the rows that have issues.</summary>
    readonly CheckBox onlyProblems = new() { Name = "SigefOnlyProblems", Content = "Só pendências", VerticalAlignment = VerticalAlignment.Center };

    /// <summary>One tab per gleba over the table, when there are several.</summary>
    readonly StackPanel glebaTabs = new() { Name = "SigefSheetTabs", Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0) };

    /// <summary>The active cell's frame.</summary>
    Border activeCellFrame = new();

    /// <summary>Accepts every suggested vertex type at once (the batch "+" button).</summary>
    int ConfirmarTudo() => AcceptSuggestedTypes();

    /// <summary>Applies one value to the column of every selected row.</summary>
    bool AplicarLote(SigefColumn column, string value) => CommitCells([.. selectedRows], column, value);

    /// <summary>Drops a fill-handle drag in progress.</summary>
    void MouseApply() => ResetFillHandle();

    /// <summary>The fill handle at the active cell's corner.</summary>
    Border fillHandle = new();

    /// <summary>The rows that have any issue (read by the issue filter).</summary>
    readonly HashSet<int> rowsWithIssues = [];

    /// <summary>The columns whose cells open for editing on a single click: the option lists.</summary>
    static readonly HashSet<SigefColumn> SingleClickColumns = [SigefColumn.Tipo, SigefColumn.Metodo, SigefColumn.Limite];

    /// <summary>The copied-column flash over a cell, and the timer fading it.</summary>
    Border? copiedFlash;
    DispatcherTimer? copiedFlashTimer;

    /// <summary>The options of the limit column: automatic, then the catalogue's limits.</summary>
    static readonly IReadOnlyList<string> LimitOptions = ["Automática", .. SigefCatalog.Limits.Select(l => l.Code)];

    /// <summary>Fades the copied-column flash over six ticks, then removes it.</summary>
    static void FadeColumnCopiedFeedback(Panel panel, Border feedback, DispatcherTimer timer, int step)
    {
        feedback.Opacity = 0.6 * Math.Max(0, 6 - step) / 6;
        if (step < 6) return;
        timer.Stop();
        panel.Children.Remove(feedback);
    }

    /// <summary>Gives every row whose vertex has a reliable suggested type that type's code.</summary>
    (int, List<string>) ApplySuggestedTypes(EditorSession session, Transaction transaction, Document document)
    {
        var cells = (Snapshot?.Rows ?? []).Select(r => (r.Index, SuggestedType(r)))
            .Where(c => c.Item2 is not null)
            .Select(c => (c.Index, SigefColumn.Tipo, SigefCatalog.Code(c.Item2!.Value))).ToList();
        return cells.Count == 0 ? (0, []) : SigefSheet.SetCells(session, transaction, cells);
    }

    /// <summary>The table's context menu: the column and group toggles.</summary>
    void OnContextMenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        menu.Items.Clear();
        foreach (var item in ColumnMenuItems()) menu.Items.Add(item);
    }

    /// <summary>Puts the copied block on the clipboard without waiting for it.</summary>
    void FireAndForget(string text)
    {
        if (text.Length > 0 && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard) _ = clipboard.SetTextAsync(text);
    }

    /// <summary>Pastes the clipboard's text into the block.</summary>
    async void PasteBlock()
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard && await clipboard.GetTextAsync() is { Length: > 0 } text) PasteBlock(text);
    }

    /// <summary>Set while the fill handle is dragged; fillTargetRow is the row it points at (-1 none).</summary>
    bool fillDragging;
    int fillTargetRow = -1;

    /// <summary>Columns whose several values are copied rather than continued as a series by default.</summary>
    static readonly HashSet<SigefColumn> CopiedByDefaultColumns = [SigefColumn.Tipo, SigefColumn.Metodo, SigefColumn.Limite, SigefColumn.Confrontante];

    /// <summary>Columns a fill always copies.</summary>
    static readonly HashSet<SigefColumn> AlwaysCopiedColumns = [SigefColumn.Tipo, SigefColumn.Metodo, SigefColumn.Limite];

    /// <summary>The shades of the fill preview now drawn.</summary>
    readonly List<Border> fillPreviewShades = [];

    /// <summary>The last block copied.</summary>
    string lastCopiedBlock = string.Empty;

    string fillPreview = string.Empty;

    /// <summary>Whether a cell of the column can be written on the row: the marker's columns need the
    /// vertex's marker, the side's curation columns need the side's data (as SigefSheet.SetCells does).</summary>
    static bool AcceptsWrite(SigefColumn column, SigefRow row) => column switch
    {
        SigefColumn.Vertice or SigefColumn.Tipo or SigefColumn.Metodo or SigefColumn.E or SigefColumn.N or SigefColumn.H
            or SigefColumn.SigmaE or SigefColumn.SigmaN or SigefColumn.SigmaH => row.Vertex.Insert is not null,
        SigefColumn.Limite or SigefColumn.Confrontante => true,
        _ => !row.Side.IsEmpty,
    };

    void OnFillHandlePressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        fillDragging = true;
        fillTargetRow = -1;
        e.Pointer.Capture(sender as IInputElement);
        e.Handled = true;
    }

    void OnFillHandleMoved(object? sender, PointerEventArgs e)
    {
        if (!fillDragging) return;
        var row = RowAt(e.GetPosition(rightColumn).Y);
        if (row < 0 || row == fillTargetRow) return;
        fillTargetRow = row;
        PreviewFill(row, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
    }

    void OnFillHandleReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!fillDragging) return;
        var row = fillTargetRow;
        e.Pointer.Capture(null);
        ResetFillHandle();
        if (row >= 0) FillTo(row, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        e.Handled = true;
    }

    Action? columnWidthsChanged;
    Action? hiddenColumnsChanged;

    /// <summary>The columns after a key column and its resize gutter: the column's width and a 4-pixel gutter, none while hidden.</summary>
    IEnumerable<ColumnDefinition> ColumnPair(int index) =>
    [
        new ColumnDefinition(ColumnWidth(index), GridUnitType.Pixel),
        new ColumnDefinition(IsHiddenAt(index) ? 0 : 4, GridUnitType.Pixel),
    ];

    /// <summary>Theme resource keys (Styles/Tokens.axaml) the panel binds its brushes to.</summary>
    static class Tokens
    {
        public const string Danger = "Uc.ErrorBrush";
        public const string Warn = "Uc.WarnBrush";
        public const string Dim = "Uc.TextDimBrush";
        public const string TextSub = "Uc.TextDimBrush";
        public const string InputBackground = "Uc.FieldBrush";
        public const string InputBorder = "Uc.BorderBrush";
        public const string TransparentWhite = "Uc.ControlHoverBrush";
        public const string FocusRing = "Uc.AccentBrush";
        public const string Selection = "Uc.SelectBgBrush";
        public const string Band = "Uc.ListRowBrush";
        public const string RowBackground = "Uc.ListBgBrush";
    }

    /// <summary>Texts of the rows table; a hidden-string table none holds, so each reads as its own name.</summary>
    static class Phrases
    {
        public static string ErrorMark => nameof(ErrorMark);
        public static string LineSeparator => nameof(LineSeparator);
        public static string AutoLimitHint => nameof(AutoLimitHint);
        public static string ImportForData => nameof(ImportForData);
    }

    void AddGlebaCell(Control control, int row, int column)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        while (glebaTable.ColumnDefinitions.Count <= column) glebaTable.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        glebaTable.Children.Add(control);
    }

    /// <summary>A read-only cell of the glebas table; numbers align right.</summary>
    static TextBlock TextCell(string text, bool right) => new()
    {
        Text = text,
        Margin = new Thickness(4, 0),
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
    };

    /// <summary>A new perimeter drops the row that was waiting for a point.</summary>
    void CancelGeodesicDraw() => pendingRow = -1;

    string? KeyOf(object? editor) => fieldEditors.FirstOrDefault(e => ReferenceEquals(e.Value, editor)).Key;

    void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box || KeyOf(box) is not { } key) return;
        CommitField(key, box.Text ?? string.Empty);
        e.Handled = true;
    }

    void OnValueChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (filling || sender is not ComboBox combo || KeyOf(combo) is not { } key || combo.SelectedIndex < 0) return;
        // The clear entry stands for the empty value (see InputFor).
        var options = fieldOptions[key];
        var value = options[combo.SelectedIndex];
        CommitField(key, value == "— limpar —" ? string.Empty : Normalise(value));
    }

    void OnMunicipioPicked(object? sender, SelectionChangedEventArgs e)
    {
        if (!filling && municipioBox.SelectedItem is string name) AddMunicipio(name.Trim());
    }

    void OnMunicipioAdd(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        AddMunicipio((municipioBox.Text ?? string.Empty).Trim());
        e.Handled = true;
    }

    void ClearMunicipioText() => municipioBox.Text = string.Empty;

    void OnPullNeighbours(object? sender, RoutedEventArgs e) => statusBar.Text = ConfrontantePullBuilder.HintLine;
}

/// <summary>Texts of the boundary pull on the property sheet.</summary>
static class ConfrontantePullBuilder
{
    public static string HintLine => nameof(HintLine);
}

/// <summary>A read-only list the panel hands out.</summary>
sealed class SigefList<T>(IList<T> items) : ReadOnlyCollection<T>(items);

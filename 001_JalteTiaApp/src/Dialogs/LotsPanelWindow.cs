/*
 * Builds a resizable window that lists the lots of a document as a table, with one row per entry
 * from LotLabeling.Labeled, turned into a LotPanelRow and sorted by Rows. Reload fetches the
 * document through the Document delegate and stores the full list in AllRows. Filter then chooses
 * which of those rows the list box shows, depending on the checkbox, and rewrites the status line.
 * Selecting a row passes its lot to the Zoom callback. Headers, Columns and RenderRow all describe
 * the same six columns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Worksheet de terrenos — the designer's inventory of what is in the drawing: quadra, lot number,
/// area, perimeter, neighbours, critique. Lots that are normally invisible at drawing
/// scale ("cannot find") are listed with why. Click a row zooms the canvas to that lot — "cannot find"
/// never comes up.
/// </summary>
public sealed class LotsPanelWindow : UmbrellaWindow
{
    /// <summary>Column widths, pixels — the designer's mental model, not the XDATA order.</summary>
    public const string Columns = "64,60,100,110,*,80";

    /// <summary>
    /// Six titles for the six column widths in Columns; RenderRow emits six cells in the same
    /// order, so all three must change together.
    /// </summary>
    public static readonly string[] Headers = { "Quadra", "Nº", "Área (m²)", "Perímetro", "Confronta (ao norte / …)", "Uso" };

    /// <summary>
    /// Used with the "0.##" format so area and perimeter get the Portuguese comma separator and at
    /// most two decimals, e.g. 12.5 → "12,5" and 100 → "100".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtPt =
        System.Globalization.CultureInfo.GetCultureInfo("pt-PT");

    /// <summary>
    /// Read on every Reload rather than once, so a refresh sees whatever document the delegate
    /// returns at that moment; a null result gives an empty table.
    /// </summary>
    private readonly Func<Document?> Document;
    private readonly Action<Entity> Zoom;
    private readonly ListBox RowList;
    private readonly TextBlock Status;
    private readonly CheckBox Critical;
    /// <summary>
    /// Full, unfiltered list from the last Reload; Filter derives the visible rows and the counts
    /// from it.
    /// </summary>
    private List<LotPanelRow> AllRows = new();

    /// <summary>
    /// Gives a window over a fresh empty Document with a zoom callback that does nothing.
    /// </summary>
    public LotsPanelWindow()
        : this(() => new Document(), _ => { })
    {
    }

    public LotsPanelWindow(Func<Document?> document, Action<Entity> zoom)
    {
        Document = document;
        Zoom = zoom;
        Name = "LotsPanel";
        Title = "Terrenos — inventário";
        Width = 820;
        Height = 420;
        MinWidth = 520;
        MinHeight = 220;
        CanResize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        RowList = new ListBox { Name = "LotRows", Background = Brushes.Transparent };
        Critical = new CheckBox
        {
            Name = "OnlyAlert",
            Content = "Só os que precisam de atenção",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Toggling only re-filters AllRows; it does not re-read the document.
        Critical.IsCheckedChanged += (_, _) => Filter();
        Status = new TextBlock
        {
            Name = "PanelStatus",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 4),
        };
        RowList.ItemTemplate = new FuncDataTemplate<LotPanelRow>((row, _) => RenderRow(row));
        // Any change of selection that lands on a row zooms the canvas to that row's lot entity.
        RowList.SelectionChanged += (_, _) =>
        {
            if (RowList.SelectedItem is LotPanelRow row) Zoom(row.Lot);
        };

        // Table header + refresh in the chrome's body slot.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions(Columns), Height = 24 };
        // One header cell per column index, trimmed with an ellipsis when the column is narrower
        // than the title.
        for (int i = 0; i < Headers.Length; i++)
        {
            var title = new TextBlock { Text = Headers[i] };
            title.Classes.Add("umbrella-label");
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Margin = new Thickness(4, 0);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(title, i);
            header.Children.Add(title);
        }
        var refreshButton = new Button
        {
            Name = "RefreshLots",
            Content = "Actualizar",
            Margin = new Thickness(8, 0, 0, 0),
        };
        refreshButton.Click += (_, _) => Reload();
        var toolbar = new DockPanel();
        // DockPanel order matters: toolbar on top, status at the bottom, header below the toolbar,
        // and RowList added last so it fills the remaining space.
        toolbar.Children.Add(Docked(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(8, 6),
            Children = { Critical, refreshButton },
        }, Dock.Top));
        toolbar.Children.Add(Docked(Status, Dock.Bottom));
        toolbar.Children.Add(Docked(new Border
        {
            Classes = { "umbrella-dialog-body" },
            Child = header,
        }, Dock.Top));
        toolbar.Children.Add(RowList);
        Content = toolbar;

        // Must run after RowList, Status and Critical are assigned, because Filter uses all three.
        Reload();
    }

    /// <summary>
    /// Returns exactly what Filter last assigned; both branches there produce a List, which
    /// implements IReadOnlyList, so the cast succeeds once Filter has run.
    /// </summary>
    public IReadOnlyList<LotPanelRow> Shown =>
        RowList.ItemsSource as IReadOnlyList<LotPanelRow> ?? Array.Empty<LotPanelRow>();

    public bool OnlyCritical
    {
        get => Critical.IsChecked == true;
        set => Critical.IsChecked = value;
    }

    public void Reload()
    {
        // Replaces AllRows wholesale before filtering, so stale rows never survive a refresh.
        AllRows = Document() is { } document ? Rows(document) : new List<LotPanelRow>();
        Filter();
    }

    /// <summary>The worksheet, sorted the way a chain of title is read: quadra, lot number, ALPHA.</summary>
    public static List<LotPanelRow> Rows(Document document) =>
        LotLabeling.Labeled(document)
            .Select(t => new LotPanelRow(
                t.Lot,
                t.Record.Quadra ?? string.Empty,
                t.Record.Number,
                t.Record.Area.ToString("0.##", PtPt),
                t.Record.Perimeter.ToString("0.##", PtPt),
                string.Join(" / ",
                    t.Record.Sides.Where(s => !string.IsNullOrEmpty(s.Neighbor))
                        .Select(s => $"{s.Name} {s.Neighbor}")),
                LotRecord.ClassName(t.Record.Class),
                Critical: t.Record.Class == LotClass.Critical,
                string.Join(" / ", t.Record.Reasons)))
            .OrderBy(r => r.Quadra, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => int.TryParse(r.Number, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : int.MaxValue)
            .ThenBy(r => r.Number, StringComparer.Ordinal)
            .ToList();

    private void Filter()
    {
        // When not filtering, the list box gets AllRows itself rather than a copy.
        var shown = OnlyCritical ? AllRows.Where(r => r.Critical).ToList() : AllRows;
        RowList.ItemsSource = shown;
        // The alert count covers all rows, not just the visible ones, so it stays the same when
        // the checkbox is toggled.
        int alert = AllRows.Count(r => r.Critical);
        Status.Text = AllRows.Count == 0
            ? "Sem lotes — defina a peça linear de cada terreno (BPARCEL / POLYLINE+FECHADA)."
            : $"{shown.Count} terreno(s), {AllRows.Count} no total — {alert} para rever, na cor de alerta.";
    }

    private static Control RenderRow(LotPanelRow? row)
    {
        // A null item still needs a control, so it renders as an empty panel.
        if (row is null) return new Panel();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(Columns), Height = 22, Background = Brushes.Transparent };
        string[] cells =
        {
            row.Quadra, row.Number, row.Area, row.Perimeter, row.Neighbors, row.Class,
        };
        for (int i = 0; i < cells.Length; i++)
        {
            var label = new TextBlock
            {
                Text = cells[i],
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Only the sixth cell (use/class) of a critical row is emphasised; binding to the
            // "umbrella.warning" resource lets the colour follow later resource changes.
            if (i == 5 && row.Critical)
            {
                label.FontWeight = FontWeight.SemiBold;
                label.Bind(TextBlock.ForegroundProperty,
                    label.GetResourceObservable("umbrella.warning"));
            }
            Grid.SetColumn(label, i);
            grid.Children.Add(label);
        }
        // Reasons is the " / "-joined list from Rows; the tooltip is attached only when there is
        // at least one reason.
        if (row.Reasons.Length > 0)
            ToolTip.SetTip(grid, row.Reasons);
        return grid;
    }

    /// <summary>
    /// Sets the attached Dock property and returns the same control, so children can be docked
    /// inline while being added.
    /// </summary>
    private static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }
}

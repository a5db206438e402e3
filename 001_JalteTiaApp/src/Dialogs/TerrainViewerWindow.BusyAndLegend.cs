/*
 * Drives the terrain viewer's side panels and status areas. It shows the busy bar and picks which
 * water layer each 3D view displays. It builds the per-accumulation decision rows, whose edits go
 * to DecideAsync, and the list of drainage routes. It also builds the legend and its toggle and
 * the before/after comparison grids, and formats volumes and areas for those grids. showRoutes
 * stores a new route set and then refreshes the overlay, the route list, the accumulation table
 * and the status line, which reads networkRoutes for its summary and worst-state dot. fillingTable
 * stops the row controls from sending decisions while the table is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.App.Events;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Geometry;
using JalteTia.Core.Terrain;
using static JalteTia.Core.Terrain.DrainageComparison;

namespace JalteTia.App.Dialogs;

public sealed partial class TerrainViewerWindow : JalteTia.App.Controls.UmbrellaWindow
{
    /// <summary>
    /// A null text hides both the bar and the status line. A null progress makes the bar
    /// indeterminate with value 0. For example, showBusy("x", 0.4) shows a determinate bar at 0.4,
    /// while showBusy(null) hides everything.
    /// </summary>
    void showBusy(string? text, double? progress = null)
    {
        studyProgress.IsVisible = studyStatus.IsVisible = text != null;
        studyProgress.IsIndeterminate = !progress.HasValue;
        studyProgress.Value = progress.GetValueOrDefault();
        studyStatus.Text = text ?? string.Empty;
    }

    /// <summary>
    /// True from a showBusy call with text until the next call with null text, because it reads the
    /// progress bar's visibility.
    /// </summary>
    public bool Recalculating => studyProgress.IsVisible;

    void showWater()
    {
        // With no water scene held, neither view is touched and both keep whatever water they last
        // had.
        if (waterScene is not { } held)
            return;
        // comparingViews decides which water each view gets: when set, the main view gets the held layer and
        // the second view gets afterWater's layer; otherwise the main view prefers RainScene and the
        // second view is cleared.
        view.SetWater((comparingViews ? held : RainScene ?? held).Layer);
        afterView.SetWater(comparingViews ? afterWater?.Layer : null);
    }

    void paintTable(IReadOnlyList<AccumulationItem> rows)
    {
        // Set for the whole rebuild so that decide ignores any change events raised while rows are
        // built, and cleared once all rows are added.
        fillingTable = true;
        ((AvaloniaList<Control>)studyPanel.Children).Clear();
        // Only the first MarkedOnView accumulations get a row. A shorter list simply yields all of
        // its rows.
        foreach (AccumulationItem x in System.Linq.Enumerable.Take(rows, MarkedOnView))
        {
            // The items are listed in the order Natural, Ponding, Negligible. SelectedIndex is
            // (int)x.Class and decide casts the index back, so this order must match the enum's
            // numeric values.
            ComboBox cut = new()
            {
                Name = UiStrings.TerrainVolumeCutSelectorNamePrefix + x.Id,
                ItemsSource = new[] { DrainageStudy.ClassName(AccumulationClass.Natural), DrainageStudy.ClassName(AccumulationClass.Ponding), DrainageStudy.ClassName(AccumulationClass.Negligible) },
                SelectedIndex = (int)x.Class,
                MinWidth = 110,
                FontSize = 11,
            };
            // The drain box can only be changed while the row's class is Ponding. Its state is
            // still read for every decision.
            CheckBox drain = new()
            {
                Name = UiStrings.TerrainVolumeDrainageSelectorNamePrefix + x.Id,
                Content = SoftText(DrainText, DrainageDeterminedTooltip),
                IsChecked = x.Drain,
                IsEnabled = x.Class == AccumulationClass.Ponding,
                FontSize = 11,
            };
            TextBlock line = new()
            {
                Text = string.Create(ViewCulture, $"{x.Id}  {TerrainWaterDrawing.Volume(x.Volume)}"),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11,
                Width = 92,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // The tooltip carries the full DrainagePick line, while the visible text is trimmed to
            // 92 pixels with an ellipsis.
            ToolTip.SetTip(line, DrainagePick.Line(x).Trim());
            // Copied so the handler below sends this row's id.
            int id = x.Id;

            // Shared by both controls, so any edit sends the row's current class and drain state
            // together rather than only the value that changed.
            async void decide(object? sender, EventArgs e)
            {
                if (!fillingTable)
                    await DecideAsync(id, (AccumulationClass)cut.SelectedIndex, drain.IsChecked == true);
            }

            // Handlers are attached after the initial SelectedIndex and IsChecked are set, so
            // creating the row does not send a decision.
            cut.SelectionChanged += decide;
            drain.IsCheckedChanged += decide;
            ((AvaloniaList<Control>)studyPanel.Children).Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children = { line, cut, drain },
            });
        }

        fillingTable = false;
    }

    /// <summary>
    /// Fills the summary with the accumulation's pick line and the pick label with its id, class
    /// name, volume and depth, all formatted in ViewCulture.
    /// </summary>
    void showDetail(AccumulationItem x)
    {
        studySummary.Text = DrainagePick.Line(x).Trim();
        pickLabel.Text = string.Create(ViewCulture,
            $"{UiStrings.DetailAccumulation}{x.Id}{UiStrings.DetailClass}{DrainageStudy.ClassName(x.Class)}" +
            $"{UiStrings.DetailVolume}{TerrainWaterDrawing.Volume(x.Volume)}" +
            $"{UiStrings.DetailDepth}{x.Depth.ToString(UiStrings.FineFormat, ViewCulture)}{UiStrings.DetailEnd}");
    }

    void showRoutes(IReadOnlyList<DrainageNetworkRoute> routes)
    {
        // The routes are stored before the other steps run, because the list, the summary and the
        // status line all read networkRoutes; the selected route is cleared because it may not be among the
        // new routes.
        networkRoutes = routes;
        selectedRoutes = null;
        panelClock.Reset();
        drawOverlay(routes);
        RefreshDitchTab();
        listRoutes();
        RefreshAccumulation();
        showSituation(null);
    }

    /// <summary>
    /// Maps flow status onto the ditch states used by the legend: Attention to Slow, Ok to Flows,
    /// and any other value to Rising. Route dots and the status dot therefore use the legend's
    /// colours.
    /// </summary>
    static Color flowColor(DrainageFlowStatus flow) => DrainageOverlay.StateColor(flow switch
    {
        DrainageFlowStatus.Attention => DitchState.Slow,
        DrainageFlowStatus.Ok => DitchState.Flows,
        _ => DitchState.Rising,
    });

    static Control dot(Color color) => new Ellipse
    {
        Width = 10,
        Height = 10,
        Fill = new SolidColorBrush(color, 1),
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 3, 6, 0),
    };

    /// <summary>
    /// The grid's columns come from DotColumns, with the dot in column 0 and the content in column
    /// 1.
    /// </summary>
    static Control withDot(Color color, Control content)
    {
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions(UiStrings.DotColumns) };
        grid.Children.Add(dot(color));
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>
    /// Five entries: the three ditch-state colours, the pond colour and NaturalColor for marked
    /// accumulations.
    /// </summary>
    static Control legend()
    {
        StackPanel panel = new()
        {
            Name = UiStrings.LegendName,
            Spacing = 2,
        };
        panel.Children.Add(ColorNote(DrainageOverlay.StateColor(DitchState.Flows), UiStrings.LegendClear));
        panel.Children.Add(ColorNote(DrainageOverlay.StateColor(DitchState.Slow), UiStrings.LegendPonding));
        panel.Children.Add(ColorNote(DrainageOverlay.StateColor(DitchState.Rising), UiStrings.LegendFlooded));
        panel.Children.Add(ColorNote(DrainageOverlay.PondColor, UiStrings.LegendPond));
        panel.Children.Add(ColorNote(NaturalColor, UiStrings.LegendMarked));
        return panel;
    }

    /// <summary>
    /// Rebuilds one button per stored route. Each button is named and tagged by the route number,
    /// carries a flow-coloured dot, and goes to that route on click.
    /// </summary>
    void listRoutes()
    {
        routePanel.Children.Clear();
        foreach (DrainageNetworkRoute route in networkRoutes)
        {
            var number = route.Number;
            Button button = new()
            {
                Name = UiStrings.RouteButtonNamePrefix + number,
                Classes = { UiStrings.RouteButtonClass },
                Tag = number,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(4, 2),
                Content = withDot(flowColor(route.Flow), new TextBlock
                {
                    Text = route.Name + UiStrings.RouteJoinsSeparator + route.JoinsText,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                }),
            };
            // The tooltip joins the flow text and reason, the route summary, and a drains or
            // blocked phrase that is chosen only by whether Flow is Ok.
            ToolTip.SetTip(button,
                $"{DrainageRouteCommand.FlowText(route.Flow)}  {route.FlowReason}{UiStrings.Separator}" +
                $"{RouteSummary(route.Route, false)}{UiStrings.RouteTipMiddle}" +
                $"{(route.Flow == DrainageFlowStatus.Ok ? UiStrings.RouteTipDrains : UiStrings.RouteTipBlocked)}" +
                $"{UiStrings.RouteTipEnd}");
            button.Click += (_, _) => GoToRoute(number);
            routePanel.Children.Add(button);
        }
    }

    public double ComparisonBudget
    {
        get => comparisonBudget;
        set => comparisonBudget = value;
    }

    public Task NumbersReady
    {
        // The setter is private, so callers can await the task but only this class replaces it.
        get => numbersReady;
        private set => numbersReady = value;
    }

    /// <summary>
    /// The exact excavation figure is shown only while ditchText equals afterKey; otherwise it is null.
    /// </summary>
    public double? ExactExcavation => ditchText == afterKey ? exactExcavation : null;

    public string NumbersText
    {
        get => numbersText;
        private set => numbersText = value;
    }

    /// <summary>
    /// Index 1 selects the chosen route's numbers and index 0 the other view. The change reaches
    /// OnRouteSelectionChanged, which buildTables wires.
    /// </summary>
    public void ShowNumbersOf(bool chosenRoute)
    {
        routeCombo.SelectedIndex = chosenRoute ? 1 : 0;
    }

    public bool LegendOpen => legendHost.IsVisible;

    public void ShowLegend(bool open)
    {
        setLegendOpen(open);
    }

    void initLegendToggle()
    {
        // firstOpen holds only when the two lookups disagree, meaning the stored answer follows
        // the default passed in. In that case the legend opens and false is written for the
        // section.
        bool firstOpen = SectionMemory.IsExpanded(UiStrings.TerrainViewerSection, UiStrings.LegendSection, true)
                         && !SectionMemory.IsExpanded(UiStrings.TerrainViewerSection, UiStrings.LegendSection, false);
        setLegendOpen(firstOpen || SectionMemory.IsExpanded(UiStrings.TerrainViewerSection, UiStrings.LegendSection, false));
        if (firstOpen)
            SectionMemory.Set(UiStrings.TerrainViewerSection, UiStrings.LegendSection, false);
        ToolTip.SetTip(legendButton, UiStrings.LegendToggleTooltip);
        legendButton.Click += OnSectionToggleClick;
    }

    void setLegendOpen(bool open)
    {
        legendHost.IsVisible = open;
        // The label gets the open or closed marker before the legend text, so the button shows the
        // current state.
        legendButton.Content = (open ? UiStrings.LegendOpenMarker : UiStrings.LegendClosedMarker) + UiStrings.LegendLabel;
    }

    /// <summary>
    /// Appends rows and cells to both grids and adds the controls to comparisonPanel, so each call
    /// adds another full set. The before grid has a label column and two value columns. The after
    /// grid has a header row and then three labelled rows of three cells.
    /// </summary>
    void buildTables()
    {
        string[] summaryRows = { UiStrings.SummaryRowFirst, UiStrings.SummaryRowSecond, UiStrings.SummaryRowThird };
        for (int r = 0; r < summaryRows.Length; r++)
        {
            beforeGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            AddCell(beforeGrid, r, 0, summaryRows[r], false, false);
            beforeCells[r, 0] = AddCell(beforeGrid, r, 1, string.Empty, true, false);
            beforeCells[r, 0].Name = UiStrings.SummaryCellNamePrefix + r;
            beforeCells[r, 1] = AddCell(beforeGrid, r, 2, string.Empty, true, true);
        }

        afterGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        string[] headers = { UiStrings.NumbersHeaderFirst, UiStrings.NumbersHeaderSecond, UiStrings.NumbersHeaderThird };
        for (int c = 0; c < headers.Length; c++)
            AddCell(afterGrid, 0, c + 1, headers[c], true, true);

        string[] numberRows = { UiStrings.NumbersRowFirst, UiStrings.NumbersRowSecond, UiStrings.NumbersRowThird };
        for (int r = 0; r < numberRows.Length; r++)
        {
            afterGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            AddCell(afterGrid, r + 1, 0, numberRows[r], false, false);
            // The count of 3 matches the three header columns and the second dimension of
            // afterCells.
            for (int c = 0; c < 3; c++)
            {
                afterCells[r, c] = AddCell(afterGrid, r + 1, c + 1, string.Empty, true, false);
                // The name joins row and column digits. For example, r = 1 and c = 2 gives the
                // prefix followed by "12".
                afterCells[r, c].Name = $"{UiStrings.NumbersCellNamePrefix}{r}{c}";
            }
        }

        ToolTip.SetTip(routeCombo, UiStrings.NumbersChoiceTooltip);
        ToolTip.SetTip(afterGrid, UiStrings.NumbersTableTooltip);
        routeCombo.SelectionChanged += OnRouteSelectionChanged;
        comparisonPanel.Children.Add(routeCombo);
        comparisonPanel.Children.Add(beforeGrid);
        comparisonPanel.Children.Add(beforeLabel);
        comparisonPanel.Children.Add(afterGrid);
        comparisonPanel.Children.Add(afterLabel);
    }

    /// <summary>
    /// Below 99999.5 the value is shown in cubic metres and below 999500 in thousands, both with
    /// CoarseFormat. Larger values are shown in millions with FineFormat. For example, 250000
    /// becomes 250 thousand and 2000000 becomes 2 million.
    /// </summary>
    public static string TableVolume(double m3)
    {
        if (m3 < 99999.5)
            return m3.ToString(UiStrings.CoarseFormat, ViewCulture) + UiStrings.CubicMetres;
        if (m3 < 999500)
            return (m3 / 1000).ToString(UiStrings.CoarseFormat, ViewCulture) + UiStrings.ThousandCubicMetres;
        return (m3 / 1e6).ToString(UiStrings.FineFormat, ViewCulture) + UiStrings.MillionCubicMetres;
    }

    /// <summary>
    /// Small areas stay in square metres. Up to 999950 they are shown in hectares with FineFormat,
    /// so 50000 becomes 5 ha. Above that the hectares use CoarseFormat, so 2000000 becomes 200 ha.
    /// </summary>
    public static string TableArea(double m2)
    {
        if (m2 < 9999.5)
            return m2.ToString(UiStrings.CoarseFormat, ViewCulture) + UiStrings.SquareMetres;
        if (m2 < 999950)
            return (m2 / 10000).ToString(UiStrings.FineFormat, ViewCulture) + UiStrings.Hectares;
        return (m2 / 10000).ToString(UiStrings.CoarseFormat, ViewCulture) + UiStrings.Hectares;
    }

    /// <summary>
    /// Replaces the status line with free text and hides the status dot. Empty text hides the whole
    /// bar.
    /// </summary>
    void showNote(string text)
    {
        statusDot.IsVisible = false;
        routeLabel.Text = text;
        routeBar.IsVisible = text.Length > 0;
    }

    /// <summary>
    /// The optional extra is appended after a separator only when it is non-empty.
    /// </summary>
    void showSituation(string? extra = null)
    {
        routeLabel.Text = NetworkSummary() + (string.IsNullOrEmpty(extra) ? string.Empty : UiStrings.Separator + extra);
        routeBar.IsVisible = routeLabel.Text.Length > 0;
        statusDot.IsVisible = networkRoutes.Count > 0;
        // Max compares the enum's underlying values, so the highest-valued status among the routes
        // colours the dot. The empty case is handled separately because Max throws on an empty
        // sequence.
        DrainageFlowStatus worst = networkRoutes.Count == 0 ? DrainageFlowStatus.Ok : networkRoutes.Max(r => r.Flow);
        statusDot.Fill = new SolidColorBrush(flowColor(worst), 1);
    }

    public string SituationText => routeLabel.Text ?? string.Empty;

    public int BeforeRainReused => beforeRain.Hits;
}

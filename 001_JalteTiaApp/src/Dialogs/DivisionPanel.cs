/*
 * Builds an Avalonia side panel that divides a land parcel with one of three tools (area, points
 * or parts) and keeps a JSON parameters object in step with its controls. Load binds the panel to
 * a target and to a parameters object owned by the caller. It then lays out the chosen tool's
 * fields through ApplyTool and copies the parameters into the controls through Refresh. Each user
 * edit goes through Changed, which writes into that shared object, re-reads it and raises
 * ParamsChanged. The host then shows results by calling ShowResult, ShowTree and ShowAdjustAreas.
 * The _loading flag keeps control updates made from code from being written back as edits, and
 * picking points, polygons, entities and sides is left to host callbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;

namespace JalteTia.App.Dialogs;

public sealed partial class DivisionPanel : DockPanel
{
    /// <summary>
    /// Every number written into a control is formatted with this culture, so decimals use a comma;
    /// for example 1.5 under the signed two-decimal format used below shows as +1,50.
    /// </summary>
    private static readonly CultureInfo NumberCulture = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>
    /// Items of the direction combo, matched to DirectionKinds by position, so combo item i stores
    /// DirectionKinds[i] in the parameters.
    /// </summary>
    public static readonly string[] AreaDirections = [DivisionText.Horizontal, DivisionText.Vertical, DivisionText.Recta];

    /// <summary>
    /// Values stored under the direction's kind key. SetDirectionKind writes entry i for combo
    /// index i, and Refresh maps a missing or unknown kind back to index 0.
    /// </summary>
    private static readonly string[] DirectionKinds = [DivisionText.Free, DivisionText.Fixed, DivisionText.Angle];

    private readonly Button _areaToolButton;
    private readonly Button _pointsToolButton;
    private readonly Button _partsToolButton;
    private readonly TextBlock _hintText;
    private readonly TextBlock _targetText;
    private readonly StackPanel _toolFields;
    private readonly TextBox _areaBox;
    private readonly ComboBox _directionCombo;
    private readonly NumericUpDown _partsUpDown;
    private readonly TextBlock _baseText;
    private readonly TextBlock _pointsText;
    private readonly ComboBox _pointCombo;
    private readonly TextBox _coordsBox;
    private readonly TextBlock _accessText;
    private readonly TextBox _accessWidthBox;
    private readonly ComboBox _confrontantCombo;
    private readonly TextBox _confrontantLengthBox;
    private readonly TextBox _lotAreaBox;
    private readonly TextBox _minAreaBox;
    private readonly Expander _advancedExpander;
    private readonly TextBlock _statusText;
    private readonly StackPanel _issuesPanel;
    private readonly StackPanel _solutionsPanel;
    private readonly StackPanel _treePanel;
    private readonly TextBlock _tableText;
    private readonly StackPanel _adjustPanel;
    private readonly StackPanel _adjustAreasPanel;
    private readonly CheckBox _bothSidesCheck;
    private readonly Button _acceptButton;
    private readonly ToggleButton _addBreakToggle;
    private readonly Button _adjustAcceptButton;
    private readonly CheckBox _hideLabelsCheck;
    private readonly CheckBox _lockFixedCheck;
    private readonly CheckBox _matrixCheck;
    private readonly Button _cancelButton;
    private readonly ToggleButton _beforeToggle;
    private readonly ComboBox _baseSideCombo;
    /// <summary>
    /// Base side candidates in the same order as _baseSideCombo's text items, so a combo index
    /// picks an entry here directly.
    /// </summary>
    private IReadOnlyList<BaseSide> _baseSides;
    /// <summary>
    /// True while adjust mode is on. It changes what the accept button raises and keeps that button
    /// enabled in ShowResult.
    /// </summary>
    private bool _adjusting;
    private readonly Border _renameBorder;
    private readonly TextBox _renameBox;
    /// <summary>
    /// Tree node whose inline rename box is open. It is set from the tree's context menu and read
    /// when Enter is pressed in the rename box.
    /// </summary>
    private DivisionNode? _renaming;
    /// <summary>
    /// The parameters object shared with the host. Load stores the caller's instance and edits
    /// change it in place, so the host sees every change in its own object.
    /// </summary>
    private JsonObject _params;
    /// <summary>
    /// Geometry of the loaded target, used to turn stored side references into indices and names;
    /// null until Load and after Close.
    /// </summary>
    private GeoState? _state;
    /// <summary>
    /// Set while controls are filled from code. Changed, MatrixToggled and BaseSideChanged ignore
    /// events while it is true, so filling a control does not count as a user edit.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Creates every control, then wires the handlers, then builds the layout. The tool-specific
    /// boxes are created once here; ApplyTool later moves them between containers instead of
    /// rebuilding them.
    /// </summary>
    public DivisionPanel()
    {
        _areaToolButton = Modal(DivisionText.AreaToolName, DivisionText.AreaToolText, DivisionText.AreaToolHint);
        _pointsToolButton = Modal(DivisionText.PointsToolName, DivisionText.PointsToolText, DivisionText.PointsToolHint);
        _partsToolButton = Modal(DivisionText.PartsToolName, DivisionText.PartsToolText, DivisionText.PartsToolHint);
        _hintText = new TextBlock { Name = DivisionText.HintName, TextWrapping = TextWrapping.Wrap };
        _targetText = new TextBlock { Name = DivisionText.TargetName, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
        _toolFields = new StackPanel { Name = DivisionText.ToolFieldsName, Spacing = 4 };
        _areaBox = new TextBox { Name = DivisionText.AreaBoxName, Watermark = DivisionText.AreaWatermark };
        _directionCombo = new ComboBox { Name = DivisionText.DirectionName, ItemsSource = AreaDirections, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Parts are limited to 2 through 200 and start at 3, the same fallback that Refresh and
        // SetParts use when no value is stored.
        _partsUpDown = new NumericUpDown { Name = DivisionText.PartsName, Minimum = 2, Maximum = 200, Value = 3, Increment = 1, FormatString = DivisionText.Integer };
        _baseText = new TextBlock { Name = DivisionText.BaseTextName, TextWrapping = TextWrapping.Wrap, Classes = { "faint" } };
        _pointsText = new TextBlock { Name = DivisionText.PointsTextName, TextWrapping = TextWrapping.Wrap, Classes = { "faint" } };
        _pointCombo = new ComboBox { Name = DivisionText.PointComboName, HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = DivisionText.PointPlaceholder };
        _coordsBox = new TextBox { Name = DivisionText.CoordsName, Watermark = DivisionText.CoordsWatermark };
        _accessText = new TextBlock { Name = DivisionText.AccessTextName, TextWrapping = TextWrapping.Wrap, Classes = { "faint" } };
        _accessWidthBox = new TextBox { Name = DivisionText.AccessWidthName, Watermark = DivisionText.AccessWidthWatermark, Text = DivisionText.DefaultAccessWidth };
        _bothSidesCheck = new CheckBox { Name = DivisionText.BothSidesName, Content = DivisionText.BothSidesText };
        _confrontantCombo = new ComboBox { Name = DivisionText.ConfrontantComboName, HorizontalAlignment = HorizontalAlignment.Stretch };
        _confrontantLengthBox = new TextBox { Name = DivisionText.ConfrontantLengthName, Watermark = DivisionText.Integer };
        _lotAreaBox = new TextBox { Name = DivisionText.LotAreaName, Watermark = DivisionText.AreaUnitWatermark };
        _minAreaBox = new TextBox { Name = DivisionText.MinAreaName, Watermark = DivisionText.AreaUnitWatermark };
        _advancedExpander = new Expander { Name = DivisionText.AdvancedName, Header = DivisionText.AdvancedHeader, HorizontalAlignment = HorizontalAlignment.Stretch };
        _statusText = new TextBlock { Name = DivisionText.StatusName, TextWrapping = TextWrapping.Wrap };
        _issuesPanel = new StackPanel { Name = DivisionText.IssuesName, Spacing = 3 };
        _solutionsPanel = new StackPanel { Name = DivisionText.SolutionsName, Spacing = 3 };
        _treePanel = new StackPanel { Name = DivisionText.TreeName, Spacing = 1 };
        _tableText = new TextBlock { Name = DivisionText.TableName, TextWrapping = TextWrapping.Wrap, Classes = { "faint" } };
        _acceptButton = new Button { Name = DivisionText.AcceptName, Content = DivisionText.AcceptText, Classes = { "primary", "flat" }, MinWidth = 80 };
        _adjustPanel = new StackPanel { Name = DivisionText.AdjustPanelName, Spacing = 6, IsVisible = false };
        _addBreakToggle = new ToggleButton { Name = DivisionText.AddBreakName, Content = DivisionText.AddBreakText, Classes = { "flat" } };
        _adjustAcceptButton = new Button { Name = DivisionText.AdjustAcceptName, Content = DivisionText.AdjustAcceptText, Classes = { "primary", "flat" }, MinWidth = 80 };
        _adjustAreasPanel = new StackPanel { Name = DivisionText.AdjustAreasName, Spacing = 1 };
        _hideLabelsCheck = new CheckBox { Name = DivisionText.HideLabelsName, Content = DivisionText.HideLabelsText };
        // Starts checked but hidden; ShowAdjust shows it only in adjust mode for a division with
        // fixed points.
        _lockFixedCheck = new CheckBox { Name = DivisionText.LockFixedName, Content = DivisionText.LockFixedText, IsChecked = true, IsVisible = false };
        _baseSideCombo = new ComboBox { Name = DivisionText.BaseSideName, HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = DivisionText.BaseSideLabel };
        // Empty until SetBaseSides supplies the sides of a loaded target, so BaseSideIndex returns
        // -1 before that.
        _baseSides = Array.Empty<BaseSide>();
        // Hidden until SetMatrixShown is given a non-null value.
        _matrixCheck = new CheckBox { Name = DivisionText.MatrixName, Content = DivisionText.MatrixText, IsVisible = false };
        _cancelButton = new Button { Name = DivisionText.CancelName, Content = DivisionText.CancelText, Classes = { "flat" }, MinWidth = 80 };
        _beforeToggle = new ToggleButton { Name = DivisionText.BeforeName, Content = DivisionText.BeforeText, Classes = { "flat" }, MinWidth = 96 };
        _renameBorder = new Border { Name = DivisionText.RenameName, IsVisible = false, Padding = new Thickness(0, 2) };
        _renameBox = new TextBox { Name = DivisionText.RenameBoxName };
        // Placeholder until Load. Changed never writes into it because Tool is still null.
        _params = new JsonObject();
        Name = DivisionText.PanelName;

        _areaToolButton.Click += AreaToolClick;
        _pointsToolButton.Click += PointsToolClick;
        _partsToolButton.Click += PartsToolClick;
        _areaBox.LostFocus += AreaBoxLostFocus;
        _areaBox.KeyDown += AreaBoxKeyDown;
        _directionCombo.SelectionChanged += DirectionChanged;
        _partsUpDown.ValueChanged += PartsChanged;
        _accessWidthBox.LostFocus += AccessWidthLostFocus;
        _bothSidesCheck.IsCheckedChanged += BothSidesChanged;
        _confrontantCombo.SelectionChanged += ConfrontantChanged;
        _confrontantLengthBox.LostFocus += ConfrontantLengthLostFocus;
        _lotAreaBox.LostFocus += LotAreaLostFocus;
        _minAreaBox.LostFocus += MinAreaLostFocus;
        _acceptButton.Click += AcceptClick;
        _adjustAcceptButton.Click += AdjustAcceptClick;
        _addBreakToggle.Click += AddBreakClick;
        _hideLabelsCheck.IsCheckedChanged += HideLabelsToggled;
        _matrixCheck.IsCheckedChanged += MatrixToggled;
        ToolTip.SetTip(_matrixCheck, DivisionText.MatrixHelp);
        _lockFixedCheck.IsCheckedChanged += LockFixedToggled;
        _baseSideCombo.SelectionChanged += BaseSideChanged;
        _cancelButton.Click += CancelClick;
        _beforeToggle.IsCheckedChanged += BeforeToggled;
        ToolTip.SetTip(_beforeToggle, DivisionText.BeforeHelp);
        ToolTip.SetTip(_acceptButton, DivisionText.AcceptHelp);
        ToolTip.SetTip(_cancelButton, DivisionText.CancelHelp);
        ToolTip.SetTip(_addBreakToggle, DivisionText.AddBreakHelp);
        ToolTip.SetTip(_adjustAcceptButton, DivisionText.AdjustAcceptHelp);

        // Legend for the adjust mode, with two marks coloured from palette indices 3 and 200
        // through AciBrush.
        var legend = new TextBlock
        {
            Name = DivisionText.LegendName,
            TextWrapping = TextWrapping.Wrap,
            Inlines =
            {
                new Run(DivisionText.LegendStart),
                new Run(DivisionText.LegendMark) { Foreground = AciBrush(3), FontWeight = FontWeight.Bold },
                new Run(DivisionText.LegendMiddle),
                new Run(DivisionText.LegendMark) { Foreground = AciBrush(200), FontWeight = FontWeight.Bold },
                new Run(DivisionText.LegendEnd),
            },
        };
        // The adjust panel stacks the legend, the break and accept row, the per-parcel area lines,
        // and the label and lock checks; it is hidden until ShowAdjust turns it on.
        _adjustPanel.Children.Add(legend);
        _adjustPanel.Children.Add(new WrapPanel { Children = { _addBreakToggle, Indented(_adjustAcceptButton) } });
        _adjustPanel.Children.Add(_adjustAreasPanel);
        _adjustPanel.Children.Add(_hideLabelsCheck);
        _adjustPanel.Children.Add(_lockFixedCheck);

        _renameBox.KeyDown += RenameKeyDown;
        _renameBorder.Child = new StackPanel { Spacing = 2, Children = { Faint(DivisionText.RenameHelp), _renameBox } };

        // Access controls in the advanced section: pick a polygon, pick an entity, or clear; each
        // writes the Accesses key through Changed.
        var polygonAccess = FlatButton(DivisionText.PolygonAccessName, DivisionText.PolygonAccessText);
        polygonAccess.Click += PickPolygonAccessClick;
        var entityAccess = FlatButton(DivisionText.EntityAccessName, DivisionText.EntityAccessText);
        entityAccess.Click += PickEntityAccessClick;
        var clearAccess = FlatButton(DivisionText.ClearAccessName, DivisionText.ClearAccessText);
        clearAccess.Click += ClearAccessClick;
        _advancedExpander.Content = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                Note(DivisionText.AccessHeader),
                _accessText,
                new WrapPanel { Children = { polygonAccess, Indented(entityAccess), Indented(clearAccess) } },
                Field(DivisionText.AccessWidthLabel, _accessWidthBox),
                _bothSidesCheck,
                Note(DivisionText.ConfrontantHeader),
                new TextBlock { Text = DivisionText.ConfrontantLabel },
                _confrontantCombo,
                Field(DivisionText.LengthLabel, _confrontantLengthBox),
                Field(DivisionText.LotAreaLabel, _lotAreaBox),
                Field(DivisionText.MinAreaLabel, _minAreaBox),
            },
        };

        // The button bar is added first and docked to the bottom, so the scroll viewer added next,
        // as the last child of the DockPanel, fills the remaining space.
        Children.Add(Docked(new Border
        {
            Padding = new Thickness(8, 6),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(DivisionText.BottomColumns),
                Children =
                {
                    _beforeToggle,
                    InColumn(new Panel(), 1),
                    InColumn(_acceptButton, 2),
                    InColumn(Indented(_cancelButton), 3),
                },
            },
        }, Dock.Bottom));

        // Horizontal scrolling is disabled so the wrapping text blocks wrap at the panel's width
        // instead of growing sideways.
        Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(8, 6),
                Spacing = 6,
                Children =
                {
                    new UniformGrid { Columns = 3, Children = { _areaToolButton, _pointsToolButton, _partsToolButton } },
                    Bar(),
                    _targetText,
                    _adjustPanel,
                    _toolFields,
                    _advancedExpander,
                    _statusText,
                    _solutionsPanel,
                    _issuesPanel,
                    Note(DivisionText.TreeHeader),
                    _treePanel,
                    _renameBorder,
                    _tableText,
                    _matrixCheck,
                },
            },
        });

        // With no tool, ApplyTool(null) hides the target heading and the advanced section and
        // disables accept, cancel and before until Load runs.
        SetHint(DivisionText.InitialHint);
        ApplyTool(null);
    }

    /// <summary>
    /// Raised by the three tool buttons. The panel does not change Tool itself; Tool changes only
    /// in Load and Close.
    /// </summary>
    public Action<DivisionTool>? ToolChosen { get; set; }

    /// <summary>
    /// Picking callbacks supplied by the host, each given a prompt. A null result stops the
    /// point-picking loop or skips the change.
    /// </summary>
    public Func<string, Task<Vector3d?>>? PickPoint { get; set; }
    public Func<string, Task<List<Vector3d>?>>? PickPolygon { get; set; }
    public Func<string, Task<string?>>? PickEntity { get; set; }

    /// <summary>
    /// Raised by the accept button in adjust mode and by the adjust-accept button.
    /// </summary>
    public Action? AcceptRequested { get; set; }

    /// <summary>
    /// Raised by the accept button when adjust mode is off.
    /// </summary>
    public Action? AdjustRequested { get; set; }

    /// <summary>
    /// Awaited when the add-break toggle is switched on; the toggle is reset after it returns.
    /// </summary>
    public Func<Task>? AddBreakRequested { get; set; }

    public Action<bool>? HideLabelsChanged { get; set; }

    public Action<bool>? MatrixShownChanged { get; set; }

    /// <summary>
    /// A null argument hides the matrix check; true or false shows it in that state. The change is
    /// made under _loading so MatrixToggled does not report it back to the host.
    /// </summary>
    public void SetMatrixShown(bool? shown)
    {
        // Keeps the earlier flag value so that a call made during Load leaves _loading still set
        // when it returns.
        var says = _loading;
        _loading = true;
        try
        {
            _matrixCheck.IsVisible = shown.HasValue;
            _matrixCheck.IsChecked = shown ?? false;
        }
        finally
        {
            _loading = says;
        }
    }

    public bool MatrixShown => _matrixCheck.IsChecked ?? false;

    public Action<bool>? LockFixedChanged { get; set; }

    public Func<Task>? PickEdges { get; set; }

    public bool Adjusting => _adjusting;

    /// <summary>
    /// Enters or leaves adjust mode: the adjust panel shows only in it, and the lock check only
    /// when the division has fixed points.
    /// </summary>
    public void ShowAdjust(bool adjusting, bool hasFixedPoints)
    {
        _adjusting = adjusting;
        _adjustPanel.IsVisible = adjusting;
        _lockFixedCheck.IsVisible = adjusting && hasFixedPoints;
        _addBreakToggle.IsChecked = false;
        if (!adjusting)
            _adjustAreasPanel.Children.Clear();
    }
    public bool HideLabels => _hideLabelsCheck.IsChecked ?? false;

    /// <summary>
    /// Rebuilds one line per entry of areas, named from names at the same index (a dash when
    /// missing) and compared with targets at that index. An area more than 1 away from its target
    /// gets the signed difference and the Warning brush; for example area 1002.5 with target 1000
    /// appends +2,50. A non-empty fail text adds a last warning line.
    /// </summary>
    public void ShowAdjustAreas(IReadOnlyList<string> names, IReadOnlyList<double> areas, IReadOnlyList<double?> targets, string? fail)
    {
        _adjustAreasPanel.Children.Clear();
        for (var file = 0; file < areas.Count; file++)
        {
            var line = $"{file + 1}: {names.ElementAtOrDefault(file) ?? "—"} = {GeoDivision.FormatHa(areas[file])}";
            // ElementAtOrDefault gives null when targets is shorter or the entry is null, and then
            // no comparison is made.
            var target = targets.ElementAtOrDefault(file);
            var off = target is { } exact && Math.Abs(areas[file] - exact) > 1 ? true : false;
            if (off) line += "  (objetivo " + (areas[file] - target!.Value).ToString("+0.00;-0.00", NumberCulture) + " m²)";
            // Controls are named with one-based numbers: DivisionArea1, DivisionArea2 and so on.
            var block = new TextBlock { Name = "DivisionArea" + (file + 1), Text = line, TextWrapping = TextWrapping.Wrap };
            // Bound to the resource observable so the colour follows a theme change.
            if (off) block.Bind(TextBlock.ForegroundProperty, block.GetResourceObservable("Warning"));
            _adjustAreasPanel.Children.Add(block);
        }

        if (fail is { Length: > 0 })
        {
            var failed = new TextBlock { Name = "DivisionAreasFail", Text = "No llega a ningún juego con valor entero: " + fail, TextWrapping = TextWrapping.Wrap };
            failed.Bind(TextBlock.ForegroundProperty, failed.GetResourceObservable("Warning"));
            _adjustAreasPanel.Children.Add(failed);
        }
    }

    /// <summary>
    /// Replaces the side list and the combo items under the _loading guard, so setting
    /// SelectedIndex does not write a base into the parameters. Passing -1 leaves nothing selected.
    /// </summary>
    public void SetBaseSides(IReadOnlyList<BaseSide> sides, int selected)
    {
        var says = _loading;
        _loading = true;
        try
        {
            _baseSides = sides;
            // The combo holds only the display text; _baseSides keeps the side objects in the same
            // order for BaseSideChanged.
            _baseSideCombo.ItemsSource = sides.Select(side => side.Text).ToList();
            _baseSideCombo.SelectedIndex = selected;
        }
        finally
        {
            _loading = says;
        }
    }

    /// <summary>
    /// Turns a palette index into an opaque solid brush through AciPalette.ToRgb.
    /// </summary>
    private static IBrush AciBrush(int aci)
    {
        var rgb = AciPalette.ToRgb(aci);
        return new SolidColorBrush(Color.FromRgb(rgb.R, rgb.G, rgb.B));
    }

    public Action? CancelRequested { get; set; }
    public Action<bool>? BeforeChanged { get; set; }
    public Action<int>? SolutionChosen { get; set; }
    public Action<DivisionNode, DivisionNodeAction>? NodeAction { get; set; }
    public Action<DivisionNode, string>? Renamed { get; set; }
    public Func<Task>? PickSide { get; set; }
    public Func<Task>? PickAreaSide { get; set; }

    /// <summary>
    /// Raised after each accepted edit, once Refresh has re-read the parameters.
    /// </summary>
    public event Action? ParamsChanged;

    public JsonObject Params => _params;

    /// <summary>
    /// Null when no tool is loaded; Changed ignores every edit while it is null.
    /// </summary>
    public DivisionTool? Tool { get; private set; } = null;

    public bool ShowingBefore { get => _beforeToggle.IsChecked ?? false; set => _beforeToggle.IsChecked = value; }

    public void SetHint(string text) => _hintText.Text = text;

    /// <summary>
    /// Binds the panel to a target parcel and the caller's parameters object, then fills all lists
    /// and fields with _loading set. With plain, the heading shows an area computed from the
    /// vertices; otherwise it names the target and shows the target's own Area. PointNames and
    /// AccessNames, when set, replace the default point and confrontant lists. _loading is cleared
    /// at the end rather than restored.
    /// </summary>
    public void Load(DivisionTool tool, GeoGleba target, JsonObject parameters, bool editing, bool plain = false)
    {
        Tool = tool;
        _state = target.State;
        _params = parameters;
        _loading = true;
        try
        {
            var verts = new List<Vector3d>();
            verts.AddRange(target.State.Vertices.Select(v => v.Position));
            // The signed area is made positive and scaled by meters per unit squared; for example
            // a signed area of -200 at 0.5 m per unit gives 200 × 0.25 = 50 m².
            var areaM2 = Math.Abs(CutAdjuster.SignedArea(verts)) * target.State.MetersPerUnit *
                         target.State.MetersPerUnit;

            _targetText.Text = plain
                ? DivisionText.TargetLot + GeoDivision.FormatHa(areaM2)
                : DivisionText.Loading +
                  (editing ? DivisionText.Adjusting : DivisionText.Dividing) + target.Name + " · " +
                  GeoDivision.FormatHa(target.Area);

            // By default the list holds the names of vertices that have a Point, each name once.
            _pointCombo.ItemsSource = PointNames?.Invoke() ?? target.State.Vertices
                .Where(v => v.Point is not null).Select(v => v.Name).Distinct().ToList();
            // The first entry stands for no confrontant, so index 0 means none; Person and Refresh
            // both rely on that position.
            var people = new List<string> { DivisionText.NoConfrontants };
            people.AddRange(AccessNames?.Invoke() ?? target.State.Confrontantes);
            _confrontantCombo.ItemsSource = people;
            // Base sides are reloaded with no selection. Refresh then selects the one the stored
            // direction refers to.
            SetBaseSides(GeoDivision.BaseSides(target.State), -1);

            ApplyTool(tool);
            Refresh();
        }
        finally
        {
            _loading = false;
        }
    }

    public Func<List<string>>? PointNames { get; set; }

    public Func<List<string>>? AccessNames { get; set; }

    /// <summary>
    /// Resets the panel to its state with no tool. A new parameters object means later events
    /// cannot touch the host's object, and a null Tool makes Changed ignore them.
    /// </summary>
    public void Close()
    {
        Tool = null;
        _state = null;
        _params = new JsonObject();
        ShowAdjust(false, false);
        ApplyTool(null);
        _statusText.Text = string.Empty;
        _issuesPanel.Children.Clear();
        _solutionsPanel.Children.Clear();
    }

    /// <summary>
    /// Rebuilds _toolFields for the given tool, or leaves it empty for null. The shared boxes are
    /// first taken out of whatever panel holds them, because an Avalonia control can have only one
    /// parent and each tool places the same boxes in new rows. Field and the WrapPanels are created
    /// fresh on every call.
    /// </summary>
    private void ApplyTool(DivisionTool? tool)
    {
        _toolFields.Children.Clear();
        foreach (var control in new Control[] { _areaBox, _directionCombo, _partsUpDown, _baseText, _pointsText, _pointCombo, _coordsBox, _baseSideCombo, })
            if (control.Parent is Panel holder) holder.Children.Remove(control);
        // These are shown and enabled only while a tool is loaded.
        _targetText.IsVisible = tool.HasValue;
        _advancedExpander.IsVisible = tool.HasValue;
        _acceptButton.IsEnabled = tool.HasValue;
        _cancelButton.IsEnabled = tool.HasValue;
        _beforeToggle.IsEnabled = tool.HasValue;
        // Marks the active tool's button with the primary class; Classes.Set adds or removes it to
        // match the condition.
        foreach (var mode in new[] { (_areaToolButton, DivisionTool.Area), (_pointsToolButton, DivisionTool.Points), (_partsToolButton, DivisionTool.Parts), })
            mode.Item1.Classes.Set("primary", tool == mode.Item2);

        // A new adjust button is made on each call; the Area and Parts layouts use it, and a click
        // asks the host for edges or a side.
        var adjust = FlatButton("Ajustar", "Ajustar");
        ToolTip.SetTip(adjust, "Pasa a ajustar editando textos: área, ángulo de frente y confrontantes"); adjust.Click += AdjustSideClick;
        switch (tool)
        {
            case DivisionTool.Area:
            {
                var side = FlatButton(DivisionText.SplitSide, "Lado");
                side.Click += PickAreaSideClick;
                _toolFields.Children.Add(Field(DivisionText.AreaLabel, _areaBox));
                _toolFields.Children.Add(Field(DivisionText.DirectionLabel, _directionCombo));
                _toolFields.Children.Add(Field(DivisionText.BaseSideLabel, _baseSideCombo));
                _toolFields.Children.Add(new WrapPanel { Children = { adjust, Indented(side) } });
                _toolFields.Children.Add(_baseText);
                break;
            }
            // The points layout has picking buttons, a row to add a named point, a row to add
            // typed coordinates, and the shared area box as a target area.
            case DivisionTool.Points:
                var pickPoints = FlatButton(DivisionText.PickPointsName, DivisionText.PickPointsText);
                ToolTip.SetTip(pickPoints, DivisionText.PickPointsHelp);
                pickPoints.Click += PickPointsClick;
                var pass = FlatButton(DivisionText.AddPointName, "Pasa");
                pass.Click += AddPointNameClick;
                var pass2 = FlatButton(DivisionText.AddCoordsName, "Pasa");
                pass2.Click += AddCoordsClick;
                var clearPoints = FlatButton(DivisionText.ClearPointsName, DivisionText.ClearPointsText);
                clearPoints.Click += ClearPointsClick;
                var toggleSide = FlatButton(DivisionText.ToggleSideName, DivisionText.ToggleSideText);
                toggleSide.Click += ToggleSideClick;
                _toolFields.Children.Add(_pointsText);
                _toolFields.Children.Add(new WrapPanel { Children = { pickPoints, Indented(clearPoints), Indented(toggleSide) } });
                _toolFields.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions(DivisionText.TwoColumns), Children = { _pointCombo, InColumn(Indented(pass), 1), } });
                _toolFields.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions(DivisionText.TwoColumns), Children = { _coordsBox, InColumn(Indented(pass2), 1), } });
                _toolFields.Children.Add(Field(DivisionText.TargetAreaLabel, _areaBox));
                _toolFields.Children.Add(Faint(DivisionText.PointsHelp));
                break;
            // The parts layout has the count, the base side and the adjust button.
            case DivisionTool.Parts:
                _toolFields.Children.Add(Field(DivisionText.PartsLabel, _partsUpDown));
                _toolFields.Children.Add(Field(DivisionText.BaseSideLabel, _baseSideCombo));
                _toolFields.Children.Add(adjust);
                _toolFields.Children.Add(_baseText);
                break;
        }
    }

    /// <summary>
    /// Copies _params into every field under _loading, so control change events raised while
    /// filling do not write back. Values that are missing or not numbers show as empty text through
    /// NumberText. The earlier flag is restored, so calls from Load and from Changed both work.
    /// </summary>
    public void Refresh()
    {
        var says = _loading;
        _loading = true;
        try
        {
            var parameters = _params;
            // A stored percent takes precedence over an area; for example Percent 25 shows 25
            // followed by DivisionText.PercentSign.
            var percent = parameters[DivisionText.Percent];
            _areaBox.Text = percent is not null
                ? NumberText(percent) + DivisionText.PercentSign
                : NumberText(parameters[DivisionText.Area]);
            var kind = (string?)parameters[DivisionText.Direction]?[DivisionText.Kind] ?? DivisionText.Free;
            // A missing or unknown kind gives IndexOf -1, which Math.Max raises to 0.
            _directionCombo.SelectedIndex = Math.Max(0, Array.IndexOf(DirectionKinds, kind));
            _partsUpDown.Value = (decimal?)GeoDivision.Number(parameters[DivisionText.Parts]) ?? 3;
            _baseText.Text = BaseText(parameters[DivisionText.Direction] as JsonObject);
            _baseSideCombo.SelectedIndex = BaseSideIndex(parameters[DivisionText.Direction] as JsonObject);
            // Each stored point, either a coordinate pair or a name, is shown through PointText;
            // an empty or missing list shows DivisionText.Automatic.
            _pointsText.Text = parameters[DivisionText.Points] as JsonArray is { Count: > 0 } points
                ? DivisionText.PointsPrefix + string.Join(" · ", points.Select(PointText))
                : DivisionText.Automatic;
            // Only the first access is shown and edited here.
            var access = FirstAccess(parameters);
            _accessText.Text = access is null
                ? DivisionText.NoCut
                : ((string?)access[DivisionText.AccessType] ?? DivisionText.DefaultAccessName) + DivisionText.Through + NumberText(access[DivisionText.Width]) + DivisionText.Meters;
            // Checked only when the stored Sides number is greater than 1.
            _bothSidesCheck.IsChecked = GeoDivision.Number(access?[DivisionText.Sides]) is > 1;
            // With no access the width box keeps whatever the user typed, so that value is used
            // when an access is picked later.
            _accessWidthBox.Text = access is null ? _accessWidthBox.Text : NumberText(access[DivisionText.Width]);
            var name = (string?)parameters[DivisionText.Confrontant]?[DivisionText.Name];
            // The stored name is matched case-insensitively; when it is not found, FindIndex
            // returns -1 and the none entry at 0 is selected.
            _confrontantCombo.SelectedIndex = name is null
                ? 0
                : Math.Max(0, (_confrontantCombo.ItemsSource as List<string>)?.FindIndex(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) ?? 0);
            _confrontantLengthBox.Text = NumberText(parameters[DivisionText.Confrontant]?[DivisionText.Length]);
            _lotAreaBox.Text = NumberText(parameters[DivisionText.LotArea]);
            _minAreaBox.Text = NumberText(parameters[DivisionText.MinArea]);
        }
        finally
        {
            _loading = says;
        }
    }

    /// <summary>
    /// Shows the status and the selected solution's parcels and issues. Accept is enabled in adjust
    /// mode, or when a tool is loaded, busy is false and the selected solution exists and is Valid.
    /// A plan error is shown as an input error issue.
    /// </summary>
    public void ShowResult(string status, DivisionPlan? plan, int selected, bool busy)
    {
        _statusText.Text = status;
        _issuesPanel.Children.Clear();
        _solutionsPanel.Children.Clear();
        _acceptButton.IsEnabled = _adjusting || (Tool.HasValue && !busy && plan?.Solutions.ElementAtOrDefault(selected) is { Valid: true, });

        if (plan?.Error is { Length: > 0, } planError)
            _issuesPanel.Children.Add(Issue(new DivisionIssue(DivisionIssueLevel.Error, DivisionText.Input, planError, DivisionText.TryMore)));

        // Solution buttons appear only when there are at least two solutions to choose between.
        if (plan is { Solutions.Count: > 1 })
            for (var solutionIndex = 0; solutionIndex < plan.Solutions.Count; solutionIndex++)
            {
                // Copies the index so each click handler captures its own value instead of the
                // loop variable, which the for loop shares across iterations.
                var idx = solutionIndex;
                var solution = plan.Solutions[solutionIndex];
                var button = new Button
                {
                    Name = "DivisionSolution" + (solutionIndex + 1),
                    Classes = { "flat" },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    BorderThickness = new Thickness(solutionIndex == selected ? 2 : 1),
                    Content = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions(DivisionText.SolutionThumb),
                        Children =
                        {
                            Thumbnail(solution, 48, 36),
                            InColumn(new TextBlock
                            {
                                Text = solution.Id + DivisionText.IdSeparator + solution.Description + (solution.Valid ? string.Empty : DivisionText.Invalid),
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(6, 0, 0, 0),
                                VerticalAlignment = VerticalAlignment.Center,
                            }, 1),
                        },
                    },
                };
                // The selected solution gets the Accent brush and a border of 2; the others get
                // Line and 1.
                button.Bind(TemplatedControl.BorderBrushProperty, button.GetResourceObservable(solutionIndex == selected ? "Accent" : "Line"));
                button.Click += (_, _) => SolutionChosen?.Invoke(idx);
                _solutionsPanel.Children.Add(button);
            }

        // An out-of-range selection leaves the plain status text; otherwise the status gains the
        // parcel list with each parcel's area.
        if (plan?.Solutions.ElementAtOrDefault(selected) is { } chosen)
        {
            _statusText.Text = status + DivisionText.Split + string.Join(DivisionText.ListSeparator, chosen.Parcels.Select(p => p.Name + DivisionText.AreaSeparator + GeoDivision.FormatHa(p.AreaM2)));
            foreach (var issue in chosen.Issues)
                _issuesPanel.Children.Add(Issue(issue));
        }
    }

    /// <summary>
    /// Rebuilds the division tree: one flat button per node, indented by depth, with its area
    /// right-aligned and a context menu of actions. An empty list shows a faint placeholder.
    /// </summary>
    public void ShowTree(IReadOnlyList<DivisionNode> nodes, ParcelTable? table, DivisionNode? selected)
    {
        _treePanel.Children.Clear();
        if (nodes.Count is 0)
            _treePanel.Children.Add(Faint(DivisionText.Empty));

        foreach (var (node, file) in nodes.Select((n, i) => (n, i)))
        {
            // Adds a suffix to nodes that carry a cut, using a different text when the cut is
            // locked.
            var name = node.Cut is null ? string.Empty : node.Locked ? DivisionText.LockedCut : DivisionText.Cut;
            var label = new TextBlock { Text = node.Name + name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            var area = new TextBlock { Text = GeoDivision.FormatHa(node.AreaM2), TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // The indent is 14 per level of depth; for example a node at depth 2 starts 28 in.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(DivisionText.TwoColumns), Margin = new Thickness(node.Depth * 14, 0, 0, 0), Children = { label, InColumn(area, 1), } };
            // A node with an error is coloured with the Stormwater resource and its error goes in
            // a tooltip.
            if (node.Error is { } failed)
            {
                label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("Stormwater"));
                ToolTip.SetTip(label, DivisionText.ErrorPrefix + failed);
            }

            var item = new Button
            {
                Name = "DivisionNode" + (file + 1),
                Classes = { "flat" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = grid,
                BorderThickness = new Thickness(ReferenceEquals(node, selected) || (selected is not null && node.Name == selected.Name) ? 1 : 0),
            };
            item.Bind(TemplatedControl.BorderBrushProperty, item.GetResourceObservable("Accent"));
            item.Click += (_, _) => NodeAction?.Invoke(node, DivisionNodeAction.Select);
            var menu = new ContextMenu();
            var actions = new List<MenuItem>();
            // Only nodes with a cut or a leaf get adjust, edit, lock and delete actions.
            if (node.Cut is not null || node.Leaf is not null)
            {
                actions.Add(MenuItem(DivisionText.Adjust, () => NodeAction?.Invoke(node, DivisionNodeAction.Adjust)));
                actions.Add(MenuItem(DivisionText.Edit, () => NodeAction?.Invoke(node, DivisionNodeAction.Edit)));
                // Lock is offered only for an unlocked cut; a locked cut, or a leaf with no cut,
                // gets Unlock instead.
                actions.Add(node.Cut is {Locked: false, } ? MenuItem(DivisionText.Lock, () => NodeAction?.Invoke(node, DivisionNodeAction.Lock)) : MenuItem(DivisionText.Unlock, () => NodeAction?.Invoke(node, DivisionNodeAction.Unlock)));
                actions.Add(MenuItem(DivisionText.Delete, () => NodeAction?.Invoke(node, DivisionNodeAction.Delete)));
            }

            // Only leaves can be renamed. The action opens the inline rename box below the tree,
            // filled with the current name.
            if (node.Leaf is not null)
                actions.Add(MenuItem(DivisionText.Rename, () =>
                {
                    _renaming = node;
                    _renameBox.Text = node.Name;
                    _renameBorder.IsVisible = true;
                    _renameBox.Focus();
                }));

            menu.ItemsSource = actions;
            item.ContextMenu = menu;
            _treePanel.Children.Add(item);
        }

        // Summary line with the table's sum, the matrix area and the signed difference. For
        // example a Difference of -1.6 shows as -1,60, and because its absolute value is over 1
        // the Adjust2 text is appended.
        _tableText.Text = table is null
            ? string.Empty
            : DivisionText.Diff + GeoDivision.FormatHa(table.Sum) + DivisionText.Diff2 + GeoDivision.FormatHa(table.MatrixAreaM2) + DivisionText.Diff3 + table.Difference.ToString("+0.00;-0.00", NumberCulture) + DivisionText.Diff4 + (Math.Abs(table.Difference) > 1 ? DivisionText.Adjust2 : string.Empty);
    }

    /// <summary>
    /// Every user edit goes through here. It does nothing while loading or with no tool; otherwise
    /// it applies the edit to _params, re-reads all fields with Refresh and notifies the host.
    /// Refresh runs under _loading, so its own control updates do not call back into here.
    /// </summary>
    private void Changed(Action<JsonObject> action)
    {
        if (_loading || !Tool.HasValue)
            return;
        action(_params);
        Refresh();
        ParamsChanged?.Invoke();
    }

    /// <summary>
    /// Reads the area box: both keys are removed first, then a percent is stored when the text ends
    /// in '%' and the part before it parses, or else an area when the whole text parses. For
    /// example, if Parse gives 25 for the text before '%', Percent becomes 25. Text that does not
    /// parse leaves neither key.
    /// </summary>
    private void Size(JsonObject debt)
    {
        var text = (_areaBox.Text ?? string.Empty).Trim();
        debt.Remove(DivisionText.Area);
        debt.Remove(DivisionText.Percent);
        if (text.EndsWith('%') && GeoDivision.Parse(text.TrimEnd('%')) is { } percent)
            debt[DivisionText.Percent] = percent;
        else if (GeoDivision.Parse(text) is { } area)
            debt[DivisionText.Area] = area;
    }

    /// <summary>
    /// Returns the direction object and creates it with kind Free when it is missing or not an
    /// object, so callers can always write into it.
    /// </summary>
    private static JsonObject Direction(JsonObject parameters)
    {
        var direction = parameters[DivisionText.Direction] as JsonObject;
        if (direction is null)
            parameters[DivisionText.Direction] = direction = new JsonObject { [DivisionText.Kind] = DivisionText.Free };

        return direction;
    }

    /// <summary>
    /// Returns the points array and creates an empty one when it is missing or not an array.
    /// </summary>
    private static JsonArray Points(JsonObject parameters)
    {
        var points = parameters[DivisionText.Points] as JsonArray;
        if (points is null)
            parameters[DivisionText.Points] = points = new JsonArray();

        return points;
    }

    /// <summary>
    /// The first element of Accesses when it is an object; null when the array is missing, empty or
    /// starts with something else.
    /// </summary>
    private static JsonObject? FirstAccess(JsonObject n)
    {
        var accesses = n[DivisionText.Accesses] as JsonArray;
        var first = accesses is null ? null : accesses.FirstOrDefault();
        return first as JsonObject;
    }

    /// <summary>
    /// A null value removes the key and any other value sets it, so a box left empty clears the
    /// stored value.
    /// </summary>
    private static void Levy(JsonObject cut, string what, double? value)
    {
        if (!value.HasValue)
        {
            cut.Remove(what);
            return;
        }

        cut[what] = value;
    }

    /// <summary>
    /// Writes the confrontant from the combo and the length box. Index 0, the none entry, removes
    /// the key. Otherwise a new object with the name, and the length when it parses, replaces any
    /// earlier one.
    /// </summary>
    private void Person(JsonObject n)
    {
        string? holder;
        if (_confrontantCombo.SelectedIndex > 0 && _confrontantCombo.SelectedItem is string held)
            holder = held;
        else
        {
            n.Remove(DivisionText.Confrontant);
            return;
        }

        var cut = new JsonObject { [DivisionText.Name] = holder };
        if (GeoDivision.Parse(_confrontantLengthBox.Text) is { } length)
            cut[DivisionText.Length] = length;

        n[DivisionText.Confrontant] = cut;
    }

    /// <summary>
    /// Finds the entry of _baseSides the stored direction refers to. A two-point Base matches a
    /// joint side, and a Side made of two point arrays matches a non-joint side, each by both
    /// endpoints within 0.001. Any other Side value is resolved through GeoDivision.Side and
    /// matched against non-joint sides by First. -1 means no match.
    /// </summary>
    private int BaseSideIndex(JsonObject? direction)
    {
        if (direction is null || _baseSides.Count == 0)
            return -1;

        var basePair = direction[DivisionText.Base] is JsonArray { Count: 2 } pair ? pair : null;
        // Because of side.Joint == (basePair is not null), a base pair can match only joint sides
        // and a side pair only non-joint sides.
        var ends = basePair ?? (direction[DivisionText.Side] is JsonArray { Count: 2 } joint && joint[0] is JsonArray ? joint : null);
        if (ends is not null && At(ends[0]) is { } from && At(ends[1]) is { } to)
            return _baseSides.ToList().FindIndex(side => side.Joint == (basePair is not null) && Vector3d.Distance(side.A, from) < 0.001 && Vector3d.Distance(side.B, to) < 0.001);

        if (_state is { } file && direction[DivisionText.Side] is { } node)
        {
            try
            {
                // If resolving the side throws InvalidOperationException, the result is treated as
                // no match.
                var index = GeoDivision.Side(file, node);
                return _baseSides.ToList().FindIndex(side => !side.Joint && side.First == index);
            }
            catch (InvalidOperationException)
            {
                return -1;
            }
        }

        return -1;
    }

    /// <summary>
    /// Describes the stored base for display. It is empty before Load; for the angle kind it tells
    /// whether an angle is set; otherwise it gives the side's name, plus its own name in
    /// parentheses when the side is not empty.
    /// </summary>
    private string BaseText(JsonObject? direction)
    {
        var file = _state;
        if (file is null)
            return string.Empty;

        var kind = (string?)direction?[DivisionText.Kind] ?? DivisionText.Free;
        if (kind == DivisionText.Angle)
            return direction?[DivisionText.Angle] is not null ? DivisionText.AngleSet : DivisionText.Carry;

        try
        {
            // A missing side gives index -1 and the NoSide text.
            var index = direction?[DivisionText.Side] is { } node ? GeoDivision.Side(file, node) : -1;
            return index < 0 ? DivisionText.NoSide : DivisionText.SidePrefix + file.SideName(index) + (file.Sides[index].IsEmpty ? string.Empty : DivisionText.OpenParen + file.Sides[index].Name + DivisionText.CloseParen);
        }
        catch (InvalidOperationException)
        {
            // A side reference that cannot be resolved is shown as its raw JSON text followed by
            // UnknownSide.
            return DivisionText.SidePrefix + direction?[DivisionText.Side]?.ToString() + DivisionText.UnknownSide;
        }
    }

    /// <summary>
    /// Stores a point as [x, y] rounded to 4 decimals and drops Z; for example (12.345678, 3.1, 9)
    /// becomes [12.3457, 3.1].
    /// </summary>
    private static JsonArray Pair(Vector3d at) => [Math.Round(at.X, 4), Math.Round(at.Y, 4)];

    /// <summary>
    /// Empty text when the node is missing or not a number, so an empty field means nothing is
    /// stored.
    /// </summary>
    private static string NumberText(JsonNode? node)
    {
        if (GeoDivision.Number(node) is { } value)
            return value.ToString(DivisionText.NumberFormat, NumberCulture);

        return string.Empty;
    }

    /// <summary>
    /// Coordinate pairs show as two signed two-decimal numbers, so [3.456, -2] gives +3,46 and
    /// -2,00 inside the DivisionText brackets. A named point is stored as a string and shown by its
    /// name.
    /// </summary>
    private static string PointText(JsonNode? node)
    {
        if (node is JsonArray { Count: >= 2, } pair)
            return DivisionText.OpenBracket + (GeoDivision.Number(pair[0]) ?? 0).ToString("+0.00;-0.00", NumberCulture) + DivisionText.ListSeparator + (GeoDivision.Number(pair[1]) ?? 0).ToString("+0.00;-0.00", NumberCulture) + DivisionText.CloseParen;

        return (string?)node ?? DivisionText.Figure;
    }

    /// <summary>
    /// Reads a stored [x, y] pair as a point with Z 0; null when the node is not a pair of numbers.
    /// </summary>
    internal static Vector3d? At(JsonNode? node)
    {
        if (node is JsonArray { Count: >= 2, } pair && GeoDivision.Number(pair[0]) is { } x && GeoDivision.Number(pair[1]) is { } y)
            return new Vector3d(x, y, 0);

        return null;
    }

    /// <summary>
    /// Runs the action only for Enter and marks the key handled so it goes no further.
    /// </summary>
    private static void Pressed(KeyEventArgs e, Action action)
    {
        if (e.Key == Key.Enter)
        {
            action();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns the index i of the edge from vertex i to vertex i+1, wrapping to 0, that is closest
    /// to the point. Each edge is measured to the point's projection clamped onto the segment, and
    /// the first smallest distance wins. For the square (0,0),(10,0),(10,10),(0,10) and the point
    /// (5,-1), edge 0 is 1 away, so the result is 0. With no vertices the result is 0.
    /// </summary>
    public static int NearestSide(GeoState state, Vector3d at)
    {
        var count = state.Vertices.Count;
        var index = 0;
        var distance = double.MaxValue;
        for (var index2 = 0; index2 < count; index2++)
        {
            var vertexPosition = state.Vertices[index2].Position;
            var next = state.Vertices[(index2 + 1) % count].Position;
            var offset = next - vertexPosition;
            // A zero-length edge uses its start vertex. Clamping to 0..1 keeps the nearest point
            // on the segment rather than on the endless line.
            var along = offset.LengthSquared <= 0 ? 0 : Math.Clamp(Vector3d.Dot(at - vertexPosition, offset) / offset.LengthSquared, 0, 1);
            var distance2 = Vector3d.Distance(at, vertexPosition + offset * along);
            if (distance2 < distance)
            {
                distance = distance2;
                index = index2;
            }
        }

        return index;
    }

    /// <summary>
    /// Draws every parcel piece fitted into width by height with a margin of 2 on each side,
    /// keeping the aspect ratio by taking the smaller scale, centred, with Y flipped. For example,
    /// bounds of 100 by 50 in 48 by 36 give scale min(44/100, 32/50) = 0.44, x0 = (48 - 44) / 2 = 2
    /// and y0 = (36 - 22) / 2 = 7. With no pieces the canvas stays empty.
    /// </summary>
    public static Control Thumbnail(DivisionSolution s, double width, double height)
    {
        var pieces = s.Parcels.SelectMany(p => p.Pieces.SelectMany(piece => piece)).ToList();
        var canvas = new Canvas { Width = width, Height = height };
        if (pieces.Count is 0) return canvas;

        var minX = pieces.Min(p => p.X);
        var maxX = pieces.Max(p => p.X);
        var minY = pieces.Min(p => p.Y);
        var maxY = pieces.Max(p => p.Y);
        // The 1e-9 floor keeps a flat or single-point extent from dividing by zero.
        var scale = Math.Min((width - 4) / Math.Max(1e-9, maxX - minX), (height - 4) / Math.Max(1e-9, maxY - minY));
        var x0 = (width - (maxX - minX) * scale) / 2;
        var y0 = (height - (maxY - minY) * scale) / 2;

        for (var index = 0; index < s.Parcels.Count; index++)
        {
            // Each parcel takes its colour from its index through ParcelAci, with a fill at 0.45
            // opacity and a solid outline.
            var rgb = AciPalette.ToRgb(ParcelAci(index));
            var color = Color.FromRgb(rgb.R, rgb.G, rgb.B);
            foreach (var piece in s.Parcels[index].Pieces)
                canvas.Children.Add(new Polygon
                {
                    Points = piece.Select(v => new Point(x0 + (v.X - minX) * scale, height - y0 - (v.Y - minY) * scale)).ToList(),
                    Fill = new SolidColorBrush(color, 0.45),
                    Stroke = new SolidColorBrush(color),
                    StrokeThickness = 1,
                });
        }

        return canvas;
    }

    /// <summary>
    /// Cycles through the palette by parcel index; with a palette of 6 colours, parcel index 6
    /// reuses the first one.
    /// </summary>
    public static int ParcelAci(int i) => GeoPerimeter.Palette[i % GeoPerimeter.Palette.Length];

    /// <summary>
    /// One issue row: an icon and brush chosen by level (Error uses the Stormwater resource,
    /// Warning uses Warning, anything else TextFaint) next to the issue's text.
    /// </summary>
    private static Control Issue(DivisionIssue issue)
    {
        var icon = issue.Level == DivisionIssueLevel.Error ? DivisionText.ErrorIcon : issue.Level == DivisionIssueLevel.Warning ? DivisionText.WarningIcon : DivisionText.InfoIcon;
        var block = new TextBlock { Text = icon, Width = 16, VerticalAlignment = VerticalAlignment.Top };
        block.Bind(TextBlock.ForegroundProperty, block.GetResourceObservable(issue.Level switch { DivisionIssueLevel.Warning => "Warning", DivisionIssueLevel.Error => "Stormwater", _ => "TextFaint" }));
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(DivisionText.SolutionThumb),
            Children =
            {
                block,
                InColumn(new TextBlock { Text = issue.ToString(), TextWrapping = TextWrapping.Wrap }, 1),
            },
        };
    }

    /// <summary>
    /// Puts _hintText in an elevated border. _hintText can have only one parent, so this is meant
    /// to be called once, from the constructor.
    /// </summary>
    private Control Bar()
    {
        var hint = new Border { Name = DivisionText.Hint, Padding = new Thickness(8, 6), CornerRadius = new CornerRadius(4), Child = _hintText, };
        hint.Bind(Border.BackgroundProperty, hint.GetResourceObservable("BgElevated"));
        return hint;
    }

    /// <summary>
    /// A tall tool button with an icon over wrapped text. The icon is picked by comparing the
    /// action name, and any name other than the area or points tool gets the parts icon.
    /// </summary>
    private static Button Modal(string action, string text, string hint)
    {
        var icon = action == DivisionText.AreaToolName
            ? DivisionText.AreaIcon
            : action == DivisionText.PointsToolName
                ? DivisionText.PointsIcon
                : DivisionText.PartsIcon;
        var button = new Button
        {
            Name = action,
            Classes = { "flat" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 60,
            Padding = new Thickness(2, 3),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(1, 0),
            Content = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new Icon { Kind = icon, Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
                },
            },
        };
        ToolTip.SetTip(button, hint);
        return button;
    }

    /// <summary>
    /// Wraps an action as a context menu item that runs it on click.
    /// </summary>
    private static MenuItem MenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    private static Control Note(string text) => new TextBlock { Text = text, Classes = { "faint" } };

    private static TextBlock Faint(string text) { var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }; block.Classes.Add("faint"); return block; }

    private static Button FlatButton(string name, string text) => new() { Name = name, Content = text, Classes = { "flat", }, };

    /// <summary>
    /// Sets the left margin on the control passed in and returns that same control, so it can be
    /// used inline in collection initializers.
    /// </summary>
    private static Control Indented(Control control) { control.Margin = new Thickness(4, 0, 0, 0); return control; }

    private static Control InColumn(Control control, int column) { Grid.SetColumn(control, column); return control; }

    private static Control Docked(Control control, Dock dock) { DockPanel.SetDock(control, dock); return control; }

    /// <summary>
    /// A label and control row; the control goes in column 1 of the FieldColumns layout.
    /// </summary>
    private static Control Field(string label, Control control)
    {
        var field = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(DivisionText.FieldColumns),
            Children = { new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }, },
        };
        field.Children.Add(InColumn(control, 1));
        return field;
    }

    private void AreaToolClick(object? sender, RoutedEventArgs e) => ToolChosen?.Invoke(DivisionTool.Area);

    private void PointsToolClick(object? sender, RoutedEventArgs e) => ToolChosen?.Invoke(DivisionTool.Points);

    private void PartsToolClick(object? sender, RoutedEventArgs e) => ToolChosen?.Invoke(DivisionTool.Parts);

    /// <summary>
    /// The area is committed both when the box loses focus and when Enter is pressed.
    /// </summary>
    private void AreaBoxLostFocus(object? sender, RoutedEventArgs e) => Changed(Size);

    private void AreaBoxKeyDown(object? sender, KeyEventArgs e) => Pressed(e, CommitArea);

    private void CommitArea() => Changed(Size);

    private void DirectionChanged(object? sender, SelectionChangedEventArgs e) => Changed(SetDirectionKind);

    /// <summary>
    /// With no selection the index is -1 and is raised to 0, which stores the first kind.
    /// </summary>
    private void SetDirectionKind(JsonObject parameters) =>
        Direction(parameters)[DivisionText.Kind] = DirectionKinds[Math.Max(0, _directionCombo.SelectedIndex)];

    private void PartsChanged(object? sender, NumericUpDownValueChangedEventArgs e) => Changed(SetParts);

    /// <summary>
    /// A null value from the up-down stores 3.
    /// </summary>
    private void SetParts(JsonObject parameters) => parameters[DivisionText.Parts] = (double?)_partsUpDown.Value ?? 3;

    private void AccessWidthLostFocus(object? sender, RoutedEventArgs e) => Changed(SetAccessWidth);

    /// <summary>
    /// Only changes an existing access; width text that does not parse stores 0.
    /// </summary>
    private void SetAccessWidth(JsonObject parameters)
    {
        if (FirstAccess(parameters) is { } access)
            access[DivisionText.Width] = GeoDivision.Parse(_accessWidthBox.Text) ?? 0;
    }

    private void BothSidesChanged(object? sender, RoutedEventArgs e) => Changed(SetSides);

    /// <summary>
    /// Only changes an existing access: 2 when both sides is checked, otherwise 1.
    /// </summary>
    private void SetSides(JsonObject parameters)
    {
        if (FirstAccess(parameters) is { } access)
            access[DivisionText.Sides] = _bothSidesCheck.IsChecked == true ? 2 : 1;
    }

    private void ConfrontantChanged(object? sender, SelectionChangedEventArgs e) => Changed(Person);

    private void ConfrontantLengthLostFocus(object? sender, RoutedEventArgs e) => Changed(Person);

    private void LotAreaLostFocus(object? sender, RoutedEventArgs e) => Changed(SetLotArea);

    /// <summary>
    /// Text that does not parse removes the key through Levy.
    /// </summary>
    private void SetLotArea(JsonObject parameters) => Levy(parameters, DivisionText.LotArea, GeoDivision.Parse(_lotAreaBox.Text));

    private void MinAreaLostFocus(object? sender, RoutedEventArgs e) => Changed(SetMinArea);

    private void SetMinArea(JsonObject parameters) => Levy(parameters, DivisionText.MinArea, GeoDivision.Parse(_minAreaBox.Text));

    /// <summary>
    /// Outside adjust mode the accept button asks the host to enter adjust mode; inside it, the
    /// button asks to accept.
    /// </summary>
    private void AcceptClick(object? sender, RoutedEventArgs e)
    {
        if (_adjusting)
        {
            AcceptRequested?.Invoke();
            return;
        }

        AdjustRequested?.Invoke();
    }

    private void AdjustAcceptClick(object? sender, RoutedEventArgs e) => AcceptRequested?.Invoke();

    /// <summary>
    /// The click has already flipped the toggle. When it is turned on, the host's break request is
    /// awaited; in every case the toggle is set back off afterwards.
    /// </summary>
    private async void AddBreakClick(object? sender, RoutedEventArgs e)
    {
        if (_addBreakToggle.IsChecked == true && AddBreakRequested is { } addBreak)
            await addBreak();
        _addBreakToggle.IsChecked = false;
    }

    private void HideLabelsToggled(object? sender, RoutedEventArgs e) => HideLabelsChanged?.Invoke(_hideLabelsCheck.IsChecked ?? false);

    /// <summary>
    /// Guarded by _loading because SetMatrixShown changes this check from code.
    /// </summary>
    private void MatrixToggled(object? sender, RoutedEventArgs e)
    {
        if (!_loading)
            MatrixShownChanged?.Invoke(_matrixCheck.IsChecked ?? false);
    }

    private void LockFixedToggled(object? sender, RoutedEventArgs e) => LockFixedChanged?.Invoke(_lockFixedCheck.IsChecked ?? false);

    /// <summary>
    /// Ignores loading and out-of-range selections; otherwise the chosen side is written as the
    /// base of the direction, which is created if missing.
    /// </summary>
    private void BaseSideChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loading && _baseSideCombo.SelectedIndex >= 0 && _baseSideCombo.SelectedIndex < _baseSides.Count)
        {
            var side = _baseSides[_baseSideCombo.SelectedIndex];
            Changed(parameters => GeoDivision.SetBase(Direction(parameters), side));
        }
    }

    private void CancelClick(object? sender, RoutedEventArgs e) => CancelRequested?.Invoke();

    private void BeforeToggled(object? sender, RoutedEventArgs e) => BeforeChanged?.Invoke(_beforeToggle.IsChecked ?? false);

    /// <summary>
    /// Enter hides the box and reports the new name, using empty text when the box is null; Escape
    /// hides the box without reporting. _renaming is left as it was.
    /// </summary>
    private void RenameKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _renaming is { } node)
        {
            e.Handled = true;
            _renameBorder.IsVisible = false;
            Renamed?.Invoke(node, _renameBox.Text ?? string.Empty);
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _renameBorder.IsVisible = false;
        }
    }

    /// <summary>
    /// A polygon needs at least 3 points. It replaces the whole Accesses array with one access,
    /// using the width box or 5 when that does not parse, and Sides 2 or 1 from the check.
    /// </summary>
    private async void PickPolygonAccessClick(object? sender, RoutedEventArgs e)
    {
        if (PickPolygon is { } pick && await pick(DivisionText.PolygonPrompt) is { Count: >= 3 } polygon)
            Changed(parameters => parameters[DivisionText.Accesses] = new JsonArray(new JsonObject
            {
                [DivisionText.AccessType] = DivisionText.AccessTypeValue,
                [DivisionText.Polygon] = new JsonArray(polygon.Select(point => (JsonNode)Pair(point)).ToArray()),
                [DivisionText.Width] = GeoDivision.Parse(_accessWidthBox.Text) ?? 5,
                [DivisionText.Sides] = _bothSidesCheck.IsChecked == true ? 2 : 1,
            }));
    }

    /// <summary>
    /// Like the polygon access, but the access refers to the picked entity's identifier instead of
    /// a list of points.
    /// </summary>
    private async void PickEntityAccessClick(object? sender, RoutedEventArgs e)
    {
        if (PickEntity is { } pick && await pick(DivisionText.EntityPrompt) is { } entity)
            Changed(parameters => parameters[DivisionText.Accesses] = new JsonArray(new JsonObject
            {
                [DivisionText.AccessType] = DivisionText.AccessTypeValue,
                [DivisionText.Entity] = entity,
                [DivisionText.Width] = GeoDivision.Parse(_accessWidthBox.Text) ?? 5,
                [DivisionText.Sides] = _bothSidesCheck.IsChecked == true ? 2 : 1,
            }));
    }

    /// <summary>
    /// Removing Accesses makes Refresh show the no-cut text and leaves the width box as typed.
    /// </summary>
    private void ClearAccessClick(object? sender, RoutedEventArgs e) => Changed(parameters => parameters.Remove(DivisionText.Accesses));

    /// <summary>
    /// Asks the host to pick edges when PickEdges is set, and falls back to PickSide otherwise.
    /// </summary>
    private async void AdjustSideClick(object? sender, RoutedEventArgs e)
    {
        if (PickEdges is { } pickEdges)
            await pickEdges();
        else if (PickSide is { } pickSide)
            await pickSide();
    }

    private async void PickAreaSideClick(object? sender, RoutedEventArgs e)
    {
        if (PickAreaSide is { } pickAreaSide)
            await pickAreaSide();
    }

    /// <summary>
    /// Keeps asking for points until the host returns null, the callback is unset or the tool is no
    /// longer Points. The prompt numbers the next point, so with 2 points stored it asks for number
    /// 3, and each point goes through Changed.
    /// </summary>
    private async void PickPointsClick(object? sender, RoutedEventArgs e)
    {
        while (PickPoint is { } pick && Tool == DivisionTool.Points)
        {
            var at = await pick(DivisionText.PointPrompt + (Points(_params).Count + 1) + DivisionText.PointPromptEnd);
            if (at is not { } point)
                break;
            Changed(parameters => Points(parameters).Add(Pair(point)));
        }
    }

    /// <summary>
    /// Adds the selected name from the point list as a string entry.
    /// </summary>
    private void AddPointNameClick(object? sender, RoutedEventArgs e)
    {
        if (_pointCombo.SelectedItem is string name)
            Changed(parameters => Points(parameters).Add(name));
    }

    private void AddCoordsClick(object? sender, RoutedEventArgs e)
    {
        // Splits on semicolons or spaces and needs exactly two parts that both parse, such as
        // "100;200" or "100 200". The box is cleared only when the point is added.
        var parts = (_coordsBox.Text ?? string.Empty).Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 2 && GeoDivision.Parse(parts[0]) is { } x && GeoDivision.Parse(parts[1]) is { } y)
        {
            _coordsBox.Text = string.Empty;
            Changed(parameters => Points(parameters).Add(new JsonArray(x, y)));
        }
    }

    /// <summary>
    /// Empties the points array but keeps it in place, so Refresh shows the Automatic text.
    /// </summary>
    private void ClearPointsClick(object? sender, RoutedEventArgs e) => Changed(parameters => Points(parameters).Clear());

    /// <summary>
    /// Switches Side between 0 and 1: a stored number above 0 becomes 0, and 0 or a missing value
    /// becomes 1.
    /// </summary>
    private void ToggleSideClick(object? sender, RoutedEventArgs e) =>
        Changed(parameters => parameters[DivisionText.Side] = GeoDivision.Number(parameters[DivisionText.Side]) > 0 ? 0 : 1);
}

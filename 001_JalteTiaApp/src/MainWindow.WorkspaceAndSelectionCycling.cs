/*
 * Wires the main window's ribbon, its compact layer and property combos, the ribbon or traditional
 * workspace switch, and the popup list for cycling through stacked pick candidates. Ribbon presses
 * arrive as string tags. Availability is checked against resolved commands, and Execute either
 * handles a fixed tag directly or tries each prefixed tag family before running the tag as a
 * command. The combos share _refreshingRibbonCombos, which is set while code fills them, so their
 * SelectionChanged handlers act only on user picks. The cycle popup lives in _selectionCyclePopup
 * from CanvasCycleRequested until DismissSelectionCycle clears it, and both a click and the
 * popup's own close go through that method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Theming;
using JalteTia.App.ViewModels;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor.Input;

namespace JalteTia.App;

// MainWindow: the ribbon's wiring, the layer and compact property combos, the workspace switch
// and the selection-cycle list.
public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// The workspace switch content is built first because ApplyWorkspace, at the end, writes the
    /// workspace name into its caption.
    /// </summary>
    private void WireRibbon()
    {
        // --- ribbon ---
        fzQ.Content = BuildWorkspaceSwitchContent();
        GAd.IsAvailable = CommandAvailable;
        GAd.Run = Execute;
        GAd.GetVariant = GetRibbonVariant;
        GAd.SetVariant = SetRibbonVariant;
        GAd.SetTabs(RibbonTabs());
        // The saved state text is parsed here, so a missing or unknown option falls back to a full
        // ribbon rather than failing.
        GAd.SetState(ParseRibbonState(_options.RibbonState));
        GAd.StateChanged += OnRibbonStateChanged;
        _processor.ActiveCommandChanged += OnActiveCommandChanged;
        GaW.SelectionChanged += CancelCycleOnSelectionChange;
        // Startup passes save = false, so applying the saved workspace neither rewrites the
        // options nor prints a notice on the command line.
        ApplyWorkspace(_options.Workspace, false);
    }

    /// <summary>
    /// Case is ignored, and any text that is not a RibbonState name, such as an empty or misspelt
    /// option, gives Full.
    /// </summary>
    static RibbonState ParseRibbonState(string value)
        => Enum.TryParse(value, ignoreCase: true, out RibbonState state) ? state : RibbonState.Full;

    // A ribbon tag is available when it resolves to a command that is not merely planned.
    bool CommandAvailable(string tag)
    {
        // Tags starting with '@' count as available without any lookup, except those beginning
        // with Command.Connect (ordinal comparison).
        if (tag.StartsWith('@')) return !tag.StartsWith(Command.Connect, StringComparison.Ordinal);
        // Other tags are first mapped through Ribbon.Resolve; a tag that resolves to no command,
        // or to a PlannedCommand, is unavailable.
        return Commands.TryResolve(Ribbon.Resolve(tag), out CadCommand? command) && command is not PlannedCommand;
    }

    // Runs a ribbon press by its tag.
    void Execute(string tag)
    {
        // Fixed tags are matched first; anything else falls to the prefix checks in the default
        // branch.
        switch (tag)
        {
            case Command.Properties:    ShowPropertiesPanel(); break;
            case Command.Layers:        ShowLayersPalette(); break;
            case Command.Theme_Toggle:  ToggleTheme(); break;
            case Command.Tools_More:    ToggleToolKitPanel(); break;
            case Command.Theme_Light:   SetTheme(Services.AppThemes.Light); break;
            case Command.Theme_Dark:    SetTheme(Services.AppThemes.Dark); break;
            // This flips the display: when line weights are shown it passes 0, otherwise 1.
            case Command.Options_LineWeight: SetShowLineWeights(GaW.Options.ShowLineWeights ? 0 : 1); break;
            // The menu opens anchored to GAd, the control whose delegates WireRibbon set.
            case Command.Workspace_Menu: BuildWorkspaceMenu().Open(GAd); break;
            case Command.Assistant:     ShowAssistantPanel(true); break;
            case Command.Import_Points:       ImportPointsAsync(); break;

            case Command.ATTACH: RunCommand("ATTACH"); break;
            case Command.Attach_KeepScale: {
                // With a mixed selection the flag is turned on for all images; it is turned off
                // only when every selected image already has it. Two images, one with the flag:
                // All is false, so turnOn is true and both end up on. With no images, All is true,
                // so turnOn is false.
                bool turnOn = !SelectedRasterImages().All(img => img.KeepScaleOnView);
                ApplyToSelectedImages("ATTACH", image => image.KeepScaleOnView = turnOn);
                break;
            }
            case Command.Adjust_ShowAdjusted: {
                bool turnOn = !SelectedRasterImages().All(img => img.ShowAdjusted);
                ApplyToSelectedImages("ADJUST", image => image.ShowAdjusted = turnOn);
                break;
            }
            case Command.ImageFrame: {
                // The system variable is set to "1" when the document's ImageFrame setting is
                // true, otherwise "0", including when there is no document; if the variable is not
                // found, nothing is set.
                Variables.TryGet(SystemVariable.ImageFrame, out SystemVariable? imageFrame);
                imageFrame?.TrySet(_document?.Settings.ImageFrame == true ? "1" : "0");
                break;
            }
            case Command.OPTIONS:   OnOptionsAsync(); break;
            default:
                // Each prefix handler returns false when it cannot handle the tag, which lets the
                // tag fall through to the next family and finally to RunCommand with the whole
                // tag.
                if (tag.StartsWith(Command.RibbonWorkspace, StringComparison.Ordinal) && RunRibbonWorkspace(tag)) break;
                if (tag.StartsWith(Command.RibbonCommand, StringComparison.Ordinal) && RunRibbonCommand(tag)) break;
                if (tag.StartsWith(Command.RibbonSystemVariable, StringComparison.Ordinal) && SetRibbonVariable(tag)) break;
                if (tag.StartsWith(Command.RibbonSetting, StringComparison.Ordinal) && ApplyRibbonSetting(tag)) break;
                if (tag.StartsWith(Command.RibbonLine_Weight, StringComparison.Ordinal) && SetRibbonLineWeight(tag)) break;
                if (tag.StartsWith(Command.RibbonColor, StringComparison.Ordinal) && SetRibbonColor(tag)) break;
                RunCommand(tag);
                break;
        }
    }

    // Input for a command that is waiting for it; the command line keeps the focus.
    void SubmitInput(string input)
    {
        // Input is only passed on while the processor waits for it, but focus returns to the
        // command line either way.
        if (_processor.IsAwaitingInput) _processor.Submit(input);
        GBO.Focus();
    }

    // The layer combo: the current layer, or the selection's.
    Control BuildLayerCombo()
    {
        // Items are layer names drawn through a layer-kind template, so each entry shows a
        // property sample beside its name.
        var combo = new ComboBox { Name = Ui.Combo_Basic, Classes = { Strings.CompactCombo }, Width = 190, ItemTemplate = PropertyOptionItems.Template(PropertyListKind.Layer, BuildPropertyContext, 44) };
        ToolTip.SetTip(combo, Ui.Tip_Layer);
        // Programmatic fills set _refreshingRibbonCombos, so only a user's pick reaches
        // OnLayerComboPicked.
        combo.SelectionChanged += (_, _) => { if (!_refreshingRibbonCombos) OnLayerComboPicked(); };
        // The field lets RefreshLayerCombo update this combo later; before it is built,
        // RefreshLayerCombo returns at once.
        _ribbonLayerCombo = combo;
        RefreshLayerCombo();
        return combo;
    }

    // The layer list and the pick; the combo's own notices are silenced meanwhile.
    void RefreshLayerCombo()
    {
        if (_ribbonLayerCombo == null) return;
        // Without a document the list is empty.
        var layers = _document?.Layers.Select(l => l.Name).ToList() ?? new List<string>();
        _refreshingRibbonCombos = true;
        try
        {
            // ItemsSource is replaced only when the layer names or their order differ from the
            // current list.
            if (_ribbonLayerCombo.ItemsSource is not List<string> current || !current.SequenceEqual(layers)) _ribbonLayerCombo.ItemsSource = layers;
            // With a selection and an editable Layer row, the row's value is picked, or nothing
            // when it varies. Otherwise, including a selection with no Layer row, the document's
            // current layer is picked.
            _ribbonLayerCombo.SelectedItem = GaW.Selection.Count > 0 && _ribbonPropertyRows.TryGetValue("Layer", out PropertyRow? row)
                ? (row.Value == Strings.Varies ? null : row.Value)
                : _document?.CurrentLayer.Name;
        }
        finally { _refreshingRibbonCombos = false; }
    }

    /// <summary>
    /// Clears the combo map and builds one combo per CompactPropertyCombos entry, then fills them
    /// from the rows already known so a rebuilt strip shows the current selection.
    /// </summary>
    Control BuildCompactProperties()
    {
        var strip = new StackPanel { Name = Ui.Compact_Strip, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        _ribbonPropertyCombos.Clear();
        foreach ((string key, string name, string tip) in CompactPropertyCombos)
        {
            var combo = new ComboBox { Name = name, Classes = { Strings.CompactCombo }, Width = 150, ItemTemplate = PropertyOptionItems.Template(PropertySamples.KindOf(key), BuildPropertyContext, 36) };
            ToolTip.SetTip(combo, tip);
            // A null pick, as set when values vary, is ignored; only string values go on to
            // ApplyPropertyPick.
            combo.SelectionChanged += (_, _) => { if (!_refreshingRibbonCombos && combo.SelectedItem is string value) ApplyPropertyPick(key, value); };
            _ribbonPropertyCombos[key] = combo;
            strip.Children.Add(combo);
        }
        ShowPropertyRows(_ribbonPropertyRows.Values);
        return strip;
    }

    // A pick from a compact combo: the value, written to the selection.
    void ApplyPropertyPick(string key, string value)
    {
        // Keys with no editable row, or picks equal to the row's original value, do nothing.
        if (!_ribbonPropertyRows.TryGetValue(key, out PropertyRow? row) || row.Apply == null || value == row.OriginalValue) return;
        // Posted, so the combo finishes its own pick first.
        Dispatcher.UIThread.Post(() => row.Apply(value));
    }

    // The property rows, shown in the compact combos; a combo without an editable row is disabled.
    void ShowPropertyRows(IEnumerable<PropertyRow> rows)
    {
        // Only rows with an Apply action are kept, and when names repeat the first row wins.
        _ribbonPropertyRows = rows.Where(r => r.Apply != null)
                 .GroupBy(r => r.Name).ToDictionary(g => g.Key, g => g.First());
        _refreshingRibbonCombos = true;
        try
        {
            foreach ((string key, ComboBox combo) in _ribbonPropertyCombos)
            {
                if (!_ribbonPropertyRows.TryGetValue(key, out PropertyRow? row))
                {
                    // A combo with no row is emptied and disabled.
                    combo.ItemsSource = null;
                    combo.IsEnabled = false;
                    continue;
                }
                var options = (row.Options ?? System.Array.Empty<string>()).ToList();
                bool varies = row.Value == Strings.Varies;
                // A value missing from the options is added: at the end for most keys, before the
                // last option for Color. With Color options A, B, C and value D, the index is 3 -
                // 1 = 2, giving A, B, D, C. With no options, Math.Max keeps the index at 0.
                if (!varies && !options.Contains(row.Value))     // the value as entered
                    options.Insert(Math.Max(0, options.Count - (key == Property.Color ? 1 : 0)), row.Value);
                combo.ItemsSource = options;
                combo.SelectedItem = varies ? null : row.Value;
                // Read-only rows stay visible but cannot be picked.
                combo.IsEnabled = !row.IsReadOnly;
            }
        }
        finally { _refreshingRibbonCombos = false; }
        // The layer combo reads the Layer row just stored, so it is refreshed after the rows
        // change.
        RefreshLayerCombo();
    }

    // Sets the user interface to a workspace, and remembers it.
    public void ApplyWorkspace(string key, bool save = true)
    {
        // Any key other than the traditional one selects the ribbon workspace.
        Workspace = key == Strings.WorkspaceTraditional ? Strings.WorkspaceTraditional : Strings.WorkspaceRibbon;
        bool ribboned = Workspace == Strings.WorkspaceRibbon;
        // GAd shows only in the ribbon workspace, and GaM and the traditional status bar only in
        // the traditional one.
        GAd.IsVisible = ribboned;
        TraditionalStatusBar(!ribboned);
        GaM.IsVisible = !ribboned;
        // The workspace switch in the status bar names the workspace.
        if (fzQ.Content is StackPanel content && content.Children is { Count: >= 2 }
            && content.Children[1] is TextBlock caption)
            caption.Text = WorkspaceName(Workspace);
        // The choice is always stored in the options; it is saved to disk and announced only when
        // save is true.
        _options.Workspace = Workspace;
        if (save) { SaveOptions(); WriteLine(Strings.WorkspaceSet + WorkspaceName(Workspace) + "."); }
    }

    // The workspace menu: Ribbon / Traditional as a radio pair, then a disabled
    // "Refresh on Panel Open" and Customize Ribbon.
    internal ContextMenu BuildWorkspaceMenu()
    {
        ContextMenu menu = new ContextMenu { Name = Ui.Toolbars_Context };
        foreach (string workspaceKey in new[] { Strings.WorkspaceRibbon, Strings.WorkspaceTraditional })
        {
            string workspaceChoice = workspaceKey;
            // Each radio item is checked when it matches the current workspace; clicking one
            // applies that workspace and saves it.
            var item = new MenuItem { Name = Ui.Toolbars_Context + "_" + workspaceChoice, Header = WorkspaceName(workspaceChoice),
                                      ToggleType = MenuItemToggleType.Radio, IsChecked = Workspace == workspaceChoice };
            item.Click += (_, _) => ApplyWorkspace(workspaceChoice);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var refreshItem = new MenuItem
        {
            Header = Strings.RefreshOnPanelOpen,
            IsEnabled = false
        };
        // The item stays disabled, but its tooltip, the help text of the palette refresh variable,
        // still shows on hover.
        ToolTip.SetTip(refreshItem, Strings.Describes[SystemVariable.PaletteRefreshOnOpen]);
        ToolTip.SetShowOnDisabled(refreshItem, true);
        menu.Items.Add(refreshItem);
        var customizeItem = new MenuItem { Header = Strings.CustomizeRibbon, Icon = new Icon { Kind = "CustomizeRibbon" } };
        customizeItem.Click += ShowRibbonCustomization;
        menu.Items.Add(customizeItem);
        return menu;
    }

    private void ShowWorkspaceMenu(object? sender, RoutedEventArgs e)
        => BuildWorkspaceMenu().Open(sender as Control ?? this);

    /// <summary>
    /// Exposes the ribbon state as a system variable whose value is read and written as text
    /// through the two ribbon-state handlers.
    /// </summary>
    private SystemVariable RibbonStateVariable()
        => new(SystemVariable.RibbonState, SystemVariable.RibbonState_Help,
               GetRibbonStateText, SetRibbonStateText);

    // --- the workspace switch, in the status bar -----------------------------------

    static StackPanel BuildWorkspaceSwitchContent()
    {
        // ApplyWorkspace relies on this child order: icon, then the caption TextBlock at index 1,
        // then the chevron.
        var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
        panel.Children.Add(new Icon { Kind = "Ribbon" });
        panel.Children.Add(new TextBlock { VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new Icon { Kind = "ChevronUp", Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    // The list of candidates a stacked cursor can cycle through, while it is open.
    internal Popup? SelectionCycleList => _selectionCyclePopup is { IsOpen: true } ? _selectionCyclePopup : null;

    private void WireSelectionCycling()
    {
        GaW.SelectionCycleRequested += CanvasCycleRequested;
        GaW.SelectionChanged += CancelCycleOnSelectionChange;
        GaW.GridBecameTooDense += OnGridTooDense;
    }

    // Several candidates under the cursor: a list of them beside it; hovering one previews it,
    // a click picks it.
    private void CanvasCycleRequested(object? sender, SelectionCycleEventArgs e)
    {
        // Any list already open is closed first, so only one cycle popup exists at a time.
        DismissSelectionCycle();
        var list = new StackPanel { Orientation = Avalonia.Layout.Orientation.Vertical };
        list.Children.Add(new TextBlock { Text = Strings.SelectionCycleHeading, Margin = new Avalonia.Thickness(8, 4, 8, 4), FontWeight = Avalonia.Media.FontWeight.SemiBold });
        int i = 0;
        foreach (Entity candidate in e.Candidates)
        {
            // Buttons are named by candidate order starting from 0, and each shows the candidate's
            // default pick tip.
            var button = new Button { Content = PickFilter.DefaultTip(candidate), Name = Ui.Cycle_Choice + i++, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            button.Classes.Add(Strings.FlatButtons);
            // Hovering previews that candidate on the canvas; clicking accepts it through
            // finishCycle.
            button.PointerEntered += (_, _) => GaW.PreviewFromCycle(candidate);
            button.Click += (_, _) => finishCycle(candidate, true);
            list.Children.Add(button);
        }
        // Clear of the pick box.
        float offset = GaW.Overlay.PickBoxHalfSize + 8f;
        // The anchor point is offset by half the pick box plus 8 on both axes; a half size of 5
        // puts it 13 units right of and below the cursor. With a top-left anchor and bottom-right
        // gravity, the list opens down and to the right, and a click outside closes it.
        _selectionCyclePopup = new Popup
        {
            Name = Ui.Popup_Cycle,
            PlacementTarget = GaW,
            Placement = PlacementMode.AnchorAndGravity,
            PlacementRect = new Avalonia.Rect(e.Position.X + offset, e.Position.Y + offset, 1, 1),
            PlacementAnchor = PopupAnchor.TopLeft,
            PlacementGravity = PopupGravity.BottomRight,
            IsLightDismissEnabled = true,
            Child = new Avalonia.Controls.Border { Classes = { Strings.ReviewBadge }, Padding = new Avalonia.Thickness(2), BorderThickness = new Avalonia.Thickness(1), Child = list }
        };
        // A light-dismiss close runs the same cleanup as a pick.
        _selectionCyclePopup.Closed += (_, _) => DismissSelectionCycle();
        Gav.Children.Add(_selectionCyclePopup);
        _selectionCyclePopup.IsOpen = true;
        // The first candidate is previewed at once, before the pointer reaches any button.
        GaW.PreviewFromCycle(e.Candidates[0]);   // the first candidate, previewed before any movement
    }

    internal void SaveSelectionCycling()
    {
        // Copies the current cycling value into the persisted settings, then reports it: any value
        // above 0 counts as on.
        int cycling = _options.SelectionCycling;
        UpdateOptions(settings => settings.SelectionCycling = cycling);
        WriteLine(_options.SelectionCycling > 0 ? Strings.CyclingOn : Strings.CyclingOff);
    }

    void finishCycle(Entity entity, bool accept) {
        // The popup is removed before the canvas gets the choice, and focus then returns to the
        // command line.
        DismissSelectionCycle(); GaW.ChooseFromCycle(entity, accept); GBO.Focus();
    }

    /// <summary>
    /// Returns whether a list was open to close.
    /// </summary>
    internal bool DismissSelectionCycle()
    {
        var popup = _selectionCyclePopup;
        if (popup == null) return false;
        // The field is cleared before IsOpen is set to false, so when the Closed handler calls
        // back in here it finds no popup and returns false.
        _selectionCyclePopup = null;
        popup.IsOpen = false;
        Gav.Children.Remove(popup);
        return true;
    }

    public System.Func<ProjectData, Window>? ProjectDataDialog { get => _projectDataDialog; set => _projectDataDialog = value; }
    // Sheet-set dialog: takes (choice, sheet set, frame variant, regenerate) and returns a Window.
    public System.Func<SheetSetChoice, ProjectData, int, System.Func<System.Threading.Tasks.Task<ProjectData>>, Window>? SheetSetDialog { get => _sheetSetDialog; set => _sheetSetDialog = value; }
    /// <summary>
    /// The preview dialog factory takes the sheet thumbnails and a string and returns the window to
    /// show.
    /// </summary>
    public System.Func<IReadOnlyList<SheetThumbnail>, string, Window>? SheetSetPreviewDialog { get => _sheetSetPreviewDialog; set => _sheetSetPreviewDialog = value; }
}

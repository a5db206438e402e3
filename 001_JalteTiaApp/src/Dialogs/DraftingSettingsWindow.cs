/*
 * Shows a modal, four-page editor for a DraftingSettings object without changing that object until
 * the user accepts. The constructor copies the target into a working copy, and each page builder
 * reads its initial state from that copy. Check boxes and radio buttons write their changes into
 * the working copy at once. Numeric text boxes only register collector actions, which Accept runs.
 * Accept also reads the typed polar angle, records the open page in a static field and copies the
 * working copy back onto the target. Cancel closes with false and leaves the target untouched. The
 * Dynamic Input sub-dialogs are given the same working copy, not the target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Core.Localization;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The Drafting Settings dialog (DSETTINGS): Snap and Grid, Polar
/// Tracking, Object Snap, and Dynamic Input. Edits the properties of a
/// working copy; Cancel/Esc leaves the target untouched.
/// </summary>
public sealed class DraftingSettingsWindow : UmbrellaWindow
{
    /// <summary>The polar increment angle presets, in degrees.</summary>
    public static readonly double[] PolarPresets =
        { 90, 45, 30, 22.5, 18, 15, 10, 5 };

    /// <summary>
    /// The settings object the caller passed in; it is written only by the CopyFrom call in Accept.
    /// </summary>
    private readonly DraftingSettings _target;
    /// <summary>
    /// Filled by BuildOsnapTab with one box per catalog mode and read by SetAllModes; if two
    /// catalog entries shared a mode, the later box would replace the earlier one here.
    /// </summary>
    private readonly Dictionary<OsnapModes, CheckBox> _modeChecks = new();
    // The numeric boxes hand their values to the working copy on OK.
    private readonly TabControl _tabs;
    /// <summary>
    /// One Collect action per NumberBox, in the order the boxes were created; Accept runs them all
    /// before copying back to the target.
    /// </summary>
    private readonly List<Action> _collectors = new List<Action>();
    // The page the last accepted dialog was left on. A dialog opened
    // without a page resumes there.
    private static DraftingSettingsTab s_lastTab = DraftingSettingsTab.ObjectSnap;
    /// <summary>
    /// Set while the polar page is built, which happens in the constructor; Accept reads its Text
    /// to pick up an angle that was typed rather than picked.
    /// </summary>
    private ComboBox? _polarAngleBox;

    /// <summary>
    /// The copy that every control and sub-dialog edits; the target only sees its values through
    /// Accept.
    /// </summary>
    private readonly DraftingSettings _working;

    /// <summary>
    /// Edits a fresh default settings object and opens on the Object Snap page.
    /// </summary>
    public DraftingSettingsWindow()
        : this(new DraftingSettings(), DraftingSettingsTab.ObjectSnap)
    {
    }

    /// <summary>Opens on the given TAB page ('D','O','P', or 'S').</summary>
    public DraftingSettingsWindow(DraftingSettings target,
        DraftingSettingsTab tab)
    {
        _target = target;
        // The working copy must exist before the tab builders run, because each builder reads its
        // initial check states and texts from it.
        _working = new DraftingSettings();
        _working.CopyFrom(target);
        Title = Strings.Get("draftingSettings.title");
        HelpCommand = Strings.Get("dlg.help.command.draftingSettings");
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The order the pages are added sets the indices 0 to 3 that both the start-page switch
        // below and the switch in Accept rely on.
        _tabs = new TabControl();
        _tabs.Items.Add(new TabItem
        {
            Header = Strings.Get("draftingSettings.tab.snapGrid"),
            Name = "draftingTab_snapGrid",
            Content = BuildSnapGridTab(),
        });
        _tabs.Items.Add(new TabItem
        {
            Header = Strings.Get("draftingSettings.tab.polar"),
            Name = "draftingTab_polar",
            Content = BuildPolarTab(),
        });
        _tabs.Items.Add(new TabItem
        {
            Header = Strings.Get("draftingSettings.tab.osnap"),
            Name = "draftingTab_osnap",
            Content = BuildOsnapTab(),
        });
        _tabs.Items.Add(new TabItem
        {
            Header = Strings.Get("draftingSettings.tab.dynamic"),
            Name = "draftingTab_dynamic",
            Content = BuildDynamicTab(),
        });
        // A page of Last resumes on the page remembered by the last accepted dialog.
        var start = tab == DraftingSettingsTab.Last ? s_lastTab : tab;
        // Maps the page to the tab index; Object Snap, and any value without its own case, falls
        // to index 2. For example, if the last accepted dialog was left on Polar Tracking and this
        // one is opened with Last, the index is 1.
        _tabs.SelectedIndex = start switch
        {
            DraftingSettingsTab.SnapAndGrid => 0,
            DraftingSettingsTab.PolarTracking => 1,
            DraftingSettingsTab.DynamicInput => 3,
            _ => 2,
        };

        // IsDefault lets Enter press OK, and IsCancel on the next button lets Escape press Cancel.
        var ok = new Button
        {
            Name = "draftingSettings_ok",
            Content = Strings.Get("action.ok"),
            MinWidth = 80,
            IsDefault = true,
        };
        var cancel = new Button
        {
            Name = "draftingSettings_cancel",
            Content = Strings.Get("action.cancel"),
            MinWidth = 80,
            IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0),
        };
        // OK goes through Accept; Cancel closes with false and never touches the target.
        ok.Click += OnOk;
        cancel.Click += OnCancel;

        // The button row is docked at the bottom and added first, so the tab control, added last,
        // fills the space that remains.
        var panel = new DockPanel { Margin = new Thickness(12) };
        panel.Children.Add(new StackPanel
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { ok, cancel },
        });
        panel.Children.Add(_tabs);
        Content = panel;
    }

    /// <summary>The settings being edited; copied to the target on OK.</summary>
    public DraftingSettings Working => _working;

    /// <summary>OK: validates the typed fields and applies everything.</summary>
    public void Accept()
    {
        // A PolarAngle typed into the box rather than picked from the list
        // would otherwise be lost.
        if (_polarAngleBox != null && TryParse(_polarAngleBox.Text, out double angle)
            && angle > 0)
        {
            // The value is used only if it parses and is above zero. Otherwise the angle from the
            // list, or the original angle, stays in place. For example, a typed "7,5" becomes 7.5.
            _working.PolarAngle = angle;
        }
        // Each collector assigns its value only if it parses and is in range, so a bad entry
        // leaves that one setting as it was.
        foreach (var collect in _collectors)
        {
            collect();
        }
        // This must mirror the switch in the constructor, so that a later dialog opened with Last
        // comes back on this page.
        s_lastTab = _tabs.SelectedIndex switch
        {
            0 => DraftingSettingsTab.SnapAndGrid,
            1 => DraftingSettingsTab.PolarTracking,
            3 => DraftingSettingsTab.DynamicInput,
            _ => DraftingSettingsTab.ObjectSnap,
        };
        // This is the only place the target changes; Close(true) becomes the result of the
        // caller's ShowDialog.
        _target.CopyFrom(_working);
        Close(true);
    }

    private void OnOk(object? sender, RoutedEventArgs e) => Accept();

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>
    /// Builds the Object Snap page: the two master switches, one box per catalog mode with its
    /// icon, and Select All / Clear All buttons.
    /// </summary>
    private Control BuildOsnapTab()
    {
        var osnapOn = new CheckBox
        {
            Name = "draftingSettings_osnapOn",
            Content = Strings.Get("draftingSettings.osnap.on"),
            IsChecked = _working.OsnapOn,
        };
        // Each toggle writes straight into the working copy; it reaches the target only if the
        // dialog is accepted.
        osnapOn.IsCheckedChanged += (s, e) =>
            _working.OsnapOn = osnapOn.IsChecked == true;

        var trackingOn = new CheckBox
        {
            Name = "draftingSettings_trackingOn",
            Content = Strings.Get("draftingSettings.osnap.objectTracking"),
            IsChecked = _working.ObjectTrackingOn,
        };
        trackingOn.IsCheckedChanged += (s, e) =>
            _working.ObjectTrackingOn = trackingOn.IsChecked == true;

        // Two columns: the first eight modes on the left, the rest on the
        // right. A two-column Grid with proportional width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(0, 6, 0, 0),
        };
        var column0 = new StackPanel { Spacing = 2 };
        var column1 = new StackPanel { Spacing = 2 };
        Grid.SetColumn(column1, 1);
        grid.Children.Add(column0);
        grid.Children.Add(column1);
        // Catalog entries are laid out in order. Indices 0 to 7 go in the left column and the rest
        // in the right, so a catalog of 12 modes gives 8 rows on the left and 4 on the right.
        var entries = OsnapCatalog.Modes;
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // The box starts ticked when the entry's bit is set in the working mask.
            var check = new CheckBox
            {
                Name = "draftingSettings_osnap_" + entry.Keyword,
                Content = entry.Label,
                IsChecked = (_working.SelectedOsnapModes & entry.Mode) != 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // entry and check are declared inside the loop body, so each handler captures its own
            // mode and box.
            check.IsCheckedChanged += (s, e) =>
                _working.SetOsnapMode(entry.Mode, check.IsChecked == true);
            // Registered so that SetAllModes can reach every mode box.
            _modeChecks[entry.Mode] = check;
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    Labeled(MainWindow.CreateOsnapIcon(entry),
                        "draftingSettings_glyph_" + entry.Keyword),
                    check,
                },
            };
            (i < 8 ? column0 : column1).Children.Add(row);
        }
        var selectAll = new Button
        {
            Name = "draftingSettings_selectAll",
            Content = Strings.Get("draftingSettings.osnap.selectAll"),
            MinWidth = 110,
        };
        var clearAll = new Button
        {
            Name = "draftingSettings_clearAll",
            Content = Strings.Get("draftingSettings.osnap.clearAll"),
            MinWidth = 110,
        };
        // Both buttons go through SetAllModes, which updates the boxes and the whole mask.
        selectAll.Click += (s, e) => SetAllModes(true);
        clearAll.Click += (s, e) => SetAllModes(false);

        var panel = new StackPanel { Margin = new Thickness(8), Spacing = 6 };
        // The tracking switch is placed in the second column so it sits beside the snap switch.
        panel.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Children = { osnapOn, Col(trackingOn, 1) },
        });
        panel.Children.Add(new TextBlock
        {
            Text = Strings.Get("draftingSettings.osnap.modesLabel"),
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 6, 0, 0),
        });
        // Uses the same border color and padding as the two-argument Section helper.
        panel.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(58, 65, 75)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Child = new DockPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // The buttons are docked right and added before the grid, so the mode grid
                        // fills the rest of the bordered area.
                        [DockPanel.DockProperty] = Dock.Right,
                        Spacing = 6,
                        Margin = new Thickness(8, 0, 0, 0),
                        Children = { selectAll, clearAll },
                    },
                    grid,
                },
            },
        });
        return panel;
    }

    /// <summary>Ticks (or clears) every OSNAP modes box.</summary>
    public void SetAllModes(bool on)
    {
        // The boxes are updated first so what is shown matches the mask; their change handlers
        // adjust the working mask bit by bit before the whole mask is set below.
        foreach (var check in _modeChecks.Values)
        {
            check.IsChecked = on;
        }
        // Each box change above already calls SetOsnapMode. The whole mask is then set in one step
        // to Supported (every catalog mode) or None.
        _working.SelectedOsnapModes = on
            ? OsnapModes.Supported : OsnapModes.None;
    }

    /// <summary>
    /// Returns the same control so a column can be set inline inside a Children initializer.
    /// </summary>
    private static Control Col(Control c, int col)
    {
        Grid.SetColumn(c, col);
        return c;
    }

    /// <summary>
    /// Gives icon an element name and centers it vertically in the row it
    /// sits in.
    /// </summary>
    private static Icon Labeled(Icon icon, string name)
    {
        // Named elements let the icon be found by name, in the same way as the named check boxes.
        icon.Name = name;
        icon.VerticalAlignment = VerticalAlignment.Center;
        return icon;
    }

    /// <summary>
    /// Builds the Polar Tracking page: the on switch, the increment angle, the list of additional
    /// angles, and the object-tracking angle choice.
    /// </summary>
    private Control BuildPolarTab()
    {
        var polarOn = new CheckBox
        {
            Name = "draftingSettings_polarOn",
            Content = Strings.Get("draftingSettings.polar.on"),
            IsChecked = _working.PolarOn,
        };
        polarOn.IsCheckedChanged += (s, e) =>
            _working.PolarOn = polarOn.IsChecked == true;

        // The list offers the presets as invariant text, and the editable text starts as the
        // current angle, which need not be one of the presets.
        var angle = new ComboBox
        {
            Name = "draftingSettings_polarAngle",
            IsEditable = true,
            MinWidth = 120,
            ItemsSource = PolarPresets.Select(FormatNumber).ToList(),
            Text = FormatNumber(_working.PolarAngle),
        };
        // Kept so Accept can read a typed angle; SelectionChanged only fires when a list item is
        // picked.
        _polarAngleBox = angle;
        // Only a picked list item is applied here; free text is applied in Accept.
        angle.SelectionChanged += (s, e) =>
        {
            if (angle.SelectedItem is string text && TryParse(text, out double deg))
            {
                _working.PolarAngle = deg;
            }
        };

        var additionalOn = new CheckBox
        {
            Name = "draftingSettings_polarAdditional",
            Content = Strings.Get("draftingSettings.polar.additional"),
            IsChecked = _working.UseAdditionalPolarAngles,
        };
        additionalOn.IsCheckedChanged += (s, e) =>
            _working.UseAdditionalPolarAngles = additionalOn.IsChecked == true;
        // The list shows a snapshot of the angles, and RefreshAdditional replaces it after each
        // add or delete.
        var additional = new ListBox
        {
            Name = "draftingSettings_polarAdditionalList",
            Height = 110,
            ItemsSource = _working.PolarAdditionalAngles
                .Select(FormatNumber).ToList(),
        };
        var additionalInput = new TextBox
        {
            Name = "draftingSettings_polarAdditionalInput",
            Width = 80,
            Watermark = Strings.Get("common.valueWatermark"),
        };
        var additionalAdd = new Button
        {
            Name = "draftingSettings_polarAdditionalAdd",
            Content = Strings.Get("draftingSettings.add"),
        };
        var additionalDelete = new Button
        {
            Name = "draftingSettings_polarAdditionalDelete",
            Content = Strings.Get("draftingSettings.delete"),
        };
        // Rebuilds the shown list from the working copy after the array has been replaced.
        void RefreshAdditional()
        {
            additional.ItemsSource = _working.PolarAdditionalAngles
                .Select(FormatNumber).ToList();
        }
        // Input that does not parse is ignored. Any value that does parse is appended, so adding
        // the same angle twice gives two entries.
        additionalAdd.Click += (s, e) =>
        {
            if (!TryParse(additionalInput.Text, out double add))
            {
                return;
            }
            _working.PolarAdditionalAngles = _working.PolarAdditionalAngles
                .Append(add).ToArray();
            // Adding an angle also turns the additional-angles option on, in both the working copy
            // and its check box.
            _working.UseAdditionalPolarAngles = true;
            additionalOn.IsChecked = true;
            additionalInput.Text = string.Empty;
            RefreshAdditional();
        };
        // The selected text is parsed back to a number, and every entry equal to it is removed, so
        // duplicates go together; with nothing selected nothing happens.
        additionalDelete.Click += (s, e) =>
        {
            if (additional.SelectedItem is string text
                && TryParse(text, out double current))
            {
                _working.PolarAdditionalAngles = _working.PolarAdditionalAngles
                    .Where(angle => angle != current).ToArray();
                RefreshAdditional();
            }
        };
        // This button starts checked when ObjectTrackingUsesPolar is false; it has no handler of
        // its own.
        var trackUsesPolar = new RadioButton
        {
            Name = "draftingSettings_trackPolarAngles",
            GroupName = "draftingSettings_trackMode",
            Content = Strings.Get("draftingSettings.polar.trackOrtho"),
            IsChecked = !_working.ObjectTrackingUsesPolar,
        };
        var trackPolarAngles = new RadioButton
        {
            Name = "draftingSettings_trackOrthoAngles",
            GroupName = "draftingSettings_trackMode",
            Content = Strings.Get("draftingSettings.polar.trackPolar"),
            IsChecked = _working.ObjectTrackingUsesPolar,
        };
        // Both buttons share a group, so checking either one changes this button's state, and this
        // single handler keeps ObjectTrackingUsesPolar in step.
        trackPolarAngles.IsCheckedChanged += (s, e) =>
            _working.ObjectTrackingUsesPolar = trackPolarAngles.IsChecked == true;

        var panel = new StackPanel { Margin = new Thickness(8), Spacing = 6 };
        panel.Children.Add(polarOn);
        panel.Children.Add(new TextBlock
        {
            Text = Strings.Get("draftingSettings.polar.angleLabel"),
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 6, 0, 0),
        });
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = Strings.Get("draftingSettings.polar.angle"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                angle,
            },
        });
        panel.Children.Add(additionalOn);
        panel.Children.Add(new DockPanel
        {
            Children =
            {
                new StackPanel
                {
                    [DockPanel.DockProperty] = Dock.Right,
                    Spacing = 6,
                    Margin = new Thickness(8, 0, 0, 0),
                    Children =
                    {
                        additionalInput,
                        additionalAdd,
                        additionalDelete,
                    },
                },
                additional,
            },
        });
        panel.Children.Add(new TextBlock
        {
            Text = Strings.Get("draftingSettings.polar.trackMode"),
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 6, 0, 0),
        });
        panel.Children.Add(trackUsesPolar);
        panel.Children.Add(trackPolarAngles);
        return panel;
    }


    /// <summary>
    /// Builds the Snap and Grid page: the snap and grid switches, the spacing boxes, the snap type
    /// radio buttons and the grid appearance options.
    /// </summary>
    private Control BuildSnapGridTab()
    {
        var snapOn = new CheckBox
        {
            Name = "draftingSettings_snapOn",
            Content = Strings.Get("draftingSettings.snapGrid.snapOn"),
            IsChecked = _working.SnapMode,
        };
        snapOn.IsCheckedChanged += (s, e) => _working.SnapMode = snapOn.IsChecked == true;
        var gridOn = new CheckBox
        {
            Name = "draftingSettings_gridOn",
            Content = Strings.Get("draftingSettings.snapGrid.gridOn"),
            IsChecked = _working.GridMode,
        };
        gridOn.IsCheckedChanged += (s, e) => _working.GridMode = gridOn.IsChecked == true;

        // The last argument sets the range: true requires a value above zero, false also allows
        // zero.
        var snapUnit = NumberBox("draftingSettings_snapUnit", _working.SnapUnit,
            v => _working.SnapUnit = v, true);
        // The box shows the effective Y spacing. A typed Y equal to X is stored as 0. The X
        // collector runs first, since it was registered first, so typing 5 in both boxes sets
        // SnapUnit to 5 and SnapUnitY to 0.
        var snapUnitY = NumberBox("draftingSettings_snapUnitY",
            _working.EffectiveSnapY,
            v => _working.SnapUnitY = v == _working.SnapUnit ? 0 : v, true);
        // This is the one box on this page that accepts zero.
        var polarDistance = NumberBox("draftingSettings_polarDistance",
            _working.PolarDistance, v => _working.PolarDistance = v, false);
        var gridUnit = NumberBox("draftingSettings_gridUnit", _working.GridUnit,
            v => _working.GridUnit = v, true);
        // Works the same way as the snap Y box: a Y equal to the just-collected GridUnit is stored
        // as 0.
        var gridUnitY = NumberBox("draftingSettings_gridUnitY",
            _working.EffectiveGridY,
            v => _working.GridUnitY = v == _working.GridUnit ? 0 : v, true);
        // The typed value is rounded to the nearest whole number: 4.6 gives 5. Math.Round sends
        // midpoints to the even number, so 2.5 gives 2.
        var gridMajor = NumberBox("draftingSettings_gridMajor",
            _working.GridMajor, v => _working.GridMajor = (int)System.Math.Round(v),
            true);

        // The two snap-type buttons share one group, and the two isometric buttons share another,
        // so the four buttons in the left column form two independent pairs.
        var rectSnap = new RadioButton
        {
            Name = "draftingSettings_snapRectangular",
            GroupName = "draftingSettings_snapType",
            Content = Strings.Get("draftingSettings.snapGrid.snapRect"),
            IsChecked = !_working.PolarSnap,
        };
        var polarSnap = new RadioButton
        {
            Name = "draftingSettings_snapPolar",
            GroupName = "draftingSettings_snapType",
            Content = Strings.Get("draftingSettings.snapGrid.snapPolar"),
            IsChecked = _working.PolarSnap,
        };
        var isoOff = new RadioButton
        {
            Name = "draftingSettings_isoNone",
            GroupName = "draftingSettings_isoStyle",
            Content = Strings.Get("draftingSettings.snapGrid.isoOff"),
            IsChecked = !_working.IsometricSnap,
            Margin = new Thickness(20, 0, 0, 0),
        };
        var isoOn = new RadioButton
        {
            Name = "draftingSettings_isoOn",
            GroupName = "draftingSettings_isoStyle",
            Content = Strings.Get("draftingSettings.snapGrid.isoOn"),
            IsChecked = _working.IsometricSnap,
            Margin = new Thickness(20, 0, 0, 0),
        };
        // Only the polar button writes, setting SnapType to 1 or 0. Its state is read at start
        // from PolarSnap, but here it is written through SnapType.
        polarSnap.IsCheckedChanged += (s, e) =>
            _working.SnapType = polarSnap.IsChecked == true ? 1 : 0;
        // As with snap type, only the "on" button of the pair has a handler; checking isoOff
        // unchecks isoOn and so clears IsometricSnap.
        isoOn.IsCheckedChanged += (s, e) => _working.IsometricSnap = isoOn.IsChecked == true;

        var adaptive = new CheckBox
        {
            Name = "draftingSettings_adaptive",
            Content = Strings.Get("draftingSettings.snapGrid.adaptive"),
            IsChecked = _working.GridAdaptive,
        };
        // Subdivide can only be changed while adaptive grid is on.
        var subdivide = new CheckBox
        {
            Name = "draftingSettings_subdivide",
            Content = Strings.Get("draftingSettings.snapGrid.subdivide"),
            IsChecked = _working.GridSubdivide,
            IsEnabled = _working.GridAdaptive,
            Margin = new Thickness(20, 0, 0, 0),
        };
        var gridBeyond = new CheckBox
        {
            Name = "draftingSettings_gridBeyond",
            Content = Strings.Get("draftingSettings.snapGrid.gridBeyond"),
            IsChecked = _working.GridBeyondLimits,
        };
        var gridFollow = new CheckBox
        {
            Name = "draftingSettings_gridFollow",
            Content = Strings.Get("draftingSettings.snapGrid.gridFollow"),
            IsChecked = _working.GridFollowDynamicUcs,
        };
        // Turning adaptive on or off also enables or disables subdivide and resets its tick from
        // the working copy.
        adaptive.IsCheckedChanged += (s, e) =>
        {
            _working.GridAdaptive = adaptive.IsChecked == true;
            subdivide.IsEnabled = _working.GridAdaptive;
            subdivide.IsChecked = _working.GridSubdivide;
        };
        subdivide.IsCheckedChanged += (s, e) =>
            _working.GridSubdivide = subdivide.IsChecked == true;
        gridBeyond.IsCheckedChanged += (s, e) =>
            _working.GridBeyondLimits = gridBeyond.IsChecked == true;
        gridFollow.IsCheckedChanged += (s, e) =>
            _working.GridFollowDynamicUcs = gridFollow.IsChecked == true;

        // Snap settings go in the left column and grid settings in the right column.
        var left = new StackPanel { Spacing = 4 };
        left.Children.Add(snapOn);
        left.Children.Add(Section(Strings.Get("draftingSettings.section.snap")));
        left.Children.Add(Row(Strings.Get("draftingSettings.snapGrid.snapSpacing"),
            snapUnit));
        left.Children.Add(Row(Strings.Get("draftingSettings.snapGrid.snapSpacingY"),
            snapUnitY));
        left.Children.Add(Section(Strings.Get("draftingSettings.section.polarDist")));
        left.Children.Add(Row(Strings.Get("draftingSettings.snapGrid.polarDist"),
            polarDistance));
        left.Children.Add(Section(Strings.Get("draftingSettings.section.type")));
        left.Children.Add(rectSnap);
        left.Children.Add(isoOff);
        left.Children.Add(isoOn);
        left.Children.Add(polarSnap);

        var right = new StackPanel { Spacing = 4, Margin = new Thickness(16, 0, 0, 0) };
        right.Children.Add(gridOn);
        right.Children.Add(Section(Strings.Get("draftingSettings.section.grid")));
        right.Children.Add(Row(Strings.Get("draftingSettings.snapGrid.gridSpacing"),
            gridUnit));
        right.Children.Add(Row(Strings.Get("draftingSettings.snapGrid.gridSpacingY"),
            gridUnitY));
        right.Children.Add(Row(Strings.Get("draftingSettings.snapGrid.gridMajor"),
            gridMajor));
        right.Children.Add(Section(Strings.Get("draftingSettings.section.appearance")));
        right.Children.Add(adaptive);
        right.Children.Add(subdivide);
        right.Children.Add(gridBeyond);
        right.Children.Add(gridFollow);

        var grid = new Grid { Margin = new Thickness(8) };
        grid.ColumnDefinitions = new ColumnDefinitions("*,*");
        grid.Children.Add(left);
        grid.Children.Add(Col(right, 1));
        return grid;
    }

    /// <summary>
    /// A numeric box whose value is applied on OK. Parse failures and
    /// out-of-range values are ignored — the previous value stands.
    /// </summary>
    private TextBox NumberBox(string name, double value, Action<double> assign,
        bool positiveOnly)
    {
        // The text starts as the current value in invariant form, for example 0.5 rather than 0,5.
        var box = new TextBox
        {
            Name = name,
            Text = FormatNumber(value),
            MinWidth = 90,
        };
        // Runs only from Accept. With positiveOnly, "-1" and "0" are ignored; without it, "0" is
        // assigned. Text that does not parse is always ignored.
        void Collect()
        {
            if (TryParse(box.Text, out double d)
                && (positiveOnly ? d > 0 : d >= 0))
            {
                assign(d);
            }
        }
        // Registration order is the order Accept runs the collectors, which the Y boxes rely on.
        _collectors.Add(Collect);
        return box;
    }

    /// <summary>
    /// Builds the Dynamic Input page: the pointer and dimension switches and their settings pages,
    /// the prompt options, and the tooltip appearance page.
    /// </summary>
    private Control BuildDynamicTab()
    {
        // The sign of DynMode is kept apart from its bits: bit 1 is pointer input and bit 2 is
        // dimensional input. For example, -3 gives mode 3, so both boxes start ticked.
        var mode = System.Math.Abs(_working.DynMode);
        var pointerOn = new CheckBox
        {
            Name = "draftingSettings_dynEnabled",
            Content = Strings.Get("draftingSettings.dynamic.enabled"),
            IsChecked = (mode & 1) != 0,
        };
        var dimOn = new CheckBox
        {
            Name = "draftingSettings_dynDims",
            Content = Strings.Get("draftingSettings.dynamic.dimensional"),
            IsChecked = (mode & 2) != 0,
        };
        // Rebuilds the bits from both boxes and keeps the stored sign. From -3, clearing the
        // dimension box gives -1. Once both boxes are cleared the value is 0, so a later tick
        // gives a positive value.
        void ModeChanged()
        {
            int m = (pointerOn.IsChecked == true ? 1 : 0)
                | (dimOn.IsChecked == true ? 2 : 0);
            _working.DynMode = _working.DynMode < 0 ? -m : m;
        }
        pointerOn.IsCheckedChanged += (s, e) => ModeChanged();
        dimOn.IsCheckedChanged += (s, e) => ModeChanged();

        // Dimmed explanatory notes.
        var dimmed = new SolidColorBrush(Color.FromRgb(154, 164, 176));
        // A wrapping note drawn in the dimmed brush.
        TextBlock Note(string text) =>
            new TextBlock { Text = text, Foreground = dimmed, TextWrapping = TextWrapping.Wrap };

        // Each click builds a new page from the factory and shows it modally over this dialog; the
        // result is not used.
        Button Settings(string name, Func<UmbrellaWindow> page)
        {
            var button = new Button
            {
                Name = name,
                Content = Strings.Get("draftingSettings.settings"),
                MinWidth = 130,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // An async void method is used as the Click handler so it can await the modal page.
            async void Click(object? s, RoutedEventArgs args)
            {
                await page().ShowDialog<bool?>(this);
            }
            button.Click += Click;
            return button;
        }

        var pointerPanel = new StackPanel { Spacing = 8 };
        pointerPanel.Children.Add(Note(Strings.Get("draftingSettings.dynamic.pointerFormatNote")));
        // The settings pages receive the working copy, so whatever they change reaches the target
        // only through this dialog's OK.
        pointerPanel.Children.Add(Settings("draftingInput_pointer",
            () => new PointerInputSettingsWindow(_working)));
        var pointerBox = Section(Strings.Get("draftingSettings.section.pointerInput"),
            pointerPanel);

        var dimensionPanel = new StackPanel { Spacing = 8 };
        dimensionPanel.Children.Add(Note(Strings.Get("draftingSettings.dynamic.step2Note")));
        dimensionPanel.Children.Add(Settings("draftingInput_dimension",
            () => new DimensionInputSettingsWindow(_working)));
        var dimensionBox = Section(Strings.Get("draftingSettings.section.dimInput"),
            dimensionPanel);

        // DynPrompt and DynInfoTips are stored as integers: any nonzero value shows as ticked, and
        // a toggle writes 1 or 0.
        var promptOn = new CheckBox
        {
            Name = "draftingSettings_dynPrompt",
            Content = new TextBlock
            {
                Text = Strings.Get("draftingSettings.dynamic.promptInput"),
                TextWrapping = TextWrapping.Wrap,
            },
            IsChecked = _working.DynPrompt != 0,
        };
        promptOn.IsCheckedChanged += (s, e) =>
            _working.DynPrompt = promptOn.IsChecked == true ? 1 : 0;
        var infoTipsOn = new CheckBox
        {
            Name = "draftingSettings_dynInfoTips",
            Content = new TextBlock
            {
                Text = Strings.Get("draftingSettings.dynamic.infoTips"),
                TextWrapping = TextWrapping.Wrap,
            },
            IsChecked = _working.DynInfoTips != 0,
        };
        infoTipsOn.IsCheckedChanged += (s, e) =>
            _working.DynInfoTips = infoTipsOn.IsChecked == true ? 1 : 0;

        var promptPanel = new StackPanel { Spacing = 4 };
        promptPanel.Children.Add(promptOn);
        promptPanel.Children.Add(infoTipsOn);
        var promptBox = Section(Strings.Get("draftingSettings.section.promptInput"),
            promptPanel);

        // Tooltip appearance has a page of its own.
        var tooltips = new Button
        {
            Name = "draftingInput_tooltipAppearance",
            Content = Strings.Get("draftingSettings.dynamic.tooltipAppearance"),
            HorizontalAlignment = HorizontalAlignment.Center,
            MinWidth = 300,
        };
        // Like the Settings buttons, this opens a new modal page over the working copy on each
        // click and does not use the result.
        async void OpenTooltipPage(object? sender, RoutedEventArgs e)
        {
            await new TooltipAppearanceWindow(_working).ShowDialog<bool?>(this);
        }
        tooltips.Click += OpenTooltipPage;

        var groupsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children =
            {
                pointerOn,
                Col(dimOn, 2),
                Row(pointerBox, 2),
                Row(Col(dimensionBox, 2), 2),
            },
        };

        var settingsPanel = new StackPanel
        {
            Margin = new Thickness(8),
            Spacing = 8,
        };

        settingsPanel.Children.Add(groupsGrid);
        settingsPanel.Children.Add(promptBox);
        settingsPanel.Children.Add(tooltips);
        settingsPanel.Children.Add(Note(Strings.Get("draftingSettings.dynamic.hints")));
        return settingsPanel;
    }

    /// <summary>
    /// Sets the grid row and returns the same typed control, so it can be nested with Col inside an
    /// initializer.
    /// </summary>
    private static T Row<T>(T control, int row) where T : Control
    {
        Grid.SetRow(control, row);
        return control;
    }

    /// <summary>
    /// A settings-page row: the label in a fixed-width column, the control
    /// filling the rest of the row.
    /// </summary>
    internal static Control Row(string label, Control control)
    {
        // The caption is docked left at a fixed 150 width, and the control, added last, fills the
        // rest of the row.
        var row = new DockPanel();
        var caption = new TextBlock { Text = label };
        caption.Width = 150;
        caption.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(caption, Dock.Left);
        row.Children.Add(caption);
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// A bold heading with space above it, used inside a page's column rather than as a bordered
    /// group.
    /// </summary>
    internal static TextBlock Section(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 6, 0, 0),
        };
    }

    /// <summary>
    /// A bordered settings group: a bold title above its settings.
    /// </summary>
    internal static Border Section(string title, Control panel)
    {
        // Matches the border used around the Object Snap modes.
        var border = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(58, 65, 75)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
        };
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeight.SemiBold,
        });
        stack.Children.Add(panel);
        border.Child = stack;
        return border;
    }


    /// <summary>
    /// Invariant text with up to twelve decimals and no trailing zeros: 90 gives "90", 22.5 gives
    /// "22.5", and 1/3 gives "0.333333333333".
    /// </summary>
    private static string FormatNumber(double v)
        => v.ToString("0.############", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes empty and fails. Text is trimmed and commas become dots before an invariant
    /// parse, so " 7,5 " gives 7.5; "1,000" becomes "1.000" and parses as 1.
    /// </summary>
    private static bool TryParse(string? text, out double value)
        => double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}

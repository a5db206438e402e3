/*
 * Lets the user edit a DrawingUnitSettings value and returns it from the dialog. The constructor
 * builds the controls and loads the normalized initial settings through Populate before any change
 * handlers are attached. After that, format changes swap the precision lists, and every edit
 * rebuilds the settings to redraw the sample line. OK closes with a fresh Build() result and
 * Cancel closes with null, so a null result means the user cancelled.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Controls;
using JalteTia.Core.Model;

namespace JalteTia.App.Dialogs;

// Dialogs/UnitsWindow.cs - AutoCAD's Drawing Units dialog (Format >
// Units / UNITS): linear format + precision, angular format +
// precision, the angle base and direction, and the insertion-scale
// units.
public sealed class UnitsWindow : UmbrellaWindow
{
    /// <summary>
    /// Indexes 0 to 3 stand for base angles of index*90 degrees; index 4 enables free entry in the
    /// angle box.
    /// </summary>
    public static readonly string[] Directions =
        { "East", "North", "West", "South", "Other" };

    private readonly ComboBox _linearFmt, _linearPrec, _angularFmt, _angularPrec,
        _dir, _insert, _lighting;
    private readonly TextBox _angleBase;
    private readonly CheckBox _clockwise;
    private readonly TextBlock _sample;
    /// <summary>
    /// Set while Populate writes the controls, so handlers neither rebuild precision lists, refresh
    /// the sample nor overwrite the angle text mid-load.
    /// </summary>
    private bool _loading;

    public UnitsWindow() : this(new DrawingUnitSettings(2, 4, 0, 0, 0d, false, 4)) { }

    public UnitsWindow(DrawingUnitSettings initial)
    {
        Name = "FloatingUnits";
        _linearFmt = new ComboBox { Name = "UnitsLinearFormatCombo", MinWidth = 190,
            ItemsSource = DrawingUnitSettings.LinearNames };
        _linearPrec = new ComboBox { Name = "UnitsLinearPrecisionCombo", MinWidth = 190 };
        _angularFmt = new ComboBox { Name = "UnitsAngularFormatCombo", MinWidth = 190,
            ItemsSource = DrawingUnitSettings.AngularNames };
        _angularPrec = new ComboBox { Name = "UnitsAngularPrecisionCombo", MinWidth = 190 };
        _clockwise = new CheckBox { Name = "UnitsClockwiseCheck", Content = "Clockwise angles" };
        _dir = new ComboBox { Name = "UnitsDirectionCombo", MinWidth = 120, ItemsSource = Directions };
        _angleBase = new TextBox { Name = "UnitsAngleBaseBox", Width = 70 };
        // Offers 22 entries, indexes 0 to 21, and the selected index is the stored InsertionUnits
        // value itself.
        _insert = new ComboBox { Name = "UnitsInsertCombo", MinWidth = 190,
            ItemsSource = Enumerable.Range(0, 22).Select(DrawingUnits.Name).ToArray() };
        // Fixed single choice, disabled, and never read by Build.
        _lighting = new ComboBox
        {
            Name = "UnitsLightingCombo",
            MinWidth = 190,
            ItemsSource = new[] { "Candela (international)" },
            SelectedIndex = 0,
            IsEnabled = false
        };
        _sample = new TextBlock { Name = "UnitsSampleText", FontFamily = CadFonts.StageMono };

        Title = "Drawing Units";
        HelpCommand = "UNITS";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Runs before the handlers below are subscribed, and then draws the sample once at its
        // end.
        Populate(initial.Normalized());

        // The linear combo index is one below the LinearUnits value, hence the +1; the angular
        // combo index is used directly.
        _linearFmt.SelectionChanged += (_, _) => RebuildPrecision(_linearFmt, _linearPrec,
            DrawingUnitSettings.LinearPrecisionSamples(_linearFmt.SelectedIndex + 1));
        _angularFmt.SelectionChanged += (_, _) => RebuildPrecision(_angularFmt, _angularPrec,
            DrawingUnitSettings.AngularPrecisionSamples(_angularFmt.SelectedIndex));
        _linearPrec.SelectionChanged += (_, _) => RefreshSample();
        _angularPrec.SelectionChanged += (_, _) => RefreshSample();
        _clockwise.IsCheckedChanged += (_, _) => RefreshSample();
        _dir.SelectionChanged += OnDirectionChanged;
        // Fires for any Text change, including the preset values OnDirectionChanged writes.
        _angleBase.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
            {
                RefreshSample();
            }
        };

        var ok = new Button { Name = "UnitsOkButton", Content = CadStrings.OK,
            MinWidth = 80, IsDefault = true };
        var cancel = new Button { Name = "UnitsCancelButton", Content = CadStrings.Cancel,
            MinWidth = 80, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        ok.Click += (_, _) => Close(Build());
        cancel.Click += (_, _) => Close(null);

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 6,
            Children =
            {
                PageSetupWindow.Section("Length"),
                PageSetupWindow.Row("Type:", _linearFmt),
                PageSetupWindow.Row("Precision:", _linearPrec),
                PageSetupWindow.Section("Angle"),
                PageSetupWindow.Row("Type:", _angularFmt),
                PageSetupWindow.Row("Precision:", _angularPrec),
                PageSetupWindow.Row(string.Empty, _clockwise),
                PageSetupWindow.Row("Direction:", _dir, _angleBase),
                PageSetupWindow.Section("Insertion Scale"),
                new TextBlock { Text = "Units to scale inserted contents:" },
                PageSetupWindow.Row("Block Insertion:", _insert),
                PageSetupWindow.Section("Sample Output"),
                _sample,
                PageSetupWindow.Section("Lighting"),
                new TextBlock { Text = "Lighting Intensity uses Candela" },
                PageSetupWindow.Row("Units for Lighting:", _lighting),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { ok, cancel }
                }
            }
        };
    }

    private void Populate(DrawingUnitSettings d)
    {
        _loading = true;
        // The same offset of one: LinearUnits 2 selects index 1.
        _linearFmt.SelectedIndex = d.LinearUnits - 1;
        _linearPrec.ItemsSource = DrawingUnitSettings.LinearPrecisionSamples(d.LinearUnits);
        _linearPrec.SelectedIndex = d.LinearPrecision;
        _angularFmt.SelectedIndex = d.AngularUnits;
        _angularPrec.ItemsSource = DrawingUnitSettings.AngularPrecisionSamples(d.AngularUnits);
        _angularPrec.SelectedIndex = d.AngularPrecision;
        _clockwise.IsChecked = d.Clockwise;
        // AngleBase is stored in radians; for example π/2 gives 90 degrees, which matches preset 1
        // within the 1e-9 tolerance.
        double degrees = d.AngleBase * 180d / Math.PI;
        int preset = Array.FindIndex(new double[] { 0, 90, 180, 270 },
            v => Math.Abs(v - degrees) < 1e-9);
        // Any base angle that is not a preset, such as 45 degrees, selects "Other" and leaves the
        // box editable.
        _dir.SelectedIndex = preset >= 0 ? preset : 4;
        // Uses invariant culture so the text uses a dot separator, which is the form AngleBase()
        // parses back.
        _angleBase.Text = Math.Round(degrees, 6).ToString(System.Globalization.CultureInfo.InvariantCulture);
        _angleBase.IsEnabled = preset < 0;
        _insert.SelectedIndex = d.InsertionUnits;
        _loading = false;
        RefreshSample();
    }

    private void RebuildPrecision(ComboBox fmt, ComboBox prec, string[] samples)
    {
        if (_loading || fmt.SelectedIndex < 0)
        {
            return;
        }

        // Captured before the list is swapped so the same precision position is selected again in
        // the new samples; no selection (-1) becomes 0.
        int keep = Math.Max(prec.SelectedIndex, 0);
        prec.ItemsSource = samples;
        prec.SelectedIndex = keep;
        RefreshSample();
    }

    private void RefreshSample()
    {
        if (_loading)
        {
            return;
        }

        // The sample comes from Build(), so it shows exactly the normalized settings that OK would
        // return.
        var d = Build();
        _sample.Text = $"{d.SampleDistance(1.5)}   {d.SampleDistance(2.0039)}" +
            $"   {d.SampleDistance(3)}   {d.SampleAngle()}";
    }

    /// <summary>
    /// Returns degrees. Presets give index*90 (South gives 270). "Other" parses the box with commas
    /// turned into dots, so "12,5" gives 12.5, and text that does not parse gives 0.
    /// </summary>
    private double AngleBase()
    {
        int sel = _dir.SelectedIndex;
        if (sel >= 0 && sel < 4)
        {
            return _dir.SelectedIndex * 90;
        }

        string text = (_angleBase.Text ?? string.Empty).Replace(',', '.');
        return double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
    }

    /// <summary>
    /// Clamps unselected combos (-1) to 0, restores the linear offset of one, converts degrees to
    /// radians and treats an indeterminate checkbox as false before normalizing.
    /// </summary>
    public DrawingUnitSettings Build() => new DrawingUnitSettings(
        Math.Max(_linearFmt.SelectedIndex, 0) + 1,
        Math.Max(_linearPrec.SelectedIndex, 0),
        Math.Max(_angularFmt.SelectedIndex, 0),
        Math.Max(_angularPrec.SelectedIndex, 0),
        AngleBase() * Math.PI / 180d,
        _clockwise.IsChecked ?? false,
        Math.Max(_insert.SelectedIndex, 0)).Normalized();

    /// <summary>
    /// Choosing a preset writes its degrees into the box, so West writes "180". Choosing "Other"
    /// keeps the previous text but unlocks the box.
    /// </summary>
    private void OnDirectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_loading && _dir.SelectedIndex >= 0 && _dir.SelectedIndex < 4)
        {
            _angleBase.Text = (_dir.SelectedIndex * 90).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        }

        _angleBase.IsEnabled = _dir.SelectedIndex == 4;
        RefreshSample();
    }
}

/*
 * Sets the field's range, step, format and start value, then builds a row where the text box fills
 * the space left of the spin arrows and optional unit; keys, wheel and arrow clicks go to
 * handlers.
 */
namespace JalteTia.App.Controls;

using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

public sealed partial class NumberField
{
    /// <summary>A field named <paramref name="name"/> for values from <paramref name="minimum"/>
    /// to <paramref name="maximum"/>, stepping by <paramref name="step"/>, shown with
    /// <paramref name="decimals"/> decimals and the unit after the box (none when empty).</summary>
    public NumberField(string name, double minimum, double maximum, double step, int decimals, string unit, double width)
    {
        Name = name;
        Minimum = minimum;
        // A maximum below the minimum is raised to it, so the Math.Clamp below never gets an
        // inverted range, which would throw.
        Maximum = Math.Max(minimum, maximum);
        Step = step > 0 ? step : 1;
        // Two decimals give "F2"; a negative count gives "F0".
        _format = "F" + Math.Max(0, decimals).ToString(CultureInfo.InvariantCulture);
        // Starts at 0 when the range allows it, otherwise at the nearest bound: a range of 5 to 10
        // starts at 5.
        _value = Math.Clamp(0, Minimum, Maximum);
        Width = width;

        _box = new TextBox { Name = name + ".box", MinWidth = 0, VerticalContentAlignment = VerticalAlignment.Center };
        _box.KeyDown += OnKeyDown;
        PointerWheelChanged += OnWheel;

        var up = Chevron("M0,4 L3.5,0 L7,4 Z");
        up.Click += IncreaseClicked;
        var down = Chevron("M0,0 L7,0 L3.5,4 Z");
        down.Click += DecreaseClicked;
        var spin = new Grid { RowDefinitions = new RowDefinitions("*,*"), Width = 16 };
        Grid.SetRow(down, 1);
        spin.Children.Add(up);
        spin.Children.Add(down);

        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(spin, Dock.Right);
        row.Children.Add(spin);
        if (!string.IsNullOrEmpty(unit))
        {
            var unitText = new TextBlock { Text = unit, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0) };
            DockPanel.SetDock(unitText, Dock.Right);
            row.Children.Add(unitText);
        }
        row.Children.Add(_box);
        Child = row;
        Sync();
    }
}

namespace JalteTia.App.Controls;

using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Cryptography.Anatomy;

/// <summary>
/// A numeric entry with spin buttons.
///
/// Committing is manual: the value only changes when the text is committed through
/// <see cref="TryCommit"/>, Enter, the spin buttons, the arrow keys or the mouse
/// wheel. Text that is not a number is replaced by the committed value again.
/// </summary>
public sealed partial class NumberField : Border
{
    // Culture used to display the value.
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo(Uoi.bR());

    private readonly TextBox _box;
    private readonly string _format;
    private double _value;
    private bool _syncing;

    public double Minimum { get; }
    public double Maximum { get; }
    public double Step { get; }
    public string Text => _box.Text ?? string.Empty;
    public TextBox Box => _box;

    public event EventHandler<double>? ValueChanged;

    public double Value
    {
        get => _value;
        // Setting the value from code clamps it but never raises ValueChanged.
        set { _value = Math.Clamp(value, Minimum, Maximum); Sync(); }
    }

    /// <summary>Commits the given text as the value. Returns false when the text is
    /// not a number; the field then shows the previous committed value again.</summary>
    public bool TryCommit(string text)
    {
        _box.Text = text;
        return Commit();
    }

    public void Nudge(int steps)
    {
        // Commits pending text first, so the step applies to what the user typed.
        Commit();
        // The result is rounded to the step grid, not simply offset. With step 0.5 and value 1.3,
        // one step up gives round(3.6) × 0.5 = 2.0.
        Apply(Math.Round((_value + steps * Step) / Step) * Step);
    }

    private bool Commit()
    {
        // Setting the box text inside Sync can raise text handlers. This guard stops a commit from
        // re-entering halfway through a sync.
        if (_syncing) return false;

        // Commas become dots, so "1,5" parses as 1.5 in either notation. Grouping commas therefore
        // do not survive the parse.
        string t = Text.Trim().Replace(',', '.');
        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
        {
            Sync();
            return false;
        }
        Apply(number);
        return true;
    }

    private void Apply(double number)
    {
        // Rounding to 6 decimals removes float noise from the step arithmetic before clamping.
        double clamped = Math.Clamp(Math.Round(number, 6), Minimum, Maximum);
        // The tolerance of 1e-9 treats a value that has not really moved as unchanged, so
        // ValueChanged is not raised.
        bool changed = Math.Abs(clamped - _value) > 1e-9;
        _value = clamped;
        Sync();
        if (changed) ValueChanged?.Invoke(this, clamped);
    }

    private void Sync()
    {
        _syncing = true;
        _box.Text = _value.ToString(_format, Culture);
        _syncing = false;
    }

    private static RepeatButton Chevron(string data)
    {
        var marker = new Path
        {
            Data = Geometry.Parse(data),
            Width = 7,
            Height = 4,
            Stretch = Stretch.Fill,
        };
        marker.Bind(Shape.FillProperty, marker.GetResourceObservable(Uoi.rS()));

        var button = new RepeatButton
        {
            Content = marker,
            Padding = new Thickness(0),
            MinHeight = 0,
            MinWidth = 0,
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        button.Classes.Add(Uoi.alz());
        return button;
    }

    private void IncreaseClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Nudge(+1);
    private void DecreaseClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Nudge(-1);
    private void CommitClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Commit();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter: Commit(); break;
            case Key.Up: Nudge(+1); e.Handled = true; break;
            case Key.Down: Nudge(-1); e.Handled = true; break;
        }
    }

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        // Only the sign of the wheel delta is used, so one notch moves exactly one step whatever
        // its size.
        if (!IsEnabled || e.Delta.Y == 0) return;
        Nudge(Math.Sign(e.Delta.Y));
        e.Handled = true;
    }
}

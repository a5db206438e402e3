using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace JalteTia.App.Controls;

/// <summary>
/// A captioned slider for one numeric property: <see cref="ValueChanged"/> follows every move,
/// <see cref="Committed"/> comes once when the user lets go (pointer released or key up), so a
/// drag becomes one edit.
/// </summary>
public sealed class ValueBar : UserControl
{
    private readonly Slider _slider = new() { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };

    public ValueBar()
    {
        Content = _slider;
        _slider.ValueChanged += (_, e) => ValueChanged?.Invoke(this, e.NewValue);
        _slider.AddHandler(PointerReleasedEvent, (_, _) => Committed?.Invoke(this, Value), RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        _slider.AddHandler(KeyUpEvent, (_, _) => Committed?.Invoke(this, Value), RoutingStrategies.Bubble, true);
    }

    public double Minimum { get => _slider.Minimum; set => _slider.Minimum = value; }

    public double Maximum { get => _slider.Maximum; set => _slider.Maximum = value; }

    /// <summary>The value, kept by the slider within <see cref="Minimum"/>..<see cref="Maximum"/>.</summary>
    public double Value { get => _slider.Value; set => _slider.Value = value; }

    /// <summary>What the bar sets; also its accessible name.</summary>
    public string? Caption
    {
        get => AutomationProperties.GetName(_slider);
        set => AutomationProperties.SetName(_slider, value);
    }

    public event EventHandler<double>? ValueChanged;

    public event EventHandler<double>? Committed;
}

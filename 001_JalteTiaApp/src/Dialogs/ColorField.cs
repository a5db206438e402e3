using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

/// <summary>One colour row: a <see cref="WindowColorBox"/> showing the colour;
/// an empty field means "no override".</summary>
public sealed class ColorField : StackPanel
{
    private readonly WindowColorBox picker;
    private readonly Color defaultColor;

    public ColorField(string name, Color defaultColor)
    {
        Name = name;
        this.defaultColor = defaultColor;
        Orientation = Orientation.Horizontal;
        picker = new WindowColorBox(name + cpk.iqh.Wi())
        {
            Default = JalteTia.Rendering.WindowColor.FromRgb(defaultColor.R, defaultColor.G, defaultColor.B)
        };
        picker.ShowDefault();
        Children.Add(picker);
        picker.ColorChanged += (_, _) =>
        {
            // A pick equal to the default colour is stored as null, so choosing the default
            // explicitly still counts as "no override".
            Value = picker.IsDefault
                || ToColor(picker.Color) == this.defaultColor
                ? null : picker.Color.ToString();
            Changed?.Invoke(this, EventArgs.Empty);
        };
    }

    /// <summary>The underlying colour box.</summary>
    public WindowColorBox Box => picker;

    /// <summary>The colour text, or null for "no override".</summary>
    public string? Value { get; private set; }

    /// <summary>Always true.</summary>
    public bool IsValid => true;

    /// <summary>The colour represented by the box's current text (the default while none is entered).</summary>
    public Color Effective
    {
        get
        {
            var text = Value;
            // With no override, Value is null and the default is returned.
            return text is not null && TryParse(text, out var c) ? c : defaultColor;
        }
    }

    /// <summary>Sets the box from text; blank or unrecognized text restores the default.</summary>
    public void SetValue(string? value)
    {
        // ByLayer and ByBlock carry no concrete colour here, so they are treated like blank input
        // and restore the default.
        if (WindowColor.TryParse(value, out var c) && !c.IsByLayer && !c.IsByBlock)
        {
            var color = ToColor(c);
            if (color != defaultColor)
            {
                Value = c.ToString();
                picker.Color = c;
            }
            else
            {
                Value = null;                // the default colour reads as "no override"
                picker.ShowDefault();
            }
        }
        else
        {
            Value = null;
            picker.ShowDefault();
        }

        // Raised on every call, including when the value did not change.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Changed;

    /// <summary>Renders a colour as the committed "#RRGGBB" text.</summary>
    public static string ToHex(Color c) => string.Create(
        CultureInfo.InvariantCulture, $"#{c.R:X2}{c.G:X2}{c.B:X2}");

    /// <summary>
    /// Only the RGB channels are kept; any other information in the WindowColor is dropped.
    /// </summary>
    private static Color ToColor(WindowColor c) => Color.FromRgb(c.Rgb.R, c.Rgb.G, c.Rgb.B);

    /// <summary>Parses colour text into a colour;
    /// returns false for blank or unrecognized text.</summary>
    public static bool TryParse(string? text, out Color color)
    {
        // Unlike SetValue, ByLayer and ByBlock are not rejected here; they map to whatever RGB
        // they carry.
        if (WindowColor.TryParse(text, out var c))
        {
            color = ToColor(c);
            return true;
        }

        color = default;
        return false;
    }
}

/// <summary>A <see cref="WindowColorBox"/> limited to ACI colours.</summary>
public sealed class AciColorBox : WindowColorBox
{
    public AciColorBox(string name) : base(name)
    {
        AciOnly = true;
    }
}

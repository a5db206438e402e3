using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.ViewModels;
using JalteTia.Core.Model;

namespace JalteTia.App.Controls;

/// <summary>
/// Cell factory for the property-panel option combos: the kind picks the sample drawing,
/// and the text stays the stored token so the combo's text sync keeps working.
/// </summary>
public static class PropertyOptionItems
{
    /// <summary>
    /// Items template for a kind's option combo.
    /// </summary>
    public static IDataTemplate Template(PropertyListKind kind, Func<PropertyRowContext> context, double lineLength = 44) =>
        new FuncDataTemplate<string>((text, _) => Item(kind, text ?? string.Empty, context(), lineLength));

    /// <summary>
    /// One item cell — data templates and direct construction share this.
    /// <paramref name="context"/> carries the document and panel state down to the
    /// sample views.
    /// </summary>
    public static Control Item(PropertyListKind kind, string text,
        PropertyRowContext context, double lineLength = 44)
    {
        if (kind == PropertyListKind.Layer)
        {
            Document document = context?.Document;
            // A text that names no layer in the document, or no document at all, falls back to a
            // plain label.
            Layer layer = document?.Layers[text];
            return layer is null
                ? label(text)
                : LayerItem(new LayerItemViewModel(layer, document, context.DarkBackground, false, context.Report), context.Interactive);
        }
        // File options show only the token, with no sample.
        if (kind == PropertyListKind.File) return label(text);
        var sample = new PropertySample
        {
            Name = "JalteTia.PropertyOption.Sample", 
            Info = PropertySamples.For(kind, text, context), 
            Width = kind == PropertyListKind.Color ? 13 : lineLength, 
            Height = 13, 
            Margin = new Thickness(0, 0, 6, 0), 
        }; 
        sample.VerticalAlignment = VerticalAlignment.Center;
        var name = label(text);
        Grid.SetColumn(name, 1);
        // The sample is auto-sized in the first column and the token label fills the rest.
        var wrap = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto, *") };
        wrap.Children.Add(sample);
        wrap.Children.Add(name);
        return wrap;
    }

    /// <summary>
    /// The layer item: three flag buttons — on/off, freeze, lock — then a colour dot and the
    /// layer name. Each button toggles its flag and refreshes the item.
    /// <paramref name="interactive"/> gates the buttons.
    /// </summary>
    public static Control LayerItem(LayerItemViewModel item, bool interactive)
    {
        var dot = new Border
        {  
            Name = "JalteTia.PropertyOption.Colour", 
            Width = 10, Height = 10, Margin = new Thickness(4, 0, 6, 0), BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center };
        // ColorBrush and Name bind against the row's DataContext, the view model, so Refresh
        // updates them.
        dot[!Border.BackgroundProperty] = new Avalonia.Data.Binding(nameof(item.ColorBrush));
        dot.Bind(Border.BorderBrushProperty, dot.GetResourceObservable("JalteTia.Brush.TextMuted"));
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        text[!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(item.Name))
            { Mode = Avalonia.Data.BindingMode.OneWay };
        // The row's DataContext is inherited by the flag buttons; their click handler reads the
        // target from it.
        var row = new StackPanel { Orientation = Orientation.Horizontal, DataContext = item };
        row.Children.Add(flagButton("JalteTia.PropertyOption.Visibility", 
                nameof(LayerItemViewModel.OnIcon),
                "Toggle Visibility", item => item.ToggleOn(), interactive));
        row.Children.Add(flagButton("JalteTia.PropertyOption.Frozen",
                nameof(LayerItemViewModel.FreezeIcon), 
                "Toggle Freeze", item => item.ToggleFrozen(), interactive));
        row.Children.Add(flagButton("JalteTia.PropertyOption.Locked",
                nameof(LayerItemViewModel.LockIcon), 
                "Toggle Lock", item => item.ToggleLocked(), interactive));
        row.Children.Add(dot);
        row.Children.Add(text);
        return row;
    }

    private static TextBlock label(string text) => 
        new() 
        { 
            Text = text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

    private static Button flagButton(string name, string glyph, string tip, Action<LayerItemViewModel> toggle, bool enabled)
    {
        var pin = 
            new Button 
            { 
                Name = name, 
                Classes = { "widget", "eye", "iconButton" }, 
                Padding = new Thickness(1), 
                IsHitTestVisible = enabled, 
                Focusable = false, 
                Content = new Icon { [!Icon.KindProperty] = new Avalonia.Data.Binding(glyph, Avalonia.Data.BindingMode.Default) } };
        if (enabled)
        {
            ToolTip.SetTip(pin, tip);
            pin.Click += (s, e) => 
            {
                // Marking the click handled keeps it from also acting on the enclosing combo item.
                e.Handled = true;
                if (s is Control { DataContext: LayerItemViewModel target })
                {
                    toggle(target);
                    // Refresh follows each toggle so the bound icons, colour and name show the new
                    // flag state.
                    target.Refresh();
                }
            };
        }
        return pin;
    }
}

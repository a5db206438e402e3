/*
 * A combo box for picking a WindowColor, whose items line up by index with colorList. The settings
 * that shape the list (AllowByLayer, AllowByBlock, Default, DefaultLabel) each call RefreshItems
 * when set. On a user selection, OnSelectionChanged maps the index to a color. It takes the
 * default entry at index 0 when a default exists, takes a stored color directly, or, for a null
 * slot, awaits a picker and applies its result. Callers learn of changes through ColorChanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using JalteTia.Core.Plotting;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

public partial class WindowColorBox : ComboBox
{
    public const string SelectColorText = "Selecionar cor...";

    /// <summary>
    /// Indexed in step with the combo's items; a null entry is a slot that opens a color picker
    /// instead of holding a color.
    /// </summary>
    private readonly List<WindowColor?> colorList = new();
    private WindowColor?               defaultColor;
    /// <summary>
    /// Cleared by the Default setter when the default is removed: isDefault &amp;= false. It is
    /// left unchanged when a new default is given.
    /// </summary>
    private bool                       isDefault;
    private bool                       allowByLayer;
    private bool                       allowByBlock;
    /// <summary>
    /// While set, OnSelectionChanged returns at once, so changes to SelectedIndex are not treated
    /// as a user pick.
    /// </summary>
    private bool                       isSelecting;
    private WindowColor                currentColor = WindowColor.FromAci(7);
    private string                     defaultText  = "Padrão";
    private Func<WindowColor, Task<WindowColor?>>? selectColor;
    private bool                       aciOnly;
    private event EventHandler?        colorChanged;

    public WindowColorBox(string name)
    {
        Name     = name;
        MinWidth = 150;
        SelectionChanged += OnSelectionChanged;
        RefreshItems();
    }

    /// <summary>
    /// Makes Avalonia apply the stock ComboBox theme to this subclass, which would otherwise look
    /// for a style keyed on WindowColorBox.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ComboBox);

    public Func<WindowColor, Task<WindowColor?>>? SelectColor
    {
        get => selectColor;
        set => selectColor = value;
    }

    public bool AciOnly
    {
        get => aciOnly;
        set => aciOnly = value;
    }

    public bool AllowByLayer
    {
        get => allowByLayer;
        set { allowByLayer = value; RefreshItems(); }
    }

    public bool AllowByBlock
    {
        get => allowByBlock;
        set { allowByBlock = value; RefreshItems(); }
    }

    public WindowColor? Default
    {
        get => defaultColor;
        set { defaultColor = value; isDefault &= value.HasValue; RefreshItems(); }
    }

    public string DefaultLabel
    {
        get => defaultText;
        set { defaultText = value; RefreshItems(); }
    }

    public bool IsDefault => isDefault;

    public WindowColor Color
    {
        get => currentColor;
        // Passes apply: false, unlike the public Choose(color), which passes apply: true.
        set => Choose(value, apply: false, isDefault: false);
    }

    public int Index
    {
        // An RGB color reports the nearest ACI index from PlotStyleTable rather than failing.
        get => currentColor.IsAci ? currentColor.Aci : PlotStyleTable.NearestAci(currentColor.Rgb);
        // Out-of-range input is clamped, so 0 becomes ACI 1 and 300 becomes ACI 255.
        set => Color = WindowColor.FromAci(Math.Clamp(value, 1, 255));
    }

    public string DisplayText => isDefault ? defaultText : currentColor.DisplayName;

    public event EventHandler? ColorChanged
    {
        add    => colorChanged += value;
        remove => colorChanged -= value;
    }

    public void Choose(WindowColor color)
        => Choose(color, apply: true, isDefault: false);

    public void ShowDefault()
    {
        // Does nothing when no default is set.
        if (defaultColor is { } color)
            Choose(color, apply: false, isDefault: true);
    }

    public void ChooseDefault()
    {
        if (defaultColor is { } color)
            Choose(color, apply: true, isDefault: true);
    }
    public static string Describe(WindowColor c, string? label = null)
    {
        string name = label ?? c.DisplayName;
        // ByLayer and ByBlock colors show only their name, with no RGB part.
        if (c.IsByLayer || c.IsByBlock)
            return name;

        // Formats decimal channels, not hex: red gives "#255,0,0". An ACI 1 color then reads "name
        // — ACI 1 · #255,0,0".
        string rgb = string.Create(CultureInfo.InvariantCulture,
            $"#{c.Rgb.R},{c.Rgb.G},{c.Rgb.B}");
        return c.IsAci ? $"{name} — ACI {c.Aci} · {rgb}" : name + " · " + rgb;
    }

    public static StackPanel Item(WindowColor c, string? label = null)
    {
        Border sw = Swatch(c, 14, 12);
        sw.Name = "Swatch";
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        p.Children.Add(sw);
        p.Children.Add(new TextBlock { Text = label ?? c.DisplayName, VerticalAlignment = VerticalAlignment.Center });
        return p;
    }

    /// <summary>
    /// A swatch border painted with the color, ringed by the theme's control border.
    /// </summary>
    public static Border Swatch(WindowColor c, double width, double height)
    {
        var   sw    = new Border { Width = width, Height = height, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
        Color paint = ToAvalonia(c);
        sw.Background = new SolidColorBrush(paint, 1.0);
        // Bound to the theme resource rather than copied, so the ring follows theme changes.
        sw.Bind(Border.BorderBrushProperty, sw.GetResourceObservable(AvaloniaTheme.ControlBorderBrush));
        return sw;
    }

    public static Color ToAvalonia(WindowColor c) => Avalonia.Media.Color.FromRgb(c.Rgb.R, c.Rgb.G, c.Rgb.B);

    private async Task<WindowColor?> ChooseColorDialog(WindowColor initial)
    {
        // Returns null when not hosted in a Window. The caller treats that as no pick and rebuilds
        // the items.
        if (TopLevel.GetTopLevel(this) is not Window owner) return null;
        var dialog = new SelectColorWindow(initial)
        {
            AciOnly      = AciOnly,
            AllowByLayer = allowByLayer,
            AllowByBlock = allowByBlock,
        };
        return await dialog.ShowDialog<WindowColor?>(owner);
    }

    private static readonly int[] AciColors = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };

    private async void OnSelectionChanged(object? _, SelectionChangedEventArgs __)
    {
        if (isSelecting || SelectedIndex < 0 || SelectedIndex >= colorList.Count) return;
        // When a default exists it occupies index 0.
        if (defaultColor is { } d && SelectedIndex == 0)
        {
            Choose(d, apply: true, isDefault: true);
            return;
        }
        
        if (colorList[SelectedIndex] is { } color)
        {
            Choose(color);
            return;
        }
        
        // A caller-supplied SelectColor takes precedence over the built-in dialog. A null result
        // rebuilds the items through RefreshItems.
        if (await (SelectColor ?? ChooseColorDialog)(currentColor) is { } picked)
            Choose(picked);
        else
            RefreshItems();
    }
}

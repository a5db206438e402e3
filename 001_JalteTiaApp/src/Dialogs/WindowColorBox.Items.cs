using Avalonia.Controls;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

public partial class WindowColorBox
{
    /// <summary>
    /// Makes <paramref name="color"/> the box's colour and shows it; <paramref name="apply"/>
    /// raises <see cref="ColorChanged"/>, <paramref name="isDefault"/> marks it as the default.
    /// </summary>
    private void Choose(WindowColor color, bool apply, bool isDefault)
    {
        currentColor = color;
        this.isDefault = isDefault;
        RefreshItems();
        if (apply)
            colorChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Rebuilds the list: the default first (when there is one), ByLayer and ByBlock when
    /// allowed, the standard indexed colours, the current colour when it is none of these, and
    /// last the null slot that opens the colour dialog. Selection events are held back meanwhile.
    /// </summary>
    private void RefreshItems()
    {
        isSelecting = true;
        colorList.Clear();
        var items = new List<Control>();
        if (defaultColor is { } d)
        {
            colorList.Add(d);
            items.Add(Item(d, defaultText));
        }
        var colors = new List<WindowColor>();
        if (allowByLayer) colors.Add(WindowColor.ByLayer);
        if (allowByBlock) colors.Add(WindowColor.ByBlock);
        foreach (int aci in AciColors) colors.Add(WindowColor.FromAci(aci));
        if (!colors.Contains(currentColor)) colors.Add(currentColor);
        foreach (WindowColor c in colors)
        {
            colorList.Add(c);
            items.Add(Item(c));
        }
        colorList.Add(null);
        items.Add(new TextBlock { Text = SelectColorText });
        ItemsSource = items;
        SelectedIndex = isDefault && defaultColor.HasValue ? 0 : colorList.IndexOf(currentColor, defaultColor.HasValue ? 1 : 0);
        isSelecting = false;
    }
}

/// <summary>Theme resource keys the dialogs bind to; each key is its own name.</summary>
internal static class AvaloniaTheme
{
    public const string ControlBorderBrush = nameof(ControlBorderBrush);
}

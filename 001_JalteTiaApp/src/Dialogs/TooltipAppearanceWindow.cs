/*
 * Tooltip-appearance dialog with size and transparency sliders and a sample tooltip that updates
 * as the sliders move. Preview shows the rounded slider values as labels and rescales the sample
 * using CadCanvas.TooltipSizeFactor. Apply stores the same rounded values, plus the inverted
 * toggle flag, in DraftingSettings.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Editor.Drafting;

namespace JalteTia.App.Dialogs;

public sealed partial class TooltipAppearanceWindow : DynamicInputDialog
{
    private readonly DraftingSettings workingSettings;
    private readonly Slider sliderSize;
    private readonly Slider sliderTransparency;
    private readonly TextBlock barSize;
    private readonly TextBlock barTransparency;
    private readonly Border previewTip;
    private readonly TextBlock previewText;

    public TooltipAppearanceWindow()
        : this(new DraftingSettings()) { }

    /// <summary>
    /// Sets the dock side and returns the same control, so the call can be used inline in a child
    /// list.
    /// </summary>
    private static Control Dock(Control d, Dock e)
    {
        DockPanel.SetDock(d, e);
        return d;
    }

    private void Preview()
    {
        // Rounding here matches what Apply stores, so the labels and preview show the values that
        // will be saved.
        int size = (int)Math.Round(sliderSize.Value);
        int transparency = (int)Math.Round(sliderTransparency.Value);
        barSize.Text = size.ToString(CultureInfo.InvariantCulture);
        barTransparency.Text = transparency.ToString(CultureInfo.InvariantCulture) + "%";

        float factor = JalteTia.App.Controls.CadCanvas.TooltipSizeFactor(size);
        // The base font size of 12 and padding of 5 by 3 are scaled by the same factor.
        previewText.FontSize = 12 * factor;
        previewTip.Padding = new Thickness(5 * factor, 3 * factor);
        // Transparency is a percentage. For example, 25 gives an opacity of 0.75, and 100 makes
        // the sample fully transparent.
        previewTip.Opacity = 1.0 - transparency / 100.0;
    }

    private void PhaseChanged(object d, AvaloniaPropertyChangedEventArgs e)
    {
        // Property-changed events fire for every property, so filtering on ValueProperty limits
        // redraws to slider value changes.
        if (e.Property == RangeBase.ValueProperty)
            Preview();
    }

    private void TransparencyChanged(object d, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == RangeBase.ValueProperty)
            Preview();
    }

    protected override void Apply()
    {
        workingSettings.TooltipSize = (int)Math.Round(sliderSize.Value);
        workingSettings.TooltipTransparency = (int)Math.Round(sliderTransparency.Value);
        // The stored flag is inverted: a checked toggle stores 0, while unchecked or indeterminate
        // stores 1.
        workingSettings.DynToolTips = tooltipToggle.IsChecked != true ? 1 : 0;
    }
}

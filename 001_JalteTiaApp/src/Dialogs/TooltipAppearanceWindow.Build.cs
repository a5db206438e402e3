/*
 * Builds the tooltip appearance dialog from a DraftingSettings instance. It lays out a bordered
 * sample text, two sliders with value labels docked to their right, and a check box, grouped into
 * three framed sections. The sliders report changes through PropertyChanged handlers, and Preview
 * runs once after the layout is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Editor.Drafting;

namespace JalteTia.App.Dialogs;

public sealed partial class TooltipAppearanceWindow
{
    /// <summary>
    /// Set once in the constructor from the working settings' DynToolTips value.
    /// </summary>
    private readonly CheckBox tooltipToggle;

    /// <summary>
    /// Builds the dialog over <paramref name="working"/>: a sample tip, the size (-3 to 6) and
    /// transparency (0 to 100 %) sliders with their values, and whether the settings apply to the
    /// dynamic input tooltips only (DynToolTips 0).
    /// </summary>
    public TooltipAppearanceWindow(DraftingSettings working)
        : base("TooltipAppearance", "Tooltip Appearance", 380)
    {
        workingSettings = working;
        previewText = new TextBlock { Name = "TooltipPreviewText", Text = "12.3456 < 45°" };
        previewTip = new Border { Name = "TooltipPreview", Child = previewText, BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Gray, Background = Brushes.WhiteSmoke, HorizontalAlignment = HorizontalAlignment.Center };
        previewText.Foreground = Brushes.Black;
        // With a tick frequency of 1 and snapping on, the size moves in whole steps from -3 to 6,
        // and transparency from 0 to 100.
        sliderSize = new Slider { Name = "TooltipSize", Minimum = -3, Maximum = 6, TickFrequency = 1, IsSnapToTickEnabled = true, Value = working.TooltipSize, Width = 220 };
        sliderTransparency = new Slider { Name = "TooltipTransparency", Minimum = 0, Maximum = 100, TickFrequency = 1, IsSnapToTickEnabled = true, Value = working.TooltipTransparency, Width = 220 };
        barSize = new TextBlock { Name = "TooltipSizeValue", Width = 40, VerticalAlignment = VerticalAlignment.Center };
        barTransparency = new TextBlock { Name = "TooltipTransparencyValue", Width = 40, VerticalAlignment = VerticalAlignment.Center };
        // Checked only when DynToolTips equals 0; any other stored value leaves it unchecked.
        tooltipToggle = new CheckBox { Name = "TooltipDynamicOnly", Content = "Use settings only for Dynamic Input tooltips", IsChecked = working.DynToolTips == 0 };
        // The handlers are attached after Value was set in the initializers, so the starting
        // values raise no change through them. That first state is covered by the Preview call at
        // the end.
        sliderSize.PropertyChanged += PhaseChanged;
        sliderTransparency.PropertyChanged += TransparencyChanged;
        // The value label is docked to the right first, so the slider, added last, fills the
        // DockPanel's remaining width.
        var sizeRow = new DockPanel { Children = { Dock(barSize, Avalonia.Controls.Dock.Right), sliderSize } };
        var transparencyRow = new DockPanel { Children = { Dock(barTransparency, Avalonia.Controls.Dock.Right), sliderTransparency } };
        Build(new StackPanel
        {
            Spacing = 10,
            Children =
            {
                Frame("Previews", new Border { Height = 60, Child = previewTip }),
                Frame("Appearance", new TextBlock { Text = "Size" }, sizeRow, new TextBlock { Text = "Transparency" }, transparencyRow),
                Frame("Apply to", tooltipToggle),
            }
        });
        Preview();
    }
}

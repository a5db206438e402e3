/*
 * Builds the dimension input settings dialog over a working copy of the drafting settings. It
 * shows one radio per DynDiVis value and a nested box per grip bit, and it ties every radio to the
 * All handler.
 */
using Avalonia.Controls;
using JalteTia.Editor.Drafting;

namespace JalteTia.App.Dialogs;

public sealed partial class DimensionInputSettingsWindow
{
    private readonly RadioButton[] visibility;
    private readonly List<(int Bit, CheckBox Box)> gripBoxes = [];

    /// <summary>
    /// Builds the dialog over <paramref name="working"/>: the three visibility choices (DynDiVis
    /// 0, 1, 2) and, for the third, one box per grip whose bit is set in DynDiGrip.
    /// </summary>
    public DimensionInputSettingsWindow(DraftingSettings working)
        : base("DimensionInputSettings", "Dimension Input Settings", 400)
    {
        workingSettings = working;
        visibility =
        [
            Radio("BTNDIONE", "Show only 1 dimension input field at a time", "DiVis", working.DynDiVis == 0),
            Radio("BTNDITWO", "Show 2 dimension input fields at a time", "DiVis", working.DynDiVis == 1),
            Radio("BTNDISOME", "Show the following dimension input fields simultaneously:", "DiVis", working.DynDiVis == 2),
        ];
        var boxes = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(20, 0, 0, 0) };
        foreach (var (bit, label, key) in Triggers)
        {
            // A box starts checked when its bit is set in DynDiGrip: with DynDiGrip 5, bits 1 and
            // 4 are checked and bit 2 is not.
            var box = new CheckBox { Name = "BTN" + key, Content = label, IsChecked = (working.DynDiGrip & bit) != 0 };
            // Each box is kept with its bit so the dialog can read the boxes back per bit later.
            gripBoxes.Add((bit, box));
            boxes.Children.Add(box);
        }
        foreach (RadioButton radio in visibility)
            radio.IsCheckedChanged += All;
        // Runs All once by hand, the same handler the radios raise, so its effect already holds
        // when the dialog opens.
        All(this, new Avalonia.Interactivity.RoutedEventArgs());
        Build(Frame("Visibility", visibility[0], visibility[1], visibility[2], boxes));
    }
}

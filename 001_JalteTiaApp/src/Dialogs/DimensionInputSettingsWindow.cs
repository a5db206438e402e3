/*
 * Dimension-input settings dialog that writes its controls back into a DraftingSettings instance
 * when Apply runs. The index of the checked visibility radio becomes DynDiVis, and the bits of the
 * checked grip boxes are added together to form DynDiGrip.
 */
using Avalonia.Controls;
using JalteTia.Editor.Drafting;

namespace JalteTia.App.Dialogs;

public sealed partial class DimensionInputSettingsWindow : DynamicInputDialog
{
    private readonly Editor.Drafting.DraftingSettings workingSettings;

    /// <summary>
    /// Each bit is a distinct power of two, so adding any subset gives a unique mask. For example,
    /// bits 1 and 8 give 9.
    /// </summary>
    private static readonly (int Bit, string Label, string Key)[] Triggers =
    [
        (1,  "Stretching grip",    "D1"),
        (8,  "Dimension line ",    "D2"),
        (2,  "Move Text or Dimension", "D3"),
        (16, "Stretching dimension height", "D4"),
        (4,  "Dimension line end", "D5"),
    ];

    public DimensionInputSettingsWindow()
        : this(new Editor.Drafting.DraftingSettings()) { }

    protected override void Apply()
    {
        // FindIndex returns -1 when no radio is checked, and Math.Max turns that into 0.
        workingSettings.DynDiVis = Math.Max(0, Array.FindIndex(visibility, d => d.IsChecked == true));
        workingSettings.DynDiGrip = (from t in gripBoxes where t.Box.IsChecked == true select t.Bit).Sum();
    }

    private void All(object d, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The grip boxes are enabled only while the third visibility radio is checked, and they
        // are disabled in every other case.
        foreach ((int Bit, CheckBox Box) t in gripBoxes)
            t.Box.IsEnabled = visibility[2].IsChecked == true;
    }
}

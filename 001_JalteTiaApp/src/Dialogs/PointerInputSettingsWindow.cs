/*
 * Pointer-input settings dialog that shows three DraftingSettings values as radio groups and
 * writes them back on OK. The constructor checks each radio whose position matches the stored
 * value, then passes two framed sections to Build. Apply, which the base Accept calls, turns the
 * checked radios back into integers. It edits the DraftingSettings instance it is given in place,
 * and the parameterless constructor works on a fresh instance.
 */
using Avalonia.Controls;
using JalteTia.Editor.Drafting;

namespace JalteTia.App.Dialogs;

public sealed partial class PointerInputSettingsWindow : DynamicInputDialog
{
    private readonly DraftingSettings workingSettings;

    public PointerInputSettingsWindow()
        : this(new DraftingSettings()) { }

    public PointerInputSettingsWindow(DraftingSettings working)
        : base("QXX", "Pointer Input Settings", 380)
    {
        workingSettings = working;
        // The group names Format, Coord and Vis keep each set mutually exclusive. A stored value
        // with no matching radio leaves that group with nothing checked.
        absIdenticalDecimal = Radio("BTNIDENTICALDECIMAL", "Identical decimal",  "Format", working.DynPiFormat == 0);
        absIdenticalTypical = Radio("BTNIDENTICALTYPICAL", "Identical typical", "Format", working.DynPiFormat == 1);
        polXy                           = Radio("BTNXYABS",     "Polar Relative",  "Coord",  working.DynPiCoords == 0);
        polRel                      = Radio("BTNREL",     "Absolute", "Coord",  working.DynPiCoords == 1);
        visibility = new[] { Radio("BTNAUTOM", "When typing",                 "Vis", working.DynPiVis == 0),
                             Radio("BTNNEVER", "When dragging",   "Vis", working.DynPiVis == 1),
                             Radio("BTNALWAYS", "Always",               "Vis", working.DynPiVis == 2) };
        var content = new StackPanel
        {
            Spacing = 10,
            Children = {
                Frame("Format", new Control[] { new TextBlock { Text = "Absolute coordinate format" },
                    new StackPanel { Spacing = 4, Children = { absIdenticalDecimal, absIdenticalTypical } },
                    new StackPanel { Spacing = 4, Children = { polXy, polRel } } }),
                Frame("Visibility", new Control[] { new TextBlock { Text = "The pair input field shows:" },
                    visibility[0], visibility[1], visibility[2] })
            }
        };
        Build(content);
    }

    protected override void Apply()
    {
        // Only the second radio of each pair is tested, so any other state, including neither
        // radio checked, stores 0.
        workingSettings.DynPiFormat = absIdenticalTypical.IsChecked == true ? 1 : 0;
        workingSettings.DynPiCoords = polRel.IsChecked == true ? 1 : 0;
        // The array position is the stored value, so Always stores 2. When no radio is checked,
        // FindIndex gives -1, which is clamped to 0.
        workingSettings.DynPiVis = Math.Max(0, Array.FindIndex(visibility, d => d.IsChecked == true));
    }
}

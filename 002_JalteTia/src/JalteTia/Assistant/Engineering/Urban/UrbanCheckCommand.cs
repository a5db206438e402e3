/*
 * Prints a validation summary for the active urban item. It loads the item's memorial data, prints
 * its area and perimeter, tests the closure error against a 0.02 tolerance, and counts the sides
 * that are missing. If there is no active item, or it has no memorial data, it prints one message
 * and stops.
 */
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Lots;
using JalteTia.Assistant.Engineering.Reurb;

namespace JalteTia.Assistant.Engineering.Urban;

public sealed class UrbanCheckCommand : EditorCommand
{
    public override string Name => Localization.StringTable.GetString741();
    public override string LocalName => Localization.StringTable.GetString742();
    public override string Description => Localization.StringTable.GetString9014();

    public override Task RunAsync(EditorSession s)
    {
        UrbanItem? item = UrbanStore.Active(s.Document);
        ReurbMemorialData? data = item is null ? null : UrbanBook.Memorial(s.Document, item);
        if (data is null) { s.Ui.WriteLine(Localization.StringTable.GetString4663()); return Task.CompletedTask; }
        // The `item!` is safe here because `data` can only be non-null when `item` was non-null on
        // the line above.
        int missing = UrbanBook.Missing(UrbanBook.Sides(s.Document, item!));
        double closure = ReurbMemorial.Closure(data);
        s.Ui.WriteLine($"{Localization.StringTable.GetString4129()}{ReurbMemorial.Meters(data.Area)}{Localization.StringTable.GetString4484()}{ReurbMemorial.Meters(data.Perimeter)}{Localization.StringTable.GetString2175()}");
        // A closure of 0.02 or less gets the plain "closed" message; a larger value, e.g. 0.05, is
        // printed with its size in meters.
        s.Ui.WriteLine(closure <= 0.02 ? Localization.StringTable.GetString9016() : Localization.StringTable.GetString9015() + ReurbMemorial.Meters(closure) + Localization.StringTable.GetString2175());
        s.Ui.WriteLine(missing == 0 ? Localization.StringTable.GetString9018() : $"{Localization.StringTable.GetString4120()}{missing}{Localization.StringTable.GetString9017()}");
        return Task.CompletedTask;
    }
}

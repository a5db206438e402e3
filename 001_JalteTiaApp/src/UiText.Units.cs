namespace JalteTia.App;

// Interface texts the main window reads that no table holds: each returns its own name.
internal static partial class UiText
{
    public static string UnitsArchitectural => nameof(UnitsArchitectural);
    public static string UnitsDecimal => nameof(UnitsDecimal);
    public static string UnitsEngineering => nameof(UnitsEngineering);
    public static string UnitsFractional => nameof(UnitsFractional);
    public static string UnitsScientific => nameof(UnitsScientific);
}

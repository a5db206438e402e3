namespace JalteTia.App;

// Strings the main window reads that no table holds: each returns its own name; no text is decoded here.
internal static partial class Ui
{
    public static string Combo_Basic => nameof(Combo_Basic);
    public static string Compact_Strip => nameof(Compact_Strip);
    public static string Cycle_Choice => nameof(Cycle_Choice);
    public static string Popup_Cycle => nameof(Popup_Cycle);
    public static string Tip_Layer => nameof(Tip_Layer);
    public static string Toolbars_Context => nameof(Toolbars_Context);
}

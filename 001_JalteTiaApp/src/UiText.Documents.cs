namespace JalteTia.App;

// Interface texts the documents panel and its dialogs read that no table holds: each returns its own name.
internal static partial class UiText
{
    public static string DText3 => nameof(DText3);
    public static string DText7 => nameof(DText7);
    public static string DText8 => nameof(DText8);
    public static string DText9 => nameof(DText9);
    public static string DText10 => nameof(DText10);
    public static string DText11 => nameof(DText11);
    public static string DText12 => nameof(DText12);
    public static string DText13 => nameof(DText13);
    public static string DText14 => nameof(DText14);
    public static string DText15 => nameof(DText15);
    public static string DText16 => nameof(DText16);
    public static string DText17 => nameof(DText17);
    public static string DText18 => nameof(DText18);
    public static string DText19 => nameof(DText19);
    public static string DText20 => nameof(DText20);
    public static string DText21 => nameof(DText21);
}

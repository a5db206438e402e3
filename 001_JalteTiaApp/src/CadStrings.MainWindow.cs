namespace JalteTia.App;

// Strings the main window reads that no table holds: each returns its own name; no text is decoded here.
internal static partial class CadStrings
{
    public static string g35f3e6f05289ccfa => nameof(g35f3e6f05289ccfa);
    public static string gda0d84776b2150f0 => nameof(gda0d84776b2150f0);
}

namespace JalteTia.App.Services;

// The main window's offline-licence badge (shown when the licence was last checked without a connection).
internal static partial class LicenseTexts
{
    public static string Badge(DateTimeOffset until) => "Offline · até " + FormatShortDay(until);

    public static string Tooltip(DateTimeOffset until) =>
        "Licença conferida sem conexão, válida até " + FormatInstant(until) + ". Conecte-se para renová-la.";
}

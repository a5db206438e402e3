namespace JalteTia.App;

// Help topics the stamp designer opens that no table holds: each returns its own name.
internal static class UiHelpTopics
{
    public static string GeoStamp => nameof(GeoStamp);
}

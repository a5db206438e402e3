namespace JalteTia.App;

// GsArcIcons: texts the options window reads that no table holds; each returns its own name.
internal static partial class GsArcIcons
{
    public static string Settings => nameof(Settings);
    public static string ExpandAll => nameof(ExpandAll);
    public static string MinimizeAll => nameof(MinimizeAll);
    public static string Check => nameof(Check);
    public static string Cancel => nameof(Cancel);
    public static string Synonym => nameof(Synonym);
    public static string FindOn => nameof(FindOn);
    public static string SelectShortcutKeysThatYouWouldLikeToSee => nameof(SelectShortcutKeysThatYouWouldLikeToSee);
    public static string FindBookmarks => nameof(FindBookmarks);
    public static string NavigationGroupsNote => nameof(NavigationGroupsNote);
}

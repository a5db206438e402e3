namespace JalteTia.App;

// Languages: texts the options window reads that no table holds; each returns its own name.
internal static partial class Languages
{
    public static string ActiveProfileLabelSuffix => nameof(ActiveProfileLabelSuffix);
}

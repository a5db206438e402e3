namespace JalteTia.App;

// Text lookups by number the main window reads and no table holds: each returns its own name; nothing is decoded here.
internal static partial class AppStrings
{
    internal static partial class cpk
    {
        public static string Brda(int id) => nameof(Brda);
        public static string Bi(int id) => nameof(Bi);
    }
}

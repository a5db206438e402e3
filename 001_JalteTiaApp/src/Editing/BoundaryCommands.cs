namespace JalteTia.App.Editing;

// Texts the main window reads that no table holds: each returns its own name; no text is decoded here.
internal static partial class BoundaryCommands
{
    public static string Hint => nameof(Hint);
}

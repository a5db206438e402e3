namespace JalteTia.App.Dialogs;

/// <summary>Glyphs of the toolbar's chips; a hidden-string table none holds, so each reads as its own name.</summary>
internal static partial class Chip
{
    public static string Lock => nameof(Lock);
}

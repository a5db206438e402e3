namespace JalteTia.App.Controls;

// Hidden-string table the map view reads (no slice of it is in the source): returns its own name; nothing is decoded here.
internal static partial class ServiceStrings
{
    public static string MapImageError() => nameof(MapImageError);
}

namespace JalteTia.Assistant.Engineering.Terrain;

// The translation lookup the terrain files call; with no catalog here, a key answers with itself.
internal static class Gettext
{
    public static string Get(string key) => key;
}

namespace JalteTia.Editor;

public static partial class PropertyPalette
{
    /// <summary>A palette caption by key; no table holds the captions, so the key is returned.</summary>
    private static string S(string key) => key;
}

// Resource classes the command names, prompts and messages come from. No table in the project holds
// these entries, so each getter returns its own name (a keyed lookup returns its key, a lookup with a
// fallback returns the fallback): command names stay unique and findable.

namespace JalteTia.Editor;

partial class PropertyPalette
{
    private static class Strings
    {
        public static string Get(string key) => key;
        public static string GetFormat(string key, params object?[] args) => key + " " + string.Join(" ", args);
    }
}

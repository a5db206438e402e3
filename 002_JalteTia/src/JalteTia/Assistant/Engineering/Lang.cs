namespace JalteTia.Assistant.Engineering;

// Hidden-string lookup the document files call by key; the table behind it is not here, so the
// getter returns its own name (nothing is decoded).
internal static class Lang
{
    public static string t(string key) => nameof(t);
}

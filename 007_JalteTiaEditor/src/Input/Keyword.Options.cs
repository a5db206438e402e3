namespace JalteTia.Editor.Input;

public sealed partial record Keyword
{
    /// <summary>The answer folded for comparison with option words: upper case, accents dropped.</summary>
    public static string Normalize(string text) => Fold(text);

    // UNDO/MREDO option words (code and name); no table holds them, so each returns its own name.
    public static (string Code, string Name) M => (nameof(M), nameof(M) + "Name");
    public static (string Code, string Name) Group => (nameof(Group), nameof(Group) + "Name");
    public static (string Code, string Name) BackSlash => (nameof(BackSlash), nameof(BackSlash) + "Name");
    public static (string Code, string Name) MultipleCount => (nameof(MultipleCount), nameof(MultipleCount) + "Name");
}

public sealed partial class KeywordList
{
    /// <summary>Options whose local and English names are the same.</summary>
    public static KeywordList Parse(string keywords) => Parse(keywords, keywords);

    /// <summary>Options from a slash-separated local list and the English names one by one.</summary>
    public static KeywordList Parse(string locals, string[] globals) => Parse(locals, string.Join('/', globals));
}

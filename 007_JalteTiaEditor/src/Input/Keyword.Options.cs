namespace JalteTia.Editor.Input;

public sealed partial record Keyword
{
    /// <summary>The answer folded for comparison with option words: upper case, accents dropped.</summary>
    public static string Normalize(string text) => Fold(text);

    // UNDO/MREDO option words (code and name); no table holds them, so each returns its own name.
    public static (string Code, string Name) M => (nameof(M), nameof(M) + nameof(Name));
    public static (string Code, string Name) Group => (nameof(Group), nameof(Group) + nameof(Name));
    public static (string Code, string Name) BackSlash => (nameof(BackSlash), nameof(BackSlash) + nameof(Name));
    public static (string Code, string Name) MultipleCount => (nameof(MultipleCount), nameof(MultipleCount) + nameof(Name));
}

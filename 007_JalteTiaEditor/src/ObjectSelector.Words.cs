namespace JalteTia.Editor;

public static partial class ObjectSelector
{
    /// <summary>The RESET option word; no table holds it, so it is its own name.</summary>
    public const string ResetKeyword = nameof(ResetKeyword);
}

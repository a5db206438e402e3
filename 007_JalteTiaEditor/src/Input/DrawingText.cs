namespace JalteTia.Editor.Input;

/// <summary>Punctuation of command-line prompts.</summary>
internal static class DrawingText
{
    /// <summary>Separates the options inside a prompt's brackets: "[Undo/Close]".</summary>
    public const string ListSeparator = "/";
}

namespace JalteTia.Editor;

public sealed partial class EditorSession : IPromptStatus
{
    /// <summary>The text shown instead of the prompt while the host asks something, or null.</summary>
    public string? PromptOverride { get; private set; }

    public void SetPromptOverride(string? text) => PromptOverride = text;
}

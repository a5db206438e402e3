namespace JalteTia.Editor;

/// <summary>A prompt whose shown text can be replaced for a while (a host's question is open), then given back.</summary>
public interface IPromptStatus
{
    /// <summary>Shows <paramref name="text"/> instead of the prompt; null gives the prompt back.</summary>
    void SetPromptOverride(string? text);
}

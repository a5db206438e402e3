using JalteTia.Core.Geometry;

namespace JalteTia.Editor;

/// <summary>
/// Asks for one of the prompt's keywords.
/// </summary>
public sealed class KeywordPrompt : PromptBase
{
    /// <summary>
    /// The keyword offered when the operator answers with a bare return.
    /// </summary>
    public string? Default { get; init; }
}

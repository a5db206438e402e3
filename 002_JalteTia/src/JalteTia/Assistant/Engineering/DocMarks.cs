using SkiaSharp;
namespace JalteTia.Assistant.Engineering;

/// <summary>Editor overlays on the engineering document page: what has changed,
/// what the agent proposes, where the search hit.</summary>
public sealed class DocMarks
{
    public required SKColor Edited { get; init; }
    public required SKColor Stale { get; init; }
    public required SKColor Suggested { get; init; }
    public required SKColor Highlight { get; init; }
    public required SKColor Selected { get; init; }
    public required SKColor Found { get; init; }
    /// <summary>
    /// Empty sets by default, so a caller that sets only some marks never meets a null set.
    /// </summary>
    public IReadOnlySet<string> EditedIds { get; init; } = new HashSet<string>();
    public IReadOnlySet<string> StaleIds { get; init; } = new HashSet<string>();
    public IReadOnlySet<string> SuggestedIds { get; init; } = new HashSet<string>();
    public IReadOnlySet<string> HighlightIds { get; init; } = new HashSet<string>();
    public string? SelectedId { get; init; }
    public string? Find { get; init; }
}

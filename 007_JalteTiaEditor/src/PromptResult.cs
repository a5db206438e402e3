using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor;

/// <summary>
/// What one prompt came back with: a status, a point if the status was a point,
/// a number if it was a number, a keyword if it was a keyword.
///
/// <para>
/// Deliberately flat: one shape for every kind of prompt, so a command that asks
/// several kinds of question can handle all answers the same way.
/// </para>
/// </summary>
/// <param name="Pick">
/// Which vertex was answered, for a prompt that was offered any through
/// <see cref="PromptBase.PickVertices"/>. <c>-1</c> otherwise.
/// </param>
public readonly record struct PromptResult(
    PromptStatus Status,
    Vector3d     Point   = default,
    double       Value   = 0,
    string?      Keyword = null,
    string       Text    = "",
    bool         Ctrl    = false,
    int          Pick    = -1)
{
    /// <summary>
    /// This is null when the click hit nothing. ObjectPicker uses that to decide whether to ask
    /// again.
    /// </summary>
    public PickHit? Hit { get; init; }

    public bool IsOk     => Status == PromptStatus.Ok;
    public bool IsCancel => Status == PromptStatus.Cancel;

    /// <summary>Which of the prompt's keywords was typed, if one was at all.</summary>
    public bool IsKeyword(string global) => Status == PromptStatus.Keyword
                                          && string.Equals(Keyword, global, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Cancelled and NoValue are built fresh on each get. Every field except the status keeps its
    /// default, so Pick stays -1 and Hit stays null.
    /// </summary>
    public static PromptResult Cancelled => new(PromptStatus.Cancel, Text: "");
    public static PromptResult NoValue   => new(PromptStatus.None,   Text: "");
}

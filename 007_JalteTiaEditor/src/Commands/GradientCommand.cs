
namespace JalteTia.Editor.Commands;

/// <summary>
/// GRADIENT — one-shot gradient hatch. Behaves exactly like
/// HATCH for all prompts; the only difference is that
/// GRADIENT pre-arms the pending defaults' HatchGradientActive
/// flag before prompting, so the user doesn't have to pick
/// the gradient mode at the first prompt.
/// </summary>
public sealed class GradientCommand : HatchCommand
{
    public override string Name => EditorStrings.HatchGradientCommandName;
    public override string LocalName => EditorStrings.HatchGradientCommandLocalName;
    /// <summary>
    /// A new single-element array is created on each read.
    /// </summary>
    public override IReadOnlyList<string> Aliases => new[] { EditorStrings.HatchGradientCommandAlias };
    public override string Description => EditorStrings.HatchGradientCommandDescription;

    /// <summary>
    /// Runs before the prompts start, so the gradient mode is already switched on when the user
    /// reaches the first prompt; everything after that follows the HATCH path.
    /// </summary>
    protected override void Prepare(CommandDefaults d)
    {
        d.HatchGradientActive = true;
    }
}

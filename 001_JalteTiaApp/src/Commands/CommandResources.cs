namespace JalteTia.App.Commands;

// Texts the commands read that no table holds: each returns its own name; no text is decoded here.
internal static partial class CommandResources
{
    public const string PromptNoDrawing = nameof(PromptNoDrawing);
}

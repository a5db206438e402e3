using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>DSETTINGS opens the Drafting Settings dialog.</summary>
public sealed class DsettingsCommand : EditorCommand
{
    public override string Name => "DSETTINGS";
    public override string LocalName => "DSETTINGS";
    public override IReadOnlyList<string> Aliases => ["DSE", "DST", "DS"];
    public override string Description => "Abre o diálogo de parâmetros do desenho.";

    /// <summary>
    /// The dialog is tried only in an interactive UI; a true result means it was handled and
    /// nothing else runs.
    /// </summary>
    public override async Task RunAsync(EditorSession session)
    {
        if (session.Ui.IsInteractive &&
            await session.Ui.ShowDraftingSettingsAsync(DraftingSettingsTab.Last))
            return;

        // No UI or the dialog was cancelled: fall back to the command-line settings.
        await OsnapCommand.RunCommandLineAsync(session);
    }
}

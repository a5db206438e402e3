/*
 * Sets which object snap modes are selected and whether object snapping is on. It uses the
 * drafting settings dialog when the session allows dialogs, and otherwise the command line. The
 * command-line loop prints the current modes, then reads comma-separated mode names or an on/off
 * keyword. It asks again only when TryParse rejects the input.
 */
namespace JalteTia.Editor.Commands;

using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;

public sealed class OsnapCommand : EditorCommand
{
    public override string Name => "OSNAP";

    public override string LocalName => "OSNAP";

    public override IReadOnlyList<string> Aliases => new[] { "SO", "OS" };

    public override string Description => "Configura os modos de engate a entidade";

    public override async Task RunAsync(EditorSession session)
    {
        // The command line is used when dialogs are off or when the dialog call returns false.
        if (session.UseDialogs && await session.Ui.ShowDraftingSettingsAsync(DraftingSettingsTab.ObjectSnap))
            return;

        await RunCommandLineAsync(session);
    }

    public static async Task RunCommandLineAsync(EditorSession session)
    {
        var ds = session.Drafting;
        session.WriteLine("Engates atuais: " + OsnapCatalog.Describe(ds.SelectedOsnapModes));
        while (true)
        {
            var result = await session.Ui.GetInputAsync(
                new InputRequest { Prompt = "Informe os modos separados por vírgula ou [Ligado/Desligado]:", Kind = InputKind.Text });
            // A non-text result or a blank line ends the command with nothing changed.
            if (result is not TextInput t || t.Text.Trim().Length == 0) break;
            // The on keyword switches snapping back on with the modes already selected.
            var onKeyword = t.Text.Trim().TrimStart('_').ToUpperInvariant();
            if (onKeyword is "LIGADO" or "ON")
            {
                ds.OsnapOn = true;
                break;
            }
            if (!TryParse(t.Text, out var modes, out var toggle))
            {
                session.WriteLine(EditorMessages.Invalid);
                continue;
            }
            // Off keywords clear only the on flag, so the selected modes stay intact for a later
            // on.
            if (toggle)
                ds.OsnapOn = false;
            else
            {
                ds.SelectedOsnapModes = modes;
                ds.OsnapOn = true;
            }
            break;
        }
    }

    internal static bool TryParse(string text, out OsnapModes modes, out bool toggle)
    {
        modes = OsnapModes.None; toggle = false;
        var parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Off keywords count only when they are the sole entry; inside a list they go to mode
        // parsing and fail there unless the override parser accepts them.
        if (parts.Length == 1)
        {
            var keyword = parts[0].TrimStart('_').ToUpperInvariant();
            if (keyword is "DESLIGADO" or "OFF" or "NENHUM")
            {
                toggle = true;
                return true;
            }
        }

        foreach (var part in parts)
        {
            // One unknown name fails the whole list, and the caller ignores the partly built modes
            // when false is returned.
            if (!EditorSession.TryParseOsnapOverride(part, out var one))
                return false;
            modes |= one;
        }
        return true;
    }
}

/*
 * Switches the missing-item markers of the Reurb nucleus and reports how many were added. The
 * command checks for a nucleus and shows a busy item while it works. The static Toggle can also be
 * called directly with an explicit visibility.
 */
using System.Threading.Tasks;
using Localization;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Reurb;

public sealed class ReurbMissingCommand : EditorCommand
{
    public override string Name => StringTable.GetString10270();
    public override string LocalName => StringTable.GetString10271();
    public override string Description => StringTable.GetString10272();

    public override async Task RunAsync(EditorSession s)
    {
        if (ReurbStore.Nucleus(s.Document) == null)
        {
            s.Ui.WriteLine(StringTable.GetString11079()); return;
        }
        using JalteTia.Core.Work.WorkItem work = await s.BusyAsync(StringTable.GetString16733());
        s.Ui.WriteLine(Toggle(s.Document, null, s.TextMeasurer));
    }

    public static string Toggle(JalteTia.Core.Model.Document d, bool? visible = null, JalteTia.Core.Text.ITextMeasurer? measurer = null)
    {
        (bool shown, int added) = ReurbMissing.SetVisible(d, visible, measurer);
        // When added is nonzero, a shown state reports the count and a hidden state gives its own
        // message. When added is zero, one fixed message is used whatever the visibility.
        return added != 0 ? (shown ? ReurbText.Done(added, StringTable.GetString10274(), StringTable.GetString10275()) + StringTable.GetString10276() : StringTable.GetString10273())
            : StringTable.GetString9018();
    }
}

/*
 * Fills contour data for the free items of the Reurb nucleus. It stops when there is no nucleus or
 * no free item. When the session uses dialogs and a contour dialog exists, that dialog does the
 * work. Otherwise the stretches are listed and a keyword picks one of two modes: apply a single
 * registration name to every free item, or confirm the listed stretches. Changes go to a copy of
 * the nucleus, which is written back in one transaction only if something was applied.
 */
using System.Linq;
using System.Threading.Tasks;
using Localization;
using JalteTia.Core;
using JalteTia.Core.Entities;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Reurb;

public sealed class ReurbContourCommand : EditorCommand
{
    public override string Name => StringTable.GetString10277();
    public override string LocalName => StringTable.GetString10278();
    public override string Description => StringTable.GetString10279();

    public override async Task RunAsync(EditorSession s)
    {
        JalteTia.Core.Model.Document d = s.Document;
        if (ReurbStore.Nucleus(d) is not { } nucleus) { s.Ui.WriteLine(StringTable.GetString11079()); return; }
        var ctx = ReurbContext.Of(d);
        var free = ReurbContour.Free(ctx);
        if (free.Count == 0) { s.Ui.WriteLine(StringTable.GetString16734()); return; }
        if (s.Ui.HasReurbContourDialog && s.UseDialogs)
        {
            if (await s.Ui.ShowReurbContourAsync()) s.Ui.WriteLine(StringTable.GetString16735());
            return;
        }
        var runs = ReurbContour.Stretches(ctx);
        foreach (ReurbStretch r in runs) s.Ui.WriteLine(r.Text);
        PromptResult how = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = StringTable.GetString16736(),
            Keywords = JalteTia.Editor.Input.KeywordList.Parse(StringTable.GetString16737(), StringTable.GetString16738()),
            Default = StringTable.GetString16739()
        });
        if (how.IsCancel) return;
        // Work on a clone so that a cancelled prompt or zero changes leave the stored nucleus as
        // it was.
        var nucleus2 = nucleus.Item2.Clone();
        int applied;
        if (how.IsKeyword(StringTable.GetString16740()))
        {
            var names = ReurbContour.Registrations(ctx);
            // When registration names exist, the first one is built into the prompt text as a
            // hint; the true argument is passed with the request.
            PromptResult at = await s.GetStringAsync(StringTable.GetString16741() + (names.Count > 0 ? StringTable.GetString16238() + names[0] + StringTable.GetString6255() : string.Empty) + StringTable.GetString2987(), true);
            if (at.IsCancel) return;
            // An empty answer falls back to the first registration, or to an empty name when there
            // are none.
            string atName = at.Text.Trim().Length > 0 ? at.Text.Trim() : names.FirstOrDefault() ?? string.Empty;
            applied = ReurbContour.Apply(nucleus2, free, ReurbContour.Remaining(atName, StringTable.GetString1545()));
        }
        else applied = ReurbContour.Confirm(nucleus2, runs);
        // No transaction is opened when nothing changed.
        if (applied == 0) { s.Ui.WriteLine(StringTable.GetString16742()); return; }
        using var tx = d.StartTransaction(StringTable.GetString16743());
        // Item1 identifies where the nucleus is stored and Item2 is its data, so the edited clone
        // replaces the old data under the same key.
        ReurbOps.SetNucleus(d, tx, nucleus.Item1, nucleus2);
        tx.Commit();
        s.Ui.WriteLine(ReurbText.Done(applied, StringTable.GetString16744(), StringTable.GetString16745()) + StringTable.GetString165());
    }
}

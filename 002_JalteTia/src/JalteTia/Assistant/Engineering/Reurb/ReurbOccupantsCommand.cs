/*
 * Edits the occupants recorded for one lot of the REURB nucleus. The nucleus layer and a clone of
 * the nucleus are read first, and if the occupants cannot be read, the user must unlock the
 * nucleus by password. Without forms, the command only prints a summary with short names and
 * masked CPFs. With forms, it steps through an editable list of cloned occupants. Only the save
 * branch writes them back in a transaction, then warns about CPFs repeated across lots that
 * include this one.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Janela do processo de REURB — REURBOCCUPANTS.</summary>
public sealed class ReurbOccupantsCommand : EditorCommand
{
    public override string Name => Txt.Cmd("REURBOCCUPANTS");
    public override string LocalName => Txt.Cmd("REURBOCCUPANTSL");
    public override string Description => Txt.Rb("DescOccupants");

    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        var nuc = ReurbStore.Nucleus(doc);
        if (nuc is not { } n) { s.Ui.WriteLine(Txt.Rb("NoNucleus")); return; }

        var area = await ReurbCommands.PickLotAsync(s, Txt.Rb("PickLot"));
        if (area == null) return;

        var layer = n.Item1;
        var nucleus = n.Item2.Clone();

        var occ = ReurbStore.Occupants(nucleus, area.Polyline);
        if (occ == null)
        {
            // processo cifrado fecha pela senha; sem ela a janela nem abre
            if (!await UnlockNucleusAsync(s, nucleus)) return;
            // A read that still returns null after a successful unlock falls back to an empty
            // list.
            occ = ReurbStore.Occupants(nucleus, area.Polyline) ?? [];
        }

        if (!ReurbForms.Available(s))
        {
            s.Ui.WriteLine(occ.Count == 0
                                ? area.Title + Txt.Rb("OccNoneSuffix")
                                : area.Title + Txt.Rb("OccHasSuffix")
                                    + string.Join(Txt.T("ReurbCmd.Sep"),
                                                  occ.Select(o => ReurbPrivacy.ShortName(o.Name) + " (" +
                                                                  ReurbPrivacy.MaskCpf(o.Cpf) + ")")) + ".");
            s.Ui.WriteLine(Txt.Rb("OccFormUse"));
            return;
        }

        var single = area.Data.Modality == Txt.T("ReurbD.Single");
        var series = occ.Select(o => o.Clone()).ToList();
        var i = 0;
        while (true)
        {
            // An index equal to the list size stands for a new blank occupant, which is appended
            // only if the form leaves it non-empty; with two occupants, New sets i to 2 and opens
            // a blank form.
            var current = i < series.Count ? series[i] : new ReurbOccupant();
            var v = await s.Ui.ShowFormAsync(ReurbForms.Occupant(area, current, i, series.Count, single));
            // Cancelling any form ends the loop without writing, so the edits from earlier passes
            // are never stored.
            if (v is null) { s.Ui.WriteLine(Txt.Rb("NoSave")); break; }

            ReurbForms.Apply(current, v);
            if (i >= series.Count && !current.IsEmpty) series.Add(current);

            switch (v.Action)
            {
                case var a when a == Txt.T("ReurbCmd.Prev"): i = System.Math.Max(0, i - 1); break;
                // With an empty list the index stays at 0, so the next pass opens a new blank
                // occupant.
                case var a when a == Txt.T("ReurbCmd.Next"): i = System.Math.Max(0, System.Math.Min(series.Count - 1, i + 1)); break;
                case var a when a == Txt.T("ReurbCmd.New"):  i = series.Count; break;
                case var a when a == Txt.T("ReurbCmd.Remove"):
                    // On a blank new occupant (i equal to the count) nothing is removed, and the
                    // index is then clamped: removing the last of three at i = 2 leaves i = 1, and
                    // emptying the list leaves i = 0.
                    if (i < series.Count) series.RemoveAt(i);
                    i = System.Math.Max(0, System.Math.Min(i, series.Count - 1));
                    break;
                // Any action other than the four navigation ones saves and ends the command.
                default:
                    using (var tx = s.StartTransaction(Txt.Cmd("REURBOCCUPANTSL")))
                    {
                        ReurbStore.WriteOccupants(tx, layer, nucleus, area.Polyline, series);
                        tx.Commit();
                    }
                    // Occupants left empty still go to the store in the list but are not counted
                    // in the message.
                    var ocupados = series.Count(o => !o.IsEmpty);
                    s.Ui.WriteLine(ocupados == 0
                                        ? area.Title + Txt.Rb("OccSavedNone")
                                        : area.Title + Txt.Rb("OccSavedPre")
                                            + ReurbText.Done(ocupados, Txt.T("ReurbCmd.WordOccupant"), Txt.T("ReurbCmd.WordOccupants"))
                                            + Txt.Rb("OccSavedPost"));
                    foreach (var rep in ReurbOccupancy.RepeatedCpf(doc, nucleus)
                                                       .Where(r => r.Lots.Any(k => k == area.Key)))
                        s.Ui.WriteLine(Txt.Rb("CpfAlertHead") + ReurbPrivacy.MaskCpf(rep.Cpf)
                                     + Txt.Rb("CpfAlertTail") + string.Join(", ", rep.Titles) + ".");
                    return;
            }
        }
    }

    /// <summary>Pede a senha do núcleo cifrado, em até três tentativas.</summary>
    internal static async Task<bool> UnlockNucleusAsync(EditorSession s, ReurbNucleus nucleus)
    {
        // Each attempt uses a secret form field when forms are available and a plain string prompt
        // otherwise; cancelling either one returns false at once.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            string attempt1;
            if (ReurbForms.Available(s))
            {
                var v = await s.Ui.ShowFormAsync(new FormRequest
                {
                    Name = Txt.T("ReurbCmd.D1"), Title = Txt.Rb("ProcKeyTitle"), HelpCommand = Txt.Cmd("REURBOCCUPANTSL"),
                    Intro = Txt.Rb("ProcKeyIntro"),
                    Width = 460, LabelWidth = 110, RowSpacing = 4,
                    Fields = [new FormField { Key = Txt.T("ReurbCmd.Password"), Label = Txt.Rb("ProcKeyTitle"), Secret = true, Width = 220 }]
                });
                if (v is null) return false;
                attempt1 = v.Text(Txt.T("ReurbCmd.Password"));
            }
            else
            {
                var p = await s.GetStringAsync(Txt.Rb("PromptKey"), false);
                if (p.IsCancel) return false;
                attempt1 = p.Text!;
            }

            if (ReurbCrypto.Unlock(nucleus, attempt1)) return true;

            s.Ui.WriteLine(ReurbCrypto.HasPassword(nucleus)
                                ? Txt.Rb("KeyWrong")
                                : Txt.Rb("KeyNoGuessRetry"));
            // When the nucleus reports no password, the loop stops after the first failure instead
            // of using the remaining attempts.
            if (!ReurbCrypto.HasPassword(nucleus)) return false;
        }
        // Three wrong passwords return false, and the caller then exits without opening the
        // occupant window.
        return false;
    }
}

/*
 * Lets the user edit the list of public equipment on the drawing's REURB nucleus through a form
 * that reopens after each action, working on a clone of the stored nucleus. Each pass rebuilds the
 * form with a numbered summary of the current entries. The two add buttons append an entry; one of
 * them first asks for a point in the plan. The remove action drops the last entry. Only the form's
 * accept path opens a transaction and writes the clone back, so closing the form or losing form
 * support leaves the stored nucleus unchanged.
 */
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>REURB: os equipamentos públicos do núcleo, com posição opcional.
/// Formulário único para adicionar (com ponto indicado na planta ou sem posição),
/// remover o último e rever.</summary>
public sealed class ReurbEquipmentCommand : EditorCommand
{
    public override string Name => ReurbText.CmdEquipment;
    public override string LocalName => ReurbText.CmdEquipmentAlias;
    public override string Description => ReurbText.DescEquipment;

    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        // Without a nucleus in the document there is nothing to attach equipment to, so the
        // command stops here.
        var nucleus = ReurbStore.Nucleus(doc);
        if (nucleus == null) { s.Ui.WriteLine(ReurbText.NoNucleus); return; }
        var poly = nucleus.Value.Polyline;
        // Edits go to a clone so the stored nucleus stays unchanged until save. The polyline is
        // kept because SetNucleus needs it to write the nucleus back.
        var work = nucleus.Value.Nucleus.Clone();
        while (true)
        {
            // This is checked on every pass, so losing form support mid-session returns without
            // saving any pending edits.
            if (!ReurbForms.Available(s))
            {
                s.Ui.WriteLine(ReurbText.NoForms); return;
            }
            var summary = work.Equipments.Count == 0 ? ReurbText.EquipmentsNone
                : string.Join(ReurbText.Separator, work.Equipments.Select(FormatLine));
            // The remove action is offered only while the list has entries.
            var form = new FormRequest
            {
                Name = "reurb-equipment", Title = ReurbText.FormEquipTitle, HelpCommand = ReurbText.CmdEquipmentAlias, AcceptLabel = ReurbText.Save,
                Actions = work.Equipments.Count > 0 ? new[] { new FormOption(ReurbText.ActionRemove, ReurbText.FormEquipRemove) } : Array.Empty<FormOption>(),
                Width = 600, LabelWidth = 110, RowSpacing = 4,
                Fields = new[]
                {
                    new FormField { Key = ReurbText.Summary, Label = ReurbText.CurrentEquipment, Kind = FormFieldKind.Info, Value = summary, Section = ReurbText.SectionCurrent, Tip = ReurbText.FormEquipList },
                    new FormField { Key = ReurbText.Kind, Label = ReurbText.TypeLabel, Kind = FormFieldKind.Choice, Value = ReurbText.OptionalHint, Options = ReurbForms.Options(ReurbLists.EquipmentKinds), Section = ReurbText.SectionEquipment, Width = ReurbForms.FormWidthOrDefault(ReurbForms.Options(ReurbLists.EquipmentKinds)) },
                    new FormField { Key = ReurbText.Title, Label = ReurbText.NameLabel, Value = string.Empty, Section = ReurbText.SectionEquipment, Watermark = ReurbText.HintEquipment, Tip = ReurbText.FormEquipName },
                    new FormField { Key = ReurbText.Description, Label = ReurbText.NotesLabel, Value = string.Empty, Section = ReurbText.SectionEquipment, Tip = ReurbText.FormEquipNotes },
                    new FormField { Key = ReurbText.ActionAdd, Action = ReurbText.NoPoint, Label = string.Empty, Kind = FormFieldKind.Button, Value = ReurbText.FormEquipAdd, Section = ReurbText.SectionEquipment },
                    new FormField { Key = ReurbText.ActionAddPoint, Action = ReurbText.HasPoint, Label = string.Empty, Kind = FormFieldKind.Button, Value = ReurbText.FormEquipPoint, Section = ReurbText.SectionEquipment, Tip = ReurbText.FormEquipPointTip },
                },
            };
            var v = await s.Ui.ShowFormAsync(form);
            // A null result means the form was closed, so the loop exits without writing anything.
            if (v == null) break;
            if (v.Action == ReurbText.HasPoint || v.Action == ReurbText.NoPoint)
            {
                // Both add buttons build the entry the same way. A choice that matches no
                // equipment kind, such as the untouched optional hint, falls back to
                // ReurbText.Empty.
                var equip = new ReurbEquipment
                {
                    Kind = ReurbLists.Find(ReurbLists.EquipmentKinds, v.Text(ReurbText.Kind)) ?? ReurbText.Empty,
                    Name = v.Text(ReurbText.Title),
                    Description = v.Text(ReurbText.Description),
                };
                if (v.Action == ReurbText.HasPoint)
                {
                    // With AllowNone the user can skip the point, and the entry is then kept
                    // without coordinates. Cancelling discards this entry and reopens the form.
                    var pt = await s.GetPointAsync(new PointPrompt { Message = ReurbText.PromptEquipPoint, AllowNone = true });
                    if (pt.IsCancel) continue;
                    if (pt.Status != PromptStatus.None)
                    {
                        // Plan coordinates are scaled to meters and rounded to three decimals. For
                        // example, X = 1234.56789 with one meter per unit gives 1234.568.
                        double mpu = PaperUnits.MetersPerUnit(doc);
                        equip.East = Math.Round(pt.Point.X * mpu, 3);
                        equip.North = Math.Round(pt.Point.Y * mpu, 3);
                    }
                }
                // An entry needs a non-blank name or a recognised kind; notes alone are rejected.
                if (equip.Name.Trim().Length == 0 && equip.Kind == ReurbText.Empty)
                {
                    s.Ui.WriteLine(ReurbText.FormEquipEmpty); continue;
                }
                work.Equipments.Add(equip);
                continue;
            }
            if (v.Action == ReurbText.ActionRemove)
            {
                // This guard covers a remove request when the list is already empty.
                if (work.Equipments.Count <= 0) continue;
                work.Equipments.RemoveAt(work.Equipments.Count - 1);
                continue;
            }
            // Any other action is the save. The using statement disposes the transaction, so if
            // SetNucleus throws, Commit is never reached.
            using var trn = doc.StartTransaction(ReurbText.CmdEquipmentAlias);
            ReurbOps.SetNucleus(doc, trn, poly, work);
            trn.Commit();
            // The message reports the total number of entries in the list, not only those added in
            // this session.
            s.Ui.WriteLine(work.Equipments.Count == 0 ? ReurbText.EquipmentsCleared
                : ReurbText.Done(work.Equipments.Count, ReurbText.CountEquip, ReurbText.AddedSuffix) + ReurbText.NucleusHint);
            break;
        }
    }

    /// <summary>
    /// The index e is zero-based and is shown one-based. Notes are bracketed only when non-blank,
    /// and a position is appended only when both East and North are set.
    /// </summary>
    private static string FormatLine(ReurbEquipment d, int e)
    {
        var head = $"{e + 1}{ReurbText.Dash}{ReurbLists.Label(ReurbLists.EquipmentKinds, d.Kind)}{ReurbText.ColonSpace}{d.Title}";
        var notes = d.Description.Trim().Length > 0 ? ReurbText.NotesOpen + d.Description.Trim() + ReurbText.NotesClose : string.Empty;
        var position = d.East is double east && d.North is double north
            ? ReurbText.EastPrefix + ReurbMemorial.Coord(east) + ReurbText.NorthPrefix + ReurbMemorial.Coord(north)
            : string.Empty;
        return head + notes + position;
    }
}

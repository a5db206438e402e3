/*
 * Edits the lot number and street stored on the active urban record. The number starts from the
 * stored value. The street starts from the stored one when it is not blank, otherwise from the
 * street inferred in front of the lot, otherwise empty. New values come from one form or, without
 * it, from two prompts, where a blank answer keeps the seeded value. One transaction then looks
 * the record up by Id, writes the trimmed values, refreshes its labels and commits.
 */
using System;
using System.Threading.Tasks;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Assistant.Engineering.Reurb;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>
/// Edits the lot number and the street of the active urban lot, through a
/// form where one is available and through prompts otherwise, and writes
/// the change back into the drawing.
/// </summary>
public sealed class UrbanLotDataCommand : EditorCommand
{
    public override string Name => StringTable.GetString735();
    public override string LocalName => StringTable.GetString736();
    public override string Description => StringTable.GetString9011();

    public override async Task RunAsync(EditorSession s)
    {
        Document doc = s.Document;
        UrbanItem? item = UrbanStore.Active(doc);
        if (item is null)
        {
            s.Ui.WriteLine(StringTable.GetString15872());
            return;
        }
        string number = item.Data.LotNumber;
        // Example: a stored street of "  " trims to length 0, so UrbanStreets.Front supplies the
        // seed, and a null from it becomes an empty string.
        string street = item.Data.Street.Trim().Length > 0
            ? item.Data.Street
            : UrbanStreets.Front(doc, item) ?? string.Empty;

        // One form for the number and the street, seeded with the book's
        // own values.
        if (UrbanForms.Available(s))
        {
            // A null result means the form was dismissed, and nothing is written. Each field's Key
            // must match the key used to read it back below.
            FormValues? answers = await s.Ui.ShowFormAsync(new FormRequest
            {
                Name        = StringTable.GetString15873(),
                Title       = StringTable.GetString11034(),
                HelpCommand = LocalName,
                AcceptLabel = StringTable.GetString8847(),
                Width       = 460,
                LabelWidth  = 110,
                RowSpacing  = 4,
                Fields      = new FormField[]
                {
                    new()
                    {
                        Key   = StringTable.GetString2753(),
                        Label = StringTable.GetString8028(),
                        Kind  = FormFieldKind.Text,
                        Value = number,
                        Width = 110,
                        Tip   = StringTable.GetString15874()
                    },
                    new()
                    {
                        Key   = StringTable.GetString3181(),
                        Label = StringTable.ResolveText10737(),
                        Kind  = FormFieldKind.Text,
                        Value = street,
                        Tip   = StringTable.GetString15875()
                    }
                }
            });
            if (answers is null)
            {
                return;
            }
            number = answers.Text(StringTable.GetString2753());
            street = answers.Text(StringTable.GetString3181());
        }
        else
        {
        // Spaces are not allowed in the number. A blank answer keeps the seeded number, and
        // cancelling ends the command before any write.
        PromptResult n = await s.GetStringAsync(
            StringTable.GetString15876(),
            allowSpaces: false);
        if (n.IsCancel)
        {
            return;
        }
        if (n.Text.Trim().Length > 0)
        {
            number = n.Text;
        }

        PromptResult st = await s.GetStringAsync(
            StringTable.GetString15877(),
            allowSpaces: true);
        if (st.IsCancel)
        {
            return;
        }
        // Empty keeps the logradouro that inference (or the registrant)
        // set.
        if (st.Status != PromptStatus.None)
        {
            street = st.Text;
        }
        }   // !UrbanForms.Available

        Transaction t = s.StartTransaction(LocalName);
        try
        {
            // The record is looked up by Id inside the transaction, and the item read at the start
            // is used when that lookup fails.
            UrbanItem current = UrbanStore.ById(doc, item.Data.Id) ?? item;
            // A blank number is replaced by a table default, and any other is stored trimmed, so "
            // 12 " becomes "12".
            current.Data.LotNumber = number.Trim().Length > 0 ? number.Trim() : StringTable.GetString4761();
            current.Data.Street = street.Trim();
            UrbanStore.Write(t, current.Entity, current.Data);

            // Reading the record again after the write lets Relabel draw the new values. If the
            // lookup fails, the data is still committed but the labels are not refreshed.
            UrbanItem? refreshed = UrbanStore.ById(doc, item.Data.Id);
            if (refreshed is not null)
            {
                UrbanBook.Relabel(doc, t, s.TextMeasurer, s.AnnotationHeights, refreshed);
            }
            t.Commit();
            s.Ui.WriteLine(StringTable.GetString15878());
        }
        finally
        {
            // If anything throws before Commit, the transaction is disposed without being
            // committed.
            t?.Dispose();
        }
    }
}

/*
 * Finds the active urban record or creates one in a committed transaction, then edits it either
 * through a repeating property form or through a short chain of prompts, depending on what the
 * interface can show. The form path reads the record by id on each pass, applies the answers,
 * checks or stores the people key, and writes the stored row in a transaction. When the name
 * carries a number that differs from the lot number, it renames the lot and redoes the labels. The
 * Next action creates another record and loops. The prompt path changes only service, name and
 * municipality.
 */
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>
/// Edits the data of the active urban record, creating one if there is none.
/// Uses the property form where the interface can show one, and prompts
/// otherwise.
/// </summary>
public sealed class UrbanDataCommand : EditorCommand
{
    public override string Name => CommandName.UrbanData;
    public override string LocalName => "UrbanDocs";
    public override string Description => Language.T("command.desc.urbanData");
    /// <summary>
    /// Parsed once for the type from localized text; its display string and keywords drive the
    /// service prompt in EditText.
    /// </summary>
    private static readonly KeywordList ServiceKeywords = KeywordList.Parse(Language.T("urbanoDados.service.keywords"),Kw.Service);

    public override async Task RunAsync(EditorSession s)
    {
        var document = s.Document;
        UrbanItem item;
        using (var t = s.StartTransaction(LocalName))
        {
            // Committed before any editing so the record exists in the document; both editors
            // later find it again by its id.
            item = UrbanStore.Active(document) ?? UrbanStore.Create(document, t);
            t.Commit();
        }
        if (UrbanForms.Available(s))
            await EditForm(s, item);
        else await EditText(s, item);
    }

    /// <summary>The property form. OK applies the form, unlocks or keys the
    /// people data and writes the record; the Next action starts a fresh
    /// record and opens the form again. Cancel stops.</summary>
    private async Task EditForm(EditorSession s, UrbanItem item)
    {
        for (;;)
        {
            var document = s.Document;
            // Read again on every pass so the form shows what was stored, falling back to the
            // item's own data when the id is not found.
            var record = UrbanStore.ById(document, item.Data.Id)?.Data ?? item.Data;
            var values = await s.Ui.ShowFormAsync(UrbanForms.Property(record));
            // A null result means the form was cancelled, and nothing more is written.
            if (values is null)
            {
                s.Ui.WriteLine(Language.T("urbanoDados.resumed"));
                return;
            }
            // Apply puts the form values into record and returns the people data; an empty array
            // means none was entered.
            var people = UrbanForms.Apply(record, values);
            // A wrong key shows a message and restarts the loop, which reads the record again and
            // reopens the form.
            if (people.Length > 0 && record.PeopleLocked && !UrbanStore.Unlock(record, people))
            {
                s.Ui.WriteLine(Language.T("urbanoDados.keyWrong"));
                continue;
            }
            // The people key, once known, rides the ring
            if (people.Length > 0 && !record.PeopleLocked)
            {
                // The ring goes through a local because SetPasswordRing takes it by ref; the
                // changed ring is then put back on the record.
                var ring = record.Keys;
                Engineering.Reurb.ReurbCrypto.SetPasswordRing(record.Id, ref ring, people);
                record.Keys = ring;
            }
            using (var t = s.StartTransaction(LocalName))
            {
                var row = UrbanStore.ById(document, record.Id);
                // If the row has gone, the method returns and the transaction is disposed without
                // a commit.
                if (row is null) return;
                row.Data.Applicant = record.Applicant;
                row.Data.Holders = record.Holders;
                Copy(record, row.Data);
                row.Data.Keys = record.Keys;
                // A name that brings its own number gives it to the lot
                // number, and the labels follow.
                string? own = UrbanBook.NumberInName(row.Data.Name);
                // Example: if NumberInName gives "12" and LotNumber is " 12 ", the trimmed values
                // match and nothing changes; if LotNumber is "7", it becomes "12" and the labels
                // are redone.
                bool numbered = own is not null && own != row.Data.LotNumber.Trim();
                if (numbered) row.Data.LotNumber = UrbanBook.NumberInName(row.Data.Name);
                UrbanStore.Write(t, row.Entity, row.Data);
                if (numbered)
                {
                    // Relabel gets the row as read back after Write, inside the same transaction.
                    var renamed = UrbanStore.ById(document, row.Data.Id);
                    if (renamed is not null)
                        UrbanBook.Relabel(document, t, s.TextMeasurer, s.AnnotationHeights, renamed);
                }
                t.Commit();
            }
            s.Ui.WriteLine(Language.TemplateArgs("urbanoDados.saved", record.Title, UrbanServices.Label(record.Service)));
            // Only the Next action loops; any other action ends the method after the save.
            if (values.Action != UrbanForms.ActionNew) break;
            using (var t = s.StartTransaction(LocalName))
            {
                // The new record replaces item, and the next pass finds it by its id.
                item = UrbanStore.Create(s.Document, t);    // the next
                t.Commit();
            }
        }
    }

    /// <summary>The prompt door: service, name and municipality, each kept
    /// when the answer is left empty.</summary>
    private async Task EditText(EditorSession s, UrbanItem item)
    {
        // The prompts change this object directly, and the stored row picks up its fields in the
        // transaction below.
        UrbanProperty data = item.Data;
        var kw = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = string.Format(Language.T("urbanoDados.service"), ServiceKeywords.Display, UrbanDataCommand.Label(data.Service)),
            Keywords = ServiceKeywords, AllowNone = true,
            Default = UrbanDataCommand.Label(data.Service)
        });
        if (kw.IsCancel) return;
        // The answer is lowercased, and anything other than subdivision or subsidence becomes
        // reurbanization.
        if (kw.Status == PromptStatus.Keyword && kw.Keyword is { } kwArg)
            data.Service = kwArg.ToLowerInvariant() switch
                { Kw.Subdivision => Kw.Subdivision,
                Kw.Subsidence => Kw.Subsidence,
                _ => Kw.Reurbanization };
        var res = await s.GetStringAsync("Nome do endereço (Nome [Nome 2] — ENTER mantém " + data.Title + ")", allowSpaces: true);
        if (res.IsCancel) return;
        // The name changes only when the answer is not None and holds more than blanks.
        if (res.Status != PromptStatus.None && res.Text.Trim().Length > 0)
            data.Name = res.Text.Trim();
        var hours = await s.GetStringAsync(Language.T("urbanoDados.municipality"), allowSpaces: true);
        if (hours.IsCancel) return;
        // Here only blankness is checked, so any non-blank text replaces the municipality.
        if (hours.Text.Trim().Length > 0)
            data.Municipality = hours.Text.Trim();
        using (var t = s.StartTransaction(LocalName))
        {
            // Only service, name and municipality are copied onto the stored row; its other fields
            // are left as they were.
            var row = UrbanStore.ById(s.Document, data.Id);
            if (row is null) return;
            row.Data.Service = data.Service;
            row.Data.Name = data.Name;
            row.Data.Municipality = data.Municipality;
            UrbanStore.Write(t, row.Entity, row.Data);
            t.Commit();
            s.Ui.WriteLine(string.Format(Language.T("urbanoDados.saved2"), data.Title, UrbanServices.Label(data.Service)));
        }
    }

    /// <summary>The record's fields back, field for field —
    /// Applicant/Holders are written separately.</summary>
    private static void Copy(UrbanProperty f, UrbanProperty row)
    {
        row.Service = f.Service;
        row.Name = f.Name;
        row.Address = f.Address;
        row.Municipality = f.Municipality;
        row.State = f.State;
        row.RegistrationKind = f.RegistrationKind;
        row.Registration = f.Registration;
        row.Office = f.Office;
        row.Inscription = f.Inscription;
        row.CoordinateSystem = f.CoordinateSystem;
        row.Technician = f.Technician;
        row.TechnicianTitle = f.TechnicianTitle;
        row.Art = f.Art;
        row.MinArea = f.MinArea;
        row.MinFrontage = f.MinFrontage;
        row.AreaWarnPercent = f.AreaWarnPercent;
        row.PlanFormat = f.PlanFormat;
        row.DeedText = f.DeedText;
        row.Deed = f.Deed;
        row.Keys = f.Keys;
    }
    /// <summary>
    /// Maps any service value onto one of the three keywords, so an unknown value or null shows as
    /// reurbanization.
    /// </summary>
    private static string Label(string service) => service switch
    {
        Kw.Subdivision => Kw.Subdivision,
        Kw.Subsidence => Kw.Subsidence,
        _ => Kw.Reurbanization
    };
}

/// <summary>One row of the deed-against-measured comparison.</summary>
public sealed record UrbanCompareRow(string Label, string Deed, string Measured, string Difference, bool Warn);

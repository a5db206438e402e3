/*
 * Checks that there is a nucleus and at least one lot, then asks for the export folder, using a
 * form when ReurbForms allows one and a text prompt otherwise. It runs the export inside a work
 * call and prints the message of any of the four caught exception types, which ends the command.
 * On success it reports the lot count and folder, the CRS note, and the results of reading back
 * the shapefile and the GeoPackage.
 */
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Exports the nucleus's lots and occupants for the titling registry (ONR) into a folder
/// the engineer chooses, then checks the files it wrote.</summary>
public sealed class ReurbOnrCommand : EditorCommand
{
    public override string Name => FormFields.OnrCommand;

    public override string LocalName => FormFields.OnrCommandLocal;

    public override string Description => FormFields.OnrDescription;

    public override async Task RunAsync(EditorSession s)
    {
        var nucleus = ReurbStore.Nucleus(s.Document);
        if (nucleus is null)
        {
            s.Ui.WriteLine(FormFields.NeedNucleus);
            return;
        }
        // A nucleus with no lots stops here, before any folder is asked for.
        if (ReurbStore.Lots(s.Document).Count == 0)
        {
            s.Ui.WriteLine(FormFields.NeedTitling);
            return;
        }

        // This default fills the form field or appears in the prompt, and it stays in use when the
        // prompt gets an empty answer.
        var folder = ReurbOnrExport.DefaultFolder(s.Document);
        if (ReurbForms.Available(s))
        {
            var form = await s.Ui.ShowFormAsync(new FormRequest
            {
                Name = FormFields.OnrFormName,
                Title = FormFields.OnrFormTitle,
                HelpCommand = FormFields.OnrCommandLocal,
                AcceptLabel = FormFields.ExportLabel,
                Width = 600,
                LabelWidth = 110,
                RowSpacing = 4,
                Intro = FormFields.OnrIntro,
                Fields =
                [
                    new FormField
                    {
                        Key = FormFields.Folder,
                        Label = FormFields.ExportFolder,
                        Value = folder,
                        Tip = FormFields.ExportTip,
                        Note = FormFields.ExportNote,
                    },
                ],
                Validate = v => v.Text(FormFields.Folder).Trim().Length == 0
                    ? FormFields.ExportNeedsFolder : null
            });
            // A null form means the engineer cancelled, so nothing is written.
            if (form is null)
            {
                return;
            }
            // Spaces are trimmed before quotes, so an entry typed as ` "out" ` becomes out.
            folder = form.Text(FormFields.Folder).Trim().Trim('"');
        }
        else
        {
            var asked = await s.GetStringAsync(
                FormFields.ExportDefault + folder + FormFields.Quoted, allowSpaces: true);
            if (asked.IsCancel)
            {
                return;
            }
            // Only a non-empty answer replaces the default folder.
            if (asked.Text is { Length: > 0 } t)
            {
                folder = t.Trim().Trim('"');
            }
        }

        ReurbOnrExport.Result r;
        // Only these four exception types are reported as messages, and any other exception still
        // propagates.
        try
        {
            r = await s.WorkAsync(
                FormFields.WorkExportingOnr, wi => ReurbOnrExport.Write(s.Document, folder), true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or
            UnauthorizedAccessException or ArgumentException)
        {
            s.Ui.WriteLine(ex.Message);
            return;
        }

        // Both read-back checks use r.Folder, the folder the export reports, rather than the
        // folder text that was typed.
        var roundTrip = ReurbOnrExport.VerifyShapefile(r.Folder);
        s.Ui.WriteLine($"{FormFields.OnrWrote}{FormFields.OnrApp}{FormFields.OnrWroteLots}" +
            $"{ReurbText.Lots(r.Lots)}{FormFields.OnrWroteIn}{r.Folder}{FormFields.LineEnd}");
        s.Ui.WriteLine(r.CrsNote);
        s.Ui.WriteLine($"{FormFields.OnrRoundTrip}" +
            $"{ReurbText.Done(roundTrip.Item1, FormFields.OnrDoneWord, FormFields.OnrDoneWords)}" +
            $"{FormFields.GpkgCheck}" +
            $"{ReurbText.Done(ReurbOnrExport.VerifyGeoPackage(r.Folder).Item1, FormFields.OnrDoneWord, FormFields.OnrDoneWords)}" +
            $"{FormFields.LineEnd}");
        s.Ui.WriteLine(FormFields.OnrNextSteps);
    }
}

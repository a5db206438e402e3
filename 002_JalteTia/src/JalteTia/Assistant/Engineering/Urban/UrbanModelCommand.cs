/*
 * Imports, removes or saves the document model for an urban service. RunAsync first works out
 * defaults: the active store's service and a save path beside the drawing. When forms are
 * available, a form lets the user change the service, mode and path. The chosen mode then picks
 * the action: import at project or company level, remove from both levels, or write the model
 * bytes to the save path. IO, access and invalid-operation failures are printed as messages
 * instead of ending the command.
 */
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Urban;

public sealed class UrbanModelCommand : EditorCommand
{
    public override string Name => Localization.StringTable.GetString836();
    public override string LocalName => Localization.StringTable.GetString838();
    public override string Description => Localization.StringTable.bin();

    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        // Uses the fallback string when there is no active store or its service is null.
        string service = UrbanStore.Active(doc)?.Data.Service ?? Localization.StringTable.bHA();
        string mode = Localization.StringTable.RL();

        // An unsaved document, meaning an empty or null FilePath, puts the default save path in My
        // Documents; otherwise it goes in the drawing's own folder.
        string folder = string.IsNullOrEmpty(doc.FilePath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(doc.FilePath)!;
        string save = Path.Combine(folder, UrbanDocModel.FileName(service));

        // Without forms, the command runs straight on the defaults: the initial mode and the
        // computed save path, with no prompt.
        if (ReurbForms.Available(s))
        {
            // The form's Validate returns null, accepting the input, when the removal mode is
            // chosen or the path ends with the table's suffix (checked case-insensitively);
            // otherwise it returns a message string.
            FormValues? values = await s.Ui.ShowFormAsync(new FormRequest
            {
                Name = Localization.StringTable.cXB(),
                Title = Localization.StringTable.cXb(),
                HelpCommand = Localization.StringTable.GetString838(),
                AcceptLabel = Localization.StringTable.cXC(),
                Intro = Localization.StringTable.cXc(),
                Width = 600,
                LabelWidth = 110,
                RowSpacing = 4,
                Fields =
                [
                    new FormField
                    {
                        // The key given here is the one read back into service once the form
                        // closes.
                        Key = Localization.StringTable.asa(), Label = Localization.StringTable.bHg(), Kind = FormFieldKind.Choice,
                        Value = service,
                        Options = [.. UrbanServices.All.Select(o => new FormOption(o.Key, o.Label))],
                        Width = 220
                    },
                    new FormField
                    {
                        Key = Localization.StringTable.aeK(), Label = Localization.StringTable.cXD(), Kind = FormFieldKind.Info,
                        Value = DocModels.LevelLabel(UrbanDocModel.InUse(service, doc.FilePath))
                    },
                    new FormField
                    {
                        Key = Localization.StringTable.MR(), Label = Localization.StringTable.cXd(), Kind = FormFieldKind.Choice, Value = mode,
                        Options =
                        [
                            new FormOption(Localization.StringTable.RL(), Localization.StringTable.cXE()), new FormOption(Localization.StringTable.Ma(), Localization.StringTable.cXe()),
                            new FormOption(Localization.StringTable.lv(), Localization.StringTable.cXF()), new FormOption(Localization.StringTable.RK(), Localization.StringTable.cXf()),
                        ]
                    },
                    new FormField
                    {
                        Key = Localization.StringTable.pK(), Label = Localization.StringTable.cXG(), Value = save,
                        EnabledBy = Localization.StringTable.cXg()
                    },
                ],
                Validate = v => v.Text(Localization.StringTable.MR()) == Localization.StringTable.RK()
                    || v.Text(Localization.StringTable.pK()).EndsWith(Localization.StringTable.Rm(), StringComparison.OrdinalIgnoreCase)
                    ? null : Localization.StringTable.cXa()
            });
            // A null result means the form was dismissed, so nothing is imported, removed or
            // written.
            if (values == null) return;
            service = values.Text(Localization.StringTable.asa());
            mode = values.Text(Localization.StringTable.MR());
            // Removes surrounding whitespace and then quote marks, so a pasted value like
            // "D:\a\b"  becomes D:\a\b.
            save = values.Text(Localization.StringTable.pK()).Trim().Trim('"');
        }

        try
        {
            // Mode Ma imports at Project level and mode lv at Company level; warnings are printed
            // whether or not the import succeeded.
            if (mode == Localization.StringTable.Ma() || mode == Localization.StringTable.lv())
            {
                DocModelImport result = UrbanDocModel.Import(service,
                    mode == Localization.StringTable.Ma() ? DocModelLevel.Project : DocModelLevel.Company,
                    doc.FilePath, save);
                s.Ui.WriteLine(result.Ok ? Localization.StringTable.cXh() : Localization.StringTable.cXH());
                foreach (string warning in result.Warnings)
                    s.Ui.WriteLine(Localization.StringTable.bMO() + warning);
            }
            else if (mode == Localization.StringTable.RK())
            {
                // The non-short-circuit | makes both removals run even when the project-level one
                // succeeds; removed is true if either level had a model.
                bool removed = UrbanDocModel.Remove(service, DocModelLevel.Project, doc.FilePath)
                    | UrbanDocModel.Remove(service, DocModelLevel.Company, doc.FilePath);
                s.Ui.WriteLine(removed ? Localization.StringTable.cXi() : Localization.StringTable.cXI());
            }
            else
            {
                // GetFullPath resolves a relative save path against the current directory, so the
                // parent folder exists before the write.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(save))!);
                // Any existing file at save is replaced.
                File.WriteAllBytes(save, UrbanDocModel.Bytes(service, doc.FilePath));
                s.Ui.WriteLine(Localization.StringTable.cXJ() + save + Localization.StringTable.GetString165());
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only these three exception types are caught; any other exception still propagates
            // out of RunAsync.
            s.Ui.WriteLine(Localization.StringTable.cXj() + e.Message);
        }
    }
}

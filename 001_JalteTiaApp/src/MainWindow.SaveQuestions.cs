using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Colors;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Properties;
using JalteTia.Editor.Spelling;
using JalteTia.Geo;
using JalteTia.Geo.Sigef;
using JalteTia.IO.Dxf;
using JalteTia.IO.Project;
using JalteTia.Rendering;
using JalteTia.Rendering.Raster;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Asks where to save the drawing, as a native drawing or as DXF, starting in the open drawing's
    /// folder (or the documents folder when the drawing has never been saved).
    /// </summary>
    private async Task<string?> SaveDrawingFileAsync(string suggestedName, bool dxf)
    {
        // A drawing that was never saved has no FilePath, so the picker starts in the documents
        // folder; a path with no directory part gives null and no start location.
        string? dir = _document?.FilePath is { } current ? Path.GetDirectoryName(current) : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // A folder that cannot be resolved yields null, which leaves the start location to the
        // platform.
        IStorageFolder? folder = dir is null ? null : await StorageProvider.TryGetFolderFromPathAsync(dir);
        IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.Pick("Salvar como", "Save As"),
            SuggestedFileName = suggestedName,
            SuggestedStartLocation = folder,
            DefaultExtension = dxf ? ".dxf" : ".dalrodor",
            FileTypeChoices = new[]
            {
                dxf ? new FilePickerFileType(Loc.Pick("Arquivo DXF", "DXF file")) { Patterns = new[] { "*.dxf" } }
                    : new FilePickerFileType(Loc.Pick("Desenho jalteTiaastro", "jalteTiaastro drawing")) { Patterns = new[] { "*.dalrodor" } }
            }
        });
        // Null when the picker is cancelled or the chosen file has no local path, such as a
        // non-local storage item.
        return file?.TryGetLocalPath();
    }

    /// <summary>
    /// Asks whether to go on with a drawing that another user holds. The answer is one of the two
    /// choice keys, or the cancel result when the dialog is dismissed.
    /// </summary>
    private async Task<string> ProceedOnSharedLockAsync(string path, DalrodorLockInfo info)
    {
        const string proceed = "proceed", cancel = "cancel";
        string answer = await ShowMessage(new MessageRequest
        {
            Title = Loc.Pick("Desenho em uso", "Drawing in use"),
            Heading = Loc.Pick(
                $"Este desenho não é o que parece — {Path.GetFileName(path)} — é uma parte compartilhada, e pode ser o que alguém ainda está escrevendo.",
                $"This drawing is not what it looks like — {Path.GetFileName(path)} — it is someone else's clip, and may still be being written."),
            Text = Loc.Pick("Esse desenho é um clipe. Continuar o traz da cópia do dono, numa cópia sua em tmp, sem tocar no original do dono.",
                "This drawing is a clip. Proceeding brings it from the owner's copy, in a copy of your own in tmp, without touching the owner's original.") +
                   $"\n\n{info.Describe()}",
            Icon = MessageIcon.Warning,
            Choices = new[]
            {
                new MessageChoice(proceed, Loc.Pick("Continuar", "Proceed"), true, false),
                new MessageChoice(cancel, Loc.Pick("Cancelar", "Cancel"), false, false),
                MessageChoice.Cancel
            }
        });
        // The switch maps both explicit choices to themselves and anything else, including a
        // dismissed dialog, to the shared cancel result, so callers compare against that one
        // value.
        return answer switch
        {
            proceed => proceed,
            cancel => cancel,
            _ => MessageChoice.Cancel.Id
        };
    }

    /// <summary>
    /// The unsaved-changes question: save, discard, or cancel.
    /// </summary>
    private async Task<SaveChangesAnswer> AskSaveChangesAsync(string name)
    {
        string answer = await ShowMessage(new MessageRequest
        {
            Title = Loc.Pick("Alterações não gravadas", "Unsaved changes"),
            Heading = Loc.Pick($"Salvar as alterações em {name}?", $"Save the changes to {name}?"),
            Text = Loc.Pick("Se não salvar, as alterações serão perdidas.", "If you do not save, your changes will be lost."),
            Icon = MessageIcon.Question,
            Choices = new[]
            {
                new MessageChoice("save", Loc.Pick("Salvar", "Save"), true, false),
                new MessageChoice("discard", Loc.Pick("Descartar", "Discard"), false, false),
                MessageChoice.Cancel
            }
        });
        // Any answer other than the two keys, including the dismissed dialog, becomes Cancel, so
        // closing the window never discards changes.
        return answer switch
        {
            "save" => SaveChangesAnswer.Yes,
            "discard" => SaveChangesAnswer.No,
            _ => SaveChangesAnswer.Cancel
        };
    }

    /// <summary>
    /// Asks once per drawing for the central meridian of a SIGEF sheet that has a perimeter but no
    /// recorded meridian, and writes a valid answer into the sheet in one transaction.
    /// </summary>
    private async Task ResolveSigefZoneAsync()
    {
        Document? doc = _document;
        // The lookup key is the document itself, so reopening the same file as a new document asks
        // again.
        if (doc is null || _sigefZoneAsked.TryGetValue(doc, out _))
        {
            return;
        }
        SigefSnapshot snapshot = SigefSheet.Read(doc, null);
        // A meridian of only blanks counts as unrecorded, so the question is asked for it too.
        if (snapshot.State is null || snapshot.Perimeter is not { } perimeter || perimeter.Meridiano.Trim().Length > 0)
        {
            // Nothing to ask: not a sheet, or the sheet already records its central meridian.
            return;
        }
        // The drawing is marked as asked before the dialog opens, so a cancelled or invalid answer
        // is not asked again for the same drawing.
        _sigefZoneAsked.Add(doc, new());
        SigefZoneWindow window = SigefZoneDialog(snapshot);
        // The test hook, when set, replaces the modal dialog; a dismissed dialog yields null and
        // is read as an empty answer, which Fuso rejects.
        string value = SigefZoneQuestion is not null
            ? await SigefZoneQuestion(window) : await window.ShowDialog<string>(this) ?? "";
        // The answer is written only when Fuso accepts it for the sheet's state and a session is
        // open; otherwise the drawing is left as it was.
        if (SigefSheet.Fuso(value, snapshot.State) is not null && _editor is { } session)
        {
            int written;
            // Nothing is committed when no field was written, so the transaction is disposed
            // uncommitted and leaves no empty undo step behind.
            using (Transaction transaction = doc.StartTransaction(Loc.Pick("Definir o meridiano central do Sigef", "Set the SIGEF central meridian")))
            {
                written = SigefSheet.SetFields(session, transaction,
                    new[] { (SigefSheet.Central, value) }).Changed;
                if (written > 0)
                {
                    transaction.Commit();
                }
            }
            // The console line and the panel reload follow only an actual write; an answer that
            // Fuso accepts but SetFields does not write stays silent.
            if (written > 0)
            {
                WriteLine(Loc.Pick($"Meridiano central do Sigef definido: {value} (fuso geodésico).",
                    $"SIGEF central meridian set to {value} (geodetic zone)."));
                _sigefTablePanel?.Reload();
            }
        }
    }

    /// <summary>
    /// A yes/no question about a file, which the user may ask to be remembered; true for the first choice.
    /// </summary>
    private async Task<bool> AskAboutFileAsync(string path)
    {
        string answer = await ShowMessage(new MessageRequest
        {
            Title = Loc.Pick("Confirmar", "Confirm"),
            Heading = Loc.Pick("Continuar?", "Continue?"),
            Text = Loc.Pick($"Arquivo: {Path.GetFileName(path)}.", $"File: {Path.GetFileName(path)}."),
            Icon = MessageIcon.Question,
            RememberKey = "file-question",
            Choices = new[]
            {
                new MessageChoice("yes", Loc.Pick("Sim", "Yes"), true, false),
                new MessageChoice("discard", Loc.Pick("Não", "No"), false, true)
            }
        });
        // Only the first choice returns true; the second choice, a remembered answer other than
        // yes, or a dismissal all give false.
        return answer == "yes";
    }

    /// <summary>
    /// The question raised when an edited text would be left: true to save it, false to discard it,
    /// null to stay. A test hook may answer instead of the dialog.
    /// </summary>
    private async Task<bool?> AskTextDiscardAsync()
    {
        // When the hook is set, it answers and no dialog is shown.
        if (TextDiscardQuestion is { } question)
        {
            return await question();
        }
        string answer = await ShowMessage(new MessageRequest
        {
            Title = Loc.Pick("Texto em edição", "Text being edited"),
            Heading = Loc.Pick("Salvar as alterações no texto?", "Save the changes to the text?"),
            Icon = MessageIcon.Question,
            Choices = new[]
            {
                new MessageChoice("save", Loc.Pick("Salvar", "Save"), true, false),
                new MessageChoice("discard", Loc.Pick("Descartar", "Discard"), false, false),
                MessageChoice.Cancel
            }
        });
        // Null means stay in the text editor; only the explicit keys save or discard.
        return answer switch
        {
            "save" => true,
            "discard" => false,
            _ => null
        };
    }

    /// <summary>
    /// Asks how to save a drawing whose file version would change: save in place, save as, or cancel.
    /// </summary>
    private async Task<VersionChangeAnswer> AskVersionChangeAsync(string message)
    {
        string answer = await ShowMessage(new MessageRequest
        {
            Title = Loc.Pick("Versão do arquivo", "File version"),
            Heading = Loc.Pick("A versão do arquivo vai mudar.", "The file version will change."),
            Text = message,
            Icon = MessageIcon.Warning,
            RememberKey = "version-change",
            Choices = new[]
            {
                new MessageChoice("overwrite", Loc.Pick("Salvar", "Save"), true, false),
                new MessageChoice("save-as", Loc.Pick("Salvar como", "Save As"), false, false),
                MessageChoice.Cancel
            }
        });
        // A dismissed dialog falls through to Cancel; with a remembered answer the dialog may
        // return a stored key without asking.
        return answer switch
        {
            "overwrite" => VersionChangeAnswer.Save,
            "save-as" => VersionChangeAnswer.SaveAs,
            _ => VersionChangeAnswer.Cancel
        };
    }

    /// <summary>Refreshes the assistant setup and returns its description.</summary>
    private async Task<string> RefreshAssistantSetupAsync()
    {
        AssistantSetup setup = EnsureAssistantPanel().Setup;
        // No cancellation token is passed, so the refresh runs to completion before the
        // description is built.
        await setup.RefreshAsync(default);
        return DescribeAssistantSetup(setup);
    }

    /// <summary>Loads the spell checker and hands it to the text editor if a text is still being edited.</summary>
    private async Task LoadSpellingAsync()
    {
        SpellChecker checker = await Spelling.LoadAsync();
        // The load may finish after editing ended; the checker is then dropped rather than
        // attached to an idle editor.
        if (GaZ.IsEditing)
        {
            GaZ.Spelling = checker;
            GaZ.RefreshSpelling();
        }
    }
}

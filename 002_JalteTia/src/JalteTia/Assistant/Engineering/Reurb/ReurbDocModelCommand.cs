/*
 * Lets the user export, import or remove the regularization document template for the current
 * file. A form collects the mode and path when forms are available; otherwise a keyword prompt
 * picks the mode, followed by a path prompt that is skipped in removal mode. Both routes end with
 * the same mode string and path. A single try block then runs the matching file operation and
 * reports the outcome, and any warnings, to the console.
 */
namespace JalteTia.Assistant.Engineering.Reurb;

using System.IO;
using Localization;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

/// <summary>Exports the regularization document template for the current
/// drawing, imports one at project or company level, or removes the imported
/// ones.</summary>
public sealed class ReurbDocModelCommand : EditorCommand {
    public override string Name => StringTable.GetString847();
    public override string LocalName => StringTable.GetString849();
    public override string Description => StringTable.GetString10394();

    public override async Task RunAsync(EditorSession s) {
        var doc = s.Document;
        // The level currently in use is only displayed, as an info field, and does not steer the
        // chosen operation.
        var level = ReurbDocModel.InUse(doc.FilePath);
        // The default mode is the value handled by the first branch below, which writes the
        // template to a file.
        var mode = StringTable.GetString1790();
        // The default target sits in the same folder as the default field sheet, under a fixed
        // file name.
        var path = Path.Combine(Path.GetDirectoryName(ReurbFieldSheet.DefaultPath(doc, StringTable.GetString1793()))!, StringTable.GetString10397());
        if (ReurbForms.Available(s)) {
            var form = await s.Ui.ShowFormAsync(new FormRequest {
                Name = StringTable.GetString16834(),
                Title = StringTable.GetString16835(),
                HelpCommand = StringTable.GetString849(),
                AcceptLabel = StringTable.GetString15916(),
                Intro = StringTable.GetString16836(),
                Width = 600,
                LabelWidth = 110,
                RowSpacing = 4,
                Fields = [
                    new() { Key = StringTable.GetString3192(), Label = StringTable.GetString15918(), Kind = FormFieldKind.Info, Value = DocModels.LevelLabel(level) },
                    new() {
                        Key = StringTable.GetString1282(), Label = StringTable.GetString15919(), Kind = FormFieldKind.Choice, Value = mode,
                        Options = [
                            new(StringTable.GetString1790(), StringTable.GetString16837()),
                            new(StringTable.GetString1249(), StringTable.GetString16838()),
                            new(StringTable.GetString1239(), StringTable.GetString15922()),
                            new(StringTable.GetString1788(), StringTable.GetString16839())
                        ]
                    },
                    new() { Key = StringTable.GetString1632(), Label = StringTable.GetString15924(), Value = path, EnabledBy = StringTable.GetString15925() },
                    new() { Key = StringTable.GetString16840(), Label = StringTable.GetString16841(), Kind = FormFieldKind.Info, Value = string.Join(StringTable.GetString170(), ReurbDocModel.Markers.Select(m => StringTable.GetString4556() + m + StringTable.GetString4558())) }
                ],
                Validate = f => f.Text(StringTable.GetString1282()) != StringTable.GetString1788() && !f.Text(StringTable.GetString1632()).EndsWith(StringTable.GetString1793(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetString15913() : null
            });
            // A null form means the user cancelled, so nothing is written or removed.
            if (form is null) {
                return;
            }
            mode = form.Text(StringTable.GetString1282());
            // Surrounding quotes are stripped so that a pasted quoted path works.
            path = form.Text(StringTable.GetString1632()).Trim('"');
        } else {
            var pick = await s.GetKeywordAsync(new KeywordPrompt {
                Message = StringTable.GetString16842(),
                Keywords = KeywordList.Parse(StringTable.GetString16843(), StringTable.GetString16844()),
                Default = StringTable.GetString16845()
            });
            if (pick.IsCancel) {
                return;
            }
            // Each keyword is mapped to the same mode strings the form uses. Anything unmatched,
            // including the default keyword, falls through to the first mode.
            mode = pick.IsKeyword(StringTable.GetString16846()) ? StringTable.GetString1249() : pick.IsKeyword(StringTable.GetString16847()) ? StringTable.GetString1239() : pick.IsKeyword(StringTable.GetString16848()) ? StringTable.GetString1788() : StringTable.GetString1790();
            // The removal mode needs no path, so the prompt is skipped for it.
            if (mode != StringTable.GetString1788()) {
                var ask = await s.GetStringAsync(StringTable.GetString16849() + path + StringTable.GetString15741(), allowSpaces: true);
                if (ask.IsCancel) {
                    return;
                }
                var typed = ask.Text.Trim().Trim('"');
                // An empty answer keeps the default path shown in the prompt.
                path = typed is { Length: > 0 } ? typed : path;
            }
        }
        // I/O failures are reported to the user instead of thrown out.
        try {
            if (mode == StringTable.GetString1790()) {
                // GetFullPath ensures that a bare file name still yields a parent directory to
                // create before the write.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.WriteAllBytes(path, ReurbDocModel.Bytes(doc.FilePath));
                s.Ui.WriteLine(StringTable.GetString15930() + path + StringTable.GetString16850());
            } else if (mode == StringTable.GetString1249() || mode == StringTable.GetString1239()) {
                // The first import mode targets the project level, and the other targets the
                // company level.
                var imported = ReurbDocModel.Import(mode == StringTable.GetString1249() ? DocModelLevel.Project : DocModelLevel.Company, doc.FilePath, path);
                s.Ui.WriteLine(imported.Ok
                    ? StringTable.GetString16851() + (mode == StringTable.GetString1249() ? StringTable.GetString16853() : StringTable.GetString16852()) + StringTable.GetString1126()
                    : StringTable.GetString15926());
                // Warnings are printed whether or not the import succeeded.
                foreach (var warning in imported.Warnings) {
                    s.Ui.WriteLine(StringTable.GetString9388() + warning);
                }
            } else {
                // The non-short-circuit "|" makes both levels be removed even when the project
                // removal already succeeded. The message reports success if either level had
                // something to remove.
                var removed = ReurbDocModel.Remove(DocModelLevel.Project, doc.FilePath) | ReurbDocModel.Remove(DocModelLevel.Company, doc.FilePath);
                s.Ui.WriteLine(removed ? StringTable.GetString15929() : StringTable.GetString15928());
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) {
            s.Ui.WriteLine(StringTable.GetString15931() + ex.Message);
        }
    }
}

/*
 * Geo and cadastral actions for the main window, each run as an async step that prompts the user,
 * edits the document or the file system, and reports through WriteLine. Most take the document and
 * editor session from the caller, while layout moves and backup recovery read the window's
 * _document and _quietScope fields. Document changes go through a session transaction that is
 * committed only after the editing call returns. Confirmations and dialogs always come before any
 * change, so declining or cancelling leaves everything untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.IO.Project;

namespace JalteTia.App
{
    public partial class MainWindow : Window, ICadHost
    {
        /// <summary>
        /// Merges the named confrontante into another one that the user picks from the rest of the
        /// perimeter's confrontantes. The merge itself is handed to GeoAction as a GeoPanelAction.
        /// </summary>
        private async Task MergeConfrontanteAsync(string name, Document doc, EditorSession session)
        {
            var match = new ConfrontanteMatch();
            match.MergedName = name;
            GeoState state = GeoPerimeter.Read(doc, null);
            // A null perimeter state gives an empty list, so a missing perimeter takes the same
            // early exit as having nothing to merge with.
            List<string> candidates = state?.Confrontantes.Where(match.IsOther).ToList() ?? new List<string>();
            if (candidates.Count == 0)
            {
                WriteLine(cpk.iqh.chm() + match.MergedName + cpk.iqh.atY());
                return;
            }

            match.Reply = await session.GetStringAsync(
                $"{cpk.iqh.chN()}{match.MergedName}{cpk.iqh.chn()}{string.Join(cpk.iqh.Bj(), candidates)}{cpk.iqh.chO()}",
                true);
            // A cancelled prompt or an empty reply ends the action silently, with no message.
            if (match.Reply.IsCancel || match.Reply.Text.Length == 0)
                return;

            // Tries the match.IsExact predicate first and falls back to match.ContainsReply only when no candidate
            // satisfies it.
            string chosen = candidates.FirstOrDefault(match.IsExact) ?? candidates.FirstOrDefault(match.ContainsReply);
            // The reply matched no candidate under either predicate, so the typed text is echoed
            // back in the message.
            if (chosen == null)
            {
                WriteLine(cpk.iqh.BG() + match.Reply.Text + cpk.iqh.cGq());
                return;
            }

            await GeoAction(new GeoPanelAction(GeoPanelActionKind.MergeConfrontante, match.MergedName, null, chosen, null));
        }

        private async Task MoveOrCopyLayoutsAsync(IReadOnlyList<Layout> layouts)
        {
            // The current layout order is passed to the dialog so the user can pick which layout
            // to insert before; a null choice means the dialog closed without a selection.
            List<string> names = _document?.OrderedLayouts.Select(layout => layout.Name).ToList() ?? new List<string>();
            MoveCopyChoice choice = await new MoveCopyLayoutWindow(names).ShowDialog<MoveCopyChoice>(this);
            if (choice == null)
                return;

            // The document is read again after the dialog closes, since _document may have changed while
            // it was open.
            Document doc = _document;
            if (doc == null)
                return;

            string before = choice.Before;
            // With no Before name, null is passed as the anchor layout.
            MoveOrCopyLayouts(layouts, before != null ? doc.FindLayout(before) : null, choice.Copy);
        }

        private async Task RenameVerticesByCredentialAsync(Document doc, string credential, EditorSession session)
        {
            // The pending renames are computed only for the confirmation prompt; nothing changes
            // if the list is empty or the user declines.
            List<VertexRename> pending = CadastroTechnicians.CredentialRenames(doc, credential, null);
            if (pending.Count == 0 || !await ConfirmVertexRenameAsync(pending, credential))
                return;

            var notes = new List<string>();
            List<VertexRename> renamed;
            using (var tx = session.StartTransaction(cpk.iqh.Jp()))
            {
                // All renames share one transaction, and any notes the renamer collects are
                // appended to the summary line.
                renamed = CadastroTechnicians.RenameVertices(session, tx, credential, notes);
                tx.Commit();
            }

            // The count comes from the renames actually applied, which may differ from the pending
            // list shown for confirmation.
            WriteLine($"{renamed.Count}{cpk.iqh.chr()}{credential.Trim().ToUpperInvariant()}{cpk.iqh.BBR()}"
                + (notes.Count > 0 ? cpk.iqh.BM() + string.Join(cpk.iqh.BM(), notes) : string.Empty));
        }

        /// <summary>
        /// Returns true only when the user accepts the first choice and the sheet is rebuilt
        /// without a caught exception. The rebuilt options keep the current sheet options, take the
        /// new format, and keep the orientation and scale from the existing sheet choice.
        /// </summary>
        private async Task<bool> ConfirmSheetFormatChangeAsync(Document doc, string format, EditorSession session)
        {
            (string, bool, int)? chosen = GeoSheet.Chosen(doc);
            if (!chosen.HasValue)
                return false;

            var (chosenFormat, chosenLandscape, chosenScale) = chosen.Value;
            GeoSheetOptions options = GeoSheet.Current(doc);
            if (options == null)
                return false;

            var request = new MessageRequest
            {
                Title = cpk.iqh.bqo(),
                Heading = $"{cpk.iqh.chS()}{chosenFormat}{cpk.iqh.chs()}{format}{cpk.iqh.FX()}",
                Text = $"{cpk.iqh.chT()}{chosenFormat}{cpk.iqh.cht()}{chosenFormat}{cpk.iqh.chU()}{format}{cpk.iqh.chu()}",
                Icon = MessageIcon.Warning,
                Choices =
                [
                    new MessageChoice(cpk.iqh.chV(), cpk.iqh.chv() + format, true, false),
                    new MessageChoice(cpk.iqh.cdJ(), cpk.iqh.chW() + chosenFormat, false, false)
                ]
            };

            string answer = await ShowMessageAsync(request);
            // Any answer other than the first choice's label counts as declining.
            if (answer != cpk.iqh.chV())
                return false;

            try
            {
                GeoPerimeter.EnsureReactor();
                GeoSheetPlan plan = GeoSheet.Replan(session, options with
                {
                    Format = format,
                    Landscape = chosenLandscape,
                    Scale = chosenScale
                });
                using (var tx = session.StartTransaction(cpk.iqh.Jy()))
                {
                    GeoSheet.Build(session, tx, plan);
                    tx.Commit();
                    WriteLine(cpk.iqh.cgl() + plan.Summary + cpk.iqh.eR());
                    return true;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException)
            {
                WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the path of the restored copy, or null when there is no backup, recovery is
        /// blocked, or the user declines.
        /// </summary>
        private async Task<string> RecoverFromBackupAsync(string path, string message)
        {
            string backup = DalrodorPackage.BackupPath(path);
            if (!File.Exists(backup))
            {
                await ShowInfo(cpk.iqh.chw(), message);
                return null;
            }

            // Recovery is refused while _quietScope is set; the message names the backup path so the user
            // can copy it manually.
            if (_quietScope != null)
            {
                await ShowInfo(cpk.iqh.chw(), message + cpk.iqh.chX() + backup + cpk.iqh.atY());
                return null;
            }

            if (!await ConfirmOpenBackup(path, message))
                return null;

            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            string baseName = Path.GetFileNameWithoutExtension(path);
            string target = Path.Combine(folder, baseName + cpk.iqh.chx());
            int n = 2;
            // The first target name is tried first; if it exists, the loop tries names numbered 2,
            // 3 and so on, so with two clashes it ends at 3.
            while (File.Exists(target))
            {
                target = Path.Combine(folder, $"{baseName}{cpk.iqh.chY()}{n}{cpk.iqh.lH()}{cpk.iqh.Ml()}");
                n++;
            }

            // The backup is copied to the new file and left in place, so the original file is
            // never overwritten.
            File.Copy(backup, target);
            WriteLine(cpk.iqh.chy() + target + cpk.iqh.chZ());
            return target;
        }
    }
}

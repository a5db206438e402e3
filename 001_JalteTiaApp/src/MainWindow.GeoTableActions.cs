/*
 * Lets the main window gather publish entries from drawing files the user picks, list files in the
 * AI autosave folder with display labels, and run geo analytic table actions chosen by name. A
 * table action first checks that a document and editor session are open and that no block is being
 * edited, then picks a target insert where the action needs one. It then hands off to a dialog or
 * to the GeoAnalyticTable helpers, and writes the returned message or a fallback message to the
 * output.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using JalteTia.App.Commands;
using System;
using System.Collections.Generic;
using System.IO;

using System.Linq;
using System.Threading.Tasks;
using JalteTia.App.Dialogs;
using JalteTia.Editor;

namespace JalteTia.App;

public partial class MainWindow
{
    /// <summary>
    /// Opens a multi-select picker and returns one entry per layout of each picked drawing, in
    /// OrderedLayouts order. Picked files without a local path are dropped by OfType&lt;string&gt;,
    /// and an empty selection gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<JalteTia.App.Services.PublishEntry>>
        BuildPublishEntriesAsync()
    {
        var options = new FilePickerOpenOptions
        {
            Title = LanguageService.T("publish.pickDrawings"),
            AllowMultiple = true,
        };
        options.FileTypeFilter = new[] { OpenDrawingsFilter };

        IReadOnlyList<IStorageFile> files =
            await StorageProvider.OpenFilePickerAsync(options);

        var entries = new List<JalteTia.App.Services.PublishEntry>();
        foreach (string path in files
            .Select(file => file.TryGetLocalPath())
            .OfType<string>())
        {
            // A new empty dictionary is passed for each file, so nothing one load puts in it
            // carries over to the next file.
            JalteTia.Core.Model.Document? document =
                LoadPublishDocument(
                    path,
                    new Dictionary<string, JalteTia.Core.Model.Document>());
            // A file that fails to load gives a null document and adds no entries, with no
            // message.
            if (document != null)
            {
                entries.AddRange(
                    document.OrderedLayouts.Select(
                        layout => new JalteTia.App.Services.PublishEntry(
                            path,
                            layout.Name)));
            }
        }

        return entries;
    }

    /// <summary>
    /// Lazily yields each file in the autosave folder with a label, and yields nothing when the
    /// folder does not exist.
    /// </summary>
    private static IEnumerable<(string FilePath, string Label)>
        EnumerateAiAutosaves()
    {
        if (!Directory.Exists(AiAutosaveFolder))
        {
            yield break;
        }

        foreach (string filePath in Directory.EnumerateFiles(
            AiAutosaveFolder,
            "*.*"))
        {
            string fileName = Path.GetFileName(filePath);
            int separator = fileName.IndexOf(
                ".",
                StringComparison.Ordinal);
            // The base name runs to the first dot. For "plan.2.dwg" it is "plan", so the label is
            // "plan.dwg (AI)". With no dot (-1) or a leading dot (0), the whole file name is kept.
            string baseName = separator <= 0
                ? fileName
                : fileName.Substring(0, separator);
            yield return (
                filePath,
                baseName + Path.GetExtension(filePath) + " (AI)");
        }
    }

    /// <summary>
    /// Unknown action names find no target-free branch, still prompt for a target, and end with the
    /// generic nothing-changed message.
    /// </summary>
    private async Task RunGeoTableActionAsync(string action)
    {
        // Copies the fields into locals so every later await works with the same document and
        // session.
        JalteTia.Core.Model.Document? document = _document;
        EditorSession? session = _editor;
        if (document == null
            || session == null)
        {
            WriteLine(
                LanguageService.T(
                    "table.action.noActive"));
            return;
        }

        // Every action is refused while a block is being edited.
        if (document.EditingBlock != null)
        {
            WriteLine(
                LanguageService.T(
                    "table.action.editingBlock"));
            return;
        }

        if (action == "Sync")
        {
            await EnsureAnalyticTableAsync(document, session);
            return;
        }

        if (action == "Overview")
        {
            await ShowGeoTableOverviewAsync(document);
            return;
        }

        // A null target means no target was picked, and the method returns without writing
        // anything.
        JalteTia.Core.Entities.Insert? target =
            await PickGeoTableTargetAsync(document, session);
        if (target == null)
        {
            return;
        }

        // Each branch returns a message to show, or null when it changed nothing. Only the three
        // dialog actions await, and the others run synchronously.
        string? response = action switch
        {
            "Levels" => await EditGeoLevelsAsync(
                document,
                session,
                target),
            "Edit" => await EditGeoTableAsync(
                document,
                session,
                target),
            "ApplyDialog" => await ApplyGeoTableAsync(
                session,
                target,
                null),
            "Refresh" => JalteTia.Assistant.Engineering
                .GeoAnalyticTable
                .Refresh(
                    session,
                    new[] { target },
                    JobDossierContext()),
            "SepOn" => JalteTia.Assistant.Engineering
                .GeoAnalyticTable
                .SetSeparate(
                    session,
                    new[] { target },
                    separate: true,
                    JobDossierContext()),
            "SepOff" => JalteTia.Assistant.Engineering
                .GeoAnalyticTable
                .SetSeparate(
                    session,
                    new[] { target },
                    separate: false,
                    JobDossierContext()),
            "Apply" => JalteTia.Assistant.Engineering
                .GeoAnalyticTable
                .ApplyToPlan(
                    session,
                    target,
                    null,
                    JobDossierContext()),
            "Revert" => JalteTia.Assistant.Engineering
                .GeoAnalyticTable
                .Revert(
                    session,
                    new[] { target },
                    JobDossierContext()),
            _ => null,
        };
        if (response != null)
        {
            WriteLine(response);
            return;
        }

        // A null result from a dialog action prints nothing. Other actions get a specific
        // "nothing" message, and SepOff falls through to the generic one.
        bool isDialogAction = action is "Levels" or "Edit" or "ApplyDialog";
        if (!isDialogAction)
        {
            WriteLine(action switch
            {
                "Refresh" => LanguageService.T(
                    "table.action.refreshNothing"),
                "SepOn" => LanguageService.T(
                    "table.action.separateNothing"),
                "Apply" => LanguageService.T(
                    "table.action.applyNothing"),
                "Revert" => LanguageService.T(
                    "table.action.revertNothing"),
                _ => LanguageService.T(
                    "table.action.nothingChanged"),
            });
        }
    }
}

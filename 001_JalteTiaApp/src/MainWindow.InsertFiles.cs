/*
 * Adds two insert commands to the main window: reading a text file into the active text editor,
 * and placing an orthophoto image into the current document. The ortho path gets a file from an
 * argument, an override or a picker, then analyzes it against the document. It may ask whether to
 * assign the image's coordinate system, reprojects in the background when the plan is not direct,
 * then inserts the image and zooms to it. RunBusyAsync runs work inline or on the thread pool and
 * records its elapsed time whether it succeeds or throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Geometry;
using JalteTia.Geo.Raster;
using Ortho = JalteTia.Assistant.Engineering.Imagery.OrthoInsert;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    private async Task InsertTextFileAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.Text.OpenTextFileTitle(),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Strings.Text.TextFilesFilterName()) { Patterns = [Strings.Text.TextFilesPattern()] }]
        });
        if (files == null || files.Count != 1)
            return;
        var path = files[0].TryGetLocalPath();
        // Checked after the picker returns, so no insert happens if editing ended while the dialog
        // was open.
        if (path == null || !GaZ.IsEditing)
            return;
        try
        {
            var text = await File.ReadAllTextAsync(path);
            // A multiline editor gets the multiline ending; a single-line editor gets every line
            // break replaced by the join text, so a two-line file arrives as one line.
            GaZ.Insert(GaZ.IsMultiline
                ? text.ReplaceLineEndings(Strings.Text.MultilineLineEnding())
                : text.ReplaceLineEndings(Strings.Text.SingleLineJoin()));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Only I/O and access errors are reported to the command line; any other exception
            // propagates to the caller.
            WriteLine(string.Concat(Strings.Text.ReadFileFailedPrefix(), path, Strings.Text.MessageSeparator(), ex.Message));
        }
    }

    private async Task<T> RunBusyAsync<T>(BusyWindow busy, Func<IProgress<WorkProgress>, CancellationToken, T> work)
    {
        var token = busy.Token;
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Inline mode runs the work synchronously on the caller's thread, so the busy window
            // is never shown.
            if (BusyInline)
                return work(new InlineProgress(busy), token);
            // Progress<T> posts Report calls to the context it was created on, so the busy window
            // is updated from the UI thread.
            var progress = new Progress<WorkProgress>(busy.Report);
            var task = Task.Run(() => work(progress, token), token);
            // The busy window appears only if the work is still running after BusyDelay, so short
            // jobs never flash a dialog.
            if (await Task.WhenAny(task, Task.Delay(BusyDelay)) != task)
                ShowBusy(busy);
            // Awaiting the task rethrows the work's exception or its cancellation.
            return await task;
        }
        finally
        {
            // Runs on success and failure alike; the last field is true only when Tag holds the
            // boolean true.
            BusyLog.Add(new BusyRecord(busy.Heading, stopwatch.Elapsed, busy.Tag is true));
        }
    }

    private async Task InsertOrthoAsync(string path, Func<string, Task<string>> ask)
    {
        var document = _document;
        if (document == null)
        {
            WriteLine(Strings.Text.NoActiveDocument());
            return;
        }
        if (path == null)
        {
            var pickOverride = PickOrthoFileOverride;
            path = pickOverride != null
                ? await pickOverride()
                : await PickFileAsync(Strings.Text.OrthoPickerTitle(), Strings.Text.OrthoFilterName(),
                    [Strings.Text.OrthoPattern1(), Strings.Text.OrthoPattern2(), Strings.Text.OrthoPattern3(), Strings.Text.OrthoPattern4(),
                     Strings.Text.OrthoPattern5(), Strings.Text.OrthoPattern6(), Strings.Text.OrthoPattern7()]);
            if (path == null)
                return;
        }
        // Covers both a passed-in path and a picked one.
        if (!File.Exists(path))
        {
            WriteLine(string.Concat(Strings.Text.FileNotFoundPrefix(), path));
            return;
        }

        Assistant.Engineering.Imagery.OrthoAnalysis analysis;
        try
        {
            analysis = Ortho.Analyze(path, document);
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is NotSupportedException || ex is UnauthorizedAccessException)
        {
            WriteLine(ex.Message);
            return;
        }

        if (analysis.OfferSystem)
        {
            var system = analysis.Info.System;
            // Without an ask callback the default answer is used; a null answer cancels the whole
            // insert.
            var answer = ask == null
                ? Strings.Text.DefaultAssignAnswer()
                : await ask($"{Strings.Text.AssignSystemQuestionStart()}{system}{Strings.Text.AssignSystemQuestionEnd()}");
            if (answer == null)
                return;
            var trimmed = answer.Trim();
            // An empty answer, or one starting with S, s, Y or y, counts as yes; any other answer
            // keeps the existing analysis.
            if (trimmed.Length == 0 || trimmed.StartsWith('S') || trimmed.StartsWith('s') || trimmed.StartsWith('Y') || trimmed.StartsWith('y'))
            {
                Ortho.AssignImageSystem(document, analysis, Strings.Text.OrthoInsertTag());
                WriteLine($"{Strings.Text.SystemAssignedStart()}{system}{Strings.Text.SystemAssignedEnd()}");
                // The analysis is repeated because assigning the system changes the document state
                // that the plan was based on.
                analysis = Ortho.Analyze(path, document);
            }
        }

        ReprojectedOrtho reprojected = null;
        if (!analysis.Plan.Direct)
        {
            var reprojection = new OrthoReprojection();
            reprojection.CopyPath = Ortho.CopyPath(document, analysis);
            WriteLine($"{Strings.Text.ReprojectingStart()}{analysis.Plan.From}{Strings.Text.ReprojectingMiddle()}{analysis.Plan.To}{Strings.Text.ReprojectingEnd()}");
            reprojection.Analysis = analysis;
            reprojected = await RunBusyAsync<ReprojectedOrtho>(Strings.Text.ReprojectingHeading(), reprojection.Run);
            // A null result ends the insert without placing anything.
            if (reprojected == null)
                return;
            // Drops any image loaded earlier from this path, so the new reprojected file is the
            // one shown.
            GaW.Images.Unload(reprojected.Path);
            if (document.FilePath == null)
                WriteLine(Strings.Text.UnsavedDocumentCopyNote());
        }

        var result = Ortho.Insert(document, analysis, reprojected, Strings.Text.OrthoInsertTag());
        foreach (var line in result.Lines)
            WriteLine(line);

        var bounds = BoundingBox3d.FromPoints(result.Image.FullFrame());
        var visible = GaW.Viewport.VisibleWorldBounds;
        // Zooms when the image lies outside the view or is the document's only entity.
        if (!visible.IntersectsXY(bounds) || document.ModelSpace.Entities.Count == 1)
        {
            // The margin is 5% of the larger side, so a 2000 by 1000 image gets 100 units of
            // margin on every side.
            double margin = Math.Max(bounds.Max.X - bounds.Min.X, bounds.Max.Y - bounds.Min.Y) * 0.05;
            GaW.ZoomWindow(bounds.Min.X - margin, bounds.Min.Y - margin, bounds.Max.X + margin, bounds.Max.Y + margin);
        }
        _reportPanel?.Refresh();
    }
}

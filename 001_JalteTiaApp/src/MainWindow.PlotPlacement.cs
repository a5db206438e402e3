/*
 * Handles plotting, page setups, survey point reading and option setters for the main window.
 * PlacePlot turns a page setup into a placement on paper, and it caches measured extents through
 * its ref parameter so that several pages can share one measurement. The page-setup helpers run
 * PageSetupEdits inside a transaction that the caller supplies. PlotBatchJob carries the state of
 * one batch run between the background writer and the UI. ReadSurfacePoints reads survey points
 * either from raw files or from an earlier PointReading. The option setters each build a deferred
 * action that writes one settings field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Geo.Points;
using JalteTia.Rendering;
using JalteTia.Rendering.Plotting;
using JalteTia.Rendering.Settings;

namespace JalteTia.App
{
    public partial class MainWindow : Avalonia.Controls.Window, JalteTia.App.Commands.ICadHost
    {
        /// <summary>
        /// Plots a page-setup request, notifying when done only if asked to.
        /// </summary>
        private Task<bool> PlotFromPageSetup(PlotRequest request, bool notifyWhenDone, Document project, Layout layout)
        {
            // RunPlotAsync receives a completion callback only when the caller asked to be
            // notified, and gets null otherwise.
            Action? finished = notifyWhenDone ? PlotFinished : null;
            return RunPlotAsync(request, finished, project, layout);
        }

        /// <summary>
        /// Places a page on its paper. Display and extents areas are measured once and then placed as a window.
        /// </summary>
        private PlotPlacement PlacePlot(PageSetup setup, Document project, Layout layout, Rect2d? clip,
            bool fromFrame, LayoutFrame? frame, ref Rect2d? extents)
        {
            // Every later step works from this effective page rather than from the raw setup
            // argument.
            PageSetup page = PlotBatch.Effective(setup);
            PlotOptions options = PlotBatch.Options(page, null, false, clip, null);
            // The frame path returns here, so a frame plot never goes through the Display/Extents
            // conversion below.
            if (fromFrame)
            {
                // With a frame, the sheet takes that frame's model and paper. Without one, it
                // plots GaW.DisplayList with no layout and no paper.
                PlotSheet sheet = frame is not null
                    ? new PlotSheet(project, layout, page, frame.Model, frame.Paper, options)
                    : new PlotSheet(project, null, page, GaW.DisplayList, null, options);
                return PlotRenderer.Place(sheet);
            }
            if (page.Area is PlotArea.Display or PlotArea.Extents)
            {
                // Extents are measured only when the caller passed none. The result is written
                // back through ref, so a later call with the same variable skips this measurement.
                if (!extents.HasValue)
                {
                    // The using block disposes the batch as soon as its extents have been read.
                    using (PlotBatch batch = new PlotBatch(DisplayListBuilderFor(false)))
                    {
                        extents = PlotRenderer.Extents(batch.Add(project, layout, page, options));
                    }
                }
                // The window bounds are set on a clone, so the object returned by Effective keeps
                // its Display or Extents area.
                page = page.Clone();
                // For example, measured extents of MinX 0, MinY 0, MaxX 420, MaxY 297 become a
                // window plot from (0,0) to (420,297).
                page.Area = PlotArea.Window;
                page.WindowMinX = extents.Value.MinX;
                page.WindowMinY = extents.Value.MinY;
                page.WindowMaxX = extents.Value.MaxX;
                page.WindowMaxY = extents.Value.MaxY;
            }
            // The model and paper are null here, so placement comes from the layout and the page
            // setup alone.
            return PlotRenderer.Place(new PlotSheet(project, layout, page, null, null, options));
        }

        private static string ValidatePageSetupName(Document project, string name) =>
            PageSetupEdits.ValidateName(project, name, null);

        private static PageSetup AddNamedPageSetup(Transaction transaction, Document project, string name, PageSetup source) =>
            PageSetupEdits.AddNamed(transaction, project, name, source);

        /// <summary>
        /// Copies the source's page setups whose names the target does not have yet.
        /// </summary>
        private static void CopyMissingPageSetups(Transaction transaction, Document source, Document target,
            List<PageSetup> copied)
        {
            // A setup is skipped when the target already finds one under the same name. The filter
            // runs lazily, once for each source setup as the loop reaches it.
            foreach (PageSetup page in source.PageSetups.Where(page => target.FindPageSetup(page.Name) is null))
            {
                // Each new setup is appended to copied, so the caller can see what was added;
                // copied is never cleared here.
                copied.Add(PageSetupEdits.AddNamed(transaction, target, page.Name, page));
            }
        }

        private static void ApplyPageSetupEdit(Transaction transaction, Document project, Layout layout, PageSetup page) =>
            PageSetupEdits.Apply(transaction, project, layout, page);

        /// <summary>
        /// State of one batch plot run.
        /// </summary>
        private sealed partial class PlotBatchJob
        {
            /// <summary>
            /// These fields are marked null! and must be assigned before the job runs, or the
            /// methods below dereference null.
            /// </summary>
            public PageSetup Page = null!;
            public string OutputPath = null!;
            public PlotBatch Batch = null!;
            public bool SingleFile;
            public PlotRequest Request = null!;
            public string OutputFormat = null!;
            public PlotProgressWindow? Progress;
            public CancellationToken Cancellation;
            public MainWindow Owner = null!;
            public bool OpenAfter;
            /// <summary>
            /// The callback is created on the first WriteFiles call through ??= and reused
            /// afterwards.
            /// </summary>
            private Action<int>? reportProgress;

            /// <summary>
            /// Hands the batch sheets, the single-file flag, the request DPI, the format, the
            /// progress callback and the cancellation token to PlotFiles.Write. It returns the
            /// paths that were written.
            /// </summary>
            internal IReadOnlyList<string> WriteFiles() =>
                PlotFiles.Write(OutputPath, Batch.Sheets, SingleFile, Request.Dpi, OutputFormat,
                    reportProgress ??= ReportProgress, Cancellation);

            internal void ReportProgress(int percent)
            {
                // Post moves the update onto the UI thread, because WriteFiles can call this from
                // background work. Nothing happens when no progress window is set.
                Dispatcher.UIThread.Post(() => Progress?.Report(percent));
            }

            internal void WriteNotice()
            {
                Owner.WriteLine(UiText.PlotBatchNotice);
            }

            /// <summary>
            /// RunAsync runs under BackgroundWork.GuardAsync, with the batch title passed along.
            /// </summary>
            internal Task RunGuardedAsync() =>
                BackgroundWork.GuardAsync(UiText.PlotBatchTitle, RunAsync);

            /// <summary>
            /// The progress window is finished first. A file is opened only when a path is given,
            /// and null skips opening.
            /// </summary>
            internal void Finish(string? plottedFile)
            {
                Progress?.Finish();
                if (plottedFile != null)
                {
                    Owner.OpenPlottedFile(plottedFile);
                }
            }

            internal void ShowMessage(string message)
            {
                Owner.WriteLine(message);
            }

            internal void RememberFiles(IReadOnlyList<string> files)
            {
                // This replaces the owner's previous list rather than adding to it.
                Owner.LastPlotFiles = files;
            }

            internal void ReportError(Exception error)
            {
                // Only the exception message is shown, after the plot-failed prefix.
                Owner.WriteLine(UiText.PlotFailedPrefix + error.Message);
            }
        }

        /// <summary>
        /// Reads survey points either from the given files or from an earlier reading, with notes for
        /// lines that failed and points without elevation.
        /// </summary>
        private static (List<SurfacePoint> Points, string Compact, List<Vector3d> Vertices, List<string> Notes) ReadSurfacePoints(
            IReadOnlyList<string>? files, GeoLocation location, PointProfile profile, PointImportOptions options,
            PointImportPlan plan, CultureInfo culture)
        {
            List<SurfacePoint> points;
            List<string> notes = new List<string>();
            // Non-null files go through the fast text reader. Otherwise the points come from the
            // reading already held in the plan.
            if (files != null)
            {
                PointFastResult result = PointFastReader.Read(files.Select(ReadPointFileText), profile, location,
                    options.ElevationOffset);
                points = result.Points;
                // The system note is always the first note on the file path.
                notes.Add(result.SystemNote);
                if (result.Errors > 0)
                {
                    // The note lists at most five error lines, followed by a "more" suffix only
                    // when there are over five. For example, Errors = 7 shows five lines plus the
                    // suffix, and Errors = 5 shows all five with no suffix.
                    notes.Add(result.Errors.ToString(UiText.CountFormat, culture) + UiText.UnreadLinesSuffix
                        + string.Join(UiText.ListSeparator, result.FirstErrors.Take(5))
                        + (result.Errors > 5 ? UiText.MoreSuffix : UiText.EmptyText));
                }
                // Counts of points without elevation are reported only when nonzero, and the same
                // applies on both paths.
                if (result.WithoutElevation > 0)
                {
                    notes.Add(result.WithoutElevation.ToString(UiText.CountFormat, culture) + UiText.WithoutElevationSuffix);
                }
            }
            else
            {
                // The out count plays the role that WithoutElevation plays on the file path.
                points = PointSurvey.SurfacePoints(plan.Reading, options, out int withoutElevation);
                if (withoutElevation > 0)
                {
                    notes.Add(withoutElevation.ToString(UiText.CountFormat, culture) + UiText.WithoutElevationSuffix);
                }
            }
            (string compact, List<Vector3d> vertices) = PointGroups.PrepareCompact(points);
            return (points, compact, vertices, notes);
        }

        private static PointReading ReadPointFiles(Document document, PointProfile profile, IReadOnlyList<string> files)
        {
            // One pair per file, in the same order as files, built by ReadPointFileBytes.
            List<(string, byte[])> contents = new List<(string, byte[])>();
            contents.AddRange(files.Select(ReadPointFileBytes));
            return PointSurvey.Read(document, profile, contents);
        }

        private static PointImportResult ImportPointReading(EditorSession session, Transaction transaction,
            PointReading reading, PointImportOptions options) =>
            PointSurvey.Import(session, transaction, reading, options, null);

        /// <summary>
        /// Each setter returns an action that writes its value later, when it is applied to an
        /// OptionsSection.
        /// </summary>
        private static Action<JalteTiaSettings.OptionsSection> SetCursorSize(int value) => options => options.CursorSize = value;
        private static Action<JalteTiaSettings.OptionsSection> SetPickBox(int value) => options => options.PickBox = value;
        private static Action<JalteTiaSettings.OptionsSection> SetPickAdd(int value) => options => options.PickAdd = value;
        private static Action<JalteTiaSettings.OptionsSection> SetPickAuto(int value) => options => options.PickAuto = value;
        private static Action<JalteTiaSettings.OptionsSection> SetPickDrag(int value) => options => options.PickDrag = value;
        private static Action<JalteTiaSettings.OptionsSection> SetLayLockFadeCtl(int value) => options => options.LayLockFadeCtl = value;
        private static Action<JalteTiaSettings.OptionsSection> SetSelectionPreviewLimit(int value) => options => options.SelectionPreviewLimit = value;
        private static Action<JalteTiaSettings.OptionsSection> SetSelectionCycling(int value) => options => options.SelectionCycling = value;
        /// <summary>
        /// Boolean options treat only 1 as true, so 0, 2 or any other value stores false.
        /// </summary>
        private static Action<JalteTiaSettings.OptionsSection> SetListingInTextWindow(int value) => options => options.ListingInTextWindow = value == 1;
        private static Action<JalteTiaSettings.OptionsSection> SetUmbrellaHoverGlow(int value) => options => options.UmbrellaHoverGlow = value == 1;
        private static Action<JalteTiaSettings.OptionsSection> SetUmbrellaAreaPreview(int value) => options => options.UmbrellaAreaPreview = value == 1;
        private static Action<JalteTiaSettings.OptionsSection> SetUnfilteredImages(int value) => options => options.UnfilteredImages = value == 1;
        private static Action<JalteTiaSettings.OptionsSection> SetGripSize(int value) => options => options.GripSize = value;
        private static Action<JalteTiaSettings.OptionsSection> SetUmbrellaGrid(int value) => options => options.UmbrellaGrid = value == 1;
        private static Action<JalteTiaSettings.OptionsSection> SetUmbrellaSnapTip(int value) => options => options.UmbrellaSnapTip = value == 1;
        private static Action<JalteTiaSettings.OptionsSection> SetRolloverTips(int value) => options => options.RolloverTips = value == 1;
        private static Action<JalteTiaSettings.OptionsSection> SetShortcutMenu(int value) => options => options.ShortcutMenu = value;
        private static Action<JalteTiaSettings.OptionsSection> SetShortcutMenuDuration(int value) => options => options.ShortcutMenuDuration = value;
        private static Action<JalteTiaSettings.OptionsSection> SetAutoSnapSize(int value) => options => options.AutoSnapSize = value;
        private static Action<JalteTiaSettings.OptionsSection> SetApBox(int value) => options => options.ApBox = value == 1;
        private static Action<JalteTiaSettings.OptionsSection> SetTrackPath(int value) => options => options.TrackPath = value;
        private static Action<JalteTiaSettings.OptionsSection> SetCreateBackup(int value) => options => options.CreateBackup = value == 1;
        private static Action<JalteTiaSettings.OptionsSection> SetInsUnitsSource(int value) => options => options.InsUnitsSource = value;
        private static Action<JalteTiaSettings.OptionsSection> SetGrips(int value) => options => options.Grips = value == 1;
        private static Action<JalteTiaSettings.OptionsSection> SetInsUnitsTarget(int value) => options => options.InsUnitsTarget = value;
        private static Action<JalteTiaSettings.OptionsSection> SetOsnapCoord(int value) => options => options.OsnapCoord = value;
        private static Action<JalteTiaSettings.OptionsSection> SetViewRes(int value) => options => options.ViewRes = value;
        private static Action<JalteTiaSettings.OptionsSection> SetNavBar(int value) => options => options.NavBar = value == 1;
        private static Action<JalteTiaSettings.OptionsSection> SetLayoutTabs(int value) => options => options.LayoutTabs = value == 1;
        private static Action<JalteTiaSettings.OptionsSection> SetSelectionArea(int value) => options => options.SelectionArea = value == 1;
        private static Action<JalteTiaSettings.OptionsSection> SetSelectionAreaOpacity(int value) => options => options.SelectionAreaOpacity = value;
        /// <summary>
        /// Colors are not stored in their own fields. They go through SetPaletteColor under a fixed
        /// key.
        /// </summary>
        private static Action<JalteTiaSettings.OptionsSection> SetPrimaryColor(int value) => options => SetPaletteColor(options, UiText.PrimaryColorKey, value);
        private static Action<JalteTiaSettings.OptionsSection> SetSecondaryColor(int value) => options => SetPaletteColor(options, UiText.SecondaryColorKey, value);
        /// <summary>
        /// Unlike the primary and secondary colors, grip colors are stored in their own fields.
        /// </summary>
        private static Action<JalteTiaSettings.OptionsSection> SetGripColor(int value) => options => options.GripColor = value;
        private static Action<JalteTiaSettings.OptionsSection> SetGripHover(int value) => options => options.GripHover = value;
    }
}

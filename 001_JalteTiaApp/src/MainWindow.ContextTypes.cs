/*
 * Small nested helper classes for the main window. Each one holds a few captured values, such as
 * the owning window, a control, a path or a setting, and exposes one or two methods that serve as
 * event handlers, LINQ predicates or selectors, or steps of background work. Most of them reach
 * back into the window's private state (_document, _options, _drafting, GaW, _processor) through
 * an Owner field, and those methods dereference it without a check, so Owner must be set before
 * they run. The Sigef import classes split the work in two. A job method reads the file and
 * reports progress, and an Apply method then edits the drawing inside a transaction that is
 * committed only when something changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.App.ViewModels;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Geo.Sigef;
using JalteTia.Rendering.Settings;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    private sealed partial class UserPickClosure
    {
        /// <summary>
        /// Each call performs one pick and completes Result once; TrySetResult and TrySetException
        /// do nothing if Result was already completed elsewhere.
        /// </summary>
        internal async Task RunPickAsync()
        {
            try
            {
                // The pick result goes to Result. A failure is also put into Result and then rethrown,
                // so both the awaiter of Result and the caller of this method see the exception.
                Result.TrySetResult(await Owner.PickInSessionAsync(Request.Kind, Session, Request.Message));
            }
            catch (Exception ex)
            {
                Result.TrySetException(ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Copies the two stored flags onto a RasterImage, one property per method, so a caller can
    /// apply either flag on its own.
    /// </summary>
    private sealed class RasterImageFlags
    {
        public bool ShowImage;

        public bool Transparent;

        internal void ApplyShowImage(RasterImage image)
        {
            image.ShowImage = ShowImage;
        }

        internal void ApplyTransparent(RasterImage image)
        {
            image.Transparent = Transparent;
        }
    }

    private sealed class LayerComboContext
    {
        public MainWindow Owner;

        public ComboBox Combo;

        /// <summary>
        /// Builds a property-row context for the current GaW selection, passing true as the second
        /// argument.
        /// </summary>
        internal PropertyRowContext GetRowContext()
        {
            return Owner.CreatePropertyRowContext(Owner.GaW.Selection, true);
        }

        internal void OnLayerChanged(object sender, SelectionChangedEventArgs e)
        {
            Document document;
            string layerName;
            Layer layer;
            // Does nothing while _refreshingRibbonCombos is set, when there is no document, when nothing string-valued
            // is selected, or when the name has no layer.
            if (!Owner._refreshingRibbonCombos && (document = Owner._document) != null && (layerName = Combo.SelectedItem as string) != null && (layer = document.Layers[layerName]) != null)
            {
                // With entities selected, the combo edits their layer through ApplyPropertyPick.
                // With nothing selected, it changes the document's current layer instead, and
                // skips that when the layer is already current.
                if (Owner.GaW.Selection.Count > 0)
                {
                    Owner.ApplyPropertyPick(cpk.iqh.Ck(), layerName);
                }
                else if (layer != document.CurrentLayer)
                {
                    string text = document.SetCurrentLayer(layer);
                    // A null return from SetCurrentLayer leaves the console and layer controls
                    // untouched; only a non-null message is written and followed by a refresh.
                    if (text != null)
                    {
                        Owner.WriteLine(text);
                        Owner.RefreshLayerControls();
                    }
                }
            }
        }
    }

    private sealed class PropertyComboContext
    {
        public string PropertyName;

        public ComboBox Combo;

        public MainWindow Owner;

        /// <summary>
        /// Ignored while _refreshingRibbonCombos is true, and also when the selection is cleared or
        /// holds something other than a string.
        /// </summary>
        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!Owner._refreshingRibbonCombos)
            {
                string value = Combo.SelectedItem as string;
                if (value != null)
                {
                    Owner.ApplyPropertyPick(PropertyName, value);
                }
            }
        }
    }

    private sealed class PropertyEditContext
    {
        public string Name;

        public MainWindow Owner;

        public PropertyRow Row;

        /// <summary>
        /// The results of PickPropertyColor and ActivatePropertyRow are discarded, so
        /// ShowPropertyRows runs straight away, without waiting for either one.
        /// </summary>
        internal void Commit()
        {
            // One property name goes through a separate overload. Every other name is set by name,
            // and afterwards the values from _ribbonPropertyRows are applied in both cases.
            if (Name == cpk.iqh.Cj())
            {
                _ = Owner.PickPropertyColor(Row);
            }
            else
            {
                _ = Owner.ActivatePropertyRow(Row);
            }
            Owner.ShowPropertyRows(Owner._ribbonPropertyRows.Values);
        }
    }

    private sealed class RowNameMatch
    {
        public PropertyRow Row;

        /// <summary>
        /// Predicate over (name, x, y) tuples that keeps the entry whose first item equals this
        /// row's name, compared with ordinal string equality.
        /// </summary>
        internal bool Matches(ValueTuple<string, string, string> f)
        {
            return f.Item1 == Row.Name;
        }
    }

    private sealed class WorkspaceItemContext
    {
        public string Workspace;

        public MainWindow Owner;

        internal void OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Owner.ApplyWorkspace(Workspace, true);
        }
    }

    private sealed class SelectionCycleContext
    {
        public MainWindow Owner;

        public SelectionCycleEventArgs Args;

        /// <summary>
        /// Passing null to PreviewFromCycle drops any candidate preview left over from hovering
        /// when the cycle menu closes.
        /// </summary>
        internal void OnClosed(object sender, EventArgs e)
        {
            Owner.GaW.PreviewFromCycle(null);
        }
    }

    private sealed class SelectionCycleItem
    {
        public Entity Candidate;

        public SelectionCycleContext Cycle;

        /// <summary>
        /// Hovering a candidate previews it, and clicking it hands it to finishCycle together with
        /// the Shift state captured in the cycle's event arguments.
        /// </summary>
        internal void OnPointerEntered(object sender, PointerEventArgs e)
        {
            Cycle.Owner.GaW.PreviewFromCycle(Candidate);
        }

        internal void OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Cycle.Owner.finishCycle(Candidate, Cycle.Args.Shift);
        }
    }

    private sealed class SelectionCyclingSetting
    {
        public int Value;

        /// <summary>
        /// Zero is stored as 2, and any other value is stored negated; for example Value 3 becomes
        /// -3 and Value -1 becomes 1.
        /// </summary>
        internal void Apply(JalteTiaSettings.OptionsSection options)
        {
            options.SelectionCycling = ((Value == 0) ? 2 : (-Value));
        }
    }

    private sealed class SheetLayoutLookup
    {
        public Document Drawing;

        public MainWindow Owner;

        /// <summary>
        /// Pairs a sheet with the layout named by sheet.Layout. The layout slot holds whatever
        /// FindLayout returns, which SheetThumbnailFactory treats as absent when it is null.
        /// </summary>
        internal ValueTuple<global::AreaTracing.SheetInfo, Layout> Pair(global::AreaTracing.SheetInfo sheet)
        {
            return new ValueTuple<global::AreaTracing.SheetInfo, Layout>(sheet, Drawing.FindLayout(sheet.Layout));
        }
    }

    private sealed class SheetThumbnailFactory
    {
        public global::AreaTracing.SheetPlan Settings;

        public SheetLayoutLookup Lookup;

        /// <summary>
        /// The title comes from SheetTitle with the plan's paper. The image is rendered as a plot
        /// PNG of the layout's page only when the layout was found, and is null otherwise.
        /// </summary>
        internal SheetThumbnail Create(ValueTuple<global::AreaTracing.SheetInfo, Layout> x)
        {
            string layout = x.Item1.Layout;
            string sheetText = MainWindow.SheetTitle(x.Item1, Settings.Paper);
            Layout item = x.Item2;
            return new SheetThumbnail(layout, sheetText, (item != null) ? Lookup.Owner.RenderPlotPng(Lookup.Drawing, item, item.Page, false) : null);
        }
    }

    private sealed class PublishEntryFactory
    {
        public string FilePath;

        /// <summary>
        /// Every sheet of the plan gets an entry pointing at the same FilePath, differing only in
        /// its layout name.
        /// </summary>
        internal PublishEntry Create(global::AreaTracing.SheetInfo sheet)
        {
            return new PublishEntry(FilePath, sheet.Layout, cpk.iqh.Md());
        }
    }

    private sealed class SigefBrowserContext
    {
        public MainWindow Owner;

        public SigefBrowserWindow Browser;

        public Func<SigefPageState> pageStateReader;

        /// <summary>
        /// Callbacks for the browser window: both import paths go through TakeParcelsToDrawing, and
        /// a memorial value goes through ImportSigefMemorialAsync.
        /// </summary>
        internal Task ImportFilesAsync(IReadOnlyList<SigefParcelFile> files, IReadOnlySet<string> keys)
        {
            return Owner.TakeParcelsToDrawing(files, keys);
        }

        internal Task OpenParcelAsync(SigefParcelFile file)
        {
            return Owner.TakeParcelsToDrawing([file], null!);
        }

        internal Task ProcessAsync(string value)
        {
            return Owner.ImportSigefMemorialAsync(value);
        }

        /// <summary>
        /// Brings the main window to the front before submitting the command, then returns an
        /// already completed task because the submission is not awaited.
        /// </summary>
        internal Task SubmitCommandAsync()
        {
            Owner.Activate();
            Owner._processor.Submit(cpk.iqh.Bmw());
            return Task.CompletedTask;
        }

        internal void CloseBrowser(object sender, EventArgs e)
        {
            Browser.Close();
        }

        internal SigefPageState GetPageState()
        {
            // Off the UI thread the read is marshalled with a blocking Invoke. The delegate is
            // created once and cached in pageStateReader, so later calls reuse it.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                return Dispatcher.UIThread.Invoke(pageStateReader ?? (pageStateReader = ReadPageState));
            }
            return Browser.PageState;
        }

        internal SigefPageState ReadPageState()
        {
            return Browser.PageState;
        }

        internal async Task<SigefPageDownload?> DownloadPageAsync()
        {
            // On the UI thread the download is awaited directly. From any other thread it is
            // started on the UI thread through InvokeAsync, and its result is awaited there.
            if (Dispatcher.UIThread.CheckAccess())
            {
                return await Browser.DownloadPageAsync();
            }
            return await Dispatcher.UIThread.InvokeAsync<SigefPageDownload?>(Browser.DownloadPageAsync);
        }
    }

    private sealed class SigefExportJob
    {
        public SigefSnapshot Snapshot;

        public bool Option;

        public string OutputPath;

        /// <summary>
        /// Cancellation is checked once, after the spreadsheet bytes are generated and before
        /// anything is written. A cancel requested during Generate therefore still prevents the
        /// file from being created or overwritten.
        /// </summary>
        internal string Run(IProgress<WorkProgress> progress, CancellationToken cancellationToken)
        {
            progress.Report(new WorkProgress(cpk.iqh.cDC(), 0, 0));
            byte[] bytes = SigefOds.Generate(Snapshot, Option);
            cancellationToken.ThrowIfCancellationRequested();
            File.WriteAllBytes(OutputPath, bytes);
            return OutputPath;
        }
    }

    private sealed class SigefImportJob
    {
        public string FilePath;

        public Document Drawing;

        public EditorSession Session;

        public MainWindow Owner;

        /// <summary>
        /// Only loads the whole file into memory. SigefImportApply takes these bytes together with
        /// a reference to this job and reads Drawing, Session and Owner from it.
        /// </summary>
        internal byte[] ReadFile(IProgress<WorkProgress> progress, CancellationToken cancellationToken)
        {
            progress.Report(new WorkProgress(cpk.iqh.cDc(), 0, 0));
            return File.ReadAllBytes(FilePath);
        }
    }

    private sealed class SigefImportApply
    {
        public byte[] Bytes;

        public SigefImportJob Job;

        internal SigefImportResult Apply()
        {
            using Transaction transaction = Job.Drawing.StartTransaction(cpk.iqh.jY());
            SigefImportResult sigefImportResult = SigefOds.Import(Job.Session, transaction, Bytes);
            // FillFromProfile is evaluated even when the import changed nothing. The sum decides
            // the commit: for example Changed 0 plus 2 filled gives 2 > 0, so the transaction is
            // committed. With a sum of 0, the transaction is disposed without Commit.
            if (sigefImportResult.Changed + GeoPropertyData.FillFromProfile(Job.Session, transaction, Job.Owner._options.GeoProfile) > 0)
            {
                transaction.Commit();
            }
            return sigefImportResult;
        }
    }

    private sealed class SigefMemorialApply
    {
        public Document Drawing;

        public EditorSession Session;

        public SigefMemorialPreview Preview;

        public SigefMemorialMode Mode;

        public string Source;

        internal SigefMemorialImportResult Apply()
        {
            using Transaction transaction = Drawing.StartTransaction(cpk.iqh.jz());
            SigefMemorialImportResult sigefMemorialImportResult = SigefMemorialImporter.Import(Session, transaction, Preview, Mode, Source, registerTechnician: false, save: true, replace: false);
            // Nothing is committed unless at least one gleba was imported. In Project mode the
            // stamps are refreshed inside the same transaction, before Commit, so they are saved
            // together with the imported data.
            if (sigefMemorialImportResult.Glebas > 0)
            {
                if (Mode == SigefMemorialMode.Project)
                {
                    GeoSheet.RefreshStamps(Session, transaction);
                }
                transaction.Commit();
            }
            return sigefMemorialImportResult;
        }
    }

    private sealed class SigefMemorialAnalyzeJob
    {
        public string FilePath;

        /// <summary>
        /// Analysis runs on the full file contents. Progress is reported once, before the read,
        /// with both counts at zero.
        /// </summary>
        internal SigefMemorialPreview Analyze(IProgress<WorkProgress> progress, CancellationToken cancellationToken)
        {
            progress.Report(new WorkProgress(cpk.iqh.cDD(), 0, 0));
            return SigefMemorialImporter.Analyze(File.ReadAllBytes(FilePath));
        }
    }

    private sealed class SigefTableContext
    {
        public MainWindow Owner;

        public SigefTablePanel Panel;

        internal Document GetDocument()
        {
            return Owner._document;
        }

        /// <summary>
        /// Each change of column widths or hidden columns is written to _options and persisted at
        /// once through SaveOptions.
        /// </summary>
        internal void SaveColumnWidths()
        {
            Owner._options.SigefColumns = Panel.ColumnWidths();
            Owner.SaveOptions();
        }

        internal void SaveHiddenColumns()
        {
            Owner._options.SigefHiddenColumns = Panel.HiddenColumns().ToList();
            Owner.SaveOptions();
        }

        /// <summary>
        /// Replaces the whole selection with this one entity and invalidates the view so that the
        /// change is drawn.
        /// </summary>
        internal void SelectEntity(Entity entity)
        {
            Owner.GaW.SetSelection([entity]);
            Owner.GaW.InvalidateVisual();
        }
    }

    private sealed class ErrorReport
    {
        public string Context;

        public Exception Error;

        public MainWindow Owner;

        /// <summary>
        /// Captures a context text and an exception so the failure can be passed to
        /// OnBackgroundFailed later, from wherever Report is invoked.
        /// </summary>
        internal void Report()
        {
            Owner.OnBackgroundFailed(Context, Error);
        }
    }

    private sealed class InvalidCharReplacer
    {
        public char[] InvalidChars;

        /// <summary>
        /// Maps any character found in InvalidChars to an underscore and leaves every other
        /// character as it is; if ':' is in the set, "a:b" becomes "a_b".
        /// </summary>
        internal char Replace(char value)
        {
            if (!InvalidChars.Contains(value))
            {
                return value;
            }
            return '_';
        }
    }

    private sealed class UnexpectedExitReport
    {
        public SessionInfo Session;

        public DateTime Started;

        /// <summary>
        /// Runs synchronously and returns a completed task. It logs a line only when WriteReport
        /// returns a non-null text, and that text is included in the log message.
        /// </summary>
        internal Task WriteAsync()
        {
            string text = UnexpectedExit.WriteReport(Session, Started);
            if (text != null)
            {
                AppLog.Info("This session ended without closing (process " + Session.ProcessId + ") - its account was recovered: " + text);
            }
            return Task.CompletedTask;
        }
    }

    private sealed class RecoveryPathMatch
    {
        public string TargetPath;

        /// <summary>
        /// Path predicates built on SamePath: one keeps the recovery item for TargetPath, one
        /// matches TargetPath, and the negated forms keep every other path.
        /// </summary>
        internal bool Matches(RecoveryItem item)
        {
            return MainWindow.SamePath(item.Path, TargetPath);
        }
    }

    private sealed class PathMatch
    {
        public string TargetPath;

        internal bool Matches(string path)
        {
            return MainWindow.SamePath(path, TargetPath);
        }
    }

    private sealed class PathMismatch
    {
        public string TargetPath;

        internal bool IsOther(string path)
        {
            return !MainWindow.SamePath(path, TargetPath);
        }
    }

    private sealed class StartFileFilter
    {
        public string SearchText;

        public CompareInfo Compare;

        public CompareOptions Options;

        public MainWindow Owner;

        internal bool MatchesSearch(string path)
        {
            // An empty SearchText matches every path. Otherwise only the file name is searched,
            // not the directory, using the captured CompareInfo and options.
            if (SearchText.Length != 0)
            {
                return Compare.IndexOf(Path.GetFileName(path), SearchText, Options) >= 0;
            }
            return true;
        }

        internal IEnumerable<string> Sort(IEnumerable<string> paths)
        {
            IEnumerable<string> result;
            // "Name" sorts by file name, ignoring case, with the culture comparer. "Activity" puts
            // the most recently written files first; GetLastWriteTimeUtc returns its earliest
            // fallback time for a missing file, so such a file goes last. Any other StartSort
            // value keeps the input order.
            switch (Owner.StartSort)
            {
                case "Name":
                    result = paths.OrderBy(path => Path.GetFileName(path), StringComparer.Create(CultureInfo.GetCultureInfo(cpk.iqh.bR()), ignoreCase: true));
                    break;
                case "Activity":
                    result = paths.OrderByDescending(path => File.GetLastWriteTimeUtc(path));
                    break;
                default:
                    result = paths;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Predicate that keeps only the paths the window does not report as pinned.
        /// </summary>
        internal bool IsUnpinned(string path)
        {
            return !Owner.IsPinned(path);
        }
    }

    private sealed class PathExclusion
    {
        public string TargetPath;

        internal bool IsOther(string path)
        {
            return !MainWindow.SamePath(path, TargetPath);
        }

        internal bool IsOtherFile(string path)
        {
            return !MainWindow.SamePath(path, TargetPath);
        }
    }

    private sealed class RecentFileActions
    {
        public MainWindow Owner;

        public string FilePath;

        public bool Pinned;

        internal void Open()
        {
            Owner.OpenFileAsync(FilePath);
        }

        internal void Locate()
        {
            MainWindow.RevealFile(FilePath);
        }

        internal void TogglePin()
        {
            // Pinned holds the state captured when the actions were built, so the toggle sets the
            // opposite of that value, not of the current state.
            Owner.SetPinned(FilePath, !Pinned);
        }

        internal void Remove()
        {
            Owner.RemoveRecentFile(FilePath);
        }
    }

    private sealed class StartFileCard
    {
        public MainWindow Owner;

        public string FilePath;

        public bool Pinned;

        public bool UseBrandIcon;

        public Border Card;

        internal void OnPinClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Marked handled so the pin click is not processed further by the controls it bubbles
            // through.
            e.Handled = true;
            Owner.SetPinned(FilePath, !Pinned);
        }

        internal Control CreateIcon()
        {
            // Without the brand icon, a 40x40 generic Icon is used; with it, a 48x48 BrandIcon.
            // Both are centred in the card.
            if (!UseBrandIcon)
            {
                return new Icon
                {
                    Kind = cpk.iqh.aXu(),
                    Width = 40.0,
                    Height = 40.0,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
            }
            return new BrandIcon
            {
                Kind = "umbrella",
                Width = 48.0,
                Height = 48.0,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
        }

        internal void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only a left-button press opens the file. Other buttons leave the event unhandled,
            // and the returned task is discarded.
            if (e.GetCurrentPoint(Card).Properties.IsLeftButtonPressed)
            {
                e.Handled = true;
                _ = Owner.OpenFileAsync(FilePath);
            }
        }
    }

    private sealed class ItemKeyMatch
    {
        public string Key;

        /// <summary>
        /// Predicates over (key, value) tuples that match on the first item alone, using ordinal
        /// equality.
        /// </summary>
        internal bool Matches(ValueTuple<string, string> i)
        {
            return i.Item1 == Key;
        }
    }

    private sealed class StatusItemMatch
    {
        public string Key;

        internal bool Matches(ValueTuple<string, string> i)
        {
            return i.Item1 == Key;
        }
    }

    private sealed class StatusBarToggle
    {
        public string Item;

        public MainWindow Owner;

        internal void OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Passes whether the item is currently hidden as the new visibility, so one click
            // shows a hidden item or hides a visible one. The check mark is then read back from
            // the updated hidden set.
            Owner.SetStatusBarItemVisible(Item, Owner._statusBarHidden.Contains(Item));
            ((MenuItem)sender).IsChecked = !Owner._statusBarHidden.Contains(Item);
        }
    }

    private sealed class ProjectScaleJob
    {
        public Document Drawing;

        public EditorSession Session;

        public int Scale;

        internal ProjectScaleChange Apply()
        {
            return MainWindow.ApplyProjectScale(Drawing, Session, Scale);
        }
    }

    private sealed class CustomScalesContext
    {
        public CustomScalesWindow Dialog;

        public MainWindow Owner;

        public int Scale;

        /// <summary>
        /// SaveScales copies the dialog's scale list into the options section. ApplyScaleAsync
        /// changes the project to the single Scale captured in this context.
        /// </summary>
        internal void SaveScales(JalteTiaSettings.OptionsSection options)
        {
            options.CustomScales = Dialog.Scales.ToList();
        }

        internal Task ApplyScaleAsync()
        {
            return Owner.ChangeProjectScale(Scale);
        }
    }

    private sealed class ScaleMenuItem
    {
        public int Scale;

        public MainWindow Owner;

        public Func<Task> applyScale;

        internal void OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The delegate handed to RunInternal is created on the first click and cached in
            // applyScale, so later clicks reuse it.
            Owner._processor.RunInternal(cpk.iqh.BQl(), applyScale ?? (applyScale = ApplyAsync));
        }

        internal Task ApplyAsync()
        {
            return Owner.ChangeProjectScale(Scale);
        }
    }

    private sealed class PolarMenu
    {
        public MainWindow Owner;

        public ContextMenu Menu;

        internal void OnSettingsClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Owner.ShowDraftingSettingsAsync(DraftingSettingsTab.Options);
        }

        internal void OnOpening(object sender, CancelEventArgs e)
        {
            // Each tagged item is checked when its angle is within 1E-09 of the current polar
            // angle; items whose Tag is not a double keep their check state.
            foreach (MenuItem item in Menu.Items.OfType<MenuItem>())
            {
                if (item.Tag is double angle)
                {
                    item.IsChecked = Math.Abs(angle - Owner._drafting.PolarAngle) < 1E-09;
                }
            }
        }
    }

    private sealed class PolarAngleItem
    {
        public double Angle;

        public PolarMenu Menu;

        public Action applyAngle;

        /// <summary>
        /// Formats the angle multiplied by count with invariant culture; for example Angle 15 and
        /// count 3 give 45.
        /// </summary>
        internal string Format(int count)
        {
            return (Angle * count).ToString(cpk.iqh.BQT(), CultureInfo.InvariantCulture);
        }

        internal void OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Menu.Owner.ChangeDraftingSettings(applyAngle ?? (applyAngle = Apply));
        }

        /// <summary>
        /// Choosing an angle also turns polar tracking on and orthogonal mode off, and the change
        /// is made through ChangeDraftingSettings.
        /// </summary>
        internal void Apply()
        {
            Menu.Owner._drafting.PolarAngle = Angle;
            Menu.Owner._drafting.PolarOn = true;
            Menu.Owner._drafting.OrthoMode = false;
        }
    }

    private sealed class IsoPlaneMenu
    {
        public MainWindow Owner;

        public ContextMenu Menu;

        internal void OnOpening(object sender, CancelEventArgs e)
        {
            foreach (MenuItem item in Menu.Items.OfType<MenuItem>())
            {
                // An item is checked only when isometric snap is on and its int Tag equals the
                // current IsoPlane. Every other item, including one without an int tag, is
                // unchecked.
                item.IsChecked = Owner._drafting.IsometricSnap && item.Tag is int plane && plane == Owner._drafting.IsoPlane;
            }
        }
    }
}

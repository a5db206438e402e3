/*
 * Wires the main window's ribbon, command line, status bar, canvas and panel events to editor
 * actions, mostly as one-line forwarders to methods on the rest of the partial class. Several
 * handlers only refresh the UI, gating the refresh on whether `_processor` has a command active or
 * the in-place editor `GaZ` is editing. Ribbon, status-bar and display settings are written into
 * `_options` and saved or persisted straight away. Crash and background-failure handling is routed
 * onto the UI thread and torn down by `DetachCrashGuard`. Text inputs for workspace and annotation
 * scale return null on success or an error message otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.Globalization;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Docking;
using JalteTia.App.Services;
using JalteTia.App.ViewModels;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.App
{
    /// <summary>Main editor window: ribbon + command line + canvas.</summary>
    public partial class MainWindow : Window, ICadHost
    {
        /// <summary>
        /// The publish list is turned into preview pages by `PreviewPages` and shown through the
        /// same plot-preview path used for plotting.
        /// </summary>
        private Task PublishAsync(PublishList list) => ShowPlotPreviewAsync(PreviewPages(list), cpk.iqh.Bmd(), null!, null);

        /// <summary>
        /// Resolves to the user's choice in the plot-preview confirmation built from the same pages
        /// as `PublishAsync`.
        /// </summary>
        private Task<bool> ConfirmPublishAsync(PublishList list) => ConfirmPlotPreviewAsync(PreviewPages(list), cpk.iqh.Bmd(), cpk.iqh.Bmd());

        /// <summary>
        /// These two overloads differ only in the index passed on; without one it is null.
        /// </summary>
        private Task<bool> RunAsync(ulong? handle, bool flag) => EditConfrontantsAsync(handle, flag, null, null!);

        private Task<bool> RunAsync(ulong? handle, bool flag, int index) => EditConfrontantsAsync(handle, flag, index, null!);

        private Task<bool> RunAllAsync() => EditReurbContourAsync((IEnumerable<int>)null!);

        private (string, IReadOnlyList<(string, string)>)? DescribeRollover(JalteTia.Core.Entities.Entity entity, Vector3d? point) {
            // Without an open document there is nothing to describe, so no rollover tooltip is
            // produced.
            if (_document is not { } doc) return null;
            return TerrainRollover.Describe(doc, entity, point);
        }

        private void OnEditorIdle(object sender, EventArgs e) {
            // Idle refreshes are skipped while the in-place editor is active, so the status bar
            // and lot tracking stay as they were during editing.
            if (GaZ.IsEditing) return;
            RefreshStatusBarToggles();
            FollowSelectedLot(null);
        }

        private void OnCommandFinished(object sender, EventArgs e) {
            RefreshStatusBarToggles();
            // The panel refresh is scheduled only once no command remains active, so a command
            // that chains into another does not trigger it mid-run.
            if (!_processor.IsCommandActive) ScheduleReurbRefresh();
        }

        // CurrentDocument: one copy, in MainWindow.EditVariables.cs.

        private void SubmitCommandText(string text) {
            // Text starting with this prefix is passed to TryRunSurfaceCommand first. Only when it returns false is
            // it submitted as a normal command.
            if (text.StartsWith(cpk.iqh.BiO(), StringComparison.Ordinal) && TryRunSurfaceCommand(text)) return;
            SubmitCommandAndFocus(text);
        }

        /// <summary>
        /// The flag is cleared before refreshing; the panel may not exist yet, in which case only
        /// the flag changes.
        /// </summary>
        private void RefreshReurbPanel() { fyE = false; ReurbPanel?.Refresh(); }

        private bool UseGeoConfrontanteColors() => _options.GeoConfrontanteColors;

        /// <summary>
        /// A missing key yields null, the default for string, so callers must treat null as "no
        /// stored variant".
        /// </summary>
        private string GetRibbonVariant(string key) => _options.RibbonVariants.GetValueOrDefault(key);

        private void SetRibbonVariant(string key, string variant) {
            // The choice is saved to disk on every change rather than on close.
            _options.RibbonVariants[key] = variant;
            SaveOptions();
        }

        private void OnRibbonStateChanged(object sender, EventArgs e) {
            string state = GAd.State.ToString();
            // Only the first character of the enum name is lower-cased before saving; for example,
            // a state printing as "Collapsed" is stored as "collapsed".
            _options.RibbonState = char.ToLowerInvariant(state[0]) + state.Substring(1);
            SaveOptions();
        }

        private void OnActiveCommandChanged(object sender, EventArgs e) {
            string command = _processor.ActiveCommand;
            // The contextual tab is shown only while the active command equals one of three names,
            // and hidden for any other command or none.
            GAd.SetContextual(cpk.iqh.Fe(), command == cpk.iqh.IH() || command == cpk.iqh.Byp() || command == cpk.iqh.IJ(), true);
            RefreshContextualTabs();
        }

        private void OnRibbonContextChanged(object sender, EventArgs e) => RefreshContextualTabs();

        private JalteTia.App.ViewModels.PropertyRowContext BuildPropertyContext() => CreatePropertyRowContext(GaW.Selection, false);

        private void OnPropertiesClick(object sender, RoutedEventArgs e) => RunCommand(cpk.iqh.axs());

        private string WorkspaceKey() => WorkspaceName(Workspace);

        private string SetWorkspaceFromInput(string input) {
            // Trimming and upper-casing make the matches below insensitive to case and surrounding
            // spaces; each branch accepts a prefix or either of two exact words.
            string key = input.Trim().ToUpperInvariant();
            if (key.StartsWith(cpk.iqh.ByQ(), StringComparison.Ordinal) || key == cpk.iqh.Byq() || key == cpk.iqh.ByR()) {
                ApplyWorkspace(cpk.iqh.aUz(), true);
                return null;
            }
            if (key.StartsWith(cpk.iqh.Byr(), StringComparison.Ordinal) || key == cpk.iqh.ByS() || key == cpk.iqh.Bys()) {
                ApplyWorkspace(cpk.iqh.qE(), true);
                return null;
            }
            // Null means the workspace was applied; this returned text is the message for input
            // matching neither group.
            return cpk.iqh.ByT();
        }

        private void OnSelectionCycle(object sender, SelectionCycleEventArgs e) => CanvasCycleRequested(sender, e);

        // OnLayoutChanged: one copy, in MainWindow.EditVariables.cs.

        private void OnReportRequested(object sender, EventArgs e) => WriteLine(cpk.iqh.Byt());

        private void OnBackgroundFailed(string context, Exception error) {
            // Background failures can arrive on worker threads; `Post` queues the handler on the
            // UI thread, so off-thread it runs later rather than before this method returns.
            if (Dispatcher.UIThread.CheckAccess()) { BackgroundWorkFailed(context, error); }
            else {
                Dispatcher.UIThread.Post(() => BackgroundWorkFailed(context, error));
            }
        }

        private void DetachCrashGuard(object sender, EventArgs e) {
            // Unsubscribes the stored handler and clears every `CrashGuard` hook, so nothing calls
            // back into this window after it is gone.
            BackgroundWork.Failed -= _backgroundFailedHandler;
            CrashGuard.Context = null;
            CrashGuard.SaveRecovery = null;
            CrashGuard.ShowDialog = null;
            CrashGuard.UninstallDispatcherHandler();
        }

        private void OnCrashDialogClosed(object sender, EventArgs e) => CrashDialogOpen = null;

        private void OnRecoveryDialogClosed(object sender, EventArgs e) => RecoveryDialog = null;

        private static void AddRecoveryItem(List<RecoveryItem> items, string path, string label, bool flag) {
            // Files that no longer exist are skipped, and paths already listed are not added
            // twice, comparing paths without regard to case.
            if (File.Exists(path) && !items.Any(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase))) {
                items.Add(new RecoveryItem(path, label, File.GetLastWriteTime(path), flag));
            }
        }

        private bool IsUnpinned(string name) => !IsPinned(name);

        private void ShowAllStatusBarItems() {
            foreach ((string name, _) in StatusBarItems) {
                SetStatusBarItemVisible(name, true);
            }
        }

        /// <summary>
        /// The getter and setter pairs below expose the status-bar steps; each setter except
        /// precision clamps and persists before returning.
        /// </summary>
        private int GetPrecisionStep() => _precisionStep;
        /// <summary>
        /// The precision step is stored without passing through A, unlike the line-weight,
        /// font-size and zoom setters, and only RefreshStatusBarToggles() runs afterwards.
        /// </summary>
        private void SetPrecisionStep(int value) { _precisionStep = value; RefreshStatusBarToggles(); }
        private int GetLineWeightStep() => _annoAutoScale;
        /// <summary>
        /// Clamps the requested step through A(value, 4, -4) before storing it, then refreshes with
        /// RefreshStatusBarToggles() and PersistDisplay(); the getter returns the stored value.
        /// </summary>
        private void SetLineWeightStep(int value) { _annoAutoScale = Math.Clamp(value, -4, 4); RefreshStatusBarToggles(); PersistDisplay(); }
        private int GetFontSizeStep() => _annoMonitor;
        /// <summary>
        /// The font-size step goes through A(value, 2, -2) before RefreshStatusBarToggles() and PersistDisplay() run.
        /// </summary>
        private void SetFontSizeStep(int value) { _annoMonitor = Math.Clamp(value, -2, 2); RefreshStatusBarToggles(); PersistDisplay(); }
        /// <summary>
        /// The zoom step is held in the range -1 to 2, so `SetZoomStep(5)` stores 2, and the scene
        /// is redrawn because the step affects rendering.
        /// </summary>
        private int GetZoomStep() => _qpMode;
        private void SetZoomStep(int value) { _qpMode = Math.Clamp(value, -1, 2); RefreshStatusBarToggles(); PersistDisplay(); GaW.InvalidateScene(); }
        private string GetAnnotationScaleLabel() => AnnotationScaleLabel;

        private string TrySetAnnotationScale(string text) {
            // Returns null on success; otherwise a message, either because no document is open or
            // because the text parsed to a scale of zero or less.
            if (_document == null) return cpk.iqh.UJ();
            int scale = JalteTia.Core.Model.ProjectData.ParseScale(text);
            if (scale <= 0) return cpk.iqh.ByU();
            SetProjectScale(scale);
            return null;
        }

        private void OnPresentClick(object sender, RoutedEventArgs e) => SetCleanScreen(!IsCleanScreen);
        private bool IsPanelVisible(DockablePanel panel) => Docking.IsVisible(panel.Id);
        private void OnStartPageClick(object sender, RoutedEventArgs e) => ShowStartPage(true);

        private void OnInputChanged(object sender, EventArgs e) => RefreshDynamicUi();
        /// <summary>
        /// Dynamic UI always refreshes, but the status bar only when committing the input left no
        /// command running.
        /// </summary>
        private void OnInputCommitted(object sender, EventArgs e) { RefreshDynamicUi(); if (!_processor.IsCommandActive) RefreshStatusBarToggles(); }
        private JalteTia.Core.Model.Document ActiveDocument => _document;
        private void SubmitText(string text) => SubmitCommandAndFocus(text);
        private void OnSurfaceRowStation(SurfaceRow row, IReadOnlyList<string> rest) => ActOnSurface(row.Surface, rest);

        private void RunCommandSequence(IReadOnlyList<string> sequence) {
            // Any running command is cancelled first so the sequence starts clean instead of
            // feeding its first item to the old command; focus then returns to the command input.
            if (_processor.IsCommandActive) _processor.Cancel();
            _processor.SubmitSequence(sequence);
            ((InputElement)GBO).Focus();
        }

        /// <summary>
        /// Mirrors `RefreshReurbPanel`: the flag is cleared even when the surfaces panel is absent.
        /// </summary>
        private void RefreshSurfacesPanel() { fZU = false; SurfacesPanel?.Refresh(); }

        /// <summary>
        /// The count is formatted with the given culture, joined by a separator, and the singular
        /// word is used only when count is exactly 1, so 0 and 2 both take the plural.
        /// </summary>
        internal static string FormatCount(int count, string singular, string plural, CultureInfo culture) =>
            count.ToString(cpk.iqh.Fq(), culture) + cpk.iqh.BM() + (count == 1 ? singular : plural);

        private void OnCanvasPointerPressed(object sender, PointerPressedEventArgs e) {
            // A click on the canvas outside the active editor ends editing with `true` and is
            // marked handled, so the canvas does not also treat it as a pick.
            if (GaZ.IsEditing && !GaZ.IsPointerOver) { GaZ.Finish(true); e.Handled = true; }
        }
        private bool IsEditingMText() => EditingMText is not null;
        /// <summary>
        /// The method itself, not its current result, is assigned to `Enabled`, so the copied
        /// item's enabled state follows editing as it changes.
        /// </summary>
        private JalteTia.App.Controls.RibbonItem EnableWhileEditingMText(JalteTia.App.Controls.RibbonItem item) => item with {
            Enabled = IsEditingMText
        };
        private bool IsSpellCheckOn() => GaZ.SpellCheck;
        private bool IsRulerShown() => GaZ.ShowRuler;
        private void OnFindWindowClosed(object sender, EventArgs e) => textFindWindow = null;
        private void OnWindowStateChanged(WindowState state) => UpdateMaximizeButton();
        private void OnMarginChanged(Thickness margin) => UpdateMaximizedPadding();
        private void OnCommandTextChanged(object sender, TextChangedEventArgs e) => UpdateDynamicCommandHints();
        private void OnCommandGotFocus(object sender, GotFocusEventArgs e) => UpdateDynamicCommandHints();
        private void OnAppearanceChanged(object sender, EventArgs e) => ApplyCommandLineAppearance();
        private void RefreshDisplay() => GaW.InvalidateScene();
        private void RefreshDisplayFromMenu() => GaW.InvalidateScene();
        private void CheckForUpdates() => UpdatesAsync(false);
        private void CheckForUpdatesFromMenu() => UpdatesAsync(false);
        /// <summary>
        /// The pending flag is set before applying, so `ApplyPendingUpdate` runs with the update
        /// already marked pending.
        /// </summary>
        private void MarkPendingAndApply() { fzJ = true; ApplyPendingUpdate(); }
        private void CheckForUpdatesFromStatus() => UpdatesAsync(false);

        private void AddStatusButton(string text, string name, Action onClick, bool mini = false) {
            Button button = new() {
                Name = name,
                Content = text,
                Padding = new Thickness(10, 2),
            };
            // Mini buttons get the "mini" style class; all buttons are appended to the status bar
            // in call order.
            if (mini) button.Classes.Add("mini");
            button.Click += (_, _) => onClick();
            GAH.Children.Add(button);
        }

        private JalteTia.Core.Model.Document GetDocument() => _document;

        private void SubmitUnlessHandled(string text) { if (!HandleTextEditorCommand(text)) SubmitCommandAndFocus(text); }

        private void SelectUrbanItem(string id) {
            if (_document is { } doc && !_processor.IsCommandActive) {
                // Selects the item's outline only when a document is open, no command is running
                // and the id resolves to an item with a non-null outline; otherwise nothing
                // happens.
                if (JalteTia.Assistant.Engineering.Urban.UrbanStore.ById(doc, id) is { Outline: { } ring }) GaW.SetSelection([ring]);
            }
        }
    }
}

/*
 * Groups small sealed helper classes for MainWindow, each holding captured state (the window, a
 * tab, a path, a document) next to the methods wired up as event handlers, predicates or command
 * bodies. Most handlers just forward to MainWindow members, while grip edits and terrain work are
 * queued through the command processor's RunInternal with a closure's Run method as the body.
 * TerrainViewerClosure ties a terrain viewer to one document: it renders drape images, queues
 * water drawing and transactions, and reacts to document changes. WaterDrawingClosure and
 * CommandRunClosure reach back to it through Owner and report completion to awaiting callers via a
 * TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SkiaSharp;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Imagery;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Geo.Projections;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// One instance per iso-plane button; the plane index is stored here so the shared Apply method
    /// knows which plane to set.
    /// </summary>
    private sealed class IsoPlaneButtonClosure
    {
        public int IsoPlane;
        public MainWindow Owner;
        /// <summary>
        /// Filled on the first click by ??=, so every later click hands ChangeDraftingSettings the
        /// same delegate instead of a new one.
        /// </summary>
        public Action? CachedApply;
        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            Owner.ChangeDraftingSettings(CachedApply ??= Apply);
        }

        internal void Apply()
        {
            Owner._drafting.IsoPlane = IsoPlane;
            // Choosing a plane also switches isometric snap on, even if it was off before.
            Owner._drafting.IsometricSnap = true;
        }
    }
    private sealed class OptionButtonClosure
    {
        public int Value;
        public MainWindow Host;
        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            // Value is written as invariant-culture text; if the variable lookup fails nothing is
            // set, but the status bar toggles are still refreshed.
            if (Host.Variables.TryGet(cpk.iqh.aum(), out var variable))
                variable.TrySet(Value.ToString(CultureInfo.InvariantCulture));
            Host.RefreshStatusBarToggles();
        }
    }
    private sealed class WindowEventClosure
    {
        public MainWindow Host;
        public string[] PendingPaths;
        internal DocCompareColors GetCompareColors() => DocumentsPanel.CompareColors(Host, Host.ActualThemeVariant);
        internal void OnInvoked(object? sender, EventArgs e) => Host.RefreshPrompt();
        internal void OnHistoryPointerPressed(object? sender, PointerPressedEventArgs e) => Host.SetHistoryExpanded(false);
        internal bool IsCommandActive() => Host._processor.IsCommandActive;
        internal List<Entity> ExpandPick(List<Entity> picked)
        {
            var document = Host._document;
            // With no open document the picked list comes back unchanged, without pick-style
            // expansion.
            if (document == null) return picked;
            return PickStyle.Expand(document, picked, Host._defaults.PickStyle);
        }
        internal void OnPointPicked(object? sender, PointPickedEventArgs e)
        {
            Host._processor.SubmitPoint(e.Point, e.Shift, e.Ctrl, e.Pick, e.Hit);
            Host.GBO.Focus();
        }
        internal void OnSubmitEmpty(object? sender, EventArgs e) => Host._processor.Submit(string.Empty);
        internal void OnGripClicked(object? sender, GripClickedEventArgs e)
        {
            var gripEdit = new GripEditClosure { Events = this, Args = e, Session = Host._editor };
            // Session is null when no editor is active, and then the grip click does nothing.
            if (gripEdit.Session != null)
            {
                var midpoint = new MidpointGripClosure { Grip = gripEdit };
                midpoint.Polyline = MainWindow.MidpointGripPolyline(e.Selection, e.Grip, e.Tolerance);
                // A grip that resolves to a polyline segment midpoint stretches that segment
                // instead; the return keeps the generic grip edit from also running.
                if (midpoint.Polyline != null)
                {
                    Host._processor.RunInternal(cpk.iqh.JR(), midpoint.Run);
                    return;
                }
                Host._processor.RunInternal(cpk.iqh.BDC(), gripEdit.Run);
            }
        }
        /// <summary>
        /// Without an editor session the value is formatted with the invariant culture instead of
        /// the session's Rtos.
        /// </summary>
        internal string FormatDistance(double value) => Host._editor?.Rtos(value) ?? value.ToString(cpk.iqh.BZZ(), CultureInfo.InvariantCulture);
        internal void OnEntityDoubleClicked(object? sender, Entity entity) => Host.OnEntityDoubleClicked(entity);
        internal bool IsPanelVisible() => Host.GAd.IsVisible;
        internal async Task<MatchProperties?> ShowMatchPropertiesAsync(Entity source, MatchProperties current) =>
            await new MatchPropWindow(source, current).ShowDialog<MatchProperties?>(Host);
        internal void OnCursorWorld(object? sender, CursorWorldEventArgs e) => Host.ShowCursorCoordinates(e.X, e.Y);
        internal void OnWriteMessage(object? sender, EventArgs e) => Host.WriteLine(cpk.iqh.cDE());
        internal void OnViewEvent(object? sender, EventArgs e) => Host.RefreshStatusBarToggles();
        internal void OnKeyDown(object? sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.RightShift or Key.LeftShift:
                    Host.GaW.SetShift(true);
                    break;
                // Any other key pressed while Shift is held is reported through
                // ShiftUsedForTyping, separate from a bare Shift press.
                default:
                    if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                        Host.GaW.ShiftUsedForTyping();
                    break;
            }
        }
        internal void OnKeyUp(object? sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.RightShift or Key.LeftShift:
                    Host.GaW.SetShift(false);
                    break;
            }
        }
        internal async void OnOpened(object? sender, EventArgs e)
        {
            Host.GBO.Focus();
            // Only the first pending path that exists on disk is opened; the rest are ignored.
            var pending = PendingPaths.FirstOrDefault(File.Exists);
            if (pending != null) await Host.OpenFileAsync(pending);

            if (MainWindow.OfferRecoveryOnStart)
            {
                // Paths from the single-instance listener are posted to the UI thread before
                // opening, because Avalonia controls must be touched on that thread.
                SingleInstance.Listen(path => Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = Host.OpenExternalFileAsync(path)));
                // Recovery is checked first, then migration and the update check follow in this
                // order, all only when OfferRecoveryOnStart is set.
                await Host.CheckRecoveryAsync(null);
                Host.MigrateCadastroTechnicians();
                Host.CheckForUpdates();
            }
        }
        internal void OnClosed(object? sender, EventArgs e)
        {
            // Teardown stops timers and hooks first, then clears the display list before the
            // parked lists and the text engine are disposed.
            Host.StopTimersAndHooks();
            Host.GaW.SetDisplayList(null, false, null);
            Host.DisposeParkedLists();
            Host._textEngine.Dispose();
        }
    }
    private sealed class PlacementsClosure
    {
        public IDictionary<string, JalteTiaSettings.DialogPlacement> Placements;
        public WindowEventClosure Events;
        internal void ClearPlacements()
        {
            // The shared placements are cleared only if they still point at this dictionary, so
            // placements set later by someone else survive.
            if (UmbrellaWindow.Placements == Placements) UmbrellaWindow.Placements = null;
        }
    }
    private sealed class GripEditClosure
    {
        public GripClickedEventArgs Args;
        public EditorSession Session;
        public WindowEventClosure Events;
        internal Task Run() => GripEdit.RunAsync(Session, Args.Selection, Args.Grip, Args.Tolerance);
    }
    private sealed class MidpointGripClosure
    {
        public Polyline Polyline;
        public GripEditClosure Grip;
        internal Task Run() => Grip.Events.Host.StretchPolylineSegmentAsync(Polyline, Grip.Args.Grip);
    }
    private sealed class DocumentPathClosure
    {
        public string FullPath;
        internal bool HasPath(DrawingTab tab)
        {
            // Tabs whose document has no file path never match.
            var path = tab.Document.FilePath;
            return path != null && MainWindow.SamePath(path, FullPath);
        }
    }
    private sealed class DrawingTabClosure
    {
        public MainWindow Host;
        public DrawingTab? Tab;
        public Border Header;
        internal void OnCloseClicked(object? sender, RoutedEventArgs e)
        {
            // Marking the event handled keeps the close click from travelling further up the
            // route; closing runs without being awaited.
            e.Handled = true;
            _ = Host.CloseDrawingAsync(Tab!);
        }
        internal void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint(Header);
            if (!point.Properties.IsLeftButtonPressed) return;
            // A null Tab is the start-page tab, so pressing its header shows the start page
            // instead of activating a drawing.
            if (Tab == null) Host.ShowStartPage(true);
            else Host.ActivateDrawing(Tab);
            Host.GBO.Focus();
        }
    }
    private sealed class DrawingMenuClosure
    {
        public DrawingTab Tab;
        public MainWindow Host;
        internal void OnClick(object? sender, RoutedEventArgs e) => Host.ActivateDrawing(Tab);
    }
    private sealed class OtherPathClosure
    {
        public string FullPath;
        /// <summary>
        /// True for any path that SamePath does not consider equal to FullPath, for use as a
        /// filter.
        /// </summary>
        internal bool IsOtherPath(string path) => !MainWindow.SamePath(path, FullPath);
    }
    private sealed class TerrainViewerClosure
    {
        public MainWindow Host;
        public IImagerySource ImagerySource;
        public DrawingGeoreference Georeference;
        public Document Document;
        public string SurfaceName;
        public ISurfaceModel Surface;
        public TerrainViewerWindow Viewer;
        internal Task<DrapeImage?> RenderMapDrapeAsync(BoundingBox3d bounds)
        {
            var width = bounds.Max.X - bounds.Min.X;
            var depth = bounds.Max.Y - bounds.Min.Y;
            // The longer side of the bounds maps to 4096 pixels, and each side has a floor of 64.
            // For example, 200 by 100 gives scale 20.48 and a 4096 by 2048 image, while 1000 by 5
            // gives height 20, raised to 64.
            var scale = 4096d / Math.Max(width, depth);
            var pixelWidth = Math.Max(64, (int)(width * scale));
            var pixelHeight = Math.Max(64, (int)(depth * scale));
            var bytes = Host.TraceRender(pixelWidth, pixelHeight, bounds, (MapUnderlay?)null);
            if (bytes == null) return Task.FromResult<DrapeImage?>(null);
            // The decoded bitmap is converted to Rgba8888 so DrapeImage always receives RGBA
            // bytes; the copy is disposed once its bytes are taken.
            using var bitmap = SKBitmap.Decode(bytes).Copy(SKColorType.Rgba8888);
            return Task.FromResult<DrapeImage?>(
                new DrapeImage(bitmap.Bytes, bitmap.Width, bitmap.Height, string.Empty));
        }
        internal async Task<DrapeImage?> RenderImageryDrapeAsync(BoundingBox3d bounds)
        {
            var grid = RasterGrid.Around(bounds, 0d, 1e-09, 2048);
            var raster = await ImagerySource.RenderAsync(new GeoToLatLong(Georeference.ToLatLong), grid, default);
            // Imagery that covers none of the grid yields null, meaning no drape at all rather
            // than an empty image.
            if (raster.Coverage <= 0) return null;
            return new DrapeImage(raster.Rgba, raster.Width, raster.Height, raster.Attribution);
        }
        internal Task DrawWaterAsync(WaterAnalysis analysis, float[]? flood, string label)
        {
            var drawing = new WaterDrawingClosure
            {
                Owner = this,
                Analysis = analysis,
                Flood = flood,
                Label = label,
                Completion = new TaskCompletionSource(),
            };
            Host._processor.RunInternal(cpk.iqh.cDe(), drawing.Run);
            // The returned task finishes when WaterDrawingClosure signals Completion, not when
            // RunInternal returns, so awaiting it waits for the drawing to be done.
            return drawing.Completion.Task;
        }
        internal DrainageContext GetDrainageContext()
        {
            var settings = TerrainDrainage.Settings(Document, SurfaceName);
            // Area is clamped to at least 1 before the square root. An area of 147456 gives
            // spacing 1, and 589824 gives 2.
            var spacing = Math.Sqrt(Math.Max(Surface.Statistics.Area2D, 1d) / 147456d);
            return new DrainageContext(settings, TerrainDrainage.Hydrography(Document, spacing),
                TerrainDrainage.Blocked(Document, settings.BlockedLayers), TerrainDrainage.Routes(Document, SurfaceName));
        }
        internal async Task RunTransactionAsync(string commandName, Action<EditorSession, Transaction> action)
        {
            const int commandWaitLimit = 15000;
            var run = new CommandRunClosure { Owner = this, CommandName = commandName, Action = action };
            var waited = 0;
            // Polls in steps of fZq until no command is active, giving up with a message once the
            // wait exceeds 15000.
            while (Host._processor.IsCommandActive)
            {
                if (waited > commandWaitLimit) { Host.WriteLine(cpk.iqh.cPY()); return; }
                await Task.Delay(fZq);
                waited += fZq;
            }
            // Completion is created just before queueing, so Run always has something to signal.
            run.Completion = new TaskCompletionSource();
            Host._processor.RunInternal(run.CommandName, run.Run);
            // After 30 seconds a message is written, but the queued command is neither cancelled
            // nor awaited further.
            var finishedTask = await Task.WhenAny(run.Completion.Task, Task.Delay(30000));
            if (!ReferenceEquals(finishedTask, run.Completion.Task)) Host.WriteLine(cpk.iqh.cPy());
        }
        internal async Task SubmitAnswerAsync(bool accept)
        {
            const int commandWaitLimit = 5000;
            var waited = 0;
            while (Host._processor.IsCommandActive)
            {
                if (waited > commandWaitLimit) { Host.WriteLine(cpk.iqh.cPx()); return; }
                await Task.Delay(fZq);
                waited += fZq;
            }
            // The answer is submitted only if the active editor still works on this viewer's
            // document.
            if (Host._editor is not { } session || session.Document != Document) return;
            Host._processor.Submit(accept ? cpk.iqh.awC() : cpk.iqh.awc());
            waited = 0;
            // waited == 0 forces at least one 20 ms delay, so the submitted answer gets a chance
            // to start a command before the loop checks IsCommandActive; polling stops after 10 s
            // either way.
            while (waited < 10000 && (Host._processor.IsCommandActive || waited == 0))
            {
                await Task.Delay(20);
                waited += 20;
            }
        }
        internal void OnDocumentChanged(object? sender, DocumentChange change)
        {
            foreach (var entity in change.ModelSpaceEntities)
            {
                // The first model-space entity carrying either app-data key triggers a single
                // DrawingChanged and ends the scan.
                if (entity.GetAppData(cpk.iqh.cDF()) != null || entity.GetAppData(cpk.iqh.cDf()) != null)
                {
                    Viewer.DrawingChanged();
                    return;
                }
            }
        }
        internal void Unsubscribe(object? sender, EventArgs e)
        {
            // Detaches the handler added for this viewer, so the document no longer calls back
            // into a closed viewer.
            Document.Changed -= OnDocumentChanged;
        }
        internal void ForgetViewer(object? sender, EventArgs e)
        {
            Host.ForgetTerrainWindow(Viewer);
        }
    }
    private sealed class WaterDrawingClosure
    {
        public WaterAnalysis Analysis;
        public float[]? Flood;
        public string Label;
        public TaskCompletionSource Completion;
        public TerrainViewerClosure Owner;
        internal Task Run()
        {
            // The finally block resolves Completion even when drawing throws or the document no
            // longer matches, so DrawWaterAsync callers are never left waiting.
            try
            {
                // Drawing is skipped when the active editor works on a different document than the
                // viewer's.
                if (Owner.Host._editor is { } session && session.Document == Owner.Document)
                {
                    using var tr = session.StartTransaction(cpk.iqh.cDG());
                    var result = TerrainWaterDrawing.Draw(session, tr, Analysis, Flood, Label);
                    // The transaction is committed before the summary is written. The flood-area
                    // part of the summary appears only when Flood is not null.
                    tr.Commit();
                    Owner.Host.WriteLine(string.Concat(
                        $"{result.Depressions}{cpk.iqh.cDg()}{result.Paths}{cpk.iqh.cDH()}",
                        Flood == null ? cpk.iqh.eR() : string.Concat(cpk.iqh.cDh(),
                            TerrainWaterDrawing.Area(result.FloodArea), cpk.iqh.Mu()),
                        cpk.iqh.cDI()));
                }
            }
            finally { Completion.TrySetResult(); }
            // All work happens synchronously, so an already completed task is returned.
            return Task.CompletedTask;
        }
    }
    private sealed partial class CommandRunClosure
    {
        /// <summary>
        /// CommandName and Action are set by RunTransactionAsync and used by Run, which then
        /// signals Completion.
        /// </summary>
        public string CommandName;
        public Action<EditorSession, Transaction> Action;
        public TaskCompletionSource Completion;
        public TerrainViewerClosure Owner;
    }
}

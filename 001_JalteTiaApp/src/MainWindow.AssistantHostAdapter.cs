/*
 * Exposes the main drawing window to an AI assistant through three nested adapters that forward
 * calls into the window's state. AssistantHostAdapter is the main entry point: it answers queries
 * about the document, selection, view and settings, renders images, and builds its imagery, dialog
 * and plotter helpers once in its constructor. Anything that touches widgets is sent to the
 * Avalonia UI thread through Dispatcher, and most rendering paths flush pending live view changes
 * first so images match what is on screen. PanelDialogs routes the assistant's questions into the
 * chat panel, and AssistantFiles works out the readable folders again on every access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Rendering;

namespace JalteTia.App
{
    /// <summary>The application's drawing window.</summary>
    public partial class MainWindow : Window, ICadHost
    {
        /// <summary>
        /// The AI assistant's view of this window.
        /// </summary>
        private sealed class AssistantHostAdapter : Assistant.Mcp.IAssistantHost
        {
            private MainWindow _window;
            private readonly Assistant.Mcp.IAssistantImagery _imagery;
            private readonly Assistant.Mcp.IAssistantDialogs _dialogs;
            private readonly Assistant.Mcp.IAssistantPlotter _plotter;

            public AssistantHostAdapter(MainWindow window)
            {
                // The three helpers share this window and are built once, so the Imagery, Dialogs
                // and Plotter properties return the same instances for the adapter's whole
                // lifetime.
                _window = window;
                _imagery = new AssistantImagery(_window);
                _dialogs = new PanelDialogs(_window);
                _plotter = new AssistantPlotter(_window);
            }

            /// <summary>
            /// The overload taking a task-returning function unwraps the inner task, so the caller
            /// awaits the work's real result and any exception it throws, not just the moment it
            /// was scheduled.
            /// </summary>
            public System.Threading.Tasks.Task<T> InvokeAsync<T>(Func<System.Threading.Tasks.Task<T>> work) =>
                Dispatcher.UIThread.InvokeAsync<T>(work);

            /// <summary>
            /// Yields null while the start page is showing, even if the window still holds a
            /// document, so the assistant treats that state as "no drawing open".
            /// </summary>
            public Document Document =>
                !_window.StartPage.IsVisible ? _window._document : null;

            public string DocumentName => _window.DrawingName;

            public bool IsCommandActive => _window._processor.IsCommandActive;

            public Assistant.Mcp.AssistantMode Mode => _window.CurrentAssistantMode;

            public IReadOnlyList<Core.Entities.Entity> Selection => _window.Canvas.Selection;

            /// <summary>
            /// Passed to the session as a delegate, so the flush runs every time the session asks
            /// for the view, not once when the session is created.
            /// </summary>
            private Rendering.DisplayList FreshView()
            {
                _window.Live.FlushAll(false);
                return _window.Canvas.DisplayList;
            }

            /// <summary>
            /// Reads the window's document field directly instead of the Document property, so a
            /// session is built even while the start page is visible.
            /// </summary>
            public Editor.EditorSession CreateSession(Editor.Input.IEditorUi ui) =>
                new Editor.EditorSession(_window._document, ui, FreshView)
                {
                    TextMeasurer = _window._textEngine,
                    Defaults = _window._defaults,
                    HatchPatterns = _window.HatchPatterns,
                    LineTypes = _window.LineTypes,
                    Spelling = _window.Spelling
                };

            /// <summary>
            /// The busy window is opened before the work starts and closed in the finally block, so
            /// it goes away even when the work throws or is cancelled.
            /// </summary>
            public async System.Threading.Tasks.Task<T> BusyAsync<T>(
                string title, Func<IProgress<Assistant.Engineering.WorkProgress>,
                System.Threading.CancellationToken, T> work)
            {
                var window = OpenBusyWindow(title, true);
                try
                {
                    return await _window.RunBusy(window, work);
                }
                finally { CloseBusyWindow(window); }
            }

            public byte[] RenderPng(int width, int height, BoundingBox3d? area)
            {
                // Flushing first keeps the image from lagging behind live view changes that have
                // not yet reached the canvas.
                _window.Live.FlushAll(false);
                return _window.RenderActiveDocumentPng(width, height, area);
            }

            public Assistant.Mcp.IAssistantImagery Imagery => _imagery;

            public byte[] RenderOverMap(int width, int height, BoundingBox3d area, Rendering.MapUnderlay map)
            {
                _window.Live.FlushAll(false);
                return _window.TraceRender(width, height, area, map);
            }

            public (int Width, int Height) ViewSize =>
                ((int)_window.Canvas.Viewport.Width, (int)_window.Canvas.Viewport.Height);

            public void ZoomTo(BoundingBox3d area)
            {
                // Only X and Y of the box are used. The live view gets the first chance to take
                // the zoom, and the canvas zooms itself only when Propose returns false.
                if (!_window.Live.Propose(area.Min.X, area.Min.Y, area.Max.X, area.Max.Y))
                { _window.Canvas.ZoomWindow(area.Min.X, area.Min.Y, area.Max.X, area.Max.Y); }
            }

            public Assistant.Mcp.ILiveCapture BeginLiveCapture() => _window.Live.BeginCapture();

            public void Highlight(IReadOnlyList<Core.Entities.Entity> entities)
            {
                _window.GaW.SetHighlight(entities);
            }

            public byte[] RenderFreshPng(int width, int height, BoundingBox3d area)
            {
                // Returns null when no document is available, so callers must handle a missing
                // image.
                var document = _window.Document;
                if (document == null) { return null; }
                // Builds a new display list from the document instead of reusing the canvas's
                // list, so this path needs no flush. It borrows only the canvas's options and map.
                using var list = _window.DisplayListBuilderFor(false).Build(document);
                var viewport = new Rendering.Viewport();
                viewport.SetSize(width, height);
                viewport.ZoomToBox(area, 0.05);
                using var renderer = new Rendering.SceneRenderer
                {
                    Options = _window.Canvas.Options,
                    Map = _window.Canvas.Map
                };
                // Every Skia object here is disposed by its using declaration when the method
                // returns. The PNG bytes are copied out with ToArray before that happens.
                using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(
                    width, height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
                renderer.Render(surface.Canvas, viewport, list, null, true);
                using var image = surface.Snapshot();
                using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
                return data.ToArray();
            }

            public byte[] RenderBlockPng(Document document, BlockDefinition block, int width, int height)
            {
                using var list = _window.DisplayListBuilderFor(false).Build(document, block);
                // A null thumbnail becomes an empty array, so callers get a non-null result even
                // when nothing was drawn.
                return RenderThumbnailBytes(list, width, height, null, null, 0.06) ?? [];
            }

            public Assistant.Mcp.IAssistantFiles Files => _window.AssistantFileAccess;

            public Core.Text.AnnotationHeights AnnotationHeights =>
                Core.Text.AnnotationHeights.From(_window._options.AnnotationHeights);

            public Assistant.Mcp.IAssistantDialogs Dialogs => _dialogs;

            public Assistant.Mcp.IAssistantPlotter Plotter => _plotter;

            public Assistant.Mcp.IProjectPackager Packager => _window.Packager;

            public Geo.Points.PointProfileLibrary PointProfiles => _window.PointProfiles;

            /// <summary>
            /// Null when the chat panel has not been created.
            /// </summary>
            public string AttachmentsFolder => _window._assistantChat?.AttachmentsFolder;

            public bool SigefOriginalColors => _window._options.GeoSigefOriginalColors;

            public Geo.GoogleMapsClient MapsClient
            {
                get
                {
                    var key = _window.GoogleMapsKey;
                    // A missing key yields null, and each read with a key asks the factory for a
                    // client instead of caching one.
                    return key == null ? null : _window.GoogleMapsClientFactory(key);
                }
            }

            public string SituationDefaults => _window._options.GeoSituation;

            public IReadOnlyDictionary<string, string> ProfileDefaults => _window._options.GeoProfile;

            public void RememberProfile(IReadOnlyDictionary<string, string> values) =>
                _window.RememberProfile(values);

            public void ForgetProfile(IReadOnlyCollection<string> tags) =>
                _window.ForgetProfile(tags);

            public void RefreshDocuments() => _window._documentsPanel?.Refresh();

            public void SaveDocumentTemplates(IReadOnlyDictionary<string, string> texts) =>
                _window.SetDocumentTemplates(texts);

            public bool SetPanelVisible(string panel, bool visible)
            {
                // The assistant can never toggle its own panel. Requests for it return false
                // without reaching the window.
                return panel == Core.Concepts.Panels.Assistant ? false
                    : _window.SetPanelVisible(panel, visible);
            }

            /// <summary>
            /// The human's word — on the UI thread, because the question is a
            /// widget.
            /// </summary>
            public System.Threading.Tasks.Task<Assistant.Mcp.ApprovalDecision> RequestApprovalAsync(
                Assistant.Mcp.ApprovalRequest request, System.Threading.CancellationToken cancellationToken)
            {
                // The whole body runs on the UI thread. The chat panel's task is unwrapped, so the
                // caller waits for the user's decision and not only for the dispatch. The chat
                // panel is dereferenced without a null check, so it must already exist here.
                return Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _window.ThrottleOff();
                    if (request.Remote)
                    {
                        // Only remote requests force the assistant panel open. Local ones assume
                        // the user can already see it.
                        _window.ShowAssistantPanel(true);
                    }
                    Services.AttentionSignal.StartIfUnfocused(_window);
                    return _window._assistantChat.RequestApprovalAsync(request, cancellationToken);
                });
            }

            public void Report(Assistant.Mcp.AssistantActivity activity)
            {
                // Post queues the work and returns at once, so reporting never blocks the
                // assistant's thread, and the chat and documents panels are skipped when they are
                // absent.
                Dispatcher.UIThread.Post(() =>
                {
                    _window._assistantChat?.AddActivity(activity);
                    _window._documentsPanel?.Refresh();
                    // Echoes to the command line only when the activity is at Work level and its
                    // tool, looked up by name, is an edit or modifies the drawing. Example: a
                    // Work-level activity from a read-only query tool is shown only in the chat,
                    // while one from an Edit tool also prints the step label followed by its text.
                    if (activity.Level == Assistant.Mcp.ToolLevel.Work
                        && _window.AssistantEngine.Tools.FirstOrDefault(
                            t => t.Name == activity.ToolName) is { } tool
                        && (tool.Kind == Assistant.Mcp.ToolKind.Edit || tool.Modifies))
                    {
                        _window.WriteLine(Core.Concepts.Labels.AssistantEditStep + activity.Text);
                    }
                });
            }
        }

        /// <summary>
        /// The assistant's questions to the user, asked on the UI thread
        /// through the document session.
        /// </summary>
        private sealed class PanelDialogs : Assistant.Mcp.IAssistantDialogs
        {
            /// <summary>
            /// Every question is delegated to this window's chat panel.
            /// </summary>
            private MainWindow _window;

            public PanelDialogs(MainWindow window)
            {
                _window = window;
            }

            /// <summary>
            /// Like the other methods here, this turns throttling off on the UI thread before the
            /// chat panel shows the question.
            /// </summary>
            public System.Threading.Tasks.Task<Assistant.Mcp.TableReviewResult> ReviewTableAsync(
                Assistant.Mcp.TableReviewRequest request, System.Threading.CancellationToken cancellationToken) =>
                Dispatcher.UIThread.InvokeAsync(() =>
                { _window.ThrottleOff(); return _window._assistantChat.RequestTableReviewAsync(request, cancellationToken); });

            public System.Threading.Tasks.Task<Assistant.Mcp.UserAnswer> AskUserAsync(
                Assistant.Mcp.UserQuestion question, System.Threading.CancellationToken cancellationToken) =>
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    _window.ThrottleOff();
                    return await _window._assistantChat.AskUserAsync(question, cancellationToken);
                });

            /// <summary>
            /// The chat panel gets a callback instead of a result, so it decides when the bridge
            /// pick runs and passes in the token that governs it.
            /// </summary>
            public System.Threading.Tasks.Task<Assistant.Mcp.UserPickResult> PickAsync(
                Assistant.Mcp.UserPickRequest request, System.Threading.CancellationToken cancellationToken) =>
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _window.ThrottleOff();
                    return _window._assistantChat.ShowPickAsync(
                        request, token => _window.ExecuteMcpBridgeUserPickAsync(request, token), cancellationToken);
                });

            public System.Threading.Tasks.Task<Assistant.Mcp.PlanDecision> ProposePlanAsync(
                Assistant.Mcp.PlanProposal plan, System.Threading.CancellationToken cancellationToken) =>
                Dispatcher.UIThread.InvokeAsync(() =>
                { _window.ThrottleOff(); return _window._assistantChat.ShowPlanSeamAsync(plan, cancellationToken); });
        }

        /// <summary>
        /// Which folders a model may READ files from — optionally the open
        /// drawing's folder, plus the configured assistant folders, defaulting
        /// to DefaultAssistantFolder. Re-read per call, so a restart is not
        /// needed after a settings edit.
        /// </summary>
        private sealed partial class AssistantFiles : Assistant.Mcp.IAssistantFiles
        {
            private MainWindow _window;

            public AssistantFiles(MainWindow window)
            {
                _window = window;
            }

            /// <summary>
            /// The drawing's folder comes first, then the configured folders. When the configured
            /// list is null, DefaultAssistantFolder is used, but an empty list adds nothing.
            /// </summary>
            public IReadOnlyList<string> AllowedFolders
            {
                get
                {
                    var folders = new System.Collections.Generic.List<string>();
                    if (_window._options.AssistantDrawingFolder)
                    {
                        // The open drawing's own folder — ONLY for a drawing
                        // that HAS been saved.
                        var drawingPath = _window._document?.FilePath;
                        // An unsaved document has no file path, so no drawing folder is added for
                        // it.
                        var drawingFolder = drawingPath == null ? null : System.IO.Path.GetDirectoryName(drawingPath);
                        if (!string.IsNullOrEmpty(drawingFolder))
                        { folders.Add(System.IO.Path.GetFullPath(drawingFolder)); }
                    }
                    foreach (var folder in _window._options.AssistantFolders
                                 ?? new List<string> { MainWindow.DefaultAssistantFolder })
                    {
                        // Entries are trimmed and environment variables expanded, and an entry is
                        // kept only if the result is rooted. Example: "%TEMP%" becomes a full temp
                        // path, "docs" is dropped as relative, and " C:\Data " is kept as
                        // "C:\Data".
                        var expanded = System.Environment.ExpandEnvironmentVariables(folder.Trim());
                        if (expanded.Length > 0 && System.IO.Path.IsPathRooted(expanded))
                        { folders.Add(System.IO.Path.GetFullPath(expanded)); }
                    }
                    // GetFullPath normalises each entry and duplicates are removed ignoring case,
                    // so a configured folder that matches the drawing folder appears only once.
                    return [.. folders.Distinct(System.StringComparer.OrdinalIgnoreCase)];
                }
            }
        }
    }
}

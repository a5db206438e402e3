/*
 * Presents an editor session and its display list to the Assistant as a host that never asks the
 * user anything. Work runs inline, edits apply directly, approvals are granted at once, and zoom
 * requests and activity reports are ignored. Pictures are drawn offscreen from the display list
 * into PNG bytes. New sessions share the wrapped session's document and settings.
 */
using Localization;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Rendering;

using ICoreDoc = JalteTia.Core.Model.Document;

namespace AreaTracing;

/// <summary>
/// A running <see cref="EditorSession"/> and what it displays, as an Assistant <see cref="IAssistantHost"/>.
/// </summary>
internal sealed class EditorAssistantHost : IAssistantHost
{
    private readonly EditorSession _session;
    private readonly Func<DisplayList> _displayList;

    public EditorAssistantHost(EditorSession session, Func<DisplayList>? list = null)
    {
        _session = session;
        // With no supplier given, the session's DisplayList is read again on each call, so renders
        // show the current drawing rather than the one present at construction.
        _displayList = list ?? (() => session.DisplayList);
    }

    /// <summary>
    /// Runs the work on the caller's thread and returns its task as is.
    /// </summary>
    public Task<T> InvokeAsync<T>(Func<Task<T>> work) => work();

    public ICoreDoc Document => _session.Document;

    public string DocumentName
    {
        // A null or empty path falls back to the StringTable.DjF string; otherwise only the file
        // name is returned, without its folders.
        get { string filePath = _session.Document.FilePath; return filePath is { Length: > 0 } ? Path.GetFileName(filePath) : StringTable.DjF(); }
    }

    public bool IsCommandActive => false;

    /// <summary>Always applied directly.</summary>
    public AssistantMode Mode => AssistantMode.ApplyDirectly;

    public IReadOnlyList<Entity> Selection => _session.Ui.TakePickFirstSelection();

    /// <summary>
    /// The new session works on the same document and display-list supplier, and takes the same
    /// measurer, defaults, patterns, line types, spelling and heights.
    /// </summary>
    public EditorSession CreateSession(IEditorUi ui) =>
        new(_session.Document, ui, _displayList) { TextMeasurer = _session.TextMeasurer, Defaults = _session.Defaults, HatchPatterns = _session.HatchPatterns, LineTypes = _session.LineTypes, Spelling = _session.Spelling, AnnotationHeights = _session.AnnotationHeights };

    public AnnotationHeights AnnotationHeights => _session.AnnotationHeights;

    public (int Width, int Height) ViewSize => (1024, 768);

    public byte[]? RenderPng(int width, int height, BoundingBox3d? area)
    {
        DisplayList displayList = _displayList();
        if (displayList is null)
        {
            return null;
        }

        Viewport viewport = new Viewport();
        viewport.SetSize(width, height);
        // A given area takes precedence over the drawing's extents; an empty box leaves the
        // viewport unzoomed.
        BoundingBox3d bounds = area ?? displayList.Extents;
        if (!bounds.IsEmpty)
        {
            viewport.ZoomToBox(bounds, 0.05);
        }

        using SceneRenderer renderer = new SceneRenderer();
        using SkiaSharp.SKSurface surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
        renderer.Render(surface.Canvas, viewport, displayList, null, true);
        using SkiaSharp.SKImage image = surface.Snapshot();
        using SkiaSharp.SKData data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    public void ZoomTo(BoundingBox3d area)
    {
    }

    public Task<ApprovalDecision> RequestApprovalAsync(ApprovalRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(ApprovalDecision.Approve);

    public void Report(AssistantActivity activity)
    {
    }
}

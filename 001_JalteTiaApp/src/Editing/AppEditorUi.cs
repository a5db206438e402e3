using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.App.Editing;

/// <summary>
/// Bridges the editor layer to the shell for ONE open drawing: text prompts through the command
/// processor (it sees the command line first) and graphic selection through the drawing's viewport.
/// The session directs it at the right drawing as the active document changes; when nothing is
/// pending the command line is handed straight back.
/// </summary>
public sealed class AppEditorUi(CommandProcessor processor, CadCanvas canvas, Action<string> writeLine)
    : IEditorUi
{
    public EditorSession? Session { get; set; }

    /// <summary>
    /// This bridge always serves a live window, so it always reports itself as interactive.
    /// </summary>
    public bool IsInteractive => true;

    public bool PickFirst { get; set; } = true;

    public bool CommandPreview { get; set; } = true;

    /// <summary>The Drafting-settings dialog; the shell fills it. Null headless.</summary>
    public Func<DraftingSettingsTab, Task<bool>>? DraftingSettingsDialog { get; set; }

    /// <summary>
    /// Without a dialog this reports false, the same result as a cancelled dialog.
    /// </summary>
    public Task<bool> ShowDraftingSettingsAsync(DraftingSettingsTab tab) =>
        DraftingSettingsDialog?.Invoke(tab) ?? Task.FromResult(false);

    /// <summary>Choose which properties to match from a source entity; null when cancelled, or without a UI.</summary>
    public Func<Entity, MatchProperties, Task<MatchProperties?>>? MatchPropDialog { get; set; }

    public bool HasMatchPropDialog => MatchPropDialog != null;

    /// <summary>
    /// Null means either a cancelled dialog or no dialog at all. Callers that need to tell these
    /// apart check HasMatchPropDialog first.
    /// </summary>
    public Task<MatchProperties?> ShowMatchPropSettingsAsync(Entity source, MatchProperties current) =>
        MatchPropDialog?.Invoke(source, current) ?? Task.FromResult<MatchProperties?>(null);

    /// <summary>
    /// Converts the pick box's half size from pixels to drawing units at the current zoom. Zooming
    /// in shrinks the world tolerance.
    /// </summary>
    public double PickTolerance => canvas.Viewport.PixelsToWorld(canvas.PickHalfSize);

    /// <summary>
    /// With no session the aperture defaults to 10 pixels, which is then converted to world units
    /// like the pick box.
    /// </summary>
    public double ApertureTolerance => canvas.Viewport.PixelsToWorld(Session?.Drafting.Aperture ?? 10);

    public Vector3d? CursorPoint => canvas.InputPoint;

    public double ViewTwist => canvas.Viewport.Twist;

    public (double MinX, double MinY, double MaxX, double MaxY)? ViewBounds
    {
        get
        {
            var vp = canvas.Viewport;
            // A viewport one pixel wide or tall, or smaller, has no usable extent yet, for example
            // before the first layout, so no bounds are reported.
            if (vp.Width <= 1 || vp.Height <= 1)
                return null;
            // All four corners are mapped because a twisted view makes the screen rectangle a
            // rotated one in world space. The min and max over the corners give the enclosing
            // axis-aligned box.
            var corners = new[]
            {
                vp.ScreenToWorld(0, 0), vp.ScreenToWorld(vp.Width, 0),
                vp.ScreenToWorld(0, vp.Height), vp.ScreenToWorld(vp.Width, vp.Height),
            };
            return (corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y));
        }
    }

    public bool PromptAcceptsUndo => _activePrompt?.AcceptsUndo ?? false;
    private InputRequest? _activePrompt;

    /// <summary>
    /// Prompts can nest. The previous prompt is saved here and restored in the finally block, so
    /// after an inner prompt ends, the outer one's undo flag applies again.
    /// </summary>
    public async Task<UserInput> GetInputAsync(InputRequest request)
    {
        // Hand the prompt to the canvas FIRST, then open the command-line slot: text entry usually
        // lands synchronously, but a measurement dialog means it lands later.
        if (Session is { } s)
            canvas.BeginInput(new CanvasInput(request, s));
        var previous = _activePrompt;
        _activePrompt = request;
        try
        {
            // The canvas input began above only when a session is set. Without one, the prompt
            // goes to the command line alone.
            return await processor.RequestInputAsync(request.Prompt, request.AllowSpaces);
        }
        finally
        {
            // This is restored before the canvas input ends, and it runs even when the request
            // throws or is cancelled, so the canvas never keeps an abandoned prompt.
            _activePrompt = previous;
            canvas.EndInput();
        }
    }

    public void WriteLine(string text)
    {
        writeLine(text);
    }

    /// <summary>
    /// Opens the lot-style dialog and resolves the user's pick. In the shell (<see cref="LotStyleDialog"/>
    /// set) it is a real modal; otherwise it returns null.
    /// </summary>
    public Func<string, int, Task<string?>>? LotStyleDialog { get; set; }

    public bool HasLotStyleDialog => LotStyleDialog != null;

    /// <summary>
    /// Without a shell the style is left unchanged and the caller gets null.
    /// </summary>
    public Task<string?> ShowLotStyleDialogAsync(string styleJson, int lots) =>
        LotStyleDialog?.Invoke(styleJson, lots) ?? Task.FromResult<string?>(null);

    /// <summary>
    /// Waits just long enough for the shell to repaint between batches, so the progress log and the
    /// command line actually show something. Negligible against the geometry itself.
    /// </summary>
    public Task YieldForProgressAsync() =>
        WorkInline?.Invoke() == true ? Task.CompletedTask : Task.Delay(40);

    /// <summary>The shell's text screen — switches the main area to it; null without a UI.</summary>
    public Action? TextScreen { get; set; }

    /// <summary>Shows the text screen.</summary>
    public void ShowTextScreen() => TextScreen?.Invoke();

    /// <summary>
    /// When this returns true, long work and progress waits run on the calling thread.
    /// </summary>
    public System.Func<bool>? WorkInline { get; set; }

    /// <summary>
    /// Runs a long command's geometry on a background thread while the window stays alive.
    /// Without a shell (tests) it just runs inline — there is no window to freeze.
    /// </summary>
    public async Task<T> RunWorkAsync<T>(string title, bool cancellable, Func<WorkItem, T> work)
    {
        // The item is disposed in the finally block whether the work finishes, throws or is
        // cancelled, so no long-work entry is left open.
        var item = LongWork.Begin(title, cancellable);
        try
        {
            // When the shell asks for inline work, the job runs on the calling thread and the item
            // is still disposed afterwards.
            if (WorkInline?.Invoke() == true)
                return work(item);
            // The token only stops the task from starting if it is already cancelled; once
            // running, the work must watch the item itself to stop early.
            return await Task.Run(() => work(item), item.Token);
        }
        finally
        {
            item?.Dispose();
        }
    }

    public IReadOnlyList<Entity> TakePickFirstSelection()
    {
        // The selection is cleared even when PickFirst is off, so a stale selection never carries
        // into the next command.
        var entities = PickFirst ? canvas.Selection.ToList() : new List<Entity>();
        canvas.ClearSelection();
        return entities;
    }

    public void Highlight(IReadOnlyCollection<Entity> entities) => canvas.SetHighlight(entities);

    public void ShowStartMark(Vector3d? point) => canvas.StartMark = point;

    public void SetSelection(IReadOnlyList<Entity> entities) => canvas.SetSelection(entities);

    public void ZoomTo(double minX, double minY, double maxX, double maxY) =>
        canvas.ZoomWindow(minX, minY, maxX, maxY);

    /// <summary>
    /// Ask for a file path (export, import). The shell installs a native save/open dialog; without
    /// one (tests, headless) this returns null and the command reports that nothing was chosen.
    /// </summary>
    public Func<string, string, IReadOnlyList<string>, Task<string?>>? FileDialog { get; set; }

    public bool HasFileDialog => FileDialog != null;

    public Task<string?> PickFileAsync(string title, string filterName, IReadOnlyList<string> patterns) =>
        FileDialog?.Invoke(title, filterName, patterns) ?? Task.FromResult<string?>(null);

    /// <summary>Show a labelled property form; null when cancelled, or without a UI.</summary>
    public Func<FormRequest, Task<FormValues?>>? FormDialog { get; set; }

    public bool HasFormDialog => FormDialog != null;

    public Task<FormValues?> ShowFormAsync(FormRequest request) =>
        FormDialog?.Invoke(request) ?? Task.FromResult<FormValues?>(null);

    /// <summary>Edit raster brightness/contrast with a preview; null when cancelled or without a UI.</summary>
    public Func<JalteTia.Editor.Commands.ImageAdjustment, string, Task<JalteTia.Editor.Commands.ImageAdjustment?>>? ImageAdjustDialog { get; set; }

    public bool HasImageAdjustDialog => ImageAdjustDialog != null;

    public Task<JalteTia.Editor.Commands.ImageAdjustment?> ShowImageAdjustDialogAsync(
        JalteTia.Editor.Commands.ImageAdjustment current, string filePath) =>
        ImageAdjustDialog?.Invoke(current, filePath) ?? Task.FromResult<JalteTia.Editor.Commands.ImageAdjustment?>(null);

    /// <summary>Build a custom hatch pattern from a preview-and-apply dialog; null without a UI.</summary>
    public Func<HatchDialogState, Task<HatchDialogResult?>>? HatchDialog { get; set; }

    public bool HasHatchDialog => HatchDialog != null;

    /// <summary>Whether the ribbon area is up — ribbon-first leaves the old dialog to the palettes.</summary>
    public Func<bool>? IsRibbonVisible { get; set; }

    /// <summary>
    /// A missing callback counts as the ribbon being hidden.
    /// </summary>
    public bool RibbonVisible => IsRibbonVisible?.Invoke() == true;

    public Task<HatchDialogResult?> ShowHatchDialogAsync(HatchDialogState state) =>
        HatchDialog?.Invoke(state) ?? Task.FromResult<HatchDialogResult?>(null);

    /// <summary>Pick a linetype from a chooser and optionally load more from an .lin; null without a UI.</summary>
    public Func<LineTypeDialogState, Func<string, IReadOnlyList<LineTypeDialogItem>>, Task<LineTypeDialogResult?>>? LineTypeDialog { get; set; }

    public bool HasLineTypeDialog => LineTypeDialog != null;

    public Task<LineTypeDialogResult?> ShowLineTypeDialogAsync(
        LineTypeDialogState state, Func<string, IReadOnlyList<LineTypeDialogItem>> readFile) =>
        LineTypeDialog?.Invoke(state, readFile) ?? Task.FromResult<LineTypeDialogResult?>(null);

    /// <summary>Edit an inserted block's attributes; null when cancelled, or without a UI.</summary>
    public Func<string, IReadOnlyList<AttributeField>, Task<IReadOnlyList<string>?>>? AttributeDialog { get; set; }

    public bool HasAttributeDialog => AttributeDialog != null;

    public Task<IReadOnlyList<string>?> EditAttributesAsync(
        string blockName, IReadOnlyList<AttributeField> fields) =>
        AttributeDialog?.Invoke(blockName, fields) ?? Task.FromResult<IReadOnlyList<string>?>(null);

    /// <summary>Pick a block from the drawing to edit; null when cancelled, or without a UI.</summary>
    public Func<string, Task<string?>>? BlockEditDialog { get; set; }

    public bool HasBlockEditDialog => BlockEditDialog != null;

    public Task<string?> ChooseBlockToEditAsync(string suggested) =>
        BlockEditDialog?.Invoke(suggested) ?? Task.FromResult<string?>(null);

    /// <summary>Edit either text flavour's value; null when cancelled, or without a UI.</summary>
    public Func<TextEditRequest, Task<string?>>? TextEditor { get; set; }

    public bool HasTextEditor => TextEditor != null;

    public Task<string?> EditTextAsync(TextEditRequest request) =>
        TextEditor?.Invoke(request) ?? Task.FromResult<string?>(null);

    /// <summary>
    /// The urban-layers "add a confrontant" dialog; null until the shell installs it, and the command
    /// reports instead of prompting when nothing is installed.
    /// </summary>
    public Func<string, Task<bool>>? UrbanConfrontantsDialog { get; set; }

    public bool HasUrbanConfrontantsDialog => UrbanConfrontantsDialog != null;

    public Task<bool> ShowUrbanConfrontantsAsync(string propertyId) =>
        UrbanConfrontantsDialog?.Invoke(propertyId) ?? Task.FromResult(false);

    /// <summary>
    /// The ReURB project-manager "Confrontants" panel: every Urban Lot with its current confront text,
    /// editable in place. The handle is the lot to select when the panel opens. Null until the shell
    /// installs it; the command reports instead of showing nothing.
    /// </summary>
    public Func<ulong?, bool, Task<bool>>? ReurbConfrontantsDialog { get; set; }

    public bool HasReurbConfrontantsDialog => ReurbConfrontantsDialog != null;

    public Task<bool> ShowReurbConfrontantsAsync(ulong? lotHandle, bool perimeter) =>
        ReurbConfrontantsDialog?.Invoke(lotHandle, perimeter) ?? Task.FromResult(false);

    /// <summary>Runs the ReURB ownership-notice generators for the current set.</summary>
    public Func<Task<bool>>? ReurbNoticesDialog { get; set; }

    public bool HasReurbNoticesDialog => ReurbNoticesDialog != null;

    public Task<bool> ShowReurbNoticesAsync() => ReurbNoticesDialog?.Invoke() ?? Task.FromResult(false);

    /// <summary>The ReURB label-style dialog; null until the shell installs it.</summary>
    public Func<Task<bool>>? ReurbLabelStyleDialog { get; set; }

    public bool HasReurbLabelStyleDialog => ReurbLabelStyleDialog != null;

    public Task<bool> ShowReurbLabelStyleAsync() => ReurbLabelStyleDialog?.Invoke() ?? Task.FromResult(false);

    /// <summary>The ReURB contour dialog; null until the shell installs it.</summary>
    public Func<Task<bool>>? ReurbContourDialog { get; set; }

    public bool HasReurbContourDialog => ReurbContourDialog != null;

    public Task<bool> ShowReurbContourAsync() => ReurbContourDialog?.Invoke() ?? Task.FromResult(false);

    /// <summary>
    /// The confrontants panel opened at one side of the lot; without it the plain panel opens instead.
    /// </summary>
    public Func<ulong?, bool, int, Task<bool>>? ReurbConfrontantsAtDialog { get; set; }

    /// <summary>
    /// If the side-specific panel is not installed, this falls back to the plain panel, and the
    /// side index is dropped.
    /// </summary>
    public Task<bool> ShowReurbConfrontantsAtAsync(ulong? lotHandle, bool perimeter, int side) =>
        ReurbConfrontantsAtDialog?.Invoke(lotHandle, perimeter, side) ?? ShowReurbConfrontantsAsync(lotHandle, perimeter);

    /// <summary>Runs a command line through the processor and waits until no command runs.</summary>
    public async Task RunAppAsync(string commandLine)
    {
        processor.Submit(commandLine);
        while (processor.IsCommandActive)
            await Task.Delay(15);
    }
}

using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Work;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Drafting;

namespace JalteTia.Editor.Input;

/// <summary>
/// What a host gives the editor: replies to prompts, the command output, the pick-first selection
/// and, where it has them, dialogs. A headless host (scripts, tests) answers only the first part;
/// the dialogs report themselves absent and the view parts do nothing.
/// </summary>
public interface IEditorUi
{
    /// <summary>A live window that can show dialogs and previews.</summary>
    bool IsInteractive { get; }

    /// <summary>Half the pick box, in drawing units.</summary>
    double PickTolerance { get; }

    /// <summary>Half the snap aperture, in drawing units.</summary>
    double ApertureTolerance { get; }

    /// <summary>The cursor in the drawing, when it is over it.</summary>
    Vector3d? CursorPoint { get; }

    /// <summary>One reply to a prompt; null when the host has none left.</summary>
    Task<UserInput> GetInputAsync(InputRequest request);

    void WriteLine(string text);

    /// <summary>The objects selected before the command; the host's selection is cleared.</summary>
    IReadOnlyList<Entity> TakePickFirstSelection();

    void SetSelection(IReadOnlyList<Entity> entities);

    void Highlight(IReadOnlyCollection<Entity> entities) { }

    void ShowStartMark(Vector3d? point) { }

    /// <summary>The view's twist angle, in radians.</summary>
    double ViewTwist => 0;

    /// <summary>The drawing area the view shows; null without a view.</summary>
    (double MinX, double MinY, double MaxX, double MaxY)? ViewBounds => null;

    /// <summary>Zooms the view to a window of the drawing.</summary>
    void ZoomTo(double minX, double minY, double maxX, double maxY) { }

    /// <summary>Whether commands preview their result under the cursor.</summary>
    bool CommandPreview => false;

    bool RibbonVisible => false;

    void ShowTextScreen() { }

    /// <summary>Lets the host show progress between batches of long work.</summary>
    Task YieldForProgressAsync() => Task.CompletedTask;

    /// <summary>Runs long work; without a host it runs inline.</summary>
    async Task<T> RunWorkAsync<T>(string title, bool cancellable, Func<WorkItem, T> work)
    {
        using WorkItem item = LongWork.Begin(title, cancellable);
        await Task.CompletedTask;
        return work(item);
    }

    Task<bool> ShowDraftingSettingsAsync(DraftingSettingsTab tab) => Task.FromResult(false);

    bool HasMatchPropDialog => false;

    Task<MatchProperties?> ShowMatchPropSettingsAsync(Entity source, MatchProperties current) =>
        Task.FromResult<MatchProperties?>(null);

    bool HasFileDialog => false;

    Task<string?> PickFileAsync(string title, string filterName, IReadOnlyList<string> patterns) =>
        Task.FromResult<string?>(null);

    bool HasFormDialog => false;

    Task<FormValues?> ShowFormAsync(FormRequest request) => Task.FromResult<FormValues?>(null);

    bool HasImageAdjustDialog => false;

    Task<ImageAdjustment?> ShowImageAdjustDialogAsync(ImageAdjustment current, string filePath) =>
        Task.FromResult<ImageAdjustment?>(null);

    bool HasHatchDialog => false;

    Task<HatchDialogResult?> ShowHatchDialogAsync(HatchDialogState state) =>
        Task.FromResult<HatchDialogResult?>(null);

    bool HasLotStyleDialog => false;

    Task<string?> ShowLotStyleDialogAsync(string styleJson, int lots) => Task.FromResult<string?>(null);

    bool HasReurbConfrontantsDialog => false;

    Task<bool> ShowReurbConfrontantsAsync(ulong? lotHandle, bool perimeter) => Task.FromResult(false);

    bool HasUrbanConfrontantsDialog => false;

    Task<bool> ShowUrbanConfrontantsAsync(string propertyId) => Task.FromResult(false);

    bool HasReurbNoticesDialog => false;

    Task<bool> ShowReurbNoticesAsync() => Task.FromResult(false);

    bool HasReurbLabelStyleDialog => false;

    Task<bool> ShowReurbLabelStyleAsync() => Task.FromResult(false);

    bool HasReurbContourDialog => false;

    Task<bool> ShowReurbContourAsync() => Task.FromResult(false);

    bool HasLineTypeDialog => false;

    Task<LineTypeDialogResult?> ShowLineTypeDialogAsync(
        LineTypeDialogState state, Func<string, IReadOnlyList<LineTypeDialogItem>> readFile) =>
        Task.FromResult<LineTypeDialogResult?>(null);

    bool HasAttributeDialog => false;

    Task<IReadOnlyList<string>?> EditAttributesAsync(string blockName, IReadOnlyList<AttributeField> fields) =>
        Task.FromResult<IReadOnlyList<string>?>(null);

    bool HasBlockEditDialog => false;

    Task<string?> ChooseBlockToEditAsync(string suggested) => Task.FromResult<string?>(null);

    bool HasTextEditor => false;

    Task<string?> EditTextAsync(TextEditRequest request) => Task.FromResult<string?>(null);
}

/// <summary>What a prompt asks the host for.</summary>
public sealed class InputRequest
{
    public required string Prompt { get; init; }

    public InputKind Kind { get; init; }

    public KeywordList Keywords { get; init; } = KeywordList.None;

    public Vector3d? BasePoint { get; init; }

    /// <summary>Entities drawn for a cursor position.</summary>
    public Func<Vector3d, IReadOnlyList<Entity>>? Preview { get; init; }

    /// <summary>Entities shown as what a pick at the cursor would remove.</summary>
    public Func<Vector3d, IReadOnlyList<Entity>>? RemovalPreview { get; init; }

    public Func<Vector3d, IReadOnlyList<Entity>>? DottedPreview { get; init; }

    public OsnapModes? OsnapOverride { get; init; }

    /// <summary>What a box from <see cref="BasePoint"/> to the cursor selects (window or crossing), when it selects.</summary>
    public SelectionArea? Selects { get; init; }

    public IReadOnlyList<Vector3d> TrackPoints { get; init; } = Array.Empty<Vector3d>();

    public bool ObjectCursor { get; init; }

    public DynamicDimensions? Dimensions { get; init; }

    public IReadOnlyList<PickVertex>? PickVertices { get; init; }

    public PickFilter? Pick { get; init; }

    public Func<bool>? Tab { get; init; }

    public Func<string?>? Status { get; init; }

    /// <summary>Whether the reply may hold spaces (text), rather than ending at the first.</summary>
    public bool AllowSpaces { get; init; }

    /// <summary>Whether the prompt takes an undo request.</summary>
    public bool AcceptsUndo { get; init; }
}

/// <summary>One reply from the host.</summary>
public abstract record UserInput;

/// <summary>Typed text (coordinates, numbers, keywords, or empty for Enter).</summary>
public sealed record TextInput(string Text) : UserInput;

/// <summary>
/// A point given in the drawing; <paramref name="Pick"/> is the index of the picked vertex of
/// <see cref="InputRequest.PickVertices"/>, or -1.
/// </summary>
public sealed record PointInput(Vector3d Point, bool Shift = false, bool Ctrl = false, int Pick = -1) : UserInput
{
    /// <summary>The object under the pick box, when the request had a pick filter.</summary>
    public PickHit? Hit { get; init; }
}

/// <summary>A vertex a point prompt offers for picking, with the bulge of the piece leaving it.</summary>
public sealed record PickVertex(Vector3d Position, double Bulge = 0)
{
    /// <summary>What a pick of the vertex is called in the tip.</summary>
    public string Name { get; init; } = string.Empty;
}

/// <summary>What the in-place text editor edits.</summary>
public sealed record TextEditRequest(Entity Target, string Value, bool IsNewText)
{
    /// <summary>True for multiline text.</summary>
    public bool Multiline => Target is MText;

    /// <summary>The height of the text box, in drawing units; 0 when it follows the text.</summary>
    public double BoxHeight { get; set; }

    /// <summary>The MTEXT settings the editor changes.</summary>
    public MTextAdjustments Adjustments { get; } = new();
}

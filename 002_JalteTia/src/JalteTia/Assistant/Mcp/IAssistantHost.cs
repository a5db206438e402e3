using System.Text.Json.Nodes;

using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Geo;
using JalteTia.Geo.Points;
using JalteTia.Rendering;

namespace JalteTia.Assistant.Mcp;

/// <summary>Services the assistant's tools ask of the hosting editor.</summary>
public interface IAssistantHost
{
    /// <summary>Runs work through the host and waits for its result.</summary>
    Task<T> InvokeAsync<T>(Func<Task<T>> work);

    /// <summary>Runs a long job under <paramref name="title"/>, with progress and cancellation. The
    /// default runs the work unobserved, for a host with nothing to show.</summary>
    Task<T> BusyAsync<T>(string title,
                         Func<IProgress<WorkProgress>, CancellationToken, T> work) =>
        Task.FromResult(work(new Progress<WorkProgress>(), CancellationToken.None));

    /// <summary>Current document, or null.</summary>
    Document? Document { get; }

    /// <summary>Document name in chat context.</summary>
    string DocumentName { get; }

    /// <summary>True while a command is running and editing is blocked.</summary>
    bool IsCommandActive { get; }

    /// <summary>Current assistant mode.</summary>
    AssistantMode Mode { get; }

    /// <summary>Creates an editor session driven through <paramref name="ui"/>.</summary>
    EditorSession CreateSession(IEditorUi ui);

    /// <summary>Renders the document to a PNG image.</summary>
    byte[] RenderPng(int width, int height, BoundingBox3d? area);

    /// <summary>Same as <see cref="RenderPng(int,int,BoundingBox3d?)"/>, but renders the document as
    /// it is now. The default falls back to <see cref="RenderPng(int,int,BoundingBox3d?)"/>.</summary>
    byte[] RenderFreshPng(int width, int height, BoundingBox3d area) =>
        RenderPng(width, height, area);

    /// <summary>Renders one block definition on its own. Returns null by default.</summary>
    byte[]? RenderBlockPng(Document document, BlockDefinition block, int width, int height) => null;

    /// <summary>Opens a live-preview capture scope, or null when the host cannot capture live
    /// (the default).</summary>
    ILiveCapture? BeginLiveCapture() => null;

    /// <summary>Highlights the listed entities in the drawing area. Default: no-op.</summary>
    void Highlight(IReadOnlyList<Entity> entities) { }

    /// <summary>PNG of the drawing at the given world bounds drawn over <paramref name="map"/>.
    /// Default: null.</summary>
    byte[]? RenderOverMap(int width, int height, BoundingBox3d area, MapUnderlay map) => null;

    /// <summary>Drawing file operations behind the host's dialogs, or null (the default).</summary>
    IAssistantFiles? Files => null;

    /// <summary>Native file dialogs, or null (the default).</summary>
    IAssistantDialogs? Dialogs => null;

    /// <summary>Plotting services, or null (the default).</summary>
    IAssistantPlotter? Plotter => null;

    /// <summary>Project packaging services, or null (the default).</summary>
    IProjectPackager? Packager => null;

    /// <summary>Imagery services, or null (the default).</summary>
    IAssistantImagery? Imagery => null;

    /// <summary>Measures a value inside a docked panel's dialog. Null means the host cannot do it.</summary>
    JsonObject? MeasureDialog(string dialog) => null;

    /// <summary>Shows or hides a docked panel's window. The default returns false.</summary>
    bool SetPanelVisible(string panel, bool visible) => false;

    /// <summary>The drawing area size in pixels.</summary>
    (int Width, int Height) ViewSize { get; }

    /// <summary>Zooms the drawing view to a world window.</summary>
    void ZoomTo(BoundingBox3d area);

    /// <summary>Asks the user to approve a request.</summary>
    Task<ApprovalDecision> RequestApprovalAsync(ApprovalRequest request, CancellationToken cancellationToken);

    /// <summary>Records one tool run, as it happens.</summary>
    void Report(AssistantActivity activity);

    /// <summary>Current selection as entities with stable ids.</summary>
    IReadOnlyList<Entity> Selection { get; }

    /// <summary>Per-drawing profile defaults, or null (the default).</summary>
    IReadOnlyDictionary<string, string>? ProfileDefaults => null;

    /// <summary>Remembers the profile for this drawing. The default keeps nothing.</summary>
    void RememberProfile(IReadOnlyDictionary<string, string> values) { }

    /// <summary>Forgets the given profile tags. A no-op by default.</summary>
    void ForgetProfile(IReadOnlyCollection<string> tags) { }

    /// <summary>Refreshes this drawing's documents. A no-op by default.</summary>
    void RefreshDocuments() { }

    /// <summary>Saves the document template texts as the user's templates.</summary>
    void SaveDocumentTemplates(IReadOnlyDictionary<string, string> texts) =>
        DocTemplates.User = DocTemplates.FromSettings(DocTemplates.ToSettings(texts));

    /// <summary>Text heights for generated annotations.</summary>
    AnnotationHeights AnnotationHeights => AnnotationHeights.Default;

    /// <summary>Point style library, or null.</summary>
    PointProfileLibrary? PointProfiles => null;

    /// <summary>Folder that backs up the drawing images the model places or imports, or null.</summary>
    string? AttachmentsFolder => null;

    /// <summary>Whether an imported SIGEF parcel keeps its original colors.</summary>
    bool SigefOriginalColors => false;

    /// <summary>Google Maps geocoding client, or null.</summary>
    GoogleMapsClient? MapsClient => null;

    /// <summary>Default text for survey-plan prompts, or null for a host that keeps none.</summary>
    string? SituationDefaults => null;
}

/*
 * Holds state only, with no methods: one non-nullable panel reference, nullable panels and
 * bridges, and delegate fields that take a dialog window and return a task for its result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Editing;
using JalteTia.App.Services;
using JalteTia.Core.Entities;
using JalteTia.Core.Layers;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Drafting;
using JalteTia.Rendering.Settings;
using JalteTia.Rendering.Text;

namespace JalteTia.App;

/// <summary>The rest of the window's state fields: its dock panels, some dialog hooks and the remote bridges.</summary>
public partial class MainWindow
{
    JalteTia.App.Controls.BlocksPanel _blocksPanel;
    /// <summary>
    /// Takes the image window and yields a DocInsert through its task; it is nullable, so it may be
    /// left unset.
    /// </summary>
    Func<JalteTia.App.Dialogs.DocImageWindow, System.Threading.Tasks.Task<JalteTia.Assistant.Engineering.DocInsert>>? _docImageDialog;
    Func<PublishList, JalteTia.App.Dialogs.PublishDialogContext, System.Threading.Tasks.Task>? _publishDialog;
    /// <summary>
    /// Its task yields a string for the given memorial window.
    /// </summary>
    Func<SigefMemorialWindow, System.Threading.Tasks.Task<string>>? _sigefMemorialPreview;
    /// <summary>
    /// A second field of the same RemoteBridge type as _remoteBridge below.
    /// </summary>
    JalteTia.Assistant.Mcp.Remote.RemoteBridge? gallebexBrowserBridge;
    JalteTia.App.Dialogs.PointsPanel? _pointsPanel;
    LoteamentoPanel? _loteamentoPanel;
    ReurbPanel? _reurbPanel;
    SurfacesPanel? _surfacesPanel;
    JalteTia.Assistant.Mcp.Remote.RemoteBridge? _remoteBridge;
}

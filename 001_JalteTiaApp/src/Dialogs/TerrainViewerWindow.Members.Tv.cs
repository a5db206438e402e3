using Avalonia.Controls.Primitives;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>The window's switches and the other members its parts read that no part declares.</summary>
public sealed partial class TerrainViewerWindow
{
    readonly ToggleButton studyToggle = new();
    readonly ToggleButton contoursToggle = new();
    readonly ToggleButton skyToggle = new();
    readonly ToggleButton waterLevelToggle = new();
    readonly ToggleButton waterPathsToggle = new();
    readonly ToggleButton perspectiveToggle = new();
    readonly ToggleButton compareToggle = new();
    readonly ToggleButton inertiaToggle = new();
    readonly NumberField waterLevelField;
    bool levelSyncing;
}

using Avalonia.Controls;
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
    readonly ToggleButton pitsCheck = new();
    readonly Button rainButton = new();
    readonly Button clearRainButton = new();
    readonly TextBlock pitsSummary = new();
    readonly ToggleButton topViewToggle = new();
    readonly ToggleButton measureToggle = new();
    readonly ToggleButton profileToggle = new();
    readonly ToggleButton spinToggle = new();
    readonly ToggleButton perspectiveToolToggle = new();
    readonly ToggleButton inertiaToolToggle = new();
    readonly Button generateButton = new();
    readonly Button retargetButton = new();
    readonly Button sketchButton = new();
    readonly Button undoButton = new();
    readonly Button undoAllButton = new();
    readonly Border routeBar = new();
}

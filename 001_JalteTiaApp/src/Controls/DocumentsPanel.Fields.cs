/*
 * Keeps read-only references to the panel's controls; being readonly, each is assigned only while
 * the object is constructed, and the other partial parts read them afterwards.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Controls;

/// <summary>
/// The fields the constructor (DocumentsPanel.Constructor.cs) sets and the other parts use that
/// DocumentsPanel.cs leaves out of its list.
/// </summary>
public sealed partial class DocumentsPanel
{
    private readonly Dictionary<DocKind, ToggleButton> _kindToggles;
    private readonly Button _approveButton;
    private readonly Button _rejectButton;
    private readonly CheckBox _titleCheck;
    /// <summary>
    /// SaveOptions turns this box into WholeProperty, _drawingsMarkers into VertexTable and
    /// _drawingsHyd into OwnerSignsMemorial; only a checked box gives true, so an indeterminate box
    /// counts as off.
    /// </summary>
    private readonly CheckBox _drawingsSif;
    private readonly CheckBox _drawingsMarkers;
    private readonly CheckBox _drawingsHyd;
    private readonly CheckBox _drawingsPrintVisible;
    private readonly CheckBox _drawingsPrintAssistant;
    private readonly Button _directBrand;
    private readonly List<(Button Button, int Index)> _directPicks;
    private readonly CheckBox _engineeringOptionCheck;
    private readonly Button _approveStepButton;
    private readonly Button _rejectStepButton;
    private readonly Button _basePlanButton;
    private readonly Button _openPdfButton;
    private readonly Button _previewButton;
}

using JalteTia.App.Editing;
using JalteTia.Core.Geometry;

namespace JalteTia.App.Controls;

public sealed partial class CadCanvas
{
    /// <summary>The cursor's world point for the prompt in progress (the snapped target when a snap holds); null without a prompt or off the canvas.</summary>
    public Vector3d? InputPoint => _input is null ? null : _cursorWorld;

    /// <summary>Hands a prompt to the canvas: clicks then answer it (PointPicked) and the cursor tracks snaps and previews for it.</summary>
    public void BeginInput(CanvasInput input)
    {
        _input = input;
        input.Canvas = this;
        CanvasInput.Current = input;
        _previewEntities = null;
        if (_cursorCanvas is { } screen) UpdateCursor(screen);
        InvalidateOverlay();
    }

    /// <summary>Ends the prompt: its cursor point, snap marker, guides and preview go with it.</summary>
    public void EndInput()
    {
        if (ReferenceEquals(CanvasInput.Current, _input)) CanvasInput.Current = null;
        _input = null;
        _cursorWorld = null;
        _snap = null;
        _rubberband = null;
        _acquiredPath = null;
        _previewEntities = null;
        SetPreview(null, default);
        InvalidateOverlay();
    }
}

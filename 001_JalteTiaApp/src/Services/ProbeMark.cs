namespace JalteTia.App.Services;

/// <summary>The named points in a frame that <see cref="FrameProbe"/> records.</summary>
public enum ProbeMark
{
    UpdateStart, UpdateEnd,
    SceneStart, SceneEnd,
    PreviewStart, PreviewEnd,
    OverlayStart, OverlayLocked, OverlayUi, OverlayEnd,
}

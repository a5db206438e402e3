using Avalonia;

namespace JalteTia.App.Controls.Terrain3D;

/// <summary>One anchored, non-interactive label: its kind, id, text, layout box, anchor point
/// and whether it was displaced from its anchor.</summary>
public sealed record OverlayLabel(
    OverlayLabelKind Kind, int Id, string Text, Rect Box, Point Anchor, bool Displaced);

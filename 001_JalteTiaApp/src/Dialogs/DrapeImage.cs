namespace JalteTia.App.Dialogs;

/// <summary>An image laid over the terrain: RGBA bytes, their size in pixels, and the credit line
/// shown with it (empty when none is due).</summary>
public sealed record DrapeImage(byte[] Rgba, int Width, int Height, string Attribution);

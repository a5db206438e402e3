namespace JalteTia.Editor.Geometry;

/// <summary>
/// Result of a corner trim:
/// two trimmed segments + the bridge segment between them.
/// </summary>
public sealed record CornerResult(Seg First, Seg Second, Seg Bridge);

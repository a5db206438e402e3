namespace JalteTia.App.Controls.Terrain3D;

/// <summary>The part of the view cube a region belongs to.</summary>
public enum ViewCubePart { Cube, Neighbor, Ring, CompassLetter, Home, Roll }

/// <summary>The kind of an overlay label (no kind is named by the callers yet).</summary>
public enum OverlayLabelKind { }

/// <summary>The kind of a route-draft edit (no kind is named by the callers yet).</summary>
public enum RouteEditKind { }

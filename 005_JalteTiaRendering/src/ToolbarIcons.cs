namespace JalteTia.Rendering;

/// <summary>
/// Kinds of object snap a marker can be drawn for.
/// </summary>
public enum SnapMarker
{
    Endpoint,
    Midpoint,
    Center,
    Node,
    Quadrant,
    Intersection,
    Insertion,
    Perpendicular,
    Tangent,
    Nearest,
    ApparentIntersection,
    Extension,
    Parallel,
    GeometricCenter
}

/// <summary>
/// Cursor shapes for no pick, point pick and object pick.
/// </summary>
public enum CursorStyle
{
    Idle,
    Point,
    Object
}

public enum SelectionBoxMode { Window, Crossing }

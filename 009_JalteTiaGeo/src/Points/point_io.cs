/*
 * Enumerates field separator styles and coordinate system kinds for point data.
 */
namespace JalteTia.Geo.Points;

public enum PointSeparator { Comma, Semicolon, Tab, Space, Spaces, Other, FixedWidth }

public enum PointSystemKind { Projected, Geographic, Local }

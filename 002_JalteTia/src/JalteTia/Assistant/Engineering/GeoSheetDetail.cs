/*
 * Immutable positional record holding a letter, two integers and three rectangles, compared by
 * value.
 */
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering;

public sealed record GeoSheetDetail(
    string Letter,
    Rect2d Region,
    int Requested,
    int Scale,
    Rect2d Viewport,
    Rect2d Box);

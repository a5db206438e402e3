using System.Collections.Generic;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Grid reference geometry for the drawing scene: lines, center marks,
/// labels, bounds, outer rectangle and format.
/// </summary>
public sealed record GeoGridReference(
    IReadOnlyList<(Vector3d A, Vector3d B)> Lines,
    IReadOnlyList<(Vector3d A, Vector3d B)> CenterMarks,
    IReadOnlyList<(string Text, Vector3d At)> Labels,
    IReadOnlyList<double> XBounds,
    IReadOnlyList<double> YBounds,
    Rect2d Outer,
    string Format,
    Vector3d FormatAt,
    bool FormatVertical);

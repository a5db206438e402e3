using System.Collections.Generic;

namespace JalteTia.App.Controls.Terrain3D;

/// <summary>
/// One named 3D label. Position is drawing X/Y; the elevation column is resolved at render
/// time to drape above the surface. <paramref name="Strong"/> draws with a brighter stroke so
/// the hybrid coordinate grid is legible over the textured terrain.
/// </summary>
public sealed record SceneLabel(double X, double Y, string Text, bool Strong = false);

/// <summary>A 3D polyline run. Closed lines wrap last→first; open lines do not.</summary>
public sealed record SceneLine(
    IReadOnlyList<(double X, double Y)> Points,
    bool Closed);

/// <summary>
/// One toggle-able scene layer. The <paramref name="Key"/> is the layer name for
/// reconstructed CAD layers, "`$PROPERTY" for the engineered property synth, or any
/// synthetic key the environment adds. <paramref name="Property"/> distinguishes the
/// computed synthetic layer from real CAD layers for project-file save/load.
/// </summary>
public sealed record SceneLayer(
    string Key,
    string Title,
    bool Property,
    (float R, float G, float B) Color,
    IReadOnlyList<SceneLine> Lines,
    IReadOnlyList<(double X, double Y)> Dots,
    IReadOnlyList<SceneLabel> Labels,
    bool On);

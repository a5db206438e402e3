using JalteTia.Core.Geometry;

namespace JalteTia.App;

/// <summary>A survey vertex the user picked in the drawing: where it is.</summary>
public sealed record SurveyVertexPick(Vector3d Point);

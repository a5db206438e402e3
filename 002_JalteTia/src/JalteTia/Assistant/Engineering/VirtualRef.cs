using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// A virtual reference vertex: a named position with an optional height and its standard
/// deviations per axis.
/// </summary>
public sealed record VirtualRef(string Name, Vector3d Position, double? Height, double SigmaE, double SigmaN, double SigmaH);

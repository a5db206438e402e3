using JalteTia.Core.Entities;

namespace JalteTia.Assistant.Engineering;

/// <summary>A line the point import drew through the points of one code: the code, its layer, its length in drawing units, whether it closes, how many points it joins, and the polyline.</summary>
public sealed record PointLineInfo(string Code, string Layer, double Length, bool Closed, int Points, Polyline Polyline);

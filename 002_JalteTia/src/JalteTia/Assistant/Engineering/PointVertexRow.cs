using System.Globalization;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One memorial row in topographic order. <see cref="Insert"/> ties the coordinate to its vertex
/// when the drawing has one; <see cref="Point"/> carries the NFP row when a pairing exists.
/// </summary>
public sealed record PointVertexRow(
    int Sequence,
    Vector3d Position,
    Insert? Insert,
    SurveyPoint? Point)
{
    /// <summary>True when a drawn vertex matched this coordinate.</summary>
    public bool Matched => Insert is not null;

    /// <summary>NFP id, or the vertex coordinate as a stable fallback.</summary>
    public string Id => Point?.Name ?? string.Create(CultureInfo.InvariantCulture, $"{StringTable.aqQ()}{Position.X:F2},{Position.Y:F2}");
}

using System;
using System.Collections.Generic;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Geometry;

namespace AreaTracing;

/// <summary>
/// Everything needed to draw a map sheet: options, scale, frame, north data,
/// legend, outlines, context lines and the sheet's textual and image data.
/// </summary>
internal sealed record SheetDrawing(
    GeoBlockOptions Options,
    int Scale,
    double PaperPerUnit,
    double MetersPerUnit,
    GeoGridFrame Frame,
    GeoNorthData North,
    IReadOnlyList<GeoLegendEntry> Legend,
    IReadOnlyList<IReadOnlyList<Vector3d>> Outlines,
    Func<List<(Vector3d, Vector3d)>> Context,
    string Town,
    string Uf,
    string Image)
{
    public bool StampProjection { get; init; }

    /// <summary>
    /// Init-only; a copy made with 'with' can change it, otherwise it stays 0.3.
    /// </summary>
    public double LegendDashScale { get; init; } = 0.3;

    /// <summary>
    /// Defaults to an empty list, so callers can enumerate it without a null check unless an
    /// initializer assigns null.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

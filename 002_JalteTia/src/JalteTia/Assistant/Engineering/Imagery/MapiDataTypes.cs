using SkiaSharp;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Imagery;

/// <summary>
/// Plan-space synthetic content drawn for reference: overlay patches, the thicker
/// polygon-edge "strips", and the localization marker.
/// </summary>
/// <param name="Polygon">The polygon's vertices in plan coordinates, in order.</param>
/// <param name="Color">RGBA.</param>
public sealed record SyntheticPatch(IReadOnlyList<Vector3d> Polygon, SKColor Color);

/// <summary>The thicker "strip" along an overlay polygon's edge.</summary>
/// <param name="Axis">The edge segment's points in plan coordinates.</param>
/// <param name="Width">Strip width.</param>
/// <param name="Color">RGBA.</param>
public sealed record SyntheticStrip(IReadOnlyList<Vector3d> Axis, double Width, SKColor Color);

/// <summary>
/// The localization marker at a plan point.
/// </summary>
/// <param name="Center">Plan coordinates.</param>
/// <param name="Radius">Marker radius.</param>
/// <param name="Color">RGBA.</param>
public sealed record SyntheticMarker(Vector3d Center, double Radius, SKColor Color);

using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Geo.Projections;

namespace JalteTia.Geo.Points;

/// <summary>Coordinate conversion between point profiles and drawing coordinates.</summary>
public static class PointCoordinates
{
    /// <summary>UTM zone (1..60) for a longitude in degrees.</summary>
    public static int Zone(double lonDegrees) =>
        Math.Clamp((int)Math.Floor((lonDegrees + 180d) / 6d) + 1, 1, 60);

    /// <summary>Maps a UTM hemisphere and zone to its SIRGAS 2000 EPSG code, or null.</summary>
    /// <param name="zone">The UTM zone.</param>
    /// <param name="south">True for the southern hemisphere.</param>
    /// <returns>The EPSG code or null.</returns>
    public static int? SirgasUtm(int zone, bool south)
    {
        // Southern codes start after 31960 and northern after 31954, so zone 23 south gives 31983;
        // the result is kept only if the registry holds a Transverse Mercator system under it.
        int epsg = south ? 31960 + zone : 31954 + zone;
        return CoordinateSystems.Find(epsg) is TransverseMercatorSystem ? epsg : null;
    }

    /// <summary>
    /// Coordinate system of a profile's source values (null for a local profile or a
    /// projected profile without an EPSG).
    /// </summary>
    /// <param name="p">The profile.</param>
    /// <returns>The source system.</returns>
    public static CoordinateSystem? SourceSystem(PointProfile p)
    {
        if (p.System == PointSystemKind.Local)
        {
            return null;
        }
        if (p.System == PointSystemKind.Geographic)
        {
            // A geographic profile without an EPSG defaults to 4674; an unknown or projected code
            // throws instead of returning null.
            CoordinateSystem geo = CoordinateSystems.Find(p.Epsg ?? 4674)
                ?? throw new ArgumentException($"Unknown geographic EPSG {p.Epsg}.");
            return geo.IsGeographic ? geo : throw new ArgumentException($"{geo} is not geographic.");
        }

        // A projected profile without an EPSG yields null, and callers then treat its values as
        // already being in the drawing's grid.
        if (p.Epsg is not int epsg)
        {
            return null;
        }
        CoordinateSystem sys = CoordinateSystems.Find(epsg)
            ?? throw new ArgumentException($"Unknown EPSG {epsg}.");
        // A geographic EPSG on a projected profile throws, so the projected paths never receive
        // degrees.
        return sys.IsGeographic
            ? throw new ArgumentException($"{sys} is geographic; use a Geographic profile.")
            : sys;
    }

    /// <summary>
    /// Places points into drawing coordinates. A geographic profile is projected onto the
    /// drawing's grid or, without a drawing, onto the SIRGAS 2000 UTM zone matching the
    /// points' longitude. A projected source equal to the drawing is taken as is.
    /// </summary>
    /// <param name="points">The points.</param>
    /// <param name="p">The profile the points were read with.</param>
    /// <param name="drawing">The drawing georeference, or null.</param>
    /// <returns>The placed vertices and a human-readable destination.</returns>
    public static PointPlacement Place(
        IReadOnlyList<SurveyPoint> points, PointProfile p, GeoLocation? drawing)
    {
        CoordinateSystem? source = SourceSystem(p);
        DrawingGeoreference? georeference =
            drawing is null ? null : DrawingGeoreference.Create(drawing);

        var vertices = new List<Vector3d>(points.Count);
        string destination;

        if (p.System == PointSystemKind.Local)
        {
            vertices.AddRange(points.Select(b => new Vector3d(
                b.East ?? 0d, b.North ?? 0d, 0d)));
            return new(vertices, "drawing coordinates (local)", null);
        }
        if (p.System != PointSystemKind.Geographic)
        {
            if (georeference is null)
            {
                vertices.AddRange(points.Select(b => new Vector3d(
                    b.East ?? 0d, b.North ?? 0d, 0d)));
                // Without a georeference the projected values are copied unchanged, so the
                // destination text only names the source system.
                destination = source is null
                    ? "drawing has no georeference" : "drawing coordinates (" + source.Name + ")";
                return new(vertices, destination, null);
            }
            // A missing source system or one equal to the drawing's EPSG skips the lat/long round
            // trip and only applies the drawing's own offset.
            if (source is null || source.Epsg == georeference.System.Epsg)
            {
                // Already the drawing's own grid — no conversion step.
                vertices.AddRange(points.Select(b => georeference.FromSystem(
                    b.East ?? 0, b.North ?? 0)));
                destination = "drawing coordinates ("
                    + "taken as " + georeference.System.Name + ")";
                return new(vertices, destination, null);
            }

            // Projected source → geographic → drawing grid.
            foreach (SurveyPoint point in points)
            {
                (double latitude, double longitude) =
                    source.ToLatLong(point.East ?? 0, point.North ?? 0);
                vertices.Add(georeference.FromLatLong(latitude, longitude));
            }
            destination = "drawing grid (" + source.Name
                + " → " + georeference.System.Name + ")";
            return new(vertices, destination, null);
        }

        // Geographic source → drawing grid, or the UTM zone of the points.
        List<(double Latitude, double Longitude)> latLong = [.. points.Select(b =>
            source!.ToLatLong(b.Longitude ?? 0, b.Latitude ?? 0))];
        if (georeference is not null)
        {
            vertices.AddRange(latLong.Select(ll => georeference.FromLatLong(
                ll.Latitude, ll.Longitude)));
            destination = "drawing coordinates (" + source!.Name
                + " → " + georeference.System.Name + ")";
            return new(vertices, destination, null);
        }
        // Checked after the georeference branch because averaging an empty list would throw.
        if (latLong.Count == 0)
        {
            return new(vertices, "no points with a position", null);
        }

        double lat0 = latLong.Average(ll => ll.Latitude);
        double lon0 = latLong.Average(ll => ll.Longitude);
        // Zone and hemisphere come from the mean position, so all points share one grid even when
        // they straddle a zone edge. Example: mean longitude -47.9 gives zone floor(132.1/6)+1 =
        // 23, south when mean latitude is negative.
        int? epsg = SirgasUtm(Zone(lon0), lat0 < 0);
        // When the SIRGAS code for that zone is not a known Transverse Mercator system, placement
        // falls back to 31984; the chosen code is returned so FromDrawing can later receive it as
        // autoEpsg.
        int code = epsg ?? 31984;
        CoordinateSystem target = CoordinateSystems.Find(code)!;
        vertices.AddRange(latLong.Select(ll => target.FromLatLong(ll.Latitude, ll.Longitude))
            .Select(xy => new Vector3d(xy.Item1, xy.Item2, 0d)));
        return new(vertices, "drawing coordinates (" + target.Name + ")", code);
    }

    /// <summary>
    /// Writes a drawing vertex back into the coordinate fields, converting it from the
    /// drawing's grid to the profile's own system.
    /// </summary>
    /// <param name="point">The point being edited.</param>
    /// <param name="position">The new drawing position.</param>
    /// <param name="p">The profile the points are read with.</param>
    /// <param name="drawing">The drawing georeference, or null.</param>
    /// <param name="autoEpsg">An EPSG chosen for a projected profile, or null.</param>
    /// <returns>The updated point.</returns>
    public static SurveyPoint FromDrawing(
        SurveyPoint point, Vector3d position, PointProfile p, GeoLocation? drawing,
        int? autoEpsg)
    {
        CoordinateSystem? source = SourceSystem(p);
        DrawingGeoreference? georeference =
            drawing is null ? null : DrawingGeoreference.Create(drawing);

        switch (p.System)
        {
            case PointSystemKind.Local:
                // Local points clear latitude and longitude so stale geographic values do not
                // linger beside the new East/North.
                return point with
                {
                    East = position.X,
                    North = position.Y,
                    Latitude = null,
                    Longitude = null,
                };
            case PointSystemKind.Geographic:
                (double Latitude, double Longitude) ll;
                // The drawing georeference takes priority over autoEpsg, mirroring Place, which
                // only picks a UTM zone when there is no drawing.
                if (georeference is not null)
                {
                    ll = georeference.ToLatLong(position);
                }
                else if (autoEpsg is int chosenEpsg && CoordinateSystems.Find(chosenEpsg) is { } chosen)
                {
                    ll = chosen.ToLatLong(position.X, position.Y);
                }
                else
                {
                    // With neither a georeference nor a known autoEpsg there is no grid to invert,
                    // so the point is returned unchanged.
                    return point;
                }

                (double SourceLon, double SourceLat) = source!.FromLatLong(ll.Latitude, ll.Longitude);
                return point with { Latitude = SourceLat, Longitude = SourceLon };
            default:
                if (georeference is null)
                {
                    // Without a drawing, a vertex placed through an auto-chosen grid is converted
                    // back to the source system; if that grid equals the source or cannot be
                    // resolved, the raw drawing position is written.
                    if (source is not null && autoEpsg is int chosenCode
                        && chosenCode != source.Epsg && CoordinateSystems.Find(chosenCode) is { } chosenCs)
                    {
                        (double G, double Lo) = chosenCs.ToLatLong(position.X, position.Y);
                        (double X, double Y) = source.FromLatLong(G, Lo);
                        return point with { East = X, North = Y };
                    }

                    return point with { East = position.X, North = position.Y };
                }

                // Same rule as in Place: when there is no source system or it matches the
                // drawing's grid, only the drawing transform is inverted.
                if (source is null || source.Epsg == georeference.System.Epsg)
                {
                    (double X, double Y) = georeference.ToSystem(position);
                    return point with { East = X, North = Y };
                }
                (double Latitude, double Longitude) geo = georeference.ToLatLong(position);
                (double X2, double Y2) = source.FromLatLong(geo.Latitude, geo.Longitude);
                return point with { East = X2, North = Y2 };
        }
    }
}

namespace JalteTia.Assistant.Engineering;

using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Geo.Points;
using JalteTia.Editor.Input;

/// <summary>Pick filters over parcel sides, stretches, survey points, parcels and cut lines.</summary>
public static class GeoPickFilters
{
    /// <summary>The sides of the pick, nearest first.</summary>
    /// <param name="state">The parcel's traverse.</param>
    public static PickFilter Sides(GeoState state) => new()
    {
        Name = GeoLang.ES("platform.filter.sides"),
        Target = PickTarget.Segment,
        Rejected = GeoLang.ES("platform.filter.side"),
        Finder = (point, aperture) =>
        {
            int count = state.Vertices.Count;
            // Each entry pairs a side's starting vertex with its distance, so the hit can name the
            // side by that vertex after sorting.
            List<(int Index, double Distance)> all = new();

            for (int i = 0; i < count; i++)
            {
                // Side i runs from vertex i to vertex i+1, and the modulo closes the traverse:
                // with 5 vertices, side 4 runs from vertex 4 back to vertex 0.
                double distance = PickFilter.SegmentDistance(
                    point,
                    state.Vertices[i].Position,
                    state.Vertices[(i + 1) % count].Position);

                // Only sides within the pick aperture are offered; an empty traverse gives no
                // sides and an empty list.
                if (distance <= aperture)
                {
                    all.Add((i, distance));
                }
            }

            List<PickHit> ordered = new();
            // OrderBy is a stable sort, so sides at equal distance keep their vertex order.
            ordered.AddRange(all.OrderBy(static f => f.Distance)
                .Select(f => new PickHit(GeoPickFilters.SideTip(state, f.Index))
                {
                    Entity = state.Polyline,
                    Index = f.Index,
                    From = state.Vertices[f.Index].Position,
                    To = state.Vertices[(f.Index + 1) % count].Position,
                }));

            return new System.Collections.ObjectModel.ReadOnlyCollection<PickHit>(ordered);
        },
    };

    /// <summary>The sides of the stretches of a confrontantes group, nearest first.</summary>
    /// <param name="state">The parcel's traverse.</param>
    /// <param name="group">The confrontantes group.</param>
    public static PickFilter Stretches(GeoState state, GeoConfrontanteGroup group) => new()
    {
        Name = GeoLang.ES("platform.filter.sides"),
        Target = PickTarget.Segment,
        Rejected = GeoLang.ES("platform.filter.line") + group.Name + GeoLang.ES("platform.filter.group"),
        Finder = (point, aperture) =>
        {
            int count = state.Vertices.Count;
            // The stretch index is kept apart from the side index, because the hit reports the
            // stretch as its Index and the side only as its Tag.
            List<(int Stretch, int Index, double Distance)> all = new();

            for (int i = 0; i < group.Stretches.Count; i++)
            {
                // A stretch may span several sides, so one stretch can yield several hits, one per
                // side within the aperture.
                foreach (int side in group.Stretches[i].Sides(count))
                {
                    double distance = PickFilter.SegmentDistance(
                        point,
                        state.Vertices[side].Position,
                        state.Vertices[(side + 1) % count].Position);

                    if (distance <= aperture)
                    {
                        all.Add((i, side, distance));
                    }
                }
            }

            List<PickHit> ordered = new();
            // The label numbers the stretch from 1 for display while Index stays zero-based.
            ordered.AddRange(all.OrderBy(static f => f.Distance)
                .Select(f => new PickHit($"Confrontante {f.Stretch + 1} › {group.Name} — tramo de {state.SideName(f.Index)}")
                {
                    Entity = state.Polyline,
                    Index = f.Stretch,
                    From = state.Vertices[f.Index].Position,
                    To = state.Vertices[(f.Index + 1) % count].Position,
                    Tag = f.Index,
                }));

            return new System.Collections.ObjectModel.ReadOnlyCollection<PickHit>(ordered);
        },
    };

    /// <summary>Label of a parcel's side on the pick.</summary>
    /// <param name="state">The side's parcel.</param>
    /// <param name="side">The side's starting vertex.</param>
    public static string SideTip(GeoState state, int side)
    {
        // A side with no matching entry in Sides gets no kind, and the label falls back to the
        // side name alone.
        GeoSide? one = side < state.Sides.Count ? state.Sides[side] : null;
        // A side's own name takes precedence over its kind; the kind is used only when the name is
        // empty.
        string kind = one is null ? string.Empty : one.Name.Length > 0 ? one.Name : one.Kind;

        return kind.Length > 0
            ? GeoLang.ES("platform.filter.lin") + state.SideName(side) + ": " + kind
            : GeoLang.ES("platform.filter.lin") + state.SideName(side);
    }

    /// <summary>The vertices of the survey points, nearest first.</summary>
    /// <param name="doc">The drawing.</param>
    public static PickFilter SurveyVertices(Document doc)
    {
        // Survey points are flattened to z = 0 so that picking compares plan positions only.
        List<PickVertex> all = PointSurvey.Points(doc)
            .Select(static x => new PickVertex(
                new Vector3d(x.Item1.InsertPoint.X, x.Item1.InsertPoint.Y, 0),
                x.Item2.Name))
            .ToList();
        // The label looks the point up by its index in the same list passed to the filter, so both
        // must stay in the same order.
        return PickFilters.Points(GeoLang.ES("platform.filter.survey"), all,
            index => GeoLang.ES("platform.filter.survey-of") + all[index].Name);
    }

    /// <summary>
    /// Parcels and plain candidate polylines that contain the point, smallest area first.
    /// </summary>
    /// <param name="doc">The drawing.</param>
    public static PickFilter Parcels(Document doc)
    {
        // Metres per drawing unit; a square of it turns a drawing-unit area into square metres for
        // the leftover label.
        double scale = JalteTia.Editor.PaperUnits.MetersPerUnit(doc);
        List<(Entity Handle, List<Vector3d> Outline, string Label, double Area)> all = new();

        // Internal parcels are left out of the pick.
        foreach (GeoGleba item in GeoGlebas.All(doc).Where(static x => !x.Internal))
        {
            List<Vector3d> outline = item.State.Vertices.Select(x => x.Position).ToList();
            // The sort key is the absolute outline area, so a clockwise outline, whose signed area
            // is negative, still sorts by size.
            all.Add((item.Polyline, outline,
                GeoLang.ES("platform.filter.Parcela-short") + "  " + item.Parcela + ": " +
                    GeoPerimeter.FormatArea(item.Area),
                Math.Abs(PerimeterMath.Area(outline))));
        }

        // Leftover polylines take their area from the drawing, which is why only their label is
        // scaled into metres.
        foreach (Polyline line in doc.ModelSpace.Entities.OfType<Polyline>()
                     .Where(e => JalteTia.Assistant.Engineering.Division.GeoDivision.IsPlainCandidate(doc, e)))
        {
            List<Vector3d> outline = line.Vertices.Select(v => new Vector3d(v.Location.X, v.Location.Y, 0)).ToList();
            // The sort area stays in drawing units, the same as for parcels, so both kinds sort on
            // one scale.
            double area = Math.Abs(PerimeterMath.Area(outline));

            all.Add((line, outline,
                GeoLang.ES("platform.filter.Sobra-short") + "  " + GeoPerimeter.FormatArea(area * scale * scale),
                area));
        }

        // The outlines are gathered once when the filter is built, so entities added after that
        // are not offered.
        return new PickFilter
        {
            Name = GeoLang.ES("platform.filter.parcels"),
            Target = PickTarget.Region,
            Rejected = GeoLang.ES("platform.filter.parcel"),
            Finder = (point, _) =>
            {
                List<PickHit> hits = new();
                // Fewer than three vertices enclose no area, so such outlines are skipped. Sorting
                // by smallest area first puts the innermost of nested areas first.
                hits.AddRange(all.Where(i => i.Outline.Count >= 3 && PickFilter.Inside(i.Outline, point))
                    .OrderBy(static i => i.Area)
                    .Select(static i => new PickHit(i.Label)
                    {
                        Entity = i.Handle,
                        Outline = i.Outline,
                    }));

                return new System.Collections.ObjectModel.ReadOnlyCollection<PickHit>(hits);
            },
        };
    }

    /// <summary>Cut lines of a division: every segment of the lines, nearest first.</summary>
    /// <param name="lines">The cut lines, each a list of its vertices.</param>
    public static PickFilter CutLines(Func<IReadOnlyList<IReadOnlyList<Vector3d>>> lines) => new()
    {
        Name = GeoLang.ES("platform.filter.cuts"),
        Target = PickTarget.Segment,
        Rejected = GeoLang.ES("platform.filter.cut"),
        Finder = (point, aperture) =>
        {
            List<(PickHit Hit, double Distance)> all = new();
            // The lines are read again on each pick, so the cut lines may change between picks.
            IReadOnlyList<IReadOnlyList<Vector3d>> list = lines();

            for (int i = 0; i < list.Count; i++)
            {
                // A line with fewer than two vertices has no segments, and the lines are not
                // closed, so there is no wrap-around segment.
                for (int segment = 0; segment + 1 < list[i].Count; segment++)
                {
                    double distance = PickFilter.SegmentDistance(point, list[i][segment], list[i][segment + 1]);

                    if (distance <= aperture)
                    {
                        // Tag holds the zero-based line index and Index holds the segment within
                        // that line.
                        all.Add((new PickHit(GeoLang.ES("platform.filter.cut-line") + (i + 1))
                        {
                            Index = segment,
                            From = list[i][segment],
                            To = list[i][segment + 1],
                            Tag = i,
                        }, distance));
                    }
                }
            }

            List<PickHit> ordered = new();

            ordered.AddRange(all.OrderBy(static x => x.Distance)
                .Select(static x => x.Hit));

            return new System.Collections.ObjectModel.ReadOnlyCollection<PickHit>(ordered);
        },
    };
}

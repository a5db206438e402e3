using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands;

/* Associative dimensions. The geometry link lives on the Dimension (DimensionAssociation
 * list); this layer records links as the user picks referenced geometry and re-resolves
 * them when a transaction touches the linked entities. */

/// <summary>Linking helpers for the dimension creation commands.</summary>
public static class DimensionAssociativity {
    /// <summary>Document setting value that turns dimension associativity on.</summary>
    private const int AssociativeMode = 2;

    /// <summary>
    /// Record an association between a dimension point and a snap on the target entity,
    /// when the document has dimension associativity turned on.
    /// </summary>
    public static void Link(
        EditorSession s,
        Dimension d,
        int pointIndex,
        Entity target,
        DimensionSnap snap,
        double parameter = 0) {
        if (s.Document.Settings.DimensionAssociativity == AssociativeMode) {
            d.Associations.Add(new DimensionAssociation(pointIndex, target, snap, parameter));
        }
    }

    /// <summary>
    /// Re-resolve the associations of every dimension that was touched by the transaction or
    /// whose targets were. Links to deleted or unresolvable targets are dropped; a dimension
    /// edited away from an unchanged target loses that link.
    /// </summary>
    public static void Update(Transaction tr, EditorSession s) {
        IReadOnlyCollection<Entity> touched = tr.TouchedEntities;
        if (touched.Count == 0) return;
        // Reference equality is used so that entities whose equality is overridden still match
        // only themselves.
        HashSet<Entity> changed = new(touched, ReferenceEqualityComparer.Instance);
        HashSet<Entity>? live = null;
        // ToList takes a snapshot because Regenerate may change the model space during the walk.
        foreach (Dimension d in s.Document.ModelSpace.Entities.OfType<Dimension>()
                     .Where(dim => dim.Associations.Count > 0).ToList()) {
            bool dimensionTouched = changed.Contains(d);
            if (!dimensionTouched && !d.Associations.Any(a => changed.Contains(a.Target))) continue;
            // The live set is built lazily, only when some dimension needs re-resolving, and is
            // then shared by all of them; targets missing from model space count as deleted.
            live ??= new HashSet<Entity>(s.Document.ModelSpace.Entities, ReferenceEqualityComparer.Instance);
            tr.Modify(d);
            Vector3d? anchorBefore = TextAnchor(d);
            Vector3d chordBefore = d.ChordPoint;
            bool moved = false;
            // The loop walks a copy because associations are removed while it iterates.
            foreach (DimensionAssociation a in d.Associations.ToList()) {
                Vector3d? resolved = live.Contains(a.Target) ? Evaluate(a) : null;
                if (resolved is not Vector3d point) {
                    d.Associations.Remove(a);
                    continue;
                }
                // A point already within 1e-9 of its snap is left alone, which keeps
                // floating-point noise from triggering a regeneration.
                if ((GetPoint(d, a.PointIndex) - point).Length <= 1e-9) continue;
                // When the user moved the dimension point itself while its target stayed still,
                // the edit wins and the link is dropped rather than snapping the point back.
                if (dimensionTouched && !changed.Contains(a.Target)) {
                    d.Associations.Remove(a);
                } else {
                    SetPoint(d, a.PointIndex, point);
                    moved = true;
                }
            }
            // With no point moved, the text and regeneration steps are skipped, although links may
            // still have been removed above.
            if (!moved) continue;
            // Text placed by the user keeps its offset from the anchor it was placed against.
            if (d.TextLocation is Vector3d text && anchorBefore is Vector3d before && TextAnchor(d) is Vector3d after)
                d.TextLocation = text + (after - before);
            // For three-point angular dimensions the definition point moves by the same delta as
            // the chord point, so the two keep their relative placement.
            if (d.Type == DimensionType.Angular3Point)
                d.DefinitionPoint += d.ChordPoint - chordBefore;
            DimensionTools.Regenerate(s, d, tr);
        }
    }

    /// <summary>The current world position of an association's snap, or null if it no longer resolves.</summary>
    public static Vector3d? Evaluate(DimensionAssociation a) {
        switch (a.Target) {
            case Line line:
                return a.Snap switch {
                    DimensionSnap.Start => line.Start,
                    DimensionSnap.End => line.End,
                    DimensionSnap.Mid => (line.Start + line.End) / 2,
                    _ => null
                };
            case Arc arc: {
                EllipticArc geometry = arc.ToArc();
                return a.Snap switch {
                    DimensionSnap.Start => geometry.PointAt(geometry.Start),
                    DimensionSnap.End => geometry.PointAt(geometry.Start + geometry.Sweep),
                    DimensionSnap.Center => arc.CenterWcs,
                    DimensionSnap.OnCurve => arc.CenterWcs
                        + new Vector3d(Math.Cos(a.Parameter), Math.Sin(a.Parameter), 0) * arc.Radius,
                    _ => null
                };
            }
            case Circle circle:
                return a.Snap switch {
                    DimensionSnap.Center => circle.CenterWcs,
                    DimensionSnap.OnCurve => circle.CenterWcs
                        + new Vector3d(Math.Cos(a.Parameter), Math.Sin(a.Parameter), 0) * circle.Radius,
                    _ => null
                };
            case Polyline polyline: {
                // For polylines the parameter holds the segment's start vertex index.
                int index = (int)a.Parameter;
                if (index < 0 || index >= polyline.Vertices.Count) return null;
                return a.Snap switch {
                    DimensionSnap.Start => polyline.Vertices[index].Location,
                    DimensionSnap.End => polyline.Vertices[(index + 1) % polyline.Vertices.Count].Location,
                    _ => null
                };
            }
            default:
                return null;
        }
    }

    /// <summary>The point the text follows for radial dimensions: the circle's center.</summary>
    private static Vector3d? TextAnchor(Dimension d) => d.Type switch {
        DimensionType.Diameter => (d.DefinitionPoint + d.ChordPoint) / 2,
        DimensionType.Radius => d.DefinitionPoint,
        _ => null
    };

    /// <summary>A dimension point by its group-code index.</summary>
    private static Vector3d GetPoint(Dimension d, int pointIndex) => pointIndex switch {
        10 => d.DefinitionPoint,
        13 => d.FirstPoint,
        14 => d.SecondPoint,
        15 => d.ChordPoint,
        _ => d.ArcPoint
    };

    private static void SetPoint(Dimension d, int pointIndex, Vector3d value) {
        switch (pointIndex) {
            case 10: d.DefinitionPoint = value; return;
            case 13: d.FirstPoint = value; return;
            case 14: d.SecondPoint = value; return;
            case 15: d.ChordPoint = value; return;
            default: d.ArcPoint = value; return;
        }
    }
}

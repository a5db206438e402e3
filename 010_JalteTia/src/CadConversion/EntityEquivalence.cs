/*
 * Decides whether a source CAD entity can be written straight from its converted counterpart
 * without loss, and gathers the entities that other objects own. IsLosslessMatch first rejects
 * entities with attached data, a non-positive line-type scale, or color, line weight or
 * transparency that a round trip through the importer's and writer's conversions does not
 * reproduce. It also rejects a layer name mismatch, then dispatches on the source type, handing
 * polylines and text to their own checks. Unlisted types fall to false. A thread-static flag lets
 * one thread switch the fast path off without affecting other threads.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;

namespace CadConversion;

/// <summary>
/// The fast save path's fidelity test: whether an entity can be written from
/// the converted model without losing anything.
/// </summary>
internal static class EntityEquivalence
{
    /// <summary>
    /// Per-thread switch that forces the slow path.
    /// </summary>
    [ThreadStatic]
    private static bool fastPathDisabled;

    /// <summary>
    /// The field stores the inverse, so its thread-static default of false leaves the fast path
    /// enabled on every thread until a thread turns it off.
    /// </summary>
    internal static bool Enabled { get => !fastPathDisabled; set => fastPathDisabled = !value; }

    /// <summary>
    /// Entities owned by something else: group members, hatch boundary
    /// entities, leader annotations and viewport boundaries.
    /// </summary>
    public static HashSet<Entity> CollectGroupedEntities(CadDocument document)
    {
        // Compares by reference, so two distinct entities that compare equal are still both kept.
        HashSet<Entity> grouped = new(ReferenceEqualityComparer.Instance);
        // A document without a group collection simply contributes no group members.
        if (document.Groups is not null)
        {
            foreach (ACadSharp.Objects.Group? group in document.Groups)
            {
                foreach (Entity? member in group.Entities)
                {
                    grouped.Add(member);
                }
            }
        }

        // Only the direct entities of each block record are scanned here, and only hatches,
        // leaders and viewports among them add to the set.
        foreach (BlockRecord? block in document.BlockRecords)
        {
            foreach (Entity? entity in block.Entities)
            {
                switch (entity)
                {
                    case Hatch hatch:
                        foreach (Hatch.BoundaryPath path in hatch.Paths)
                        {
                            foreach (Entity? boundary in path.Entities)
                            {
                                grouped.Add(boundary);
                            }
                        }

                        break;
                    // The property pattern matches only when the annotation or boundary is a
                    // non-null entity, so leaders and viewports without one add nothing.
                    case Leader { AssociatedAnnotation: Entity annotation }:
                        grouped.Add(annotation);
                        break;
                    case Viewport { Boundary: Entity viewportBoundary }:
                        grouped.Add(viewportBoundary);
                        break;
                }
            }
        }

        return grouped;
    }

    public static bool IsLosslessMatch(Entity source, JalteTia.Core.Entities.Entity converted)
    {
        // Any attached data the converted model does not carry (XDATA, an extension dictionary, a
        // book color, a material, proxy geometry or reactors) sends the entity to the slow path.
        if (source.HasExtendedData || source.XDictionary is not null || source.BookColor is not null
            || source.Material is not null || source.HasProxyGeometries || source.Reactors.Any())
        {
            return false;
        }

        // Written as a negated comparison so NaN fails too, along with zero and negative scales.
        if (!(source.LineTypeScale > 0))
        {
            return false;
        }

        // Each value must survive import-then-export unchanged; layer names compare
        // case-insensitively.
        if (!DrawingConverter.ToColor(CadDocumentImporter.ConvertColor(source.Color)).Equals(source.Color)
            || DrawingConverter.ToLineWeight(CadDocumentImporter.ConvertLineWeight(source.LineWeight)) != source.LineWeight
            || DrawingConverter.ConvertTransparency(CadDocumentImporter.ConvertTransparency(source.Transparency)).Value != source.Transparency.Value
            || !string.Equals(source.Layer.Name, converted.Layer.Name, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        switch (source)
        {
            // A source whose converted type does not match its guard falls through to the default
            // case and is rejected.
            case Line line
                when converted is JalteTia.Core.Entities.Line:
                return line.Thickness == 0 && IsDefaultNormal(line.Normal);
            case Arc arc:
                return converted is JalteTia.Core.Entities.Arc && arc.Thickness == 0 && IsNonDegenerate(arc.Normal);
            // The converted entity must be a Circle that is not an Arc.
            case ACadSharp.Entities.Circle circle
                when converted is not JalteTia.Core.Entities.Arc and JalteTia.Core.Entities.Circle:
                return circle.Thickness == 0 && IsNonDegenerate(circle.Normal);
            case ACadSharp.Entities.Point point
                when converted is JalteTia.Core.Entities.Point:
                return point.Thickness == 0 && point.Rotation == 0 && IsDefaultNormal(point.Normal);
            case ACadSharp.Entities.LwPolyline polyline
                when converted is JalteTia.Core.Entities.Polyline { Kind: JalteTia.Core.Entities.PolylineKind.Lightweight } targetPolyline:
                return IsLosslessPolyline(polyline, targetPolyline);
            // Every attribute entity takes the slow path, whatever it converted to.
            case ACadSharp.Entities.AttributeBase:
                return false;
            case ACadSharp.Entities.TextEntity text
                when converted is JalteTia.Core.Entities.Text targetText and not JalteTia.Core.Entities.AttributeDefinition and not JalteTia.Core.Entities.AttributeReference:
                return IsLosslessText(text, targetText);
            default:
                return false;
        }
    }

    private static bool IsLosslessPolyline(LwPolyline source, JalteTia.Core.Entities.Polyline converted)
    {
        // Only the Closed and Plinegen flags are allowed, and both models must hold the same
        // vertex count.
        if (source.Thickness != 0 || !IsNonDegenerate(source.Normal) || (source.Flags & ~(LwPolylineFlags.Closed | LwPolylineFlags.Plinegen)) != 0 || source.Vertices.Count != converted.Vertices.Count)
        {
            return false;
        }

        foreach (LwPolyline.Vertex vertex in source.Vertices)
        {
            // A vertex with a curve tangent, non-default flags or a nonzero id is rejected.
            if (vertex.CurveTangent != 0 || vertex.Flags != VertexFlags.Default || vertex.Id != 0)
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsLosslessText(TextEntity source, JalteTia.Core.Entities.Text converted)
    {
        // The width factor test also rejects NaN. The text style must exist on both sides, share a
        // case-insensitive name and belong to the source's own document.
        if (source.Thickness != 0 || !IsNonDegenerate(source.Normal) || !(source.WidthFactor > 0)
            || string.IsNullOrEmpty(source.Value)
            || source.Style is not { } style || converted.Style is null
            || !string.Equals(style.Name, converted.Style.Name, StringComparison.OrdinalIgnoreCase)
            || !ReferenceEquals(style.Document, source.Document)
            || (source.Mirror & ~(TextMirrorFlag.Backward | TextMirrorFlag.UpsideDown)) != 0
            || !Enum.IsDefined(source.HorizontalAlignment) || !Enum.IsDefined(source.VerticalAlignment))
        {
            return false;
        }

        // AlignmentPoint is written only when the justification makes it
        // drawing-affecting; when it is not, it must be exactly the default or
        // the slow path is the writer.
        return converted.UsesAlignmentPoint || source.AlignmentPoint.Equals(CSMath.XYZ.Zero);
    }

    /// <summary>
    /// Exact comparison: only the unit Z axis (0,0,1) counts as default.
    /// </summary>
    private static bool IsDefaultNormal(CSMath.XYZ normal) => normal.X == 0 && normal.Y == 0 && normal.Z == 1;

    /// <summary>
    /// Squared length of at least 1e-24, so the length must be at least 1e-12; a normal of
    /// (0,0,1e-13) has squared length 1e-26 and fails.
    /// </summary>
    private static bool IsNonDegenerate(CSMath.XYZ normal) => (normal.X * normal.X) + (normal.Y * normal.Y) + (normal.Z * normal.Z) >= 1e-24;
}

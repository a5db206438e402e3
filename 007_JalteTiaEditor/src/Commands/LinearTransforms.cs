/*
 * Builds the affine matrices for move, rotate, scale and mirror, then applies them three ways: to
 * at most 300 throwaway clones for preview, in place inside a transaction, or to new clones added
 * to a transaction. All three paths go through TransformOne, and copying ends by re-pointing hatch
 * boundaries at the copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;

namespace JalteTia.Editor.Commands;

internal static class LinearTransforms
{
    private const int MaxLiveEntities = 300;

    public static Matrix3d Move(Vector3d delta) => Matrix3d.Translation(delta);
    /// <summary>
    /// The base point is shifted to the origin, then rotated or scaled, then shifted back, so
    /// basePoint stays fixed.
    /// </summary>
    public static Matrix3d Rotate(Vector3d basePoint, double angle) =>
        Matrix3d.Translation(basePoint) * Matrix3d.RotationZ(angle) * Matrix3d.Translation(-basePoint);
    public static Matrix3d Scale(Vector3d basePoint, double factor) =>
        Matrix3d.Translation(basePoint) * Matrix3d.Scaling(factor) * Matrix3d.Translation(-basePoint);
    public static Matrix3d Mirror(Vector3d a, Vector3d b)
    {
        // Reflecting across a line through the origin at angle θ uses cos 2θ and sin 2θ. For
        // a=(0,0) and b=(1,1), θ=45°, c=0 and s=1, so (x,y) becomes (y,x) and Z is kept.
        double angle = ArcMath.AngleOf(a, b);
        double c = Math.Cos(2*angle), s = Math.Sin(2*angle);
        Matrix3d reflection = new(c, s, 0, 0, s, -c, 0, 0, 0, 0, 1, 0);
        Vector3d axisA = new(a.X, a.Y, 0);
        return Matrix3d.Translation(axisA) * reflection * Matrix3d.Translation(-axisA);
    }

    public static Entity CloneForDocument(Entity entity, Document document)
    {
        var clone = entity.Clone(); clone.Handle = 0;
        if (clone is Insert insert) foreach (var attribute in insert.Attributes) attribute.Handle = document.AllocateHandle();
        return clone;
    }

    public static IReadOnlyList<Entity> Preview(IReadOnlyList<Entity> entities, Matrix3d matrix,
        TextTransformOptions? text = null)
    {
        var result = new List<Entity>(Math.Min(entities.Count, MaxLiveEntities));
        // Selections larger than MaxLiveEntities show only their first 300 entities, and the
        // originals are left unchanged.
        foreach (Entity source in entities.Take(MaxLiveEntities))
        {
            var clone = source.Clone(); TransformOne(clone, matrix, text); result.Add(clone);
        }
        return result;
    }

    public static void Apply(Transaction tx, IEnumerable<Entity> entities, Matrix3d matrix,
        TextTransformOptions? text = null)
    {
        foreach (Entity entity in entities)
        {
            // Each entity is passed to tx.Modify before it is transformed.
            tx.Modify(entity);
            TransformOne(entity, matrix, text);
        }
    }

    public static List<Entity> Copy(Transaction tx, Document document, IEnumerable<Entity> entities, Matrix3d matrix,
        TextTransformOptions? text = null)
    {
        var result = new List<Entity>();
        // The dictionary is keyed by reference, so the hatch pass finds each original's own clone.
        var originalClones = new Dictionary<Entity, Entity>(ReferenceEqualityComparer.Instance);
        foreach (Entity original in entities)
        {
            var clone = CloneForDocument(original, document);
            TransformOne(clone, matrix, text);
            result.Add(tx.Add(clone));
            originalClones[original] = clone;
        }

        RestoreAssociativeBoundaries(originalClones);

        return result;
    }

    public static void RestoreAssociativeBoundaries(IReadOnlyDictionary<Entity, Entity> originalClones)
    {
        foreach (Entity clone in originalClones.Values)
        {
            // Each boundary object is swapped for its clone. If the hatch had no boundaries, or
            // any boundary was not among the copied entities, the list stays empty and the hatch
            // becomes non-associative.
            if (clone is not Hatch { IsAssociative: true } hatch) continue;
            var boundary = hatch.BoundaryObjects.Select(entity =>
                originalClones.GetValueOrDefault(entity)).ToList();
            hatch.BoundaryObjects.Clear();
            if (boundary.Count > 0 && boundary.TrueForAll(entity => entity is not null))
                hatch.BoundaryObjects.AddRange(boundary!);
            else
                hatch.IsAssociative = false;
        }
    }

    public static void TransformOne(Entity entity, Matrix3d matrix, TextTransformOptions? options)
    {
        // The options overload is used only for Text entities, and only when options are given.
        if (options is not null && entity is Text text) text.TransformBy(matrix, options);
        else entity.TransformBy(matrix);
    }
}

using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor.Geometry;

namespace JalteTia.Editor.Commands;

/// <summary>
/// EXPLODE: breaks block references into their block's objects, dimensions into the objects of
/// their block, and polylines into lines and arcs. Attribute values of an exploded insert are
/// dropped; its attribute definitions come back as they stand in the block.
/// </summary>
public sealed class ExplodeCommand : EditorCommand
{
    public override string Name => "EXPLODE";
    public override string LocalName => "Explode";
    public override IReadOnlyList<string> Aliases => new[] { "X" };
    public override string Description => "Breaks compound objects into their parts";

    public override async Task RunAsync(EditorSession s)
    {
        var selection = await ObjectSelector.SelectAsync(s);
        if (selection is null || selection.Count == 0) return;
        using Transaction tx = s.StartTransaction(LocalName);
        List<Entity> pieces = ExplodeAll(s, tx, selection);
        tx.Commit();
        if (pieces.Count == 0)
            s.WriteLine("Nothing could be exploded.");
        s.Ui.SetSelection(pieces);
    }

    /// <summary>
    /// Explodes every entity that can be exploded: its pieces are added and it is erased. Returns
    /// the pieces added.
    /// </summary>
    public static List<Entity> ExplodeAll(EditorSession session, Transaction transaction, IEnumerable<Entity> entities)
    {
        var added = new List<Entity>();
        foreach (Entity entity in entities.ToList())
        {
            bool skipped = false;
            List<Entity>? pieces = entity switch
            {
                Insert insert => Explode(insert, session.Document, session.TextOptions, session.TextMeasurer, ref skipped),
                Dimension { Block: { } block } dimension => FromBlock(block, dimension, dimension.BlockTransform, session.TextOptions),
                Polyline polyline => Explode(polyline),
                _ => null,
            };
            if (pieces is null || pieces.Count == 0) continue;
            foreach (Entity piece in pieces)
                added.Add(transaction.Add(piece));
            transaction.Erase(entity);
        }
        return added;
    }

    /// <summary>
    /// The insert's block objects placed by each of its block transforms (one set per array cell).
    /// Null for an insert of an external reference, which stays whole; <paramref name="skipped"/>
    /// is set then.
    /// </summary>
    public static List<Entity>? Explode(Insert insert, Document document, TextTransformOptions text,
        ITextMeasurer measurer, ref bool skipped)
    {
        if (insert.Block is not { } block || block.IsXref)
        {
            skipped = true;
            return null;
        }

        var pieces = new List<Entity>();
        foreach (Matrix3d transform in insert.GetBlockTransforms())
            pieces.AddRange(FromBlock(block, insert, transform, text));
        return pieces;
    }

    /// <summary>Copies of a block's objects, moved by <paramref name="transform"/>; objects on
    /// layer 0 take the owner's layer, ByBlock colours the owner's colour.</summary>
    private static List<Entity> FromBlock(BlockDefinition block, Entity owner, Matrix3d transform, TextTransformOptions text)
    {
        var pieces = new List<Entity>();
        foreach (Entity source in block.Entities)
        {
            Entity clone = source.Clone();
            clone.Handle = 0;
            LinearTransforms.TransformOne(clone, transform, text);
            if (string.Equals(clone.Layer?.Name, "0", StringComparison.Ordinal))
                clone.Layer = owner.Layer;
            if (clone.Color == CadColor.ByBlock)
                clone.Color = owner.Color;
            pieces.Add(clone);
        }
        return pieces;
    }

    /// <summary>A 2D polyline's pieces as lines and arcs, keeping its layer and style.</summary>
    private static List<Entity>? Explode(Polyline polyline)
    {
        if (PlanarCurve.From(polyline) is not { } curve) return null;
        return curve.Segs.Select(seg => seg switch
        {
            LineSeg line => (Entity)CurveFactory.CopyCommon(polyline, new Line(polyline.Layer, line.A, line.B)),
            ArcSeg arc => CurveFactory.CopyCommon(polyline, CurveFactory.ToArc(polyline.Layer, arc)),
            _ => throw new InvalidOperationException(),
        }).ToList();
    }
}

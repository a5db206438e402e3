/*
 * Lets the user pick a polyline, choose which sides to offset and how far, then computes offset
 * borders with virtual vertices and writes them to the drawing. Each vertex of the picked polyline
 * is first turned into a reference, and that same list feeds the live preview, the end-reference
 * lookup and every VirtualVertices.Parallel call. Distances are entered in drawing units and
 * multiplied by PaperUnits.MetersPerUnit to get meters. If the first result carries a warning
 * containing a given marker, the user may ask for a second computation with the flag argument set
 * to true. The created vertices then get text inside one transaction, and counts per method plus
 * one line per border are printed.
 */
using System.Globalization;
using cpk;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.App.Commands;

/// <summary>
/// Offsets a picked polyline to one or both sides and adds virtual vertices along the resulting
/// offset borders.
/// </summary>
public sealed class ParallelVertexCommand : CadCommand
{
    private static readonly KeywordList ParaleloKeywords = KeywordList.Parse(iqh.cbs(), iqh.cbT());

    private static readonly KeywordList ParaleloOpcoes = KeywordList.Parse(iqh.cbt(), iqh.cbU());

    public override string Name => iqh.cbS();

    public override string Description => iqh.BnB();

    public override async Task ExecuteAsync(CommandContext context)
    {
        var editor = context.Host.Editor;
        if (editor is null)
        {
            context.WriteLine(iqh.UJ());
            return;
        }

        Document document = editor.Document;
        var piece = await ObjectSelector.PickOneAsync(editor,
                PickFilters.Of<Polyline>(iqh.con(), null, null, iqh.cGX()), iqh.coO(), false);
        if (piece?.Item1 is not Polyline poly)
        {
            return;
        }

        // The references keep the polyline's vertex order, which DistanceToPath relies on because
        // it walks consecutive pairs.
        var refs = poly.Vertices.Select(v => VirtualVertexText.Locate(context, editor, v.Location)).ToList();

        // First the side keyword, then one offset distance per chosen side.
        var sideResult = await editor.GetKeywordAsync(new KeywordPrompt
        {
            Message = iqh.coo(),
            Keywords = ParaleloKeywords,
            Default = iqh.coP()
        });
        if (sideResult.IsCancel)
        {
            return;
        }

        var sideFactor = PaperUnits.MetersPerUnit(document);
        double? dRight = null;
        double? dLeft = null;
        // A side is skipped only when the chosen keyword is neither the default nor null nor that
        // side's tag, so the default asks for both distances and a side keyword asks for one. A
        // side that is never asked keeps a null distance.
        foreach ((string tag, string sideName) in new[]
                     { (iqh.bVK(), iqh.bTm()), (iqh.aMb(), iqh.cop()) })
        {
            if (sideResult.Keyword != iqh.coP() && sideResult.Keyword is not null && sideResult.Keyword != tag)
            {
                continue;
            }

            var distancePrompt = new DistancePrompt
            {
                Message = iqh.coQ() + sideName + iqh.coq(),
                Default = 15.0 / sideFactor,
                Preview = p => PreviewBorders(document, refs, poly.IsClosed,
                    tag == iqh.bVK() ? DistanceToPath(refs, p) * sideFactor : null,
                    tag == iqh.aMb() ? DistanceToPath(refs, p) * sideFactor : null)
            };
            var distance = await editor.GetDistanceAsync(distancePrompt);
            if (distance.IsCancel)
            {
                return;
            }

            // A reply that is neither OK nor cancel falls back to the same 15 meter default.
            double meters = (distance.IsOk ? distance.Value : 15.0 / sideFactor) * sideFactor;
            if (tag == iqh.bVK())
            {
                dRight = meters;
            }
            else
            {
                dLeft = meters;
            }
        }

        var optionsResult = await editor.GetKeywordAsync(new KeywordPrompt
        {
            Message = iqh.coR(),
            Keywords = ParaleloOpcoes,
            Default = iqh.cor()
        });
        if (optionsResult.IsCancel)
        {
            return;
        }

        // One option keyword passes null end references; any other resolves them from the
        // document.
        List<VirtualRef>? endRefs = optionsResult.Keyword == iqh.coS()
            ? null
            : VertexAxisEndRefs.Resolve(document, refs);

        var result = VirtualVertices.Parallel(document, refs, poly.IsClosed, dRight, dLeft,
            endRefs, false, 4d, iqh.Md(), iqh.Md());
        if (result.Warnings.Any(w => w.Contains(iqh.col(), StringComparison.Ordinal)))
        {
            var floatResult = await editor.GetKeywordAsync(new KeywordPrompt
            {
                Message = iqh.cos(),
                Keywords = ParaleloOpcoes,
                Default = iqh.coS()
            });
            if (floatResult.IsCancel)
            {
                return;
            }
            // Only that keyword recomputes; any other answer keeps the first result and its
            // warnings.
            if (floatResult.Keyword == iqh.cor())
            {
                result = VirtualVertices.Parallel(document, refs, poly.IsClosed, dRight, dLeft,
                    endRefs, true, 4d, iqh.Md(), iqh.Md());
            }
        }

        foreach (string warning in result.Warnings)
        {
            context.WriteLine(iqh.lS() + warning);
        }

        using Transaction tr = editor.StartTransaction(Name);
        // Applying the result and creating the text share one transaction, committed once both
        // steps have run.
        var editResult = VirtualVertices.Apply(editor, tr, result,
            poly.Handle.ToString(iqh.co(), CultureInfo.InvariantCulture));
        VirtualVertexText.Create(context, editor, tr, editResult.Created, false);
        tr.Commit();
        context.WriteLine(iqh.coT() + editResult.Created.Count(c => c.Vertex.Method == iqh.coM()) +
                          iqh.cot() + editResult.Created.Count(c => c.Vertex.Method == iqh.com()) + iqh.coU() +
                          iqh.cou() + iqh.aG() +
                          string.Join(iqh.lQ(), result.Borders.Select(b =>
                              $"{b.Side}{iqh.fe()}{b.Cardinal}{iqh.coN()}{b.DistanceM.ToString(iqh.Re(), VirtualVertexText.Invariant)}{iqh.RX()}")) +
                          iqh.coV());
        // DistinctBy prints each name once even when several created entries share it.
        foreach (VirtualCreated c in editResult.Created.DistinctBy(c => c.Name))
        {
            context.WriteLine(VirtualVertexText.Summary(c));
        }
    }

    /// <summary>
    /// Returns the shortest distance from the point to the chain of segments between consecutive
    /// references, projecting onto each segment with t clamped to 0..1. The closing segment of a
    /// closed polyline is not included. Example: segment (0,0)-(10,0) and point (4,3) give t = 0.4,
    /// nearest point (4,0), distance 3. Zero-length segments measure to their start, and fewer than
    /// two references return double.MaxValue.
    /// </summary>
    private static double DistanceToPath(IReadOnlyList<VirtualRef> refs, Vector3d point)
    {
        double best = double.MaxValue;
        for (int i = 0; i + 1 < refs.Count; i++)
        {
            Vector3d start = refs[i].Position;
            Vector3d segment = refs[i + 1].Position - start;
            double t = segment.LengthSquared <= 0d
                ? 0d
                : Math.Clamp(Vector3d.Dot(point - start, segment) / segment.LengthSquared, 0d, 1d);
            best = Math.Min(best, Vector3d.Distance(point, start + segment * t));
        }

        return best;
    }

    /// <summary>
    /// Draws each piece of each border as a lightweight polyline on the named layer, or the default
    /// layer when the lookup returns null. An InvalidOperationException from the computation yields
    /// an empty preview, so an unusable cursor distance does not end the prompt.
    /// </summary>
    private static IReadOnlyList<Entity> PreviewBorders(Document document, IReadOnlyList<VirtualRef> refs, bool closed,
        double? distanceRight, double? distanceLeft)
    {
        try
        {
            ParallelResult result = VirtualVertices.Parallel(document, refs, closed, distanceRight, distanceLeft,
                null, false, 4d, iqh.Md(), iqh.Md());
            var entities = new List<Entity>();
            foreach (IReadOnlyList<VirtualVertex> part in result.Borders.SelectMany(b => b.Pieces))
            {
                var line = new Polyline(document.Layers[iqh.K()] ?? document.DefaultLayer, PolylineKind.Lightweight);
                line.Vertices.AddRange(part.Select(v => new PolylineVertex(v.Position, 0d, 0d, 0d)));
                entities.Add(line);
            }

            return entities;
        }
        catch (InvalidOperationException)
        {
            return Array.Empty<Entity>();
        }
    }
}

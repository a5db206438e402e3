/*
 * Implements the JOIN command, which merges selected objects into a chosen source entity. RunAsync
 * asks for a source until it gets a line, an arc or an open 2D polyline, or the user cancels. It
 * highlights the source and dispatches to the matching join routine, and it clears the highlight
 * in a finally block. Each routine selects further objects and keeps the ones that fit the source.
 * It then edits the source inside one transaction, erases the absorbed objects and reports how
 * many were joined or rejected.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

#pragma warning disable CA2208

/// <summary>
/// JOIN: extends a source line, arc, or open polyline with selected objects.
/// Collinear lines lengthen a source line. Arcs on the same circle extend a
/// source arc, which can also be closed into a full circle. Lines, arcs, and
/// open polylines touching the ends of a source polyline are appended to it.
/// </summary>
public sealed class JoinCommand : EditorCommand
{
#pragma warning disable CA3076, S103
#pragma warning disable CA1863
    public const string SourcePrompt = "Selecione objeto de origem:";
    public const string Unsupported = "Linha, polilinha aberta, arco, arco elíptico, ou spline aberta esperados. Selecione um objeto suportado:";
    public const string LinesPrompt = "Selecione linhas a juntar à origem:";
    public const string ArcsPrompt = "Selecione arcos a juntar à origem ou [Fechar]:";
    public const string ArcsNext = "Selecionar arcos a juntar à origem:";
    public const string ObjectsPrompt = "Selecionar objetos a juntar à origem:";
    public const string ArcToCircle = "Arco convertido para um círculo.";
    public const string FormsCircle = "Segmentos de arcos combinados formam um círculo. Converter para um círculo? [Sim/Não] <Sim>:";
    private static readonly KeywordList ConvertToCircleKeywords = KeywordList.Parse(FormsCircle, "Sim/Não");
    private static readonly KeywordList CloseKeywords = KeywordList.Parse("Fechar", "Fechar");
    /// <summary>
    /// Base tolerance for geometric tests. Where it is multiplied by Max(1, length) or Max(1,
    /// radius), large geometry gets a proportionally wider margin, but the margin never drops below
    /// 1e-8.
    /// </summary>
    private const double JoinTolerance = 1e-8;
#pragma warning restore CA1863
#pragma warning restore S103, CA3076
    public override string Name => Commands.Name.Join;
    public override string LocalName => Properties.Commands.JOIN;
    public override IReadOnlyList<string> Aliases => [Properties.Commands.Alias_J];
    public override string Description => Properties.Commands.JOIN_Description;

    public override async Task RunAsync(EditorSession session)
    {
        Entity? entity = null;
        var prompt = SourcePrompt;
        // Loops until a supported source is picked; no entity has been touched yet, so a cancel
        // can simply return.
        while (entity is null)
        {
            var picked = await ObjectSelector.PickOneAsync(session, PickFilters.Any, prompt, false).ConfigureAwait(true);
            if (picked is not { } pick)
            {
                return;
            }
            // Closed or 3D polylines and every other entity type fail this test, so the loop asks
            // again with the Unsupported prompt.
            if (pick.Item1 is Line or Arc || pick.Item1 is Polyline { IsClosed: false, Is3D: false })
            {
                entity = pick.Item1;
            }
            else
            {
                prompt = Unsupported;
            }
        }

        // The highlight is set before dispatch, and the finally block clears it even when a join
        // routine returns early or throws.
        session.Ui.Highlight([entity]);
        try
        {
            if (entity is Line line)
            {
                await JoinLineAsync(session, line).ConfigureAwait(true);
            }
            else if (entity is Arc arc)
            {
                await JoinArcAsync(session, arc).ConfigureAwait(true);
            }
            else if (entity is Polyline polyline)
            {
                await JoinPolylineAsync(session, polyline).ConfigureAwait(true);
            }
        }
        finally
        {
            session.Ui.Highlight(Array.Empty<Entity>());
        }
    }

    /// <summary>
    /// Builds the suffix naming rejected objects; a count of zero gives an empty string, so the
    /// message is left unchanged.
    /// </summary>
    private static string JoinedCount(int count) => count switch
    {
        0 => string.Empty,
        1 => " 1 objeto não pôde ser juntado.",
        _ => $" {count} objetos não puderam ser juntados.",
    };

    private async Task JoinLineAsync(EditorSession session, Line source)
    {
        var selection = await ObjectSelector.SelectAsync(session, new SelectionOptions
        {
            Prompt = LinesPrompt,
            UsePickFirst = false,
        }).ConfigureAwait(true);
        var objects = selection.Entities;
        if (objects is null)
        {
            return;
        }

        // Excludes the source in case it was selected again, so it is neither counted nor erased.
        var others = objects.Where(e => !ReferenceEquals(e, source)).ToList();
        var delta = source.End - source.Start;
        var length = delta.Length;
        // A zero-length source has no direction, and dividing by its length below would produce
        // NaN components.
        if (length < JoinTolerance)
        {
            session.WriteLine("A linha de origem tem comprimento zero.");
            return;
        }
        var direction = delta / length;

        // Signed distance of the point's projection along the source, measured from Start. With
        // Start (0,0,0) and End (10,0,0), the point (-3,0,0) gives -3.
        double Parameter(Vector3d point) => Vector3d.Dot(point - source.Start, direction);

        // Perpendicular distance from the point to the infinite line through the source, checked
        // against the length-scaled tolerance.
        bool OnLine(Vector3d point) => (point - source.Start - direction * Parameter(point)).Length <= JoinTolerance * System.Math.Max(1, length);

        // A candidate counts as collinear only when both of its endpoints lie on the source's
        // infinite line; this test does not check whether it touches the source.
        var matched = others.OfType<Line>().Where(candidate => OnLine(candidate.Start) && OnLine(candidate.End)).ToList();
        if (matched.Count > 0)
        {
            // Appending 0 and length keeps the source's own extent in the span. With a source
            // spanning 0..10 and matches at 12..15 and -4..-1, the min is -4 and the max is 15.
            var parameters = matched.SelectMany(candidate => new[] { Parameter(candidate.Start), Parameter(candidate.End) }).Append(0d).Append(length).ToList();
            using (var transaction = session.StartTransaction(LocalName))
            {
                transaction.Modify(source);
                // The old Start is captured because the next line overwrites it, and End must be
                // computed from the same origin.
                var sourceStart = source.Start;
                source.Start = sourceStart + direction * parameters.Min();
                source.End = sourceStart + direction * parameters.Max();
                transaction.Erase(matched);
                transaction.Commit();
            }
        }
        // Every selected object that was not matched counts as not joined, including objects that
        // are not lines.
        var suffix = JoinedCount(others.Count - matched.Count);
        session.WriteLine($"{matched.Count} {(matched.Count == 1 ? Properties.Commands.Which : Properties.Commands.Which_)} joined to the line." + suffix);
    }

    private async Task JoinArcAsync(EditorSession session, Arc source)
    {
        var selection = await ObjectSelector.SelectAsync(session, new SelectionOptions
        {
            Prompt = ArcsPrompt,
            NextPrompt = ArcsNext,
            Keywords = CloseKeywords,
            UsePickFirst = false,
            FirstFoundOnNextPrompt = true,
        }).ConfigureAwait(true);
        // Choosing Fechar turns the source arc into a full circle at once, and no arcs are
        // selected or erased.
        if (string.Equals(selection.Keyword, "Fechar", StringComparison.OrdinalIgnoreCase))
        {
            using var transaction = session.StartTransaction(LocalName);
            JoinCommand.CloseForm(transaction, source);
            transaction.Commit();
            session.WriteLine(ArcToCircle);
            return;
        }

        var objects = selection.Entities;
        if (objects is null)
        {
            return;
        }
        var others = objects.Where(e => !ReferenceEquals(e, source)).ToList();
        // An arc is accepted only if its center and radius are within the radius-scaled tolerance
        // and its Normal equals the source's exactly.
        var arcs = others.OfType<Arc>().Where(e => MatchesCenter(e, source)).ToList();
        var suffix = JoinedCount(others.Count - arcs.Count);
        if (arcs.Count == 0)
        {
            session.WriteLine("Nenhum arco a juntar à origem." + suffix);
            return;
        }
        var startAngle = source.StartAngle;
        // For each arc, the normalized offset of its start from the source start plus its sweep
        // gives how far it reaches. The largest reach is the new extent. Source 0..π/2 plus an arc
        // starting at π/2 with sweep π/2 gives π.
        var radians = arcs.Append(source).Max(e => CurveFactory.NormalizeAngle(e.StartAngle - startAngle) + e.Sweep);
        // The 1e-9 slack lets floating sums that fall just short of a full turn still count as a
        // full circle.
        var isFull = radians >= System.Math.Tau - 1e-9;
        if (isFull)
        {
            var convert = await session.GetKeywordAsync(new KeywordPrompt
            {
                Message = FormsCircle,
                Keywords = ConvertToCircleKeywords,
                Default = Properties.Commands.Default_Yes,
            }).ConfigureAwait(true);
            // Declining or cancelling leaves the source and the selected arcs untouched.
            if (convert.IsCancel || !convert.IsKeyword(Properties.Commands.Default_Yes))
            {
                return;
            }
        }

        using (var transaction = session.StartTransaction(LocalName))
        {
            if (isFull)
            {
                JoinCommand.CloseForm(transaction, source);
            }
            else
            {
                transaction.Modify(source);
                // Only the end angle moves; the start angle stays where it was.
                source.EndAngle = CurveFactory.NormalizeAngle(startAngle + radians);
            }
            transaction.Erase(arcs);
            transaction.Commit();
        }
        session.WriteLine(isFull
            ? $"{arcs.Count} {Properties.Commands.VerbPlural_Which} joined to the circle."
            : (arcs.Count == 1 ? "Arco combinado" : $"{arcs.Count} arcos combinados") + suffix);
    }

    private async Task JoinPolylineAsync(EditorSession session, Polyline source)
    {
        var selection = await ObjectSelector.SelectAsync(session, new SelectionOptions
        {
            Prompt = ObjectsPrompt,
            UsePickFirst = false,
        }).ConfigureAwait(true);
        var objects = selection.Entities;
        if (objects is null)
        {
            return;
        }

        // If the source cannot be converted to a planar curve, the routine returns without
        // changing anything.
        var curve = PlanarCurve.From(source);
        if (curve is null)
        {
            return;
        }
        var join = new List<Seg>(curve.Segs);
        // Keeps supported, convertible entities whose start Z lies within JoinTolerance of the
        // source start Z, so only objects at the source's elevation can join.
        var candidates = objects.Where(e => !ReferenceEquals(e, source) && e is Line or Arc or Polyline { IsClosed: false, Is3D: false }).Select(e => (Entity: e, Curve: PlanarCurve.From(e))).Where(e => e.Curve is not null && System.Math.Abs(e.Curve.StartPoint.Z - curve.StartPoint.Z) <= JoinTolerance).ToList();
        var matches = new List<Entity>();
        var count = 0;
        var isClosed = false;
        var changed = true;
        // Repeats passes until a pass attaches nothing, the path closes, or no candidates remain.
        // Each attach changes the path's ends, so the scan restarts.
        while (changed && !isClosed && candidates.Count > 0)
        {
            changed = false;
            for (var i = 0; i < candidates.Count; i++)
            {
                var item = candidates[i].Curve!;
                var sourceStart = join[0].Start;
                var sourceEnd = join[^1].End;
                List<Seg>? addAfter = null, addBefore = null;
                // Checks in this order: start to end, end to end, end to start, start to start. A
                // candidate touching at its own end is reversed so that the path stays continuous;
                // for example, a candidate ending at the path's end point P is appended reversed,
                // running away from P.
                if (PointsMatch(item.StartPoint, sourceEnd))
                {
                    addAfter = item.Segs;
                }
                else if (PointsMatch(item.EndPoint, sourceEnd))
                {
                    addAfter = JoinCommand.ReversedSegments(item.Segs);
                }
                else if (PointsMatch(item.EndPoint, sourceStart))
                {
                    addBefore = item.Segs;
                }
                else if (PointsMatch(item.StartPoint, sourceStart))
                {
                    addBefore = JoinCommand.ReversedSegments(item.Segs);
                }
                else
                {
                    continue;
                }
                if (addAfter is not null)
                {
                    join.AddRange(addAfter);
                }
                else
                {
                    join.InsertRange(0, addBefore!);
                }
                // Counts segments rather than entities, which is what the final message reports.
                count += item.Count;
                matches.Add(candidates[i].Entity);
                candidates.RemoveAt(i);
                changed = true;
                // Once the two ends meet, the loop stops, and any remaining candidates are left
                // unjoined.
                isClosed = PointsMatch(join[0].Start, join[^1].End);
                break;
            }
        }

        if (matches.Count > 0)
        {
            using var transaction = session.StartTransaction(LocalName);
            // Hands the merged segment list and its closed flag to SplitBoundary together with the
            // source.
            JalteTia.Editing.GeometryHelper.SplitBoundary(transaction, source, [(join, isClosed)], true);
            transaction.Erase(matches);
            transaction.Commit();
        }
        session.WriteLine($"{count} segment(s) joined into the polyline.");
    }

    private static void CloseForm(Transaction transaction, Arc arc)
    {
        // One arc segment spanning 0 to Tau at the arc's center and radius; the arc's original
        // angles are dropped.
        List<Seg> segments = [new ArcSeg(arc.Center, arc.Radius, 0, System.Math.Tau)];
        JalteTia.Editing.GeometryHelper.SplitBoundary(transaction, arc, [(segments, false)], false);
    }

    private static bool MatchesCenter(Arc arc, Arc source) =>
        (arc.Center - source.Center).Length <= JoinTolerance * System.Math.Max(1, source.Radius)
        && System.Math.Abs(arc.Radius - source.Radius) <= JoinTolerance * System.Math.Max(1, source.Radius)
        && arc.Normal == source.Normal;

    /// <summary>
    /// Uses a fixed absolute 1e-6, which is looser than JoinTolerance and not scaled by size.
    /// </summary>
    private static bool PointsMatch(Vector3d a, Vector3d b) => Seg.Dist(a, b) <= 1e-6;

    /// <summary>
    /// Reverses both the segment order and each segment, so the path runs from the old end back to
    /// the old start.
    /// </summary>
    private static List<Seg> ReversedSegments(List<Seg> segments) => segments.AsEnumerable().Reverse().Select(s => s.Reversed()).ToList();
}
#pragma warning restore CA2208

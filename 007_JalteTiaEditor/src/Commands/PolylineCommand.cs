/*
 * Implements an interactive command that draws one 2D polyline, switching between straight and arc
 * segments until the user ends or closes it. RunAsync takes the first point, opens a transaction
 * and builds a PolylineDraft. It then loops, calling LineAsync or ArcAsync depending on the
 * current mode. Each of those returns a Step that keeps the mode, switches it or ends the loop.
 * Every accepted point goes through PolylineDraft.Accept, which rewrites a single entity inside
 * the open transaction. At the end, the transaction is committed when an entity exists and aborted
 * when none does.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Desenha polilinhas. A polilinha terminada é UM objeto. Os segmentos arqueados usam o fator de
/// <i>bulge</i>, guardado no vértice onde começa o trecho.
/// </summary>
public sealed class PolylineCommand : EditorCommand
{
    public override string Name => Strings.PolylineCommandName;
    public override string LocalName => Strings.PolylineCommandLocalName;
    public override IReadOnlyList<string> Aliases => [Strings.PolylineCommandAlias];
    public override string Description => Strings.PolylineCommandDescription;

    /// <summary>Opções do modo arco enquanto a linha tem só o primeiro ponto.</summary>
    private static readonly KeywordList ArcKeywords = KeywordList.Parse(
        Strings.PolylineArcKeywords, Strings.PolylineArcKeywordsGlobal);

    /// <summary>Opções do modo linha enquanto a linha tem só o primeiro ponto.</summary>
    private static readonly KeywordList LineKeywords = KeywordList.Parse(
        Strings.PolylineLineKeywords, Strings.PolylineLineKeywordsGlobal);

    /// <summary>
    /// Straight-segment keyword list used once the draft has at least two vertices, so that closing
    /// can be offered.
    /// </summary>
    private static readonly KeywordList LineCloseKeywords = KeywordList.Parse(
        Strings.PolylineLineCloseKeywords, Strings.PolylineLineCloseKeywordsGlobal);

    /// <summary>
    /// Arc-mode counterpart of the list above, also used once the draft has at least two vertices.
    /// </summary>
    private static readonly KeywordList ArcCloseKeywords = KeywordList.Parse(
        Strings.PolylineArcCloseKeywords, Strings.PolylineArcCloseKeywordsGlobal);

    /// <summary>
    /// Keywords offered after an included angle is given, leading to ArcByCenterAsync or
    /// ArcByRadiusAsync with that angle.
    /// </summary>
    private static readonly KeywordList AngleArcKeywords = KeywordList.Parse(
        Strings.PolylineAngleArcKeywords, Strings.PolylineAngleArcKeywordsGlobal);

    /// <summary>
    /// Keywords offered at the center arc's end-point prompt; the angle and length keywords are
    /// handled in ArcByCenterAsync.
    /// </summary>
    private static readonly KeywordList CenterArcKeywords = KeywordList.Parse(
        Strings.PolylineCenterArcKeywords, Strings.PolylineCenterArcKeywordsGlobal);

    /// <summary>
    /// A radius arc offers only the angle keyword at its end-point prompt.
    /// </summary>
    private static readonly KeywordList RadiusArcKeywords = KeywordList.Parse(
        Strings.KeywordAngleLocal, Strings.KeywordAngle);

    /// <summary>Estado do desenho; mutável, partilhado pelos passos da sequência.</summary>
    private sealed class PolylineDraft(EditorSession session, Transaction transaction, Layer layer, Vector3d firstPoint)
    {
        /// <summary>
        /// The draft starts with the first point as its only vertex, with zero bulge and zero
        /// widths. A vertex's bulge describes the segment that leaves it.
        /// </summary>
        private readonly List<PolylineVertex> _vertices = [new PolylineVertex(firstPoint, 0.0, 0.0, 0.0)];

        /// <summary>Vértices da linha em curso; o último ainda não foi aceite.</summary>
        public List<PolylineVertex> Vertices => _vertices;

        /// <summary>
        /// Stays null until two vertices are committed. Commit sets it back to null when Undo
        /// leaves only the first point.
        /// </summary>
        public Polyline? Entity { get; private set; }
        /// <summary>
        /// Both widths start from the session default, and RunAsync writes the final EndWidth back
        /// to that default.
        /// </summary>
        public double StartWidth { get; set; } = session.Defaults.PolylineWidth;
        public double EndWidth { get; set; } = session.Defaults.PolylineWidth;

        /// <summary>
        /// Location of the trailing vertex, which is the start of the next segment.
        /// </summary>
        public Vector3d Last => _vertices[^1].Location;

        /// <summary>Tangência do último trecho da linha (o herdado pelo arco seguinte).</summary>
        public double Tangent => _vertices.Count < 2
            ? session.LastAngle
            : ArcMath.EndTangent(_vertices[^2].Location, _vertices[^1].Location, _vertices[^2].Bulge);

        /// <summary>Aceita o próximo ponto com o <i>bulge</i> do trecho que acaba de ficar definido.</summary>
        public void Accept(Vector3d next, double bulge)
        {
            // The vertex where the new segment starts receives its bulge and the current widths.
            // Undo later reads these widths back from this vertex.
            _vertices[^1] = _vertices[^1] with { Bulge = bulge, StartWidth = StartWidth, EndWidth = EndWidth };
            // The new trailing vertex carries a copy of the bulge and the end width. They are
            // overwritten when the next segment or the closing segment is defined.
            _vertices.Add(new PolylineVertex(next, bulge, EndWidth, EndWidth));
            // The next segment starts at the width where this one ended. For example, widths 0 to
            // 2 make the next segment start at 2.
            StartWidth = EndWidth;
            session.LastPoint = next;
            // Runs after the Add, so Tangent is computed from the segment just added. Later arcs
            // and the Length option follow that direction.
            session.LastAngle = Tangent;
            Commit();
        }

        /// <summary>
        /// Removes the last vertex and restores the widths of the removed segment from the vertex
        /// that now trails. With only the first point left it does nothing.
        /// </summary>
        public void Undo()
        {
            if (_vertices.Count < 2)
                return;
            _vertices.RemoveAt(_vertices.Count - 1);
            // The trailing vertex again copies the bulge of the segment entering it, matching what
            // Accept stores; with a single vertex the bulge becomes 0.
            _vertices[^1] = _vertices[^1] with { Bulge = _vertices.Count < 2 ? 0 : _vertices[^2].Bulge };
            StartWidth = _vertices[^1].StartWidth;
            EndWidth = _vertices[^1].EndWidth;
            session.LastPoint = _vertices[^1].Location;
            Commit();
        }

        /// <summary>
        /// Fecha a linha com o trecho final de <i>bulge</i> dado e marca a entidade em curso
        /// como fechada.
        /// </summary>
        public void Close(double bulge)
        {
            // Callers ensure at least two vertices exist, so Entity is already set when the
            // closing bulge is stored here.
            _vertices[^1] = _vertices[^1] with { Bulge = bulge, StartWidth = StartWidth, EndWidth = EndWidth };
            if (Entity is not null)
            {
                transaction.Modify(Entity);
                Entity.IsClosed = true;
            }
            Commit();
        }

        /// <summary>
        /// Cria a entidade na primeira aceitação de ponto e mantém-na em curso: cada
        /// ponto aceite substitui os vértices da polilinha.
        /// </summary>
        public void Commit()
        {
            // Called after every change to the vertex list. With fewer than two vertices there is
            // no valid polyline, so an existing entity is erased and the reference cleared; the
            // next Accept then adds a fresh one.
            if (_vertices.Count < 2)
            {
                if (Entity is not null)
                {
                    transaction.Erase(Entity);
                    Entity = null;
                    transaction.Flush();
                }
                return;
            }

            // The closed flag matters only when a new entity is created. An existing entity keeps
            // its own IsClosed flag, and only its vertex list is rebuilt.
            var closed = Entity?.IsClosed ?? false;
            if (Entity is null)
            {
                Entity = (Polyline)transaction.Add(ToPolyline(_vertices, closed));
            }
            else
            {
                transaction.Modify(Entity);
                Entity.Vertices.Clear();
                // ToPolyline is used here only to get the flattened vertices; the temporary
                // polyline itself is not added to the transaction.
                Entity.Vertices.AddRange(ToPolyline(_vertices).Vertices);
            }
            transaction.Flush();
        }

        /// <summary>
        /// Constrói a polilinha com os vértices dados, planos, à elevação do primeiro ponto.
        /// </summary>
        public Polyline ToPolyline(IEnumerable<PolylineVertex> vertices, bool closed = false)
        {
            // Each location's Z is dropped, and the first point's Z becomes the elevation. For
            // example, with first point (1,2,5), a point (4,6,9) is stored as (4,6,0) with
            // elevation 5.
            var polyline = new Polyline(layer, PolylineKind.Polyline2D)
            {
                Elevation = firstPoint.Z,
                IsClosed = closed,
            };
            polyline.Vertices.AddRange(vertices.Select(v => v with { Location = new Vector3d(v.Location.X, v.Location.Y, 0.0) }));
            return polyline;
        }

        /// <summary>O trecho proposto do último vértice até (next, bulge).</summary>
        public IReadOnlyList<Entity> Preview(Vector3d next, double bulge)
        {
            // A cursor on the last vertex would give a zero-length segment, so no preview is
            // shown. Otherwise the result is a temporary two-vertex polyline with the current
            // widths, outside the transaction.
            if (ArcMath.Distance2d(Last, next) < 1e-12)
                return [];
            return [ToPolyline([new PolylineVertex(Last, bulge, StartWidth, EndWidth), new PolylineVertex(next, 0.0, EndWidth, EndWidth)])];
        }
    }

    public override async Task RunAsync(EditorSession s)
    {
        // If the first point is not given, the command returns before any transaction is opened.
        var first = await s.GetPointAsync(new PointPrompt { Message = Strings.PolylineCommandWidthPointMessage });
        if (!first.IsOk)
            return;

        s.WriteLine(Strings.PolylineCommandWidthHint + s.FormatLinear(s.Defaults.PolylineWidth));

        Transaction? transaction = null;
        try
        {
            // The transaction is assigned inside the argument list so that the outer finally can
            // dispose it even if building the draft throws.
            var draft = new PolylineDraft(s, transaction = s.StartTransaction(LocalName), s.Document.CurrentLayer, first.Point);
            var arcMode = false;
            var done = false;
            s.Ui.ShowStartMark(first.Point);
            try
            {
                // Step.Continue is not matched by the switch, so it leaves the mode unchanged and
                // the same state prompts again.
                while (!done)
                {
                    var step = arcMode
                        ? await ArcAsync(s, draft)
                        : await LineAsync(s, draft);
                    switch (step)
                    {
                        case Step.Done:
                            done = true;
                            break;
                        case Step.ToArc:
                            arcMode = true;
                            break;
                        case Step.ToLine:
                            arcMode = false;
                            break;
                    }
                }
            }
            finally
            {
                // The start mark is removed even when a prompt throws.
                s.Ui.ShowStartMark(null);
            }

            s.Defaults.PolylineWidth = draft.EndWidth;
            // Cancelling does not discard what was drawn. Only a draft without an entity, such as
            // one undone back to its first point, is aborted.
            if (draft.Entity is null)
                transaction.Abort();
            else
                transaction.Commit();
        }
        finally { transaction?.Dispose(); }
    }

    /// <summary>
    /// Estado "Especificar próximo ponto": um ponto acrescenta um trecho reto; as opções são
    /// tratadas em <see cref="HandleKeywordAsync"/>.
    /// </summary>
    private static async Task<Step> LineAsync(EditorSession s, PolylineDraft draft)
    {
        // Any result other than a point or a keyword, including an empty input allowed by
        // AllowNone, ends the command.
        var hasPoints = draft.Vertices.Count >= 2;
        var r = await s.GetPointAsync(new PointPrompt
        {
            Message = hasPoints ? Strings.PolylineCommandNextPointCloseMessage : Strings.PolylineCommandNextPointMessage,
            Keywords = hasPoints ? PolylineCommand.LineCloseKeywords : PolylineCommand.LineKeywords,
            BasePoint = draft.Last,
            AllowNone = true,
            Preview = next => draft.Preview(next, 0.0),
        });
        switch (r.Status)
        {
            case PromptStatus.Ok:
                draft.Accept(r.Point, 0.0);
                return Step.Continue;

            case PromptStatus.Keyword:
                return await HandleKeywordAsync(s, draft, r.Keyword, false);

            default:
                return Step.Done;
        }
    }

    /// <summary>Opções comuns aos modos linha e arco.</summary>
    private static async Task<Step> HandleKeywordAsync(EditorSession s, PolylineDraft draft, string keyword, bool arc)
    {
        // Shared by both modes. The arc flag only changes the closing segment: a tangent arc back
        // to the first vertex in arc mode, a straight segment in line mode. Unknown keywords are
        // ignored.
        if (keyword == Strings.KeywordArc)
            return Step.ToArc;

        if (keyword == Strings.KeywordLine)
            return Step.ToLine;

        if (keyword == Strings.KeywordClose || keyword == Strings.KeywordCloseAlternate)
        {
            // Closing needs at least one accepted segment. Otherwise a message is written and the
            // current mode prompts again.
            if (draft.Vertices.Count < 2)
            {
                s.WriteLine(Strings.PolylineCommandCloseNeedsPoints);
                return Step.Continue;
            }
            // After closing, the command ends at once.
            draft.Close(arc ? ArcMath.TangentBulge(draft.Last, draft.Tangent, draft.Vertices[0].Location) : 0.0);
            return Step.Done;
        }

        if (keyword == Strings.KeywordUndo)
        {
            draft.Undo();
            return Step.Continue;
        }

        if (keyword == Strings.KeywordHalfWidth || keyword == Strings.KeywordWidth)
        {
            await WidthsAsync(s, draft, keyword == Strings.KeywordHalfWidth);
            return Step.Continue;
        }

        if (keyword == Strings.KeywordLength)
            return await LineLengthAsync(s, draft);

        return Step.Continue;
    }

    /// <summary>"Comprimento": próximo ponto à distância dada, na direção do último trecho.</summary>
    private static async Task<Step> LineLengthAsync(EditorSession s, PolylineDraft draft)
    {
        // With only the first point, Tangent falls back to the session's last angle. A cancelled
        // prompt ends the command, while any other non-point answer returns to the prompt.
        var r = await s.GetDistanceAsync(new DistancePrompt
        {
            Message = Strings.PolylineCommandNextPointLengthMessage,
            BasePoint = draft.Last,
            RequirePositive = false,
        });
        if (r.IsOk)
            draft.Accept(ArcMath.Polar(draft.Last, draft.Tangent, r.Value), 0.0);
        return r.IsCancel ? Step.Done : Step.Continue;
    }

    /// <summary>
    /// Estado "Especificar extremidade do arco": um ponto acrescenta um arco tangente ao último
    /// trecho; ângulo, centro, direção, raio e segundo ponto definem o arco de outra forma.
    /// </summary>
    private static async Task<Step> ArcAsync(EditorSession s, PolylineDraft draft)
    {
        // The tangent and last point are captured before the prompt, so the preview lambda uses
        // fixed values while the cursor moves.
        var tangent = draft.Tangent;
        var last = draft.Last;
        var closeAvailable = draft.Vertices.Count >= 2;
        var r = await s.GetPointAsync(new PointPrompt
        {
            Message = closeAvailable ? Strings.PolylineCommandArcEndCloseMessage : Strings.PolylineCommandArcEndMessage,
            Keywords = closeAvailable ? PolylineCommand.ArcCloseKeywords : PolylineCommand.ArcKeywords,
            BasePoint = last,
            AllowNone = true,
            Preview = next => draft.Preview(next, ArcMath.TangentBulge(last, tangent, next)),
        });
        switch (r.Status)
        {
            case PromptStatus.Ok:
                AddTangentArc(s, draft, last, tangent, r.Point);
                return Step.Continue;

            // The when guards are checked in order, so these arc options are taken before the
            // shared handler sees the keyword.
            case PromptStatus.Keyword when r.Keyword == Strings.KeywordAngle:
                return await ArcByAngleAsync(s, draft);

            case PromptStatus.Keyword when r.Keyword == Strings.KeywordCenter:
                return await ArcByCenterAsync(s, draft, null);

            case PromptStatus.Keyword when r.Keyword == Strings.KeywordDirection:
                return await ArcByDirectionAsync(s, draft);

            case PromptStatus.Keyword when r.Keyword == Strings.KeywordRadius:
                return await ArcByRadiusAsync(s, draft, null);

            case PromptStatus.Keyword when r.Keyword == Strings.KeywordSecond:
                return await ArcByThreePointsAsync(s, draft);

            case PromptStatus.Keyword:
                return await HandleKeywordAsync(s, draft, r.Keyword, true);

            default:
                return Step.Done;
        }
    }

    /// <summary>
    /// Especificar segundo ponto do arco: o arco passa por esse ponto e acaba no indicado.
    /// Colinear entre os extremos, o arco é recusado.
    /// </summary>
    private static async Task<Step> ArcByThreePointsAsync(EditorSession s, PolylineDraft draft)
    {
        // Each sub-step returns Done only on cancel; any other failed input returns to arc mode
        // without a change.
        var last = draft.Last;
        var second = await s.GetPointAsync(new PointPrompt
        {
            Message = Strings.PolylineCommandSecondPointMessage,
            BasePoint = last,
        });
        if (!second.IsOk)
            return second.IsCancel ? Step.Done : Step.Continue;

        var through = second.Point;
        var end = await s.GetPointAsync(new PointPrompt
        {
            Message = Strings.PolylineCommandArcSecondPointEndMessage,
            BasePoint = through,
            Preview = next => ThreePointBulge(last, through, next) is { } previewBulge
                ? draft.Preview(next, previewBulge)
                : Array.Empty<Entity>(),
        });
        if (end.IsOk)
        {
            // When ThreePointBulge returns null, nothing is accepted and only the message is
            // written.
            if (ThreePointBulge(last, through, end.Point) is { } bulge)
                draft.Accept(end.Point, bulge);
            else
                s.WriteLine(Strings.PolylineCommandInvalidArc);
        }
        return end.IsCancel ? Step.Done : Step.Continue;
    }

    /// <summary>
    /// Especificar direção tangente no início do arco e depois a sua extremidade.
    /// </summary>
    private static async Task<Step> ArcByDirectionAsync(EditorSession s, PolylineDraft draft)
    {
        var last = draft.Last;
        var direction = await s.GetAngleAsync(new AnglePrompt
        {
            Message = Strings.PolylineCommandArcDirectionMessage,
            BasePoint = last,
            IsDirection = true,
        });
        if (!direction.IsOk)
            return direction.IsCancel ? Step.Done : Step.Continue;

        // The direction given here replaces the inherited tangent as the arc's start direction.
        // AddTangentArc then validates the arc as usual.
        var start = direction.Value;
        var end = await s.GetPointAsync(new PointPrompt
        {
            Message = Strings.PolylineCommandArcDirectionEndMessage,
            BasePoint = last,
            Preview = next => draft.Preview(next, ArcMath.TangentBulge(last, start, next)),
        });
        if (end.IsOk)
            AddTangentArc(s, draft, last, start, end.Point);
        return end.IsCancel ? Step.Done : Step.Continue;
    }

    /// <summary>
    /// Especificar ângulo incluído do arco; depois a extremidade, ou o centro ou o raio com
    /// esse ângulo.
    /// </summary>
    private static async Task<Step> ArcByAngleAsync(EditorSession s, PolylineDraft draft)
    {
        var last = draft.Last;
        var a = await s.GetAngleAsync(new AnglePrompt
        {
            Message = Strings.PolylineCommandIncludedAngleMessage,
            BasePoint = last,
        });
        if (!a.IsOk)
            return a.IsCancel ? Step.Done : Step.Continue;

        var included = a.Value;
        // The bulge is the tangent of a quarter of the included angle, so its sign follows the
        // angle. For example, π gives 1 and π/2 gives about 0.414. Any point is accepted as the
        // end, whatever its distance.
        var bulge = Math.Tan(included / 4.0);
        var r = await s.GetPointAsync(new PointPrompt
        {
            Message = Strings.PolylineCommandArcAngleEndMessage,
            Keywords = AngleArcKeywords,
            BasePoint = last,
            Preview = next => draft.Preview(next, bulge),
        });
        if (r.IsOk)
        {
            draft.Accept(r.Point, bulge);
            return Step.Continue;
        }
        if (r.IsKeyword(Strings.KeywordCenter))
            return await ArcByCenterAsync(s, draft, included);
        if (r.IsKeyword(Strings.KeywordRadius))
            return await ArcByRadiusAsync(s, draft, included);
        // Other keywords and empty input return to arc mode; cancelling ends the command.
        return r.IsCancel ? Step.Done : Step.Continue;
    }

    /// <summary>
    /// Especificar centro do arco: o raio é a distância do centro ao último vértice. Sem ângulo
    /// dado, pede a extremidade, o ângulo incluído ou o comprimento da corda.
    /// </summary>
    private static async Task<Step> ArcByCenterAsync(EditorSession s, PolylineDraft draft, double? angle)
    {
        var last = draft.Last;
        var c = await s.GetPointAsync(new PointPrompt
        {
            Message = Strings.PolylineCommandArcCenterMessage,
            BasePoint = last,
        });
        if (!c.IsOk)
            return c.IsCancel ? Step.Done : Step.Continue;

        var center = c.Point;
        // The radius and start angle come from the last vertex, so the arc always starts there on
        // the circle around the chosen center.
        var radius = ArcMath.Distance2d(center, last);
        var startAngle = ArcMath.AngleOf(center, last);

        var swept = angle;
        if (swept is null)
        {
            var r = await s.GetPointAsync(new PointPrompt
            {
                Message = Strings.PolylineCommandArcCenterEndMessage,
                Keywords = CenterArcKeywords,
                BasePoint = center,
                Preview = next => draft.Preview(
                    ArcMath.Polar(center, ArcMath.AngleOf(center, next), radius),
                    Math.Tan(ArcMath.Normalize(ArcMath.AngleOf(center, next) - startAngle) / 4.0)),
            });
            if (r.IsOk)
                swept = ArcMath.Normalize(ArcMath.AngleOf(center, r.Point) - startAngle);
            else if (r.IsKeyword(Strings.KeywordAngle))
            {
                var included = await s.GetAngleAsync(new AnglePrompt
                {
                    Message = Strings.PolylineCommandCenterAngleMessage,
                    BasePoint = center,
                });
                if (!included.IsOk)
                    return included.IsCancel ? Step.Done : Step.Continue;
                swept = included.Value;
            }
            else if (r.IsKeyword(Strings.KeywordLength))
            {
                // "Comprimento": corda a partir do último vértice; negativa dá o arco maior.
                var d = await s.GetDistanceAsync(new DistancePrompt
                {
                    Message = Strings.PolylineCommandChordLengthMessage,
                    BasePoint = last,
                    RequirePositive = false,
                });
                if (!d.IsOk)
                    return d.IsCancel ? Step.Done : Step.Continue;
                // A chord longer than the diameter has no arc, and a zero chord gives no arc, so
                // both are refused.
                if (Math.Abs(d.Value) > 2.0 * radius || d.Value == 0.0)
                {
                    s.WriteLine(Strings.PolylineCommandInvalidArc);
                    return Step.Continue;
                }
                // Example: radius 5 and chord 5 give 2·asin(0.5) = π/3. A chord of -5 gives 2π -
                // π/3 = 5π/3.
                var turn = 2.0 * Math.Asin(Math.Abs(d.Value) / (2.0 * radius));
                swept = d.Value > 0.0 ? turn : Math.Tau - turn;
            }
            else
            {
                return r.IsCancel ? Step.Done : Step.Continue;
            }
        }

        // A missing or near-zero sweep is dropped silently and arc mode prompts again.
        if (swept is not { } a || Math.Abs(a) < 1e-12)
            return Step.Continue;

        // The end point lies on the circle at the start angle plus the sweep, and the bulge is
        // tan(sweep/4). For example, a quarter turn gives about 0.414.
        draft.Accept(ArcMath.Polar(center, startAngle + a, radius), Math.Tan(a / 4.0));
        return Step.Continue;
    }

    /// <summary>
    /// Especificar raio do arco: sem ângulo dado, o arco é tangente ao último trecho e acaba no
    /// ponto indicado; com ângulo, pede a direção da corda.
    /// </summary>
    private static async Task<Step> ArcByRadiusAsync(EditorSession s, PolylineDraft draft, double? angle)
    {
        var last = draft.Last;
        var tangent = draft.Tangent;
        var r = await s.GetDistanceAsync(new DistancePrompt
        {
            Message = Strings.PolylineCommandArcRadiusMessage,
            BasePoint = last,
        });
        if (!r.IsOk)
            return r.IsCancel ? Step.Done : Step.Continue;

        var radius = r.Value;
        var swept = angle;
        if (swept is null)
        {
            var end = await s.GetPointAsync(new PointPrompt
            {
                Message = Strings.PolylineCommandArcRadiusEndMessage,
                Keywords = RadiusArcKeywords,
                BasePoint = last,
                Preview = next => RadiusBulge(last, tangent, next, radius) is { } previewBulge
                    ? draft.Preview(next, previewBulge)
                    : Array.Empty<Entity>(),
            });
            if (end.IsOk)
            {
                // When RadiusBulge returns null, no vertex is added and only the message is
                // written.
                if (RadiusBulge(last, tangent, end.Point, radius) is { } bulge)
                    draft.Accept(end.Point, bulge);
                else
                    s.WriteLine(Strings.PolylineCommandInvalidArc);
                return Step.Continue;
            }
            if (!end.IsKeyword(Strings.KeywordAngle))
                return end.IsCancel ? Step.Done : Step.Continue;

            var included = await s.GetAngleAsync(new AnglePrompt
            {
                Message = Strings.PolylineCommandIncludedAngleMessage,
                BasePoint = last,
            });
            if (!included.IsOk)
                return included.IsCancel ? Step.Done : Step.Continue;
            swept = included.Value;
        }

        // The chord direction defaults to the current tangent. The prompt shows it converted
        // through s.Angles for display.
        var direction = await s.GetAngleAsync(new AnglePrompt
        {
            Message = Strings.PolylineCommandChordDirectionMessage + Strings.PolylineCommandChordDirectionDetail +
                Strings.PolylineCommandDefaultOpen + s.FormatDegrees(s.Angles.WorldToDirection(tangent)) + ")",
            BasePoint = last,
            IsDirection = true,
            Default = tangent,
        });
        if (!direction.IsOk)
            return direction.IsCancel ? Step.Done : Step.Continue;

        var sweep = swept.Value;
        // Chord length is 2·r·sin(|sweep|/2). For example, radius 5 and sweep π/3 give a chord of
        // 5. The bulge keeps the sign of the sweep.
        var chord = 2.0 * radius * Math.Sin(Math.Abs(sweep) / 2.0);
        draft.Accept(ArcMath.Polar(last, direction.Value, chord), Math.Tan(sweep / 4.0));
        return Step.Continue;
    }

    /// <summary>
    /// Acrescenta à polilinha o arco que parte de <paramref name="last"/> com a tangente dada e
    /// acaba em <paramref name="end"/>. Um arco degenerado é recusado.
    /// </summary>
    private static void AddTangentArc(EditorSession s, PolylineDraft draft,
        Vector3d last, double tangent, Vector3d end)
    {
        // Refused cases: end on the last point, a bulge near zero (end on the tangent line, so the
        // segment is straight), and a bulge that is infinite or huge. Because bulge is
        // tan(sweep/4), a huge value means a sweep close to a full turn.
        var bulge = ArcMath.TangentBulge(last, tangent, end);
        if (ArcMath.Distance2d(last, end) < 1e-12 || Math.Abs(bulge) < 1e-10 ||
            double.IsInfinity(bulge) || Math.Abs(bulge) > 1e10)
        {
            s.WriteLine(Strings.PolylineCommandInvalidArc);
            return;
        }
        draft.Accept(end, bulge);
    }

    /// <summary>
    /// Saliência do arco de raio dado que parte do último vértice e termina no ponto indicado,
    /// do lado da tangente em que fica esse ponto.
    /// </summary>
    private static double? RadiusBulge(Vector3d last, double tangent, Vector3d end, double radius)
    {
        // The flag is true when the end point lies to the left of, or on, the tangent direction.
        // For example, tangent 0 and offset (0,3) give 3 ≥ 0. The flag chooses the side for
        // ArcMath.RadiusBulge.
        var toEnd = end - last;
        var incidence = Math.Cos(tangent) * toEnd.Y - Math.Sin(tangent) * toEnd.X >= 0.0;
        return ArcMath.RadiusBulge(last, end, radius, incidence);
    }

    /// <summary>
    /// Returns null when ArcMath.ThreePoint gives no arc. The sign comes from the cross product of
    /// start-to-through and start-to-end. For example, (0,0), (1,1), (2,0) give -2, and a
    /// half-circle sweep of π makes the bulge -1.
    /// </summary>
    private static double? ThreePointBulge(Vector3d start, Vector3d through, Vector3d end)
    {
        var cross = (through.X - start.X) * (end.Y - start.Y) - (through.Y - start.Y) * (end.X - start.X);
        var swept = ArcMath.ThreePoint(start, through, end)?.Sweep;
        return swept is not { } a ? null : Math.Tan(a / 4.0) * (cross > 0.0 ? 1.0 : -1.0);
    }

    // ------------------------------------------------------------------
    // Auxiliares comuns
    // ------------------------------------------------------------------

    /// <summary>Novas larguras do trecho a desenhar, em bruto ou por meia largura.</summary>
    private static async Task WidthsAsync(EditorSession s, PolylineDraft draft, bool half)
    {
        // In half mode, the prompts show and accept half widths, and the values are doubled back
        // at the end.
        var scale = half ? 0.5 : 1.0;
        var word = half ? Strings.PolylineCommandHalfStartWidthWord : Strings.PolylineCommandStartWidthWord;
        // The start default is the current EndWidth, because after each Accept the start width
        // already equals it.
        var start = await s.GetDistanceAsync(new DistancePrompt
        {
            Message = Strings.PolylineCommandNewWidthPromptPrefix + word +
                Strings.PolylineCommandDefaultStartSuffix + s.FormatLinear(draft.EndWidth * scale) + ")",
            BasePoint = draft.Last,
            Default = draft.EndWidth * scale,
            RequirePositive = false,
        });
        // Cancelling either prompt leaves both widths unchanged.
        if (!start.IsOk)
            return;

        var end = await s.GetDistanceAsync(new DistancePrompt
        {
            Message = Strings.PolylineCommandNewWidthPromptPrefix + word +
                Strings.PolylineCommandDefaultEndSuffix + s.FormatLinear(start.Value) + ")",
            BasePoint = draft.Last,
            Default = start.Value,
            RequirePositive = false,
        });
        if (!end.IsOk)
            return;

        // Negative entries are taken as their absolute value. For example, a half width of -1.5
        // becomes a width of 3.
        draft.StartWidth = Math.Abs(start.Value) / scale;
        draft.EndWidth = Math.Abs(end.Value) / scale;
    }

    /// <summary>
    /// Result of one prompt state, read by the RunAsync loop: Continue keeps the mode, ToArc and
    /// ToLine switch it, and Done ends drawing.
    /// </summary>
    private enum Step
    {
        Continue = 0,
        ToArc = 1,
        ToLine = 2,
        Done = 3,
    }
}

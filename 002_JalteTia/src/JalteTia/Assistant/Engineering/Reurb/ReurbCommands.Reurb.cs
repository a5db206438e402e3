/*
 * Runs an interactive loop that turns picked or clicked polylines into street axes and regenerates
 * streets after each one. Each pass either adopts an existing line through the keyword or collects
 * clicked points until ENTER. Each finished axis is written and the streets refreshed inside one
 * transaction, then reported with its length and street status. The command keeps looping after
 * each axis and stops on cancel or on ENTER with no points.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Cria um eixo de rua: linha de coordenadas do traçado, com atributos em ReurbAxisData.
///
/// Duas formas de usar:
/// • linha já desenhada → escolha a opção do prompt e selecione a linha: vira eixo e rua na hora;
/// • rua nova → cliques definem o traçado; ENTER encerra, vira rua na hora e já continua pedindo o
///   próximo eixo.
/// </summary>
public sealed class ReurbAxisCommand : EditorCommand
{
    #region Propriedades públicas
    public override string Name => Token.Reurb.Axis.Name;

    public override string LocalName => Token.Reurb.Axis.LocalName;

    public override string Description => Token.Reurb.Axis.Description;
    #endregion

    #region Métodos públicos
    public override async Task RunAsync(EditorSession session)
    {
        Document document = session.Document;
        // Stops the command before any prompt if the drawing is not in meters.
        if (!await DrawingUnitsCheck.EnsureMetersAsync(session))
            return;

        List<Vector3d> points = [];
        Layer layer = document.Layers[Localization.StringTable.GetString10177()] ?? document.DefaultLayer;

        while (true)
        {
            bool empty = points.Count == 0;
            // ENTER is refused after a single point, so an axis always has at least two vertices.
            // The preview zips the points plus the cursor with the same list shifted by one. For
            // points A and B with cursor C, it draws A–B and B–C.
            PromptResult result = await session.GetPointAsync(new PointPrompt
            {
                Message = empty
                    ? Token.Reurb.Axis.PromptStart + _keywords.Display + Token.Reurb.Axis.PromptCancel
                    : points.Count == 1 ? Token.Reurb.Axis.PromptMiddle : Token.Reurb.Axis.PromptEnd,
                Keywords = empty ? _keywords : KeywordList.None,
                AllowNone = empty || points.Count >= 2,
                BasePoint = empty ? null : points[^1],
                Preview = cursor => empty
                    ? []
                    : [.. points.Append(cursor).Zip(points.Skip(1).Append(cursor), (from, to) => (Entity)new Line(layer, from, to))]
            });

            if (result.IsCancel)
                break;

            if (empty && result.IsKeyword(Token.Reurb.Axis.Keyword))
            {
                Entity? picked = (await ObjectSelector.PickOneAsync(session, _pick, Token.Reurb.Axis.PromptPick))?.Entity;
                // A missed pick or a line rejected by CanBeAxis just returns to the start prompt.
                if (picked == null || !ReurbAxes.CanBeAxis(picked)) continue;
                // Any axis data already stored on the line is kept, so re-picking an axis keeps
                // its attributes. Otherwise it gets the next free name and is marked provisional.
                ReurbAxisData existing = ReurbJson.Parse<ReurbAxisData>(picked.GetAppData(ReurbStore.AxisRecord)) ?? new ReurbAxisData { Name = ReurbAxes.NextName(document), Provisional = true };
                using Transaction tx = session.StartTransaction(Token.Reurb.Axis.LocalName);
                ReurbAxes.Write(document, tx, picked, existing);
                ReurbStreetGenerator.Refresh(tx, session);
                tx.Commit();
                // The report runs after Commit so the status check sees the refreshed street
                // areas.
                _describe(session, existing, ReurbAxes.Densify(picked));
                continue;
            }

            // ENTER com 2 pontos encerra o traçado: aqui mesmo já vira rua (mesma forma que a seleção),
            // e a gente continua pedindo o próximo eixo sem precisar de um segundo comando.
            if (result.Status == PromptStatus.None)
            {
                // ENTER with no points is the normal way to leave the command.
                if (empty)
                    break;
                ReurbAxisData fresh = new() { Name = ReurbAxes.NextName(document), Provisional = true };
                using (Transaction tx = session.StartTransaction(Token.Reurb.Axis.LocalName))
                {
                    ReurbAxes.Add(document, tx, points, fresh);
                    ReurbStreetGenerator.Refresh(tx, session);
                    tx.Commit();
                }
                _describe(session, fresh, points);
                points.Clear();
                // Looked up again after the commit, falling back to the layer already in use
                // rather than the default.
                layer = document.Layers[Localization.StringTable.GetString10177()] ?? layer;
                continue;
            }

            // Z is set to zero, so the axis lies in plan.
            points.Add(new Vector3d(result.Point.X, result.Point.Y, 0));
        }
    }

    private static void _describe(EditorSession session, ReurbAxisData data, IReadOnlyList<Vector3d> coords)
    {
        double length = 0;
        // Sums planar segment lengths in drawing units. For (0,0), (3,4), (3,10) that is 5 + 6 =
        // 11.
        for (int i = 0; i + 1 < coords.Count; i++)
            length += Math.Sqrt(Math.Pow(coords[i + 1].X - coords[i].X, 2) + Math.Pow(coords[i + 1].Y - coords[i].Y, 2));

        string name = ReurbStreets.Key(data.Name, 0);
        // The axis counts as placed only when a generated street area, excluding crossings, has
        // the same key as the axis name at index 0.
        bool places = ReurbStore.RawAreas(session.Document).Any(area => area.IsStreet && !area.IsCrossing && area.Data.Generated && ReurbStreets.Key(area) == name);
        double mPerUnit = PaperUnits.MetersPerUnit(session.Document);
        // The street note is "ready" if placed, nothing if the generator is stale, otherwise
        // "pending". A provisional axis also gets the provisional-number note.
        session.Ui.WriteLine(data.Name.Trim() + Token.Reurb.Axis.MarkedLength + LotGeometry.Meters(length * mPerUnit) + Token.Punctuation.Dot
            + (places ? Token.Reurb.Axis.MarkedReady
                : ReurbStreetGenerator.IsStale(session.Document) ? string.Empty
                : Token.Reurb.Axis.StreetPlacesPending)
            + (data.Provisional ? Token.Reurb.Axis.StreetNumberProvisional : string.Empty));
    }
    #endregion

    #region Campos estáticos privados
    /// <summary>
    /// Parsed once and offered only on the first prompt of each axis.
    /// </summary>
    private static readonly KeywordList _keywords = KeywordList.Parse(Token.Reurb.Axis.KeywordOptions, Token.Reurb.Axis.Keyword);

    /// <summary>
    /// Limits picking to lines that CanBeAxis accepts, building a message that names the entity's
    /// layer.
    /// </summary>
    private static readonly PickFilter _pick = PickFilters.Lines(Token.Reurb.Axis.PickExpected, ReurbAxes.CanBeAxis, e => Token.Reurb.Axis.PickLayerIntro + e.Layer.Name);
    #endregion
}

/*
 * Walks the user through picking a reference station, a target point, a distance, and a vertex
 * type. It then builds one alignment virtual vertex from these answers and writes it to the
 * drawing inside a single transaction. The first three prompts end the command silently unless
 * they return OK, and the target prompt is given the reference point.
 */
using JalteTia.App.Commands;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Geo.Points;

namespace JalteTia.App.Commands;

/// <summary>
/// The <c>ALIGN</c> command — pick the reference station, pick the point to
/// project (set back) onto the alignment, then give the value.
/// </summary>
public sealed class AlignmentVertexCommand : CadCommand
{
    private static readonly KeywordList Types = KeywordList.Parse(
        "F/Cr/T I");

    public override string Name => "ALIGN";
    public override string Description =>
        "ALIGN — Projeta um ponto (recuo) sobre o alinhamento: escolha a estação de referência, depois o ponto que será recuado (a cota Z se mantém) · Project a point (set back) onto the alignment: pick the reference station, then the point to move (its Z is kept)";

    public override async Task ExecuteAsync(CommandContext context)
    {
        EditorSession? session = context.Host.Editor;
        if (session is null)
        {
            context.WriteLine(CommandResources.PromptNoDrawing);
            return;
        }

        var document = session.Document;

        // 1. The reference station.
        PromptResult locate = await VirtualVertexText.PromptIn(session, Res.PromptAlignReference, null);
        if (!locate.IsOk)
        {
            return;
        }

        // 2. The point to project.
        PromptResult target = await VirtualVertexText.PromptIn(session, Res.PromptAlignTarget, locate.Point);
        if (!target.IsOk)
        {
            return;
        }

        // Read before the distance prompt so the typed distance can be converted to meters. For
        // example, 25 drawing units at 0.001 meters per unit gives 0.025 meters.
        double metersPerUnit = PaperUnits.MetersPerUnit(document);

        PromptResult distance = await session.GetDistanceAsync(new DistancePrompt
        {
            Message = Res.PromptAlignDistance,
            BasePoint = locate.Point,
        });
        if (!distance.IsOk)
        {
            return;
        }

        PromptResult type = await session.GetKeywordAsync(new KeywordPrompt
        {
            Message = Res.PromptVertexType,
            Keywords = Types,
            Default = "T I",
        });
        // Unlike the earlier prompts, only a cancel stops here, so any other result goes on to
        // build the vertex.
        if (type.IsCancel)
        {
            return;
        }

        // Only the "Cr" keyword yields a Monument vertex; every other answer, the default
        // included, yields a Point.
        var vertex = VirtualVertices.Alignment(
            document,
            VirtualVertexText.Locate(context, session, locate.Point),
            VirtualVertexText.Locate(context, session, target.Point),
            distance.Value * metersPerUnit,
            type.Keyword == "Cr" ? SigefVertexType.Monument : SigefVertexType.Point,
            0d);

        using var transaction = session.StartTransaction(Name);
        // A single vertex is passed in, so the summary below reads the first created entry.
        IReadOnlyList<VirtualCreated> created = VirtualVertices.Create(session, transaction, [vertex]);

        context.WriteLine(Res.DxVerticesPending);
        context.WriteLine(VirtualVertexText.Summary(created[0]));
        VirtualVertexText.Create(context, session, transaction, created, true);

        // Runs after the vertex and its text are both created, so they are committed together as
        // one step named after the command.
        transaction.Commit();
    }
}

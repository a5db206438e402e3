/*
 * Draws a chain of connected lines inside one transaction. It asks for a start point, then keeps
 * asking for further points, adding a line from the previous point to each new one and previewing
 * it as the cursor moves. One keyword removes the latest segment. Once two segments exist, another
 * keyword closes the chain back to the start point and ends the command. Enter or right-click also
 * ends the loop, and the start mark is cleared in the finally block even if a prompt throws.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// The LINE command. Prompts for a first point, then chains subsequent
/// segments off the last one until the user terminates with Enter / right-
/// click.
/// </summary>
public sealed class LineCommand : EditorCommand
{
    /// <summary>
    /// These are static, so the keyword lists are read from the current localization once, when the
    /// type is first used, and are not rebuilt if the language changes later.
    /// </summary>
    private static readonly KeywordList FirstPtKeywords = KeywordList.Parse(LocalizationService.Current.Get("Cmd.Line.Kw.First.Key"), LocalizationService.Current.Get("Cmd.Line.Kw.First.Accel"));
    private static readonly KeywordList NextPtKeywords = KeywordList.Parse(LocalizationService.Current.Get("Cmd.Line.Kw.Next.Key"), LocalizationService.Current.Get("Cmd.Line.Kw.Next.Accel"));

    public override string Name => LocalizationService.Current.Get("Cmd.Line.Name");
    public override string LocalName => LocalizationService.Current.Get("Cmd.Line.LName");
    public override IReadOnlyList<string> Aliases => [LocalizationService.Current.Get("Cmd.Line.AliasChinese")];
    public override string Description => LocalizationService.Current.Get("Cmd.Line.Desc");

    public override async Task RunAsync(EditorSession s)
    {
        var first = await s.GetPointAsync(new PointPrompt { Message = LocalizationService.Current.Get("Cmd.Line.FirstPointMsg") });
        // A cancelled first point returns before any transaction is started.
        if (!first.IsOk) return;
        var layer = s.Document.CurrentLayer;

        using Transaction tx = s.StartTransaction(LocalName);
        var points = new List<Vector3d> { first.Point };
        var segments = new List<Line>();
        s.Ui.ShowStartMark(first.Point);
        try
        {
            while (true)
            {
                var cur = points[^1];
                // Closing needs at least three points: with A, B and C placed, closing adds C→A
                // and forms a triangle, whereas closing a single segment would only retrace it.
                var canClose = segments.Count >= 2;
                var next = await s.GetPointAsync(new PointPrompt
                {
                    Message = canClose ? LocalizationService.Current.Get("Cmd.Line.NextPointAdjMsg") : LocalizationService.Current.Get("Cmd.Line.NextPointMsg"),
                    Keywords = canClose ? NextPtKeywords : FirstPtKeywords,
                    BasePoint = cur,
                    AllowNone = true,
                    Preview = p => [new Line(layer, cur, p)],
                });

                if (next.IsKeyword(LocalizationService.Current.Get("Cmd.Line.Kw.First.Accel")))
                {
                    // Undo: roll back the last segment if any; otherwise keep prompting.
                    if (segments.Count > 0)
                    {
                        // With points A, B and C, this erases B→C, leaves A and B, and resets
                        // LastPoint to B so the next segment starts from there. With only A
                        // placed, nothing changes.
                        tx.Erase(segments[^1]);
                        segments.RemoveAt(segments.Count - 1);
                        points.RemoveAt(points.Count - 1);
                        s.LastPoint = points[^1];
                        tx.Flush();
                    }
                    continue;
                }
                if (next.IsKeyword(LocalizationService.Current.Get("Cmd.Line.Kw.Next.Accel")))
                {
                    // The closing segment runs from the current point to the first point, and the
                    // loop exits straight to Commit.
                    segments.Add((Line)tx.Add(new Line(layer, cur, points[0])));
                    s.LastPoint = points[0];
                    break;
                }
                if (!next.IsOk) break; // Enter / right-click ends the command

                segments.Add((Line)tx.Add(new Line(layer, cur, next.Point)));
                // LastAngle follows only segments added here; undoing a segment or closing the
                // chain leaves it unchanged.
                s.LastAngle = ArcMath.AngleOf(cur, next.Point);
                points.Add(next.Point);
                tx.Flush();
            }
            tx.Commit();
        }
        finally { s.Ui.ShowStartMark(null); }
    }
}

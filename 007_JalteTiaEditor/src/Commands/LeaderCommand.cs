using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Text;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>LEADER / LE — a multi-segment leader polyline created at the clicked points. It keeps accepting
/// points until an empty entry, then prompts for the lines of a multi-line <see cref="MText"/> annotation that
/// is anchored at the last vertex in the classic placement.</summary>
public sealed class LeaderCommand : EditorCommand
{
    static readonly KeywordList ExtraKeywords = KeywordList.Parse("Undo", "Undo");

    public override string Name => "LEADER";
    public override string LocalName => "LEADER";
    public override IReadOnlyList<string> Aliases => ["LE"];
    public override string Description => "Creates a multi-segment leader polyline ending in a multi-line text annotation";

    public override async Task RunAsync(EditorSession s)
    {
        // 1. Collect the leader vertices until an empty entry.
        List<Vector3d> pts = new();
        var p0 = await s.GetPointAsync(new PointPrompt { Message = "Specify start point:" });
        if (!p0.IsOk)
            return;
        pts.Add(p0.Point);

        while (true)
        {
            var pt = await s.GetPointAsync(new PointPrompt
            {
                Message = pts.Count < 2 ? "Specify next point:" : $"Specify next point or {ExtraKeywords.Display} <Annotation>:",
                Keywords = pts.Count < 2 ? KeywordList.None : ExtraKeywords,
                AllowNone = pts.Count >= 2,
                BasePoint = pts[pts.Count - 1],
                Preview = q => [QLeaderCommand.Leader(s, [.. pts, q])],
            });
            if (pt.IsCancel)
                return;
            if (pt.IsOk)
            {
                pts.Add(pt.Point);
                continue;
            }
            if (pt.IsKeyword("Undo"))
            {
                // Undo never removes the start point; with one vertex left it does nothing.
                if (pts.Count > 1)
                    pts.RemoveAt(pts.Count - 1);
                continue;
            }
            // "Format" is not in ExtraKeywords, so this branch is reached only if the prompt
            // returns that keyword some other way.
            if (pt.IsKeyword("Format"))
            {
                s.WriteLine("Press ENTER to end leader");
                continue;
            }
            // Any other result, including Enter with no point, ends vertex collection.
            break;
        }

        // 2. The annotation lines.
        var lines = await LeaderTools.ReadLinesAsync(s, "Enter MText line:");
        if (lines is null)
            return;

        // Classic placement with zero width: no rectangle width is set for the text.
        LeaderTools.Create(s, LocalName, pts, lines, 0.0, classic: true);
    }
}

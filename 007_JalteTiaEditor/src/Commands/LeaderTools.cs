using JalteTia.Core.Model;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>Shared leader construction for LEADER / QLEADER: a tail segment steeper than 15° gains a horizontal
/// landing shoulder, and the MText annotation is placed beside the last vertex using the current dimension
/// style's text height, gap and text style.</summary>
public static class LeaderTools
{
    // Tail segments steeper than this get a landing shoulder (15°).
    const double LandingSplitAngleRadians = 0.2617993877991494;

    // Creates the Leader and its MText annotation and commits them, together with `also`, in one transaction.
    public static void Create(EditorSession s, string name, List<Vector3d> points, IReadOnlyList<string> lines, double width, bool classic = false, IEnumerable<Entity>? also = null)
    {
        var doc = s.Document;
        var style = doc.CurrentDimensionStyle.With(doc.Settings.DimensionOverrides);

        // Annotation geometry from the dim style: text height and the gap to the last vertex, both scaled.
        double scale = style.Scale;
        double textHeight = style.TextHeight * scale;
        double gap = Math.Abs(style.Gap) * scale;

        var leader = new Leader(doc.CurrentLayer) { StyleName = doc.CurrentDimensionStyle.Name };
        leader.Vertices.AddRange(points);

        MText? text = null;
        if (lines.Count > 0)
        {
            var last = points[^1];
            var direction = last - points[^2];
            // A tail pointing left, beyond a tiny tolerance, flips the text to the left side;
            // vertical tails count as rightward.
            int orientation = direction.X < -1e-12 ? -1 : 1;
            // Compares the tail's angle from horizontal, folded into 0..90°. A tail from (0,0) to
            // (1,1) is 45° and gets a shoulder; (0,0) to (4,1) is about 14° and does not.
            if (Math.Abs(Math.Atan2(Math.Abs(direction.Y), Math.Abs(direction.X))) > LandingSplitAngleRadians + 1e-12)
            {
                // The shoulder goes before the last vertex, one scaled arrow size back toward the
                // leader, so the final segment is horizontal. With arrow size 2.5 and scale 1, a
                // rightward tail ending at (10,10) gains (7.5,10).
                leader.Vertices.Insert(leader.Vertices.Count - 1, last - Vector3d.UnitX * (orientation * scale * style.ArrowSize));
            }

            Vector3d insertion;
            MTextAttachment attachment;
            if (!classic)
            {
                // Quick placement shifts the text half a text height up when rightward and down
                // when leftward, so the top-left or bottom-right corner sits by the leader end.
                insertion = last + new Vector3d(orientation * gap, orientation * textHeight / 2, 0);
                attachment = orientation > 0 ? MTextAttachment.TopLeft : MTextAttachment.BottomRight;
            }
            else if (style.TextVertical != 0)
            {
                // A nonzero vertical setting lifts the text one gap above the landing,
                // bottom-attached.
                insertion = last + new Vector3d(orientation * gap, gap, 0);
                attachment = orientation > 0 ? MTextAttachment.BottomLeft : MTextAttachment.BottomRight;
            }
            else
            {
                insertion = last + new Vector3d(orientation * gap, 0, 0);
                attachment = orientation > 0 ? MTextAttachment.MiddleLeft : MTextAttachment.MiddleRight;
            }
            text = new MText(doc.CurrentLayer, string.Join("\n", lines), insertion, textHeight)
            {
                Attachment = attachment,
                RectangleWidth = width,
                Style = doc.TextStyles[style.TextStyleName] ?? doc.TextStyles["Standard"]
            };

            // The leader stores the measured text extent, so layout must be built after the MText
            // has its final height, width and style.
            var layout = MTextLayout.Build(text, s.TextMeasurer);
            leader.AnnotationType = 0;
            leader.TextHeight = layout.Height;
            leader.TextWidth = layout.Width;
            // Records the vertical shift between leader end and insertion for quick placement;
            // classic placement stores none.
            leader.AnnotationOffset = classic ? Vector3d.Zero : new Vector3d(0, last.Y - insertion.Y, 0);
            leader.Annotation = text;
        }

        using var tx = s.StartTransaction(name);
        // Extra entities are added first, so all of them, the leader and the text are undone
        // together under one name.
        foreach (var e in also ?? Array.Empty<Entity>())
        {
            tx.Add(e);
        }

        tx.Add(leader);
        if (text is not null)
        {
            tx.Add(text);
        }

        tx.Commit();
    }

    // Repeated line prompts collecting each non-empty line, ending at an empty entry. Returns null on prompt
    // cancel.
    public static async Task<List<string>?> ReadLinesAsync(EditorSession s, string firstPrompt)
    {
        var sb = new List<string>();
        var prompt = firstPrompt;
        while (true)
        {
            var r = await s.GetStringAsync(prompt);
            if (r.IsCancel)
            {
                return null;
            }

            // Entering an empty line ends input, so a line can never be blank; an empty first
            // entry yields no lines and no text.
            if (r.Text.Length == 0)
            {
                return sb;
            }

            sb.Add(r.Text);
            prompt = "Enter next line:";
        }
    }
}

/// <summary>QLEADER — a quick leader: a start point, then up to three vertices in all (Enter stops after the
/// second), an optional text width, and a single MText carrying the whole annotation at the last vertex.</summary>
public sealed class QLeaderCommand : EditorCommand
{
    static readonly KeywordList ExtraKeywords = KeywordList.Parse("Undo", "Отмена");

    public override string Name => "QLEADER";
    public override string LocalName => "QLEADER";
    public override IReadOnlyList<string> Aliases => ["QL"];
    public override string Description => "Creates a leader with a single multi-line text annotation";

    public override async Task RunAsync(EditorSession s)
    {
        List<Vector3d> pts;
        while (true)
        {
            var p0 = await s.GetPointAsync(new PointPrompt
            {
                Message = $"Specify start point {ExtraKeywords.Display}:",
                Keywords = ExtraKeywords,
                AllowNone = true,
            });
            if (p0.IsCancel)
                return;
            if (p0.IsOk)
            {
                pts = new() { p0.Point };
                break;
            }
            // Undo at the start has nothing to remove, so the prompt just repeats.
            s.WriteLine("Specify a start point.");
        }

        // At most three vertices in all; Enter is accepted only once two exist.
        while (pts.Count < 3)
        {
            var pt = await s.GetPointAsync(new PointPrompt
            {
                Message = "Specify next point:",
                BasePoint = pts[^1],
                AllowNone = pts.Count >= 2,
                Preview = q => [Leader(s, [.. pts, q])],
            });
            if (pt.IsCancel)
                return;
            if (!pt.IsOk)
                break;
            pts.Add(pt.Point);
        }

        var d = await s.GetDistanceAsync(new DistancePrompt { Message = "Specify MText width:", BasePoint = pts[^1], AllowNone = true });
        if (d.IsCancel)
            return;
        // No width entered means zero width for the text.
        double width = d.IsOk ? d.Value : 0.0;

        var lines = await LeaderTools.ReadLinesAsync(s, "Enter MText line:");
        if (lines is null)
            return;

        LeaderTools.Create(s, LocalName, pts, lines, width);
    }

    // Preview leader through the given vertices.
    internal static Leader Leader(EditorSession s, List<Vector3d> candidate)
    {
        var l = new Leader(s.Document.CurrentLayer) { StyleName = s.Document.CurrentDimensionStyle.Name };
        l.Vertices.AddRange(candidate);
        return l;
    }
}

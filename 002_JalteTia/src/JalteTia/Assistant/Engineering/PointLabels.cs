using System.Diagnostics;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

/// <summary>What a label arrangement covers and may change.</summary>
public sealed record LabelArrangeOptions
{
    /// <summary>Plot-scale denominator the labels are sized for; null keeps the drawing's.</summary>
    public double? Scale { get; init; }
    /// <summary>Whether the label height may be changed to the plot scale.</summary>
    public bool Resize { get; init; } = true;
    /// <summary>Whether the gleba cards are placed too.</summary>
    public bool Cards { get; init; } = true;
    /// <summary>The gleba whose cards are placed; null for the current one.</summary>
    public GeoState? State { get; init; }
    /// <summary>Only points inside this model window are arranged; null for all.</summary>
    public Rect2d? Window { get; init; }
}

/// <summary>
/// Places the visible name label of every survey mark beside its symbol, at the first of eight
/// positions round it that overlaps no symbol and no label already placed.
/// </summary>
public static class PointLabels
{
    /// <summary>Text height of a mark's label in plot millimetres, when labels are resized.</summary>
    public const double LabelMm = 2.0;

    /// <summary>Arranges the labels inside the caller's transaction.</summary>
    public static LabelArrangeResult Arrange(EditorSession s, Transaction tr, LabelArrangeOptions options)
    {
        var clock = Stopwatch.StartNew();
        Document d = s.Document;
        var marks = PointSurvey.Points(d)
            .Where(x => options.Window is not { } w || w.Contains(new Rect2d(x.Insert.InsertPoint.X, x.Insert.InsertPoint.Y, x.Insert.InsertPoint.X, x.Insert.InsertPoint.Y)))
            .Select(x => x.Insert).ToList();
        // Every symbol is an obstacle from the start; labels add theirs as they are placed.
        var taken = marks.Select(m => Square(m.InsertPoint, Math.Abs(m.Scale.X))).ToList();
        double scale = options.Scale ?? PointSurvey.ProjectScale(d);
        double height = LabelMm * scale * PaperUnits.UnitsPerMm(d);
        int placed = 0, unplaced = 0, resized = 0;
        var unplacedNames = new List<string>();
        foreach (Insert mark in marks)
        {
            AttributeReference? label = mark.Attributes.FirstOrDefault(a => !a.IsHidden && a.Value.Length > 0);
            if (label is null) continue;
            tr.Modify(mark);
            if (options.Resize && options.Scale is not null && height > 0 && Math.Abs(label.Height - height) > 1e-9)
            {
                label.Height = height;
                resized++;
            }
            double h = label.Height, w = label.Value.Length * h * 0.8, r = Math.Abs(mark.Scale.X) * 1.2;
            Vector3d at = mark.InsertPoint;
            Rect2d? free = null;
            foreach ((double dx, double dy) in Directions)
            {
                double x0 = dx > 0 ? at.X + r : dx < 0 ? at.X - r - w : at.X - w / 2;
                double y0 = dy > 0 ? at.Y + r : dy < 0 ? at.Y - r - h : at.Y - h / 2;
                var box = new Rect2d(x0, y0, x0 + w, y0 + h);
                if (taken.All(t => !t.Intersects(box) || t == Square(at, Math.Abs(mark.Scale.X)))) { free = box; break; }
            }
            // With no free place the label stays at the first position and is reported.
            Rect2d chosen = free ?? new Rect2d(at.X + r, at.Y + r, at.X + r + w, at.Y + r + h);
            if (free is null) { unplaced++; unplacedNames.Add(label.Value); } else placed++;
            label.InsertPoint = new Vector3d(chosen.MinX, chosen.MinY, at.Z);
            taken.Add(chosen);
        }
        return new LabelArrangeResult(marks.Count, placed, 0, 0, unplaced, 0, resized, scale, clock.Elapsed.TotalMilliseconds)
        { UnplacedNames = unplacedNames };
    }

    /// <summary>Entity-data key of a label's leader: the name of the point it leads to.</summary>
    public const string LeaderRecord = "UMB_PONTO_CHAMADA";

    /// <summary>The point a leader entity leads to, or null when the entity is no leader.</summary>
    public static string? LeaderPoint(Entity e) => e.GetAppData(LeaderRecord);

    /// <summary>The radius of a mark's symbol in block units, by its SIGEF type.</summary>
    public static double SymbolRadius(Insert mark) =>
        PointSurvey.ParseRecord(mark.GetAppData(PointSurvey.RecordName))?.VertexType switch
        {
            JalteTia.Geo.Points.SigefVertexType.Monument => PointSurvey.MonumentRadius,
            JalteTia.Geo.Points.SigefVertexType.Virtual => PointSurvey.VirtualRadius,
            _ => 1.0,
        };

    /// <summary>Upper right first, then the other corners, then the sides.</summary>
    private static readonly (double, double)[] Directions = [(1, 1), (1, -1), (-1, 1), (-1, -1), (1, 0), (-1, 0), (0, 1), (0, -1)];

    private static Rect2d Square(Vector3d c, double r) => new(c.X - r, c.Y - r, c.X + r, c.Y + r);
}

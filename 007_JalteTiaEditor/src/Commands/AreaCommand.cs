/*
 * Reports areas and perimetres for the area command, and can keep a running total across several
 * measurements. RunAsync reads a first point or keyword. A point hands control to
 * MeasureDigitisedPolygonAsync, which collects corners with a live closed preview. Other input
 * goes to MeasurePickedObjectAsync. Both helpers return an (area, message) pair, or null to stop.
 * RunAsync prints the message and, when a mode sign is set, folds the area into the total.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using B;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>Reports the area and perimetre of a circle, polyline or full ellipse under the cursor, or of a polygon
/// digitised point by point; add and subtract modes keep a running total.
/// The ellipse perimetre uses Ramanujan's approximation.</summary>
public sealed class AreaCommand : EditorCommand
{
    /// <summary>Area of a circle, polyline or ellipse picked at the point.</summary>
    private static async Task<(double, string)?> MeasurePickedObjectAsync(EditorSession session)
    {
        while (true)
        {
            // AllowNone lets an empty reply end the pick. That reply is not Ok, so it returns null
            // like a cancel.
            var result = await session.GetPointAsync(new PointPrompt { Message = aho.aqe.aR(), ObjectCursor = true, Pick = PickFilters.Any, AllowNone = true });
            if (!result.IsOk) return null;
            // A click on empty space retries silently, without the error message written at the
            // bottom of the loop.
            if (result.Hit?.Entity is null) continue;
            if (result.Hit?.Entity is Entity entity)
            {
                switch (entity)
                {
                    case Circle circle:
                        // Radius 2 gives an area and a perimetre of about 12.566 each.
                        return (System.Math.PI * circle.Radius * circle.Radius, aho.aqe.adG() + session.Rtos(System.Math.PI * circle.Radius * circle.Radius) + aho.aqe.adg() + session.Rtos(2.0 * System.Math.PI * circle.Radius));
                    case Polyline polyline:
                    {
                        var (area, perimeter) = PolygonMeasure.AreaAndPerimeter(polyline);
                        // The second value is the absolute area. A negative area from
                        // AreaAndPerimeter is still reported and totalled as positive.
                        return (System.Math.Abs(area), $"{aho.aqe.adG()}{session.Rtos(System.Math.Abs(area))}{aho.aqe.S()}{(polyline.IsClosed ? aho.aqe.adH() : aho.aqe.bV())}{aho.aqe.adh()}{session.Rtos(perimeter)}");
                    }
                    // Only an ellipse whose parameter sweep is 2π, within 1e-9, is measured.
                    // Partial arcs fall through to the error message and the pick repeats.
                    case Ellipse ellipse when System.Math.Abs(System.Math.Abs(ellipse.EndParameter - ellipse.StartParameter) - (2.0 * System.Math.PI)) < 1e-9:
                    {
                        double major = ellipse.MajorAxis.Length, minor = major * ellipse.RadiusRatio;
                        double ellipseArea = System.Math.PI * major * minor, ratio = (major - minor) * (major - minor) / ((major + minor) * (major + minor));
                        // With MajorAxis length 2 and ratio 0.5, minor is 1 and the area is 2π ≈
                        // 6.283. The ratio term is 1/9, sqrt(4 − 1/3) ≈ 1.915, and the perimetre ≈
                        // 3π × 1.028 ≈ 9.689.
                        return (ellipseArea, aho.aqe.adG() + session.Rtos(ellipseArea) + aho.aqe.adg() + session.Rtos(System.Math.PI * (major + minor) * (1.0 + 3.0 * ratio / (10.0 + System.Math.Sqrt(4.0 - 3.0 * ratio)))));
                    }
                }
            }
            // Reached for entities of other types and for ellipses that are not full.
            session.WriteLine(aho.aqe.adI());
        }
    }

    private static readonly KeywordList FewCornerKeywords = KeywordList.Parse(aho.aqe.az(), aho.aqe.BA());
    private static readonly KeywordList ClosableKeywords = KeywordList.Parse(aho.aqe.uJ(), aho.aqe.uj());

    /// <summary>Digitised-polygon mode: clicks add corners until the prompt is ended; a keyword removes the last corner.</summary>
    private static async Task<(double, string)?> MeasureDigitisedPolygonAsync(EditorSession session, Vector3d firstCorner)
    {
        var corners = new List<Vector3d> { firstCorner };
        while (true)
        {
            // Finishing with an empty reply is allowed only once three corners exist, the fewest
            // that enclose an area.
            bool canClose = corners.Count >= 3;
            var keywords = canClose ? ClosableKeywords : FewCornerKeywords;
            var result = await session.GetPointAsync(new PointPrompt
            {
                Message = (canClose ? aho.aqe.adi() + keywords.Display + aho.aqe.adf() : aho.aqe.adF() + keywords.Display + aho.aqe.YV()),
                BasePoint = corners[corners.Count - 1], Keywords = keywords, AllowNone = canClose,
                Preview = cursor => new List<Entity> { BuildPreviewPolygon(session, corners, cursor) }
            });
            if (result.IsCancel) return null;
            if (result.IsKeyword(aho.aqe.BA()))
            {
                // The first corner is never removed, so corners[Count - 1] stays valid as the next
                // base point.
                if (corners.Count > 1) corners.RemoveAt(corners.Count - 1);
                continue;
            }
            if (result.IsOk)
            {
                corners.Add(result.Point);
                continue;
            }
            // Reached when the prompt ends without a point, a cancel or the removal keyword.
            var (area, perimeter) = PolygonMeasure.AreaAndPerimeter(corners);
            return (System.Math.Abs(area), $"{aho.aqe.adG()}{session.Rtos(System.Math.Abs(area))}{aho.aqe.adJ()}{session.Rtos(perimeter)}");
        }
    }

    private static readonly KeywordList ModeKeywords = KeywordList.Parse(aho.aqe.ul(), aho.aqe.uM());
    private static readonly KeywordList AddModeKeywords = KeywordList.Parse(aho.aqe.um(), aho.aqe.uN());
    private static readonly KeywordList SubtractModeKeywords = KeywordList.Parse(aho.aqe.un(), aho.aqe.uO());

    /// <summary>
    /// The cursor is appended as a provisional last corner. The polyline is closed, so the preview
    /// also draws the edge back to the first corner.
    /// </summary>
    private static Polyline BuildPreviewPolygon(EditorSession session, List<Vector3d> corners, Vector3d cursor)
    {
        var polygon = new Polyline(session.Document.CurrentLayer, PolylineKind.Lightweight) { IsClosed = true };
        foreach (var corner in corners.Append(cursor)) polygon.Vertices.Add(new PolylineVertex(corner, 0.0, 0.0, 0.0));
        return polygon;
    }

    public override string Name => aho.aqe.uK();
    public override string LocalName => aho.aqe.uK();
    public override IReadOnlyList<string> Aliases => new List<string> { aho.aqe.uk() };
    public override string Description => aho.aqe.uL();

    /// <summary>A picked point starts a digitised polygon, otherwise an object is picked and measured.
    /// In add or subtract mode each measurement is added to or subtracted from a running total and the prompt repeats;
    /// without a mode the command ends after one measurement.</summary>
    public override async Task RunAsync(EditorSession s)
    {
        double total = 0.0;
        // Null means single-measurement mode. 1 adds each area to the total and −1 subtracts it.
        int? sign = null;
        while (true)
        {
            // The keyword list and message suffix follow the current mode, so the same expression
            // is evaluated twice to fill Message and Keywords.
            var prompt = new PointPrompt { Message = aho.aqe.adL() + (sign.HasValue ? (sign.Value > 0 ? AddModeKeywords : SubtractModeKeywords) : ModeKeywords).Display + aho.aqe.adl() + (sign.HasValue ? (sign.Value > 0 ? aho.aqe.adK() : aho.aqe.adk()) : aho.aqe.adj()), Keywords = (sign.HasValue ? (sign.Value > 0 ? AddModeKeywords : SubtractModeKeywords) : ModeKeywords), AllowNone = true };
            var result = await s.GetPointAsync(prompt);
            if (result.IsCancel) break;
            if (result.IsKeyword(aho.aqe.LK()))
            {
                // Switching mode keeps the total already accumulated.
                sign = 1;
                continue;
            }
            if (result.IsKeyword(aho.aqe.adM()))
            {
                sign = -1;
                continue;
            }
            (double, string)? measured = result.IsOk ? await MeasureDigitisedPolygonAsync(s, result.Point) : (result.Status == PromptStatus.None && sign.HasValue ? null : await MeasurePickedObjectAsync(s));
            if (!measured.HasValue) break;
            s.WriteLine(measured.Value.Item2);
            if (!sign.HasValue) break;
            // In add mode a circle of area 12.566 gives a total of 12.566. Switching to subtract
            // and measuring a polygon of area 4 then gives 8.566.
            total += sign.Value * measured.Value.Item1;
            s.WriteLine(aho.aqe.adm() + s.Rtos(total));
        }
    }
}

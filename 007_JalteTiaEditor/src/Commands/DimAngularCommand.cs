/*
 * Builds an angular dimension interactively, in two phases. RunAsync first loops on a pick prompt.
 * A result with no entity switches to three-point entry through BeginThreePointAsync. A Line, Arc
 * or Circle each create the dimension through DimensionTools.NewDimension, fill its points and
 * link them to the source entity. Any other pick repeats the prompt. A second loop then asks for
 * the placement location with a live preview, handles keywords, and finally adds the dimension and
 * reports its measurement; a failed or cancelled prompt in either phase ends the command with
 * nothing added.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;
using JalteTia.Editor.Localization;

namespace JalteTia.Editor.Commands;

/// <summary>
/// DIMANGULAR — an angular dimension between two lines, over an arc, from
/// a circle's center, or per three prompted points: angle vertex, first
/// ray end, second ray end. The dimension is linked to the picked
/// geometry and then placed at a prompted location.
/// </summary>
public sealed class DimAngularCommand : EditorCommand
{
    /// <summary>
    /// These codes are passed to DimensionAssociativity.Link to say which dimension point each link
    /// drives.
    /// </summary>
    private const int DefinitionPointCode = 10;
    private const int FirstPointCode = 13;
    private const int SecondPointCode = 14;
    private const int ChordPointCode = 15;

    public override string Name => Strings.Get("cmd.DimAngular.name");
    public override string LocalName => Strings.Get("cmd.DimAngular.localName");

    public override IReadOnlyList<string> Aliases =>
        [Strings.Get("cmd.DimAngular.alias1"), Strings.Get("cmd.DimAngular.alias2")];

    public override string Description => Strings.Get("cmd.DimAngular.description");

    /// <summary>
    /// Parsed once and shared by every run of the command.
    /// </summary>
    private static readonly KeywordList Keywords =
        KeywordList.Parse(Strings.Get("cmd.DimAngular.keywordsMsg"), Strings.Get("cmd.DimAngular.keywords"));

    public override async Task RunAsync(EditorSession s)
    {
        Dimension dim;
        // Loops until one branch assigns dim and breaks; picking an entity that is not a Line, Arc
        // or Circle falls through and asks again.
        for (;;)
        {
            var pick = await ObjectSelector.PickOrEnterAsync(s, PickFilters.Any, Strings.Get("cmd.DimAngular.prompt1"));
            // A null result from the pick prompt ends the command.
            if (pick is not { } picked) return;

            // A result with no entity starts three-point entry; if that entry returns null, the
            // command ends.
            if (picked.Item1 is null)
            {
                var threePoint = await BeginThreePointAsync(s);
                if (threePoint is null) return;
                dim = threePoint;
                break;
            }

            if (picked.Item1 is Line firstLine)
            {
                Line secondLine;
                // Asks again until the pick is a Line other than the first one; picking the same
                // line or a non-line repeats the prompt.
                for (;;)
                {
                    var secondPick = await ObjectSelector.PickOneAsync(
                        s, PickFilters.Any, Strings.Get("cmd.DimAngular.prompt2"), false);
                    if (secondPick is not { } second) return;
                    if (second.Item1 is Line line && !ReferenceEquals(line, firstLine))
                    {
                        secondLine = line;
                        break;
                    }
                }

                // The first line's ends fill ChordPoint and DefinitionPoint, and the second line's
                // ends fill FirstPoint and SecondPoint. Each point is linked to the matching end
                // of its line.
                dim = DimensionTools.NewDimension(s, DimensionType.Angular);
                dim.ChordPoint = firstLine.Start;
                dim.DefinitionPoint = firstLine.End;
                dim.FirstPoint = secondLine.Start;
                dim.SecondPoint = secondLine.End;
                DimensionAssociativity.Link(s, dim, ChordPointCode, firstLine, DimensionSnap.Start, 0);
                DimensionAssociativity.Link(s, dim, DefinitionPointCode, firstLine, DimensionSnap.End, 0);
                DimensionAssociativity.Link(s, dim, FirstPointCode, secondLine, DimensionSnap.Start, 0);
                DimensionAssociativity.Link(s, dim, SecondPointCode, secondLine, DimensionSnap.End, 0);
                break;
            }

            if (picked.Item1 is Arc arc)
            {
                // The arc's end points come from the converted curve at Start and at Start +
                // Sweep, while the vertex is the arc center.
                var ellipse = arc.ToArc();
                dim = DimensionTools.NewDimension(s, DimensionType.Angular3Point);
                dim.ChordPoint = arc.CenterWcs;
                dim.FirstPoint = ellipse.PointAt(ellipse.Start);
                dim.SecondPoint = ellipse.PointAt(ellipse.Start + ellipse.Sweep);
                DimensionAssociativity.Link(s, dim, ChordPointCode, arc, DimensionSnap.Center, 0);
                DimensionAssociativity.Link(s, dim, FirstPointCode, arc, DimensionSnap.Start, 0);
                DimensionAssociativity.Link(s, dim, SecondPointCode, arc, DimensionSnap.End, 0);
                break;
            }

            if (picked.Item1 is Circle circle)
            {
                // The first ray runs from the center through the pick point.
                var vertex = circle.CenterWcs;
                var offset = picked.Item2 - vertex;
                // A pick within 1e-12 of the center falls back to +X rather than normalizing a
                // near-zero vector. Example: center (0,0), pick (3,4), radius 2 gives unit
                // (0.6,0.8), first point (1.2,1.6) and link angle atan2(0.8,0.6) ≈ 0.927 rad.
                var offVector = offset.Length > 1e-12 ? offset.Normalize() : Vector3d.UnitX;
                var second = await s.GetPointAsync(new PointPrompt
                {
                    Message = Strings.Get("cmd.DimAngular.prompt6"),
                    BasePoint = vertex,
                });
                if (!second.IsOk) return;

                dim = DimensionTools.NewDimension(s, DimensionType.Angular3Point);
                dim.ChordPoint = vertex;
                dim.FirstPoint = vertex + offVector * circle.Radius;
                dim.SecondPoint = second.Point;
                // Only the center and the first point are linked; the prompted second point stays
                // free.
                DimensionAssociativity.Link(s, dim, ChordPointCode, circle, DimensionSnap.Center, 0);
                DimensionAssociativity.Link(s, dim, FirstPointCode, circle, DimensionSnap.OnCurve,
                    Math.Atan2(offVector.Y, offVector.X));
                break;
            }
        }

        // Line-pair dimensions already use DefinitionPoint for the first line's end, so SetAt
        // stores the location in ArcPoint for them and in DefinitionPoint for three-point types.
        bool threePointType = dim.Type == DimensionType.Angular3Point;

        void SetAt(Dimension d, Vector3d location)
        {
            if (threePointType)
                d.DefinitionPoint = location;
            else
                d.ArcPoint = location;
        }

        for (;;)
        {
            var r = await s.GetPointAsync(new PointPrompt
            {
                Message = Strings.Get("cmd.DimAngular.prompt3") + Keywords.Display + ": ",
                Keywords = Keywords,
                Preview = pt => [DimensionEdits.Preview(s, dim, d => SetAt(d, pt))],
                InvalidMessage = Strings.Get("cmd.Rotate.invalidMsg"),
            });
            // Cancel ends the command without adding the dimension.
            if (r.IsCancel) return;
            if (r.IsOk) { SetAt(dim, r.Point); break; }
            // This keyword only prints a tip and asks again; it does not switch to three-point
            // entry.
            if (r.IsKeyword(Strings.Get("cmd.DimAngular.enter3Pt")))
            {
                s.WriteLine(Strings.Get("cmd.DimAngular.enter3PtTip"));
                continue;
            }
            // Any other keyword measures with the location set to r.Point and hands the formatted
            // angle to the text option prompt. A false result from that prompt ends the command.
            var text = DimensionTools.AngularMessageText(
                MeasureAt(s, dim, r.Point, SetAt), dim.EffectiveStyle(s.Document));
            if (!await DimensionEdits.PromptTextOption(s, r, dim, text)) return;
        }
        DimensionEdits.AddDimension(s, dim, LocalName);

        s.WriteLine(Strings.Get("cmd.DimAngular.doneMsg")
                    + DimensionTools.AngularMessageText(dim.Measurement, dim.EffectiveStyle(s.Document)));
    }

    private static double MeasureAt(
        EditorSession s, Dimension dim, Vector3d location, Action<Dimension, Vector3d> setAt)
    {
        // The measurement is read from the preview dimension with the location applied.
        return DimensionEdits.Preview(s, dim, d => setAt(d, location)).Measurement;
    }

    /// <summary>Three points: vertex, end on the first ray, end on
    /// the second.</summary>
    private static async Task<Dimension?> BeginThreePointAsync(EditorSession s)
    {
        var vertex = await s.GetPointAsync(new PointPrompt
        {
            Message = Strings.Get("cmd.DimAngular.prompt4"),
        });
        // Any result other than Ok returns null, which makes RunAsync end the command.
        if (!vertex.IsOk) return null;
        var first = await s.GetPointAsync(new PointPrompt
        {
            Message = Strings.Get("cmd.DimAngular.prompt5"),
            BasePoint = vertex.Point,
        });
        if (!first.IsOk) return null;
        var second = await s.GetPointAsync(new PointPrompt
        {
            Message = Strings.Get("cmd.DimAngular.prompt6"),
            BasePoint = vertex.Point,
        });
        if (!second.IsOk) return null;
        // With this setting at 2, a message is only printed; none of the three points are linked.
        if (s.Document.Settings.DimensionAssociativity == 2)
            s.WriteLine(Strings.Get("cmd.DimAngular.associatePointsMsg"));
        var dim = DimensionTools.NewDimension(s, DimensionType.Angular3Point);
        dim.ChordPoint = vertex.Point;
        dim.FirstPoint = first.Point;
        dim.SecondPoint = second.Point;
        return dim;
    }
}

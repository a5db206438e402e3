using cpk;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Geo;
using JalteTia.Geo.Projections;

namespace JalteTia.App.Commands;

/// <summary>
/// Marks a point and writes its latitude/longitude in a leader's text. The point is picked in the drawing
/// or typed as latitude and longitude.
/// <para/>The local system must have a valid georeference; otherwise the command says why it can't.
/// </summary>
public sealed class GeoMarkPositionCommand(bool byLatLong, Func<int> latLongFormat) : EditorCommand
{
    /// <summary>true = type latitude and longitude, get the local system's point.</summary>
    private readonly bool byLatLong = byLatLong;

    /// <summary>The drawing's decimal / minutes/seconds choice (live — it follows the options setting).</summary>
    private readonly Func<int> latLongFormat = latLongFormat;
    /// <summary>
    /// Built once and shared by every instance; the same keyword is later matched against the point
    /// prompt's result.
    /// </summary>
    private static readonly KeywordList latLongKeywords = KeywordList.Parse(iqh.atg(), iqh.atg());

    public override string Name => byLatLong ? iqh.atF() : iqh.ate();

    public override string LocalName => Name;

    public override string Description => byLatLong ? iqh.atG() : iqh.atf();

    public override async Task RunAsync(EditorSession s)
    {
        // Nothing is asked until the georeference is checked, so a drawing without one never
        // prompts the user.
        var drawing = GeoMessages.Resolve(s);
        if (drawing == null)
        {
            return;
        }

        Vector3d point;
        if (byLatLong)
        {
            // ask for the geographic point and transform it into this system
            Vector3d? typed = await AskLatLongPointAsync(s, drawing);
            // A null result means the user cancelled one of the angle prompts; the command ends
            // without drawing anything.
            if (typed is not { } p)
            {
                return;
            }

            point = p;
        }
        else
        {
            // a point, anywhere
            var prompt = new PointPrompt
            {
                Message = iqh.cAv(),
                Keywords = latLongKeywords,
            };
            PromptResult result = await s.GetPointAsync(prompt);
            // The keyword switches the pick to typed latitude/longitude, so both variants can
            // reach the typed path.
            if (result.IsKeyword(iqh.atg()))
            {
                Vector3d? typed = await AskLatLongPointAsync(s, drawing);
                if (typed is not { } p)
                {
                    return;
                }

                point = p;
            }
            else if (result.IsOk)
            {
                point = result.Point;
            }
            else
            {
                // Cancel or an empty reply at the first pick ends the command before any entity is
                // made.
                return;
            }
        }

        (double latitude, double longitude) = drawing.ToLatLong(point);
        // the text follows the drawing's latitude/longitude format (decimal / minutes/seconds — follows the
        // options setting)
        string text = GeoFormat.LatLong(latitude, longitude, latLongFormat());

        // where the text goes (drag or a second click; space skips the annotation)
        PromptResult leaderEnd = await s.GetPointAsync(new PointPrompt
        {
            Message = iqh.cAW(),
            BasePoint = point,
            AllowNone = true,
            Preview = cursor => [new Line(s.Document.CurrentLayer, point, cursor)],
        });
        // Only a cancel stops here; an empty reply (AllowNone) still places the mark with a
        // default anchor.
        if (leaderEnd.IsCancel)
        {
            return;
        }

        var mark = new Point(s.Document.CurrentLayer, point);
        // With no second point, the text sits diagonally off the mark at four text heights per
        // axis; a text height of 2.5 gives an offset of (10, 10). The 1e-9 floor keeps the anchor
        // off the point when the text height is zero or negative.
        Vector3d anchor = leaderEnd.IsOk ? leaderEnd.Point : point + new Vector3d(1, 1, 0) * Math.Max(s.Document.CurrentDimensionValues().TextHeight * 4, 1e-9);
        // one undo step — the mark and its annotation
        LeaderTools.Create(s, Name, [point, anchor], [text], 0, false, [mark]);
        // The echoed text is the same string written into the leader.
        s.WriteLine(iqh.cAw() + text + iqh.eR());
    }

    /// <summary>
    /// Loops until both angles parse or either prompt is cancelled; a bad entry re-asks from the
    /// latitude, not just the failing value.
    /// </summary>
    private static async Task<Vector3d?> AskLatLongPointAsync(EditorSession s, DrawingGeoreference drawing)
    {
        while (true)
        {
            PromptResult latitudeResult = await s.GetStringAsync(iqh.cAt(), true);
            if (latitudeResult.IsCancel)
            {
                return null;
            }
            // The true flag parses the text as a latitude; the false flag below parses it as a
            // longitude.
            if (!GeoFormat.TryParseAngle(latitudeResult.Text, true, out double latitude))
            {
                s.WriteLine(iqh.cAU());
                continue;
            }

            PromptResult longitudeResult = await s.GetStringAsync(iqh.cAu(), true);
            if (longitudeResult.IsCancel)
            {
                return null;
            }
            if (!GeoFormat.TryParseAngle(longitudeResult.Text, false, out double longitude))
            {
                s.WriteLine(iqh.cAV());
                continue;
            }

            // The result is in the drawing's local system, the same space as a picked point.
            return drawing.FromLatLong(latitude, longitude);
        }
    }
}

/*
 * Lets the user place contour lines, spot elevations or slope marks on a picked terrain surface,
 * with the constructor argument choosing which of the three the command edits. RunAsync copies the
 * surface's stored label lists into local lists and loops on point prompts. Keywords in that loop
 * clear entries, toggle automatic contours or switch to two-point line entry, and each prompt
 * previews the entries added so far through PendingMarks. When the loop ends, StoreLabelsAsync
 * writes the local lists back into the surface definition in a single transaction, and skips the
 * write when nothing differs. All label data is kept as flat lists of doubles: points as X,Y pairs
 * and lines as X1,Y1,X2,Y2 groups.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>Curvas de nível, pontos cotados e declividade.</summary>
public sealed class SurfaceLabelCommand(string kind) : EditorCommand
{
    /// <summary>
    /// Each switch below matches only Contour and Spot, so any other mode string behaves as Slope.
    /// </summary>
    public const string Contour = "curva";
    public const string Spot = "cotado";
    public const string Slope = "declividade";
    string mode = kind;

    public override string Name => mode switch
    {
        Contour => StringTable.ContourCommandName(),
        Spot => StringTable.SpotCommandName(),
        _ => StringTable.SlopeCommandName(),
    };

    public override string LocalName => mode switch
    {
        Contour => StringTable.ContourLocalName(),
        Spot => StringTable.SpotLocalName(),
        _ => StringTable.SlopeLocalName(),
    };

    public override string Description => mode switch
    {
        Contour => StringTable.ContourDescription(),
        Spot => StringTable.SpotDescription(),
        _ => StringTable.SlopeDescription(),
    };

    public override async Task RunAsync(EditorSession s)
    {
        TerrainSurface? surface = await TerrainPick.PickAsync(s, StringTable.PickSurfacePrompt());
        if (surface == null)
            return;

        TerrainLabels labels = surface.Definition.Labels;
        // These copies take every edit, and the surface is left untouched until StoreLabelsAsync
        // runs.
        List<double> contours = [.. labels.ContourLines],
                     spots = [.. labels.Spots],
                     slopes = [.. labels.Slopes],
                     slopeLines = [.. labels.SlopeLines];
        bool autoContours = labels.AutoContours;
        (string message, string keywords, string keywordNames) = mode switch
        {
            Contour => (StringTable.ContourPointPrompt(), StringTable.ContourKeywords(),
                StringTable.ContourKeywordNames()),
            Spot => (StringTable.SpotPointPrompt(), StringTable.SpotKeywords(),
                StringTable.ClearKeyword()),
            _ => (StringTable.SlopePointPrompt(), StringTable.SlopeKeywords(),
                StringTable.SlopeKeywordNames()),
        };
        bool lineMode = false;
        // The model may be null, in which case PendingMarks draws crosses but no elevation text.
        ISurfaceModel? model = TerrainSurfaces.Model(s.Document, surface.Insert).Model;

        // The sheet scale comes from the larger planar side of the insert's extents, or 100 when
        // the extents are empty. For example, extents of 250 by 120 pass 250, and the resulting
        // text height sets the size of every preview mark.
        BoundingBox3d extents = s.Document.ComputeExtents(
            [surface.Insert], default);
        var sheet = new TerrainViewDefinition
        {
            Kind = StringTable.SectionSheetKind(),
            Alignment = "",
            SheetScale = TerrainProfiles.PlanScale(s.Document, extents.IsEmpty
                ? 100.0 : System.Math.Max(extents.Max.X - extents.Min.X,
                    extents.Max.Y - extents.Min.Y)),
        };
        double size = TerrainProfiles.TextHeight(s.Document, sheet);
        // Skip drops the entries that were already stored, because the local lists start as copies
        // of them. With 2 stored spots (4 values) and one new click (6 values), only the last pair
        // is previewed. Line mode previews contours in contour mode and slope lines otherwise.
        IReadOnlyList<Entity> Pending(Vector3d cursor) => PendingMarks(
            s.Document.CurrentLayer, model, size, mode, cursor,
            [.. spots.Skip(labels.Spots.Count)],
            [.. slopes.Skip(labels.Slopes.Count)],
            [.. (mode == Contour
                ? contours.Skip(labels.ContourLines.Count)
                : slopeLines.Skip(labels.SlopeLines.Count))]);
        async Task<bool> StoreLabelsAsync()
        {
            // Auto area data is emptied whenever automatic contours are off.
            var updated = labels with
            {
                ContourLines = [.. contours],
                Spots = [.. spots],
                Slopes = [.. slopes],
                SlopeLines = [.. slopeLines],
                AutoContours = autoContours,
                AutoArea = !autoContours ? [] : labels.AutoArea,
            };
            // When the flag and all four lists match element by element, no transaction is opened.
            if (updated == labels
                || updated.AutoContours == labels.AutoContours
                    && updated.ContourLines.SequenceEqual(labels.ContourLines)
                    && updated.Spots.SequenceEqual(labels.Spots)
                    && updated.Slopes.SequenceEqual(labels.Slopes)
                    && updated.SlopeLines.SequenceEqual(labels.SlopeLines))
                return true;
            // Switching automatic contours on requires a label area. A null area prints a message,
            // turns the flag back off and stores nothing.
            if (autoContours && !labels.AutoContours)
            {
                IReadOnlyList<double>? area = await SurfaceWarnings.AutoLabelAreaAsync(
                    s, surface, updated);
                if (area == null)
                {
                    s.WriteLine(StringTable.StringAt17431());
                    autoContours = false;
                    return false;
                }
                updated = updated with { AutoArea = area };
            }
            // Definição vigente do objeto.
            TerrainDefinition lived =
                TerrainSurfaces.Read(surface.Insert) ?? surface.Definition;
            using Transaction tx = s.StartTransaction(LocalName.ToLowerInvariant());
            await TerrainSurfaces.UpdateAsync(s, tx, surface.Insert,
                lived with { Labels = updated }, StringTable.StringAt17432());
            tx.Commit();
            // Moving the baseline keeps later comparisons against what was actually written.
            labels = updated;
            return true;
        }
        while (true)
        {
            // Because AllowNone is set, an empty reply is neither a keyword nor OK, so it reaches
            // the final break and ends the loop.
            PromptResult r = await s.GetPointAsync(new PointPrompt
            {
                Message = message,
                AllowNone = true,
                Keywords = KeywordList.Parse(keywords, keywordNames),
                Preview = Pending,
            });
            if (r.IsKeyword(StringTable.ClearKeyword()))
            {
                switch (mode)
                {
                    // Clearing contours also turns automatic contours off.
                    case Contour: contours.Clear(); autoContours = false; break;
                    case Spot: spots.Clear(); break;
                    default: slopes.Clear(); slopeLines.Clear(); break;
                }
                s.WriteLine(StringTable.LabelsClearedMessage());
                continue;
            }
            if (r.IsKeyword(StringTable.AutoContourKeyword()))
            {
                autoContours = !autoContours;
                s.WriteLine(autoContours
                    ? StringTable.AutoContourOnMessage()
                    : StringTable.AutoContourOffMessage());
                continue;
            }
            if (r.IsKeyword(StringTable.LineKeyword()))
            {
                // Once set, line entry lasts for the rest of the command. Contour mode always
                // takes two points per line whether or not this is set.
                lineMode = true;
                message = StringTable.LineStartPrompt();
                continue;
            }
            if (r.IsOk)
            {
                if (mode == Spot)
                    spots.AddRange([r.Point.X, r.Point.Y]);
                else if (mode == Slope && !lineMode)
                    slopes.AddRange([r.Point.X, r.Point.Y]);
                else
                {
                    // The end prompt shows a rubber band from the start point.
                    PromptResult end = await s.GetPointAsync(new PointPrompt
                    {
                        Message = StringTable.LineEndPrompt(),
                        BasePoint = r.Point,
                        Preview = Pending,
                    });
                    // Cancelling the end point drops that start point and ends the whole loop, but
                    // the earlier entries are still stored.
                    if (!end.IsOk)
                        break;
                    (mode == Contour ? contours : slopeLines).AddRange(
                        [r.Point.X, r.Point.Y, end.Point.X, end.Point.Y]);
                }
                continue;
            }
            break;
        }
        // This is the single write of the command, made after the loop ends for any reason.
        await StoreLabelsAsync();
    }

    /// <summary>
    /// Builds preview entities from flat coordinate lists: a cross for each X,Y pair in spots and
    /// slopes, with elevation text for spots, and a segment for each group of four values in lines.
    /// </summary>
    public static IReadOnlyList<Entity> PendingMarks(
        Layer layer, ISurfaceModel? model, double size, string kind,
        Vector3d cursor, IReadOnlyList<double> spots,
        IReadOnlyList<double> slopes, IReadOnlyList<double> lines)
    {
        List<Entity> result = [];
        var culture = CultureInfo.GetCultureInfo(StringTable.LabelCultureName());
        // Each cross is made of two segments, each 1.2 × size long and centered on the point. With
        // size 2, the horizontal arm runs from x − 1.2 to x + 1.2.
        void Label(double x, double y, bool withElevation)
        {
            (double Dx, double Dy)[] legs =
            [
                (size * 0.6, 0),
                (0, size * 0.6),
            ];
            foreach ((double dx, double dy) in legs)
            {
                Polyline leg = new(layer);
                leg.Vertices.Add(new PolylineVertex(new Vector3d(
                    x - dx, y - dy, 0), 0, 0, 0));
                leg.Vertices.Add(new PolylineVertex(new Vector3d(
                    x + dx, y + dy, 0), 0, 0, 0));
                result.Add(leg);
            }
            if (!withElevation)
                return;
            double? z = model?.ElevationAt(x, y);
            // Vazios (NaN) e fora da superfície não ganham rótulo.
            if (z is double value && double.IsFinite(value))
                result.Add(new MText(layer, value.ToString(StringTable.ElevationFormat(), culture),
                    new Vector3d(x + size * 0.9, y + size * 0.3, 0),
                    size) { Attachment = MTextAttachment.BottomLeft });
        }
        // The loops step by whole pairs, so a trailing unpaired value is ignored.
        for (int k = 0; k + 1 < spots.Count; k += 2)
            Label(spots[k], spots[k + 1], true);
        for (int k = 0; k + 1 < slopes.Count; k += 2)
            Label(slopes[k], slopes[k + 1], false);
        // A line is drawn only when all four of its values are present.
        for (int k = 0; k + 3 < lines.Count; k += 4)
        {
            var line = new Polyline(layer);
            line.Vertices.Add(new PolylineVertex(new Vector3d(
                lines[k], lines[k + 1], 0), 0, 0, 0));
            line.Vertices.Add(new PolylineVertex(new Vector3d(
                lines[k + 2], lines[k + 3], 0), 0, 0, 0));
            result.Add(line);
        }
        // In spot mode the cursor gets a live cross and elevation, so the user sees the value
        // before clicking.
        if (kind == Spot)
            Label(cursor.X, cursor.Y, true);
        return result;
    }
}

/*
 * Implements two dimension commands. The ordinate command takes a feature point and a leader
 * endpoint, and picks the axis it measures from the leader's direction unless a keyword forces
 * one. The shared series base starts from a linear or aligned dimension: the last one created if
 * it is still in the current space, otherwise a picked one. It then builds rotated dimensions from
 * an anchor origin to each picked point. Each created dimension becomes the next base, and a stack
 * of prior states lets Undo erase the newest one and restore the base and origin it replaced.
 */
using JalteTia.Core.Commands;
using JalteTia.Core.Dimensioning;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;
using JalteTia.Editor.Prompts;

namespace JalteTia.Editor.Commands;

public sealed class DimOrdinateCommand : EditorCommand
{
    public override string Name => "DIMORDINATE";
    public override string LocalName => "ORDINATE";
    public override IReadOnlyList<string> Aliases => ["DIMORD", "DOR"];
    public override string Description => "Creates an ordinate dimension";

    private static readonly KeywordList Keywords =
        KeywordList.Parse("[Xdatum/Ydatum]", "Xdatum/Ydatum");

    public override async Task RunAsync(EditorSession s)
    {
        var p1 = await s.GetPointAsync(new PointPrompt { Message = "Specify feature location: " });
        if (!p1.IsOk) return;
        // This only prints a notice; the command still goes on to create the dimension.
        if (s.Document.Settings.DimensionAssociativity == AssociativeDimensions.Linked)
            s.WriteLine("Cannot associate the dimension to the geometry, " +
                        "please use DIMDISASSOCIATE first.");
        var dim = DimensionTools.NewDimension(s, DimensionType.Ordinate);
        // With the definition point at the origin, the measured value is the feature's own
        // coordinate: feature (3,-4) gives 3 on the X datum or 4 on the Y datum.
        dim.DefinitionPoint = Vector3d.Zero;
        dim.FirstPoint = p1.Point;
        bool? forcedX = null;

        DimensionStyle? style = dim.EffectiveStyle(s.Document);
        for (; ; )
        {
            var r = await s.GetPointAsync(new PointPrompt
            {
                Message = "Specify leader endpoint or " + Keywords.Display + ": ",
                Keywords = Keywords,
                BasePoint = p1.Point,
                Preview = p => [DimensionEdits.Preview(s, dim, d =>
                {
                    d.SecondPoint = p;
                    // Without a forced axis, the larger leader offset wins: feature (0,0) and
                    // cursor (1,5) give |5| > |1|, so the dimension measures X. A tie measures Y.
                    d.IsOrdinateX = forcedX ?? Math.Abs(p.Y - d.FirstPoint.Y)
                                               > Math.Abs(p.X - d.FirstPoint.X);
                })],
                InvalidMessage = "Invalid input."
            });
            if (r.IsCancel) break;
            if (r.IsOk)
            {
                dim.SecondPoint = r.Point;
                dim.IsOrdinateX = forcedX ?? Math.Abs(r.Point.Y - dim.FirstPoint.Y)
                                           > Math.Abs(r.Point.X - dim.FirstPoint.X);
            }
            else if (r.IsKeyword("Xdatum"))
            {
                // The forced axis stays in effect for every later prompt of this command, and the
                // loop asks for the endpoint again.
                forcedX = true;
                continue;
            }
            else if (r.IsKeyword("Ydatum"))
            {
                forcedX = false;
                continue;
            }
            else
            {
                // Any other result goes through a clone, so the text shown for the option reflects
                // the candidate point and axis without changing dim. If PromptTextOption returns
                // true the loop prompts again; otherwise the command ends without adding anything.
                var probe = (Dimension)dim.Clone();
                probe.SecondPoint = r.Point;
                probe.IsOrdinateX = forcedX ?? Math.Abs(r.Point.Y - dim.FirstPoint.Y)
                                               > Math.Abs(r.Point.X - dim.FirstPoint.X);
                probe.Measurement = Math.Abs(probe.IsOrdinateX ? probe.FirstPoint.X
                                                               : probe.FirstPoint.Y);
                if (await DimensionEdits.PromptTextOption(s, r, dim,
                        DimensionTools.MessageText(probe, style))) continue;
                break;
            }

            DimensionEdits.AddDimension(s, dim, LocalName);
            s.WriteLine("Dimension created: " +
                        DimensionTools.MessageText(dim, style));
            break;
        }
    }
}

public abstract class SeriesDimensionCommandBase : EditorCommand
{
    protected abstract bool IsBaseline { get; }

    private static bool IsLinearOrAligned(Dimension d) =>
        d.Type == DimensionType.Rotated || d.Type == DimensionType.Aligned;

    /// <summary>
    /// Loops until the user picks a rotated or aligned dimension, or the pick yields no entity and
    /// point, which returns null. The endpoint nearer the pick point becomes the origin.
    /// </summary>
    async Task<(Dimension, Vector3d)?> Existing(EditorSession s)
    {
        for (; ; )
        {
            var p = await ObjectSelector.PickOrEnterAsync(s, PickFilters.Any, SelectPrompt);
            if (p is not (Entity entity, var point)) return null;
            if (entity is not Dimension dim || !IsLinearOrAligned(dim))
            {
                s.WriteLine("Select a dimension.");
                continue;
            }
            var a = (point - dim.FirstPoint).Length;
            var b = (point - dim.SecondPoint).Length;
            // The 1e-9 tolerance settles ties: a baseline series keeps the first point when both
            // distances are equal, while a continued series keeps the second.
            bool first = IsBaseline ? a <= b + 1e-9 : a < b - 1e-9;
            return (dim, first ? dim.FirstPoint : dim.SecondPoint);
        }
    }

    private static readonly KeywordList Keywords =
        KeywordList.Parse("[Undo]", "Undo");

    private string SelectPrompt => IsBaseline
        ? "Select base dimension: "
        : "Select continued dimension: ";

    public override async Task RunAsync(EditorSession s)
    {
        var last = s.Defaults.LastDimension;
        // The remembered dimension is reused only while it is still an entity of the current
        // space, so an erased or other-space dimension falls back to asking the user.
        Dimension? dim = last is Dimension d && IsLinearOrAligned(d) && s.Document.CurrentSpace
            .Entities.Contains(d)
                ? d : null;
        var origin = Vector3d.Zero;
        if (dim is not null)
            origin = IsBaseline ? dim.FirstPoint : dim.SecondPoint;
        else
        {
            (Dimension dim, Vector3d origin)? seed = await Existing(s);
            if (seed is null) return;
            (dim, origin) = seed.Value;
        }
        // Each entry holds the dimension just created, with the base and origin that were current
        // before it, which is exactly what Undo must restore.
        var stack = new Stack<(Dimension, Dimension, Vector3d)>();
        for (; ; )
        {
            var r = await s.GetPointAsync(new PointPrompt
            {
                Message = "Specify next extension line origin or " + Keywords.Display + "/<Select dimension>: ",
                Keywords = Keywords,
                AllowNone = true,
                BasePoint = origin,
                Preview = p => [BuildPreview(s, dim!, origin, p)]
            });
            if (r.IsCancel) break;
            // Pressing Enter with no point also starts a fresh selection. Cancelling that
            // selection ends the command and keeps every dimension already made.
            if (r.Status == PromptStatus.None || r.IsKeyword("Select dimension"))
            {
                var seed = await Existing(s);
                if (seed is null) break;
                (dim, origin) = seed.Value;
            }
            else if (r.IsKeyword("Undo"))
            {
                if (stack.Count == 0)
                {
                    s.WriteLine("Nothing to undo.");
                    continue;
                }
                var (before, previousDim, previousOrigin) = stack.Pop();
                // The erase runs in its own transaction under the command's local name, separate
                // from the one that added the dimension.
                using (var t = s.StartTransaction(LocalName))
                {
                    t.Erase(before);
                    t.Commit();
                }
                dim = previousDim;
                origin = previousOrigin;
            }
            else if (r.IsOk)
            {
                var created = Build(s, dim!, origin, r.Point);
                DimensionEdits.AddDimension(s, created, LocalName);
                s.WriteLine("Dimension created: " +
                            DimensionTools.MessageText(created,
                                created.EffectiveStyle(s.Document)));
                stack.Push((created, dim!, origin));
                dim = created;
                // A baseline series keeps measuring from the same origin, while a continued series
                // moves the origin to the point just picked.
                origin = IsBaseline ? origin : r.Point;
            }
        }
    }

    private Dimension BuildPreview(EditorSession s, Dimension baseDim,
                                   Vector3d origin, Vector3d p)
    {
        var dim = Build(s, baseDim, origin, p);
        // The preview is regenerated here so it can be drawn, but it is never added to the
        // document.
        new DimensionBuilder(s.Document, s.TextMeasurer).Regenerate(dim, false);
        return dim;
    }

    private Dimension Build(EditorSession s, Dimension baseDim,
                            Vector3d origin, Vector3d p)
    {
        // An aligned base contributes the angle of its own measured points, so first (0,0) and
        // second (3,4) give atan2(4,3), about 0.927 rad. A rotated base passes its stored rotation
        // through.
        var rotation = baseDim.Type == DimensionType.Aligned
            ? Math.Atan2(baseDim.SecondPoint.Y - baseDim.FirstPoint.Y,
                         baseDim.SecondPoint.X - baseDim.FirstPoint.X)
            : baseDim.Rotation;
        var dir = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0.0);
        var normal = new Vector3d(-dir.Y, dir.X, 0.0);
        var location = baseDim.DefinitionPoint;
        if (IsBaseline)
        {
            var style = baseDim.EffectiveStyle(s.Document);
            // The sign keeps the new line on the same side of the first point as the base's line.
            // With rotation 0 the normal is (0,1), so a definition point at y=5 over a first point
            // at y=0 gives +1 and moves up by BaselineSpacing times Scale.
            var sign = Vector3d.Dot(location - baseDim.FirstPoint,
                                    normal) < 0.0 ? -1.0 : 1.0;
            location += normal * (sign * style.BaselineSpacing * style.Scale);
        }
        var dim = DimensionTools.NewDimension(s, DimensionType.Rotated);
        dim.Rotation = rotation;
        dim.FirstPoint = origin;
        dim.SecondPoint = p;
        dim.DefinitionPoint = location;
        // A series reuses the anchored endpoint's association.
        var index = (baseDim.FirstPoint - origin).Length <=
                    1e-9 ? 13 : 14;
        // The base association with PointIndex 13 is chosen when origin equals the base's first
        // point, and the one with 14 otherwise. It is copied as PointIndex 13, since origin is
        // always the new dimension's first point.
        var anchor = baseDim.Associations.FirstOrDefault(a => a.PointIndex == index);
        if (anchor is not null) dim.Associations.Add(anchor with { PointIndex = 13 });
        return dim;
    }
}

public sealed class DimContinueCommand : SeriesDimensionCommandBase
{
    public override string Name => "DIMCONTINUE";
    public override string LocalName => "CONTINUE";
    public override IReadOnlyList<string> Aliases => ["DCO", "DIMCO"];
    public override string Description => "Continues a selected dimension";
    /// <summary>
    /// Because this is false, Build leaves the base's definition point unchanged, so each continued
    /// dimension shares the previous one's line.
    /// </summary>
    protected override bool IsBaseline => false;
}

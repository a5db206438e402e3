using JalteTia.Core.Geometry;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>Edits a terrain surface's triangulation at picked spots. Depending on the edit,
/// the spot is the nearest corner of the triangle under the cursor, the picked position, or
/// the nearest edge of that triangle. The edits are recorded in the surface's definition.</summary>
public sealed class SurfaceEditCommand : EditorCommand
{
    private readonly string op;

    /// <summary>The edit the command runs.</summary>
    /// <param name="op">
    /// <see cref="TerrainEdit.OpEnforce"/>, <see cref="TerrainEdit.OpClear"/>, or
    /// <see cref="TerrainEdit.OpUnclear"/>.
    /// </param>
    public SurfaceEditCommand(string op)
        => this.op = op;

    /// <inheritdoc />
    public override string Name => op == TerrainEdit.OpEnforce ? "SURFACEEDIT"
        : op == TerrainEdit.OpClear ? "SURFACECLEAR" : "SURFACEUNCLEAR";

    /// <inheritdoc />
    public override string LocalName => op == TerrainEdit.OpEnforce ? TerrainForms.SurfaceEditName
        : op == TerrainEdit.OpClear ? Strings.CmdSurfaceClear : Strings.CmdSurfaceUnclear;

    /// <inheritdoc />
    public override string Description => op == TerrainEdit.OpEnforce ? Strings.DescSurfaceEdit
        : op == TerrainEdit.OpClear ? Strings.DescSurfaceClear : Strings.DescSurfaceUnclear;

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        // One surface at a time: pick it first, then the triangles under the cursor.
        var surface = await TerrainPick.PickAsync(s, Strings.PromptPickSurfaceEdit);
        if (surface == null)
        {
            return;
        }

        if (surface.Definition.Kind is not TerrainKind.Surface)
        {
            s.WriteLine(Strings.MsgNotASurface);
            return;
        }

        // Only a triangulated model can be edited.
        var host = TerrainPick.Model(s, surface) as TinModel;
        if (host == null)
        {
            return;
        }

        var edits = new List<TerrainEdit>();
        string message = op == TerrainEdit.OpEnforce ? Strings.PromptPickEnforceEdge
            : op == TerrainEdit.OpClear ? Strings.PromptPickClear : Strings.PromptPickUnclear;
        while (true)
        {
            // Reset on every pick; a pick that lands on no triangle leaves it at -1 and the loop
            // asks again.
            int tri = -1;
            // AllowNone lets Enter or an empty reply end the picking, which counts as not OK and
            // goes to the apply step below.
            var pick = await s.GetPointAsync(new PointPrompt { Message = message, AllowNone = true });
            if (!pick.IsOk)
            {
                // Done: apply what was picked and build with it.
                if (edits.Count == 0)
                {
                    return;
                }

                using var txn = s.StartTransaction(LocalName.ToLowerInvariant());
                // The new edits go after the existing ones, so the stored order is the order they
                // were made.
                await TerrainSurfaces.UpdateAsync(s, txn, surface.Insert,
                    surface.Definition with
                    {
                        Edits = [.. surface.Definition.Edits, .. edits]
                    },
                    Strings.CmdSurfaceEdit);
                txn.Commit();
                s.WriteLine(string.Format(Strings.FmtSurfaceEdited, edits.Count, surface.Name));
                return;
            }

            tri = host.TriangleAt(pick.Point.X, pick.Point.Y);
            if (tri < 0)
            {
                s.WriteLine(Strings.MsgNoTriangle);
                continue;
            }

            if (op == TerrainEdit.OpEnforce)
            {
                // The recorded spot is the triangle's corner nearest the pick, measured in plan
                // only, so Z does not sway the choice.
                var p = Enumerable.Range(0, 3).Select(i => host.Vertex(tri, i))
                    .MinBy(c => Dist(c, pick.Point));  // nearest vertex
                edits.Add(new TerrainEdit { Op = op, X1 = p.X, Y1 = p.Y });
                s.WriteLine(string.Format(Strings.FmtSurfaceCleared,
                    TerrainPick.FormatNumber(p.X, 3),
                    TerrainPick.FormatNumber(p.Y, 3),
                    TerrainPick.FormatNumber(p.Z, 3)));
            }
            else if (op == TerrainEdit.OpClear)
            {
                // The picked position itself is recorded, not a corner, so it need not lie on a
                // vertex.
                edits.Add(new TerrainEdit { Op = op, X1 = pick.Point.X, Y1 = pick.Point.Y });
            }
            else
            {
                // The edge nearest the pick is the one pointed at.
                int edge = Enumerable.Range(0, 3).MinBy(i =>
                    DistToSegment(host.Vertex(tri, i), host.Vertex(tri, (i + 1) % 3), pick.Point));
                // The edge runs from corner edge to corner (edge + 1) % 3, the same pairing
                // DistToSegment measured; with edge 2 it is corners 2 and 0.
                var a = host.Vertex(tri, edge);
                var b = host.Vertex(tri, (edge + 1) % 3);
                edits.Add(new TerrainEdit
                {
                    Op = op,
                    X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y
                });
            }

            // Rebuild the model with the edits so far, so the next pick sees them.
            var definition = surface.Definition with
                {
                    Edits = [.. surface.Definition.Edits, .. edits]
                };
            // The model is rebuilt from the gathered points on each pick, so the next TriangleAt
            // sees the preview of every edit so far; the surface itself is only updated on the
            // final Enter.
            host = TerrainEdits.BuildTin(GatherPoints(s, surface), definition);
        }

        // The distance from a surface point to a plan position, for the nearest-corner pick.
        static double Dist(SurfacePoint a, Vector3d b)
            => Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));

        // The shortest distance from a plan position to a plan segment, for the
        // nearest-edge pick; Z is carried but is plan geometry for the surface.
        static double DistToSegment(SurfacePoint p1, SurfacePoint p2, Vector3d p)
        {
            var dx = p2.X - p1.X;
            var dy = p2.Y - p1.Y;
            var len2 = (dx * dx) + (dy * dy);
            // A zero-length edge has no direction, so its distance falls back to the distance from
            // p1.
            var u = len2 <= 0.0
                ? 0.0
                : Math.Clamp((((p.X - p1.X) * dx) + ((p.Y - p1.Y) * dy)) / len2, 0.0, 1.0);
            var ex = (p1.X + (u * dx)) - p.X;
            var ey = (p1.Y + (u * dy)) - p.Y;
            return Math.Sqrt((ex * ex) + (ey * ey));
        }
    }

    /// <summary>The points the surface is built from: those gathered from its point source,
    /// followed by those embedded in its insert.</summary>
    private static List<SurfacePoint> GatherPoints(EditorSession s, TerrainSurface surface)
    {
        var source = surface.Definition.Points;
        // With no point source, only the embedded points remain to build from.
        var points = source != null
            ? TerrainSurfaces.Gather(s.Document, source, out _)
            : new List<SurfacePoint>();
        points.AddRange(TerrainSurfaces.Embedded(surface.Insert));
        return points;
    }
}

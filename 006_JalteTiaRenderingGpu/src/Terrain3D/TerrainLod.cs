namespace JalteTia.Rendering.Gpu.Terrain3D;

/// <summary>
/// Level-of-detail selection: walk the pyramid from the root, refining a tile only while a finest
/// cell would still cover more than <see cref="TerrainLod.TargetCellPixels"/> on screen, measured
/// at the nearest point of the tile to the camera.
/// </summary>
public sealed record TileSelection(
    IReadOnlyList<TileKey> Draw,
    IReadOnlyList<TileKey> Request,
    double CellPixels);

public static class TerrainLod
{
    // On-screen size of a finest cell, in pixels, below which a tile is not refined further.
    public const double TargetCellPixels = 3;
    public const int MaxTiles = 64;

    /// <param name="state">Height bounds and content flags per tile; unknown tiles are requested.</param>
    public static TileSelection Select(
        TerrainHeightfield field, TerrainCamera camera, int width, int height,
        double exaggeration, Func<TileKey, (bool Valid, bool Empty, float MinZ, float MaxZ)> state,
        int maxTiles = MaxTiles)
    {
        double target = TargetCellPixels;
        // Each pass where the draw count is over budget raises the pixel target by 1.5x, for at
        // most seven passes; after that the list is cut short.
        for (int gate = 0; ; gate++)
        {
            // Over budget, coarsen: the gate picks the level and the draw budget caps the count.
            var draw = new List<TileKey>();
            var request = new List<TileKey>();
            var vp = camera.ViewProjection((double)width / Math.Max(1, height),
                field.Radius + (field.MaxZ - field.MinZ) * exaggeration);
            Walk(field.Root);
            if (draw.Count <= maxTiles || gate >= 6)
            {
                // Coarsest tiles first: they fill the backdrop while deeper ones stream in.
                request.Sort((a, b) => b.Level.CompareTo(a.Level));
                // The 1.5x-raised target is returned, so callers see what threshold was used in
                // the end.
                return new(draw.Count > maxTiles ? draw.GetRange(0, maxTiles) : draw, request, target);
            }
            target *= 1.5;

            void Walk(TileKey key)
            {
                if (!field.Touches(key)) return;
                var (valid, empty, lo, hi) = state(key);
                // Tiles known to be empty are pruned along with their whole subtree.
                if (valid && empty) return;

                var (minX, minY, maxX, maxY) = field.LocalBounds(key);
                // A tile not yet loaded uses the full terrain relief, so it is culled only when it
                // is sure to be off screen.
                double minZ = (valid ? lo : 0) * exaggeration, maxZ = (valid ? hi : field.MaxZ - field.MinZ) * exaggeration;
                // Skirts hang below the tile's lowest point; the culling box includes them.
                double drop = field.CellSize(key.Level) * TerrainHeightfield.SkirtCells * exaggeration;
                // The box is lowered by the deepest skirt hang at this level, 1.5 cells, so
                // visible walls are not culled.
                if (!Frustum(vp, minX, minY, minZ - drop, maxX, maxY, maxZ)) return;

                // A tile not yet loaded is requested, and neither drawn nor refined.
                if (!valid) { request.Add(key); return; }

                // On-screen size of the finest cell at the point of the tile volume nearest the camera.
                var eye = camera.Eye;
                // Clamping the eye to the box gives the nearest point; an eye inside the box gives
                // distance 0, which is floored at 1e-6, so the tile always refines.
                double cx = Math.Clamp(eye.X, minX, maxX), cy = Math.Clamp(eye.Y, minY, maxY), cz = Math.Clamp(eye.Z, minZ, maxZ);
                double near = Math.Max(new Vec3(eye.X - cx, eye.Y - cy, eye.Z - cz).Length, 1e-6);
                double pxPerMetre = camera.IsOrthographic
                    ? height / (2 * camera.HalfHeight)
                    : height / (2 * near * Math.Tan(camera.FieldOfView * Math.PI / 360));
                double cellPixels = field.CellSize(key.Level) * pxPerMetre;

                // Level 0 is the finest and cannot be refined.
                if (key.Level == 0 || cellPixels <= target) { draw.Add(key); return; }

                // All children must be resident before replacing, or the tile shows a hole. A child
                // that does not touch the footprint bounds is simply not drawn — no hole there.
                bool complete = true;
                for (int i = 0; i < 4; i++)
                {
                    var child = key.Child(i);
                    if (!field.Touches(child)) continue;
                    if (!state(child).Valid) { complete = false; request.Add(child); }
                }
                // While any child is missing, the parent is drawn and the children asked for, so
                // no hole shows during streaming.
                if (!complete) { draw.Add(key); return; }

                for (int i = 0; i < 4; i++) Walk(key.Child(i));
            }
        }
    }

    /// <summary>Frustum test against the six clip planes of the view-projection — conservative:
    /// a box is culled only when all eight corners lie outside one plane.</summary>
    private static bool Frustum(double[] m, double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    {
        // All eight corners behind one plane of the clip space means outside.
        Span<int> counts = stackalloc int[6];
        for (int i = 0; i < 8; i++)
        {
            double x = (i & 1) == 0 ? minX : maxX;
            double y = (i & 2) == 0 ? minY : maxY;
            double z = (i & 4) == 0 ? minZ : maxZ;
            double cx = m[0] * x + m[4] * y + m[8] * z + m[12];
            double cy = m[1] * x + m[5] * y + m[9] * z + m[13];
            double cz = m[2] * x + m[6] * y + m[10] * z + m[14];
            // The matrix is read column-major: m[12..15] hold the translation.
            double cw = m[3] * x + m[7] * y + m[11] * z + m[15];
            counts[0] += cx < -cw ? 1 : 0; counts[1] += cx > cw ? 1 : 0;
            counts[2] += cy < -cw ? 1 : 0; counts[3] += cy > cw ? 1 : 0;
            counts[4] += cz < -cw ? 1 : 0; counts[5] += cz > cw ? 1 : 0;
        }
        // A box that crosses a frustum corner with no plane excluding all eight corners is kept,
        // so some boxes pass that are outside.
        foreach (int n in counts) if (n == 8) return false;
        return true;
    }

    /// <summary>
    /// Ray/terrain intersection: march along the ray with a step proportional to the height above
    /// the surface, then bisect the first crossing.
    /// </summary>
    public static Vec3? Pick(TerrainHeightfield field, Vec3 origin, Vec3 direction, double exaggeration, double maxDistance)
    {
        double surfaceRadius = field.Radius;
        double t = 0, last = maxDistance;
        // First step: the finest cell, or a fraction of the ray's reach.
        double step = Math.Max(field.Cell, maxDistance / 4000);
        double? prev = null;
        double prevT = t;
        for (; t <= last; t += step)
        {
            var p = origin + direction * t;
            // Far beyond the footprint with no surface below: give up.
            if (Math.Abs(p.X) > surfaceRadius * 1.5 && Math.Abs(p.Y) > surfaceRadius * 1.5 && prev is null && t > maxDistance * 0.5)
                break;
            double d = Depth(p);
            // Going off the footprint resets prev, so a crossing counts only from a covered sample
            // above.
            if (double.IsNaN(d)) { prev = null; prevT = t; continue; }
            if (d <= 0 && prev is > 0)
            {
                // Bisect the first crossing.
                double tLo = prevT, tHi = t;
                for (int i = 0; i < 24; i++)
                {
                    double tMid = (tLo + tHi) / 2;
                    double dMid = Depth(origin + direction * tMid);
                    // NaN midpoints count as above, so the bisection stays on the covered side of
                    // the first crossing.
                    if (double.IsNaN(dMid) || dMid > 0) tLo = tMid; else tHi = tMid;
                }
                return origin + direction * tHi;
            }
            if (d <= 0 && prev is null && t == 0) return null; // camera already under the surface: no pick
            prev = d;
            prevT = t;
            // Proportional to the last sample, within a range set by the cell and the ray's reach.
            step = Math.Clamp(d * 0.5, field.Cell * 0.5, Math.Max(field.Cell * 8, maxDistance / 2000));
        }
        return null;

        // The point's height above the exaggerated terrain at its own (x, y); NaN off the footprint.
        double Depth(Vec3 point)
        {
            double below = field.HeightAt(point.X + field.CenterX, point.Y + field.CenterY);
            if (double.IsNaN(below)) return double.NaN;
            return point.Z - (below - field.BaseZ) * exaggeration;
        }
    }
}

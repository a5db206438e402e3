namespace JalteTia.Core.Terrain;

// Builds a TIN for a definition and replays its delete-triangle and swap-edge edits in order.
public static class TerrainEdits
{
    /// <summary>
    /// Builds a TIN from the given points and triangles, applies the definition's boundaries if it has any,
    /// then replays its delete-triangle and swap-edge edits in order.
    /// </summary>
    public static TinModel BuildTin(
        IReadOnlyList<SurfacePoint> points,
        IReadOnlyList<(int A, int B, int C)> faces,
        TerrainDefinition def)
    {
        var tin = TinModel.FromTriangles(points, faces);
        // Boundaries are applied before edits, so edit coordinates act on the trimmed surface.
        if (def.Boundaries.Count > 0) tin = tin.WithBoundaries(def.Boundaries);
        // Edits are replayed in list order because a swap or delete can depend on the triangles
        // left by earlier edits. Exclude-point edits do not apply here because the points are
        // already fixed.
        foreach (TerrainEdit edit in def.Edits)
        {
            switch (edit.Op)
            {
                case TerrainEdit.DeleteTriangle:
                    tin.DeleteTriangleAt(edit.X1, edit.Y1);
                    break;
                case TerrainEdit.SwapEdge:
                    tin.SwapEdge(edit.X1, edit.Y1, edit.X2, edit.Y2);
                    break;
            }
        }
        return tin;
    }

    /// <summary>
    /// Builds a TIN from the points, minus those at positions excluded by the definition's edits, with the
    /// definition's options, breaklines and boundaries, then replays its delete-triangle and swap-edge edits.
    /// </summary>
    public static TinModel BuildTin(IReadOnlyList<SurfacePoint> points, TerrainDefinition def)
    {
        // Excluded XY positions, keyed at 1/1000 resolution, are dropped before the build.
        var excludedKeys = new HashSet<(long X, long Y)>(
            def.Edits
                .Where(e => e.Op == TerrainEdit.DeletePoint)
                .Select(e => ((long)Math.Round(e.X1 * 1000), (long)Math.Round(e.Y1 * 1000))));
        IReadOnlyList<SurfacePoint> candidates = points;
        if (excludedKeys.Count > 0)
        {
            // Every point sharing an excluded XY key is removed, duplicates included.
            candidates = [.. points.Where(
                p => !excludedKeys.Contains(((long)Math.Round(p.X * 1000), (long)Math.Round(p.Y * 1000))))];
        }

        TinModel tin = TinModel.Build(candidates, def.Options, def.Breaklines, def.Boundaries);
        // Edits are replayed after the build in list order, because each one acts on the triangles
        // produced by the edits before it.
        foreach (TerrainEdit edit in def.Edits)
        {
            switch (edit.Op)
            {
                case TerrainEdit.DeleteTriangle:
                    tin.DeleteTriangleAt(edit.X1, edit.Y1);
                    break;
                case TerrainEdit.SwapEdge:
                    tin.SwapEdge(edit.X1, edit.Y1, edit.X2, edit.Y2);
                    break;
            }
        }
        return tin;
    }
}

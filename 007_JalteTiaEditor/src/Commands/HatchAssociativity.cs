using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Geometry;

namespace JalteTia.Editor.Commands
{
    /// <summary>
    /// Keeps associative hatches in step with their boundaries. When a boundary object is
    /// moved, rotated, scaled or reshaped, the hatch that was filled from it re-traces its
    /// boundary and, where needed, redraws its pattern, so a fill stays inside its outline
    /// instead of being left behind covering the wrong place.
    /// </summary>
    public static class HatchAssociativity
    {
        /// <summary>
        /// Refreshes every associative hatch affected by the modifications recorded in
        /// <paramref name="tr"/>.
        /// </summary>
        public static void Update(
            Transaction tr,
            Document document,
            HatchPatternLibrary library,
            System.Action<string>? writeLine = null)
        {
            var touched = tr.TouchedEntities;
            if (touched.Count == 0)
                return;

            // Reference equality, so an entity counts as touched only when it is this very
            // instance, whatever its Equals says.
            var touchedSet = new HashSet<Entity>(touched, ReferenceEqualityComparer.Instance);
            HashSet<Entity>? drawn = null;

            foreach (var hatch in document.ModelSpace.Entities.OfType<Hatch>().ToList())
            {
                if (!hatch.IsAssociative || hatch.BoundaryObjects.Count == 0)
                    continue;

                // The hatch itself was edited in the same transaction (for example a pattern
                // change); its own properties take priority over a re-trace.
                if (touchedSet.Contains(hatch))
                    continue;

                // Skip hatches none of whose boundary objects changed in this transaction.
                if (!hatch.BoundaryObjects.Any(touchedSet.Contains))
                    continue;

                // Built once, on the first hatch that needs it, and shared by the rest of the
                // loop; a boundary object absent from model space is taken as erased or exploded.
                drawn ??= new HashSet<Entity>(document.ModelSpace.Entities, ReferenceEqualityComparer.Instance);

                // A boundary can stop being traceable: it might have been exploded or erased.
                // The hatch stays exactly where it is and stops following the geometry.
                var retrace = hatch.BoundaryObjects.All(drawn.Contains)
                    ? Retrace(document, hatch)
                    : null;

                // Recorded before either branch runs, since both the detach and the re-trace alter
                // the hatch.
                tr.Modify(hatch);

                if (retrace is null)
                {
                    hatch.IsAssociative = false;
                    // Cleared together with the flag so the hatch is skipped at once by the check
                    // at the top of the loop in later updates.
                    hatch.BoundaryObjects.Clear();
                    writeLine?.Invoke("Hatch boundary is missing; the hatch is no longer associative.");
                    continue;
                }

                hatch.SetLoops(retrace.Loops);

                // Solid fills and hatches that already carry pattern lines keep them; only a
                // non-solid hatch without pattern lines has its pattern rebuilt.
                if (hatch.PatternLines.Count > 0 || hatch.IsSolid)
                    continue;

                // The flag chooses metric or imperial pattern definitions from the drawing's
                // measurement setting.
                hatch.RebuildPattern(library, document.Settings.Measurement == (int)Measurement.Metric);
            }
        }

        /// <summary>
        /// Re-traces a hatch's boundary, preferring its seed points and falling back to its
        /// recorded boundary objects when a seed point can no longer be traced.
        /// </summary>
        public static HatchBoundaryResult? Retrace(Document document, Hatch hatch)
        {
            // Only a hatch lying in the XY plane (normal within 1e-12 of +Z) is re-traced; any
            // other orientation returns null, which the caller treats like a lost boundary and
            // stops the hatch following.
            if (!hatch.Normal.IsAlmostEqualTo(Vector3d.UnitZ, 1e-12))
                return null;

            // A hatch filled by picking points is still bounded by the object set recorded
            // while filling, so its outline is re-traced from the picked points themselves.
            if (hatch.SeedPoints.Count > 0)
            {
                var pieces = HatchBoundary.Collect(document, hatch.BoundaryObjects);
                var loops = new List<Core.Geometry.CurvePath>();
                var objects = new List<Entity>();
                var traced = true;

                foreach (var seed in hatch.SeedPoints)
                {
                    // Every seed must trace; one failure discards the loops already gathered and
                    // falls back to the recorded objects, so a partial outline is never used.
                    var part = HatchBoundary.Trace(pieces, seed, hatch.Style, breakAt: 0d);
                    if (part is null)
                    {
                        traced = false;
                        break;
                    }

                    loops.AddRange(part.Loops);
                    objects.AddRange(part.Objects);
                }

                if (traced)
                    return new HatchBoundaryResult(loops, objects);
            }

            return HatchBoundary.FromObjects(document, hatch.BoundaryObjects, hatch.Style);
        }
    }
}

using System.Linq;
using SkiaSharp;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Draws the urban plan sheets of a regularization.</summary>
public static partial class ReurbPlans {
        /// <summary>The edges of the parts' outlines, skipping those near the
        /// given vertices and those whose midpoint was already taken.</summary>
        private static IEnumerable<LotEdge> EnumerateOffsetEdges(UrbanScene scene, List<Vector3d> vertices, double offset) {
                // The offset serves as the nearness tolerance for both the vertex test and the
                // midpoint test.
                PlanState state = new() { Vertices = vertices, Tolerance = offset };
                List<Vector3d> collected = [];
                foreach (UrbanPartShape part in scene.Parts)
                {
                        foreach (LotEdge edge in part.Outline.Edges())
                        {
                                EdgeTest test = new() { Ring = state, Edge = edge };
                                // An edge near any given vertex is dropped; otherwise an edge
                                // whose midpoint lies near one already yielded is dropped, so
                                // shared edges of adjacent parts are dimensioned once.
                                if (Enumerable.Range(0, test.Ring.Vertices.Count).Any(test.IsNearEdge)
                                   || collected.Any(test.IsNearMidpoint))
                                {
                                        continue;
                                }
                                // Recorded before yielding so later edges, in this or other parts,
                                // are tested against it.
                                collected.Add(test.Edge.Mid);
                                yield return test.Edge;
                        }
                }
        }
}

/*
 * Vertex and solution kinds; in both, Unknown is first, so it is the default zero.
 */
namespace JalteTia.Geo.Points;

public enum SigefVertexType { Unknown, Point, Monument, Virtual }
public enum SolutionKind { Unknown, Fixed, Float, Autonomous }

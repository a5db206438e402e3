using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Issue found during a REURB plan analysis. Located in the model space (world <paramref name="At"/>) so it can be drawn/marked in the drawing. <paramref name="Error"/> = high severity; otherwise lower severity.</summary>
/// <param name="Kind">Issue kind.</param>
/// <param name="Side">For side issues: outline index and side; -1 when it does not apply.</param>
/// <param name="From">Segment start (world).</param>
/// <param name="To">Segment end (world).</param>
public sealed record ReurbIssue(string Kind, string Text, ulong Handle, Vector3d At, bool Error = false, int Side = -1, Vector3d From = default, Vector3d To = default);

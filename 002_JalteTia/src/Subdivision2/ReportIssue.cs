using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace Subdivision2;

/// <summary>One finding of the subdivision check: its type, the entities it names, the message,
/// the hint for fixing it, and where it lies when no entity shows it.</summary>
internal sealed record ReportIssue(string Type, IReadOnlyList<Entity> Handles, string Message, string Hint, Vector3d? Location);

using JalteTia.Core.Entities;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// The parcel polylines read from an inherited registration dataset, and the number of malformed
/// features skipped while reading it.
/// </summary>
public sealed record ReurbRegistrationImportResult(IReadOnlyList<Polyline> Polylines, int Skipped);

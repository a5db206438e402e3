using System.Collections.Generic;

namespace JalteTia.Assistant.Engineering;

/// <summary>Outcome of a point-update operation: counts of updated points and leaders, plus any errors.</summary>
public sealed record PointUpdateResult(int Updated, int Leaders, IReadOnlyList<string> Errors);

namespace Schemas;

/// <summary>A caution with its token, the step count it started at and the ids created since.</summary>
internal sealed record CautionSnapshot(string Caution, object Token, int StartSteps, IReadOnlyList<ulong> Created);

using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// A planned fill of the SIGEF table: the column filled, each target row with the text it gets,
/// and whether the values continue a series (true) or repeat the source (false).
/// </summary>
public sealed record FillPlan(SigefColumn Column, List<(int First, string Second)> Cells, bool Series);

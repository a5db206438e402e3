namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Ação resolvida de uma linha importada.</summary>
public sealed record ReurbImportItem(
    string LotKey, string Title, ReurbImportKind Kind, string Text,
    List<ReurbOccupant> Occupants, string Use, string Modality);

namespace JalteTia.Assistant.Engineering;

/// <summary>Маркер документа.</summary>
public sealed record DocxMarker(string Name, bool Alone, bool Signature);

namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>Uma linha do rótulo do lote: o texto e a altura.</summary>
public sealed record AreaLabelLine(string Text, double Height);

namespace JalteTia.Assistant.Engineering;

/// <summary>Como o conteúdo do carimbo coube no retângulo fixo.</summary>
public sealed record GeoStampFit(double Occupancy, double Factor, double TextMm, bool Fits, string Format);

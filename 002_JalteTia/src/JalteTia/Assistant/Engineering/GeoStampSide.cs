namespace JalteTia.Assistant.Engineering;

/// <summary>Lado do carimbo.</summary>
public enum GeoStampSide
{
    /// <summary>Borda superior.</summary>
    Top,

    /// <summary>Borda inferior.</summary>
    Bottom,

    /// <summary>Borda esquerda.</summary>
    Left
}

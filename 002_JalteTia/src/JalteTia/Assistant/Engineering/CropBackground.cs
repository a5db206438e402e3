namespace JalteTia.Assistant.Engineering;

/// <summary>Cor do fundo da folha: transparente (preserva o papel timbrado) ou branca.</summary>
public enum CropBackground
{
    /// <summary>Transparente — o papel timbrado aparece inteiro.</summary>
    Transparent,

    /// <summary>Branco.</summary>
    White
}

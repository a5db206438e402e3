namespace JalteTia.Assistant.Engineering;

/// <summary>Como a marca se ajusta ao quadro do carimbo (proporção preservada).</summary>
public enum BrandFit
{
    /// <summary>Cabe inteira no quadro.</summary>
    Fit,

    /// <summary>Ajustada e centralizada.</summary>
    Center,

    /// <summary>Preenche o quadro cortando a que sobra.</summary>
    Crop,

    /// <summary>A imagem como foi enviada, sem ajuste.</summary>
    Original
}

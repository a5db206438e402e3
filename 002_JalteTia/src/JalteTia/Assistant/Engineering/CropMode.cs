namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Como a imagem preenche a laje (50×20 mm); a proporção é sempre preservada (sem distorção).
/// </summary>
public enum CropMode
{
    /// <summary>Cabe inteira na laje — pode sobrar vazio nas bordas (padrão).</summary>
    Fit,

    /// <summary>Preenche a laje cortando o que sobra — recorte automático.</summary>
    Fill,

    /// <summary>Força o preenchimento (no limite do papel, inclusive borda) — pode cortar ou esticar conforme o achatamento.</summary>
    Stretch
}

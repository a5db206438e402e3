namespace JalteTia.Assistant.Engineering;

/// <summary>De onde vem uma informação do carimbo.</summary>
public enum GeoStampSource
{
    /// <summary>Um atributo da matrícula do imóvel.</summary>
    Imovel,

    /// <summary>Um campo do SGL.</summary>
    Sgl,

    /// <summary>Um metadado da planta georreferenciada.</summary>
    Planta,

    /// <summary>Um caminho de arquivo estático.</summary>
    Arquivo,

    /// <summary>Um campo do projeto (quadro atual).</summary>
    Projeto,

    /// <summary>Um campo do modelo do carimbo (não muda entre imóveis).</summary>
    Modelo
}

namespace JalteTia.Assistant.Engineering;

/// <summary>Tipo do conteúdo de um campo do carimbo.</summary>
public enum GeoStampKind
{
    /// <summary>Texto de uma fonte (ou com marcadores «».</summary>
    Value,

    /// <summary>Frase montada a partir dos IDs do imóvel (é o título da figura).</summary>
    Title,

    /// <summary>Uma imagem do arquivo indicado.</summary>
    Image,

    /// <summary>Tabela das áreas das matrículas.</summary>
    Areas,

    /// <summary>O bloco «assinado por» do QRCode pAdES (data + nome do assinante).</summary>
    Signature,

    /// <summary>A lista de todas as assinaturas do QRCode pAdES.</summary>
    Signatures,

    /// <summary>Texto com marcadores mistos (título, texto, imagem e outros campos).</summary>
    Text,

    /// <summary>Traço de base do brasão gov.br (em cima da palavra gov.br).</summary>
    GovBr
}

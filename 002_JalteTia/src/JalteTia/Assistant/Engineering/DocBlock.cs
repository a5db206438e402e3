namespace JalteTia.Assistant.Engineering;

/// <summary>Blocks of a document (join of paragraph/heading/table styles).</summary>
public enum DocBlock
{
    /// <summary>
    /// The order of these members fixes their underlying integer values, 0 for Title through 10 for
    /// Break. Reordering changes any value stored or compared as a number.
    /// </summary>
    Title,
    Subtitle,
    Heading,
    Info,
    Text,
    Table,
    Note,
    Place,
    Signatures,
    Image,
    Break,

    /// <summary>A list item paragraph (editable like text).</summary>
    List,

    // blocks the documents panel names
    Description, Areas, Identification, LatexChapter, CurriculumPosition, NumberedObject, None, Chapter, Section
}

/// <summary>Drawing kinds for designed pages (signatures, seals, boxes).</summary>
public enum DocDrawKind
{
    /// <summary>
    /// Text and Image also appear in DocBlock. They are separate enums, so their values are not
    /// interchangeable even where the names match.
    /// </summary>
    Text,
    Line,
    Box,
    Fill,
    Image
}

/// <summary>What an insert does, in a human and explicit way.</summary>
public enum DocInsertKind
{
    /// <summary>An ordinary paragraph.</summary>
    Paragraph,

    /// <summary>A numbered section — the engine numbers it when exporting.</summary>
    Section,

    /// <summary>A picture from a file.</summary>
    Image,

    /// <summary>A table.</summary>
    Table,

    /// <summary>A page break.</summary>
    Break,

    /// <summary>A property matricula block — nodes, centeredness and coordinates.</summary>
    Matricula,

    // kinds the documents panel names
    Pagina, Figure, LatexChapter, NumberedChapter, NumberedObject, Lot, Stake, Census, Cotas, Attachment, Logo
}

/// <summary>The document's document.</summary>
public enum DocKind
{
    /// <summary>
    /// Memorial is the default value (0) of DocKind, so an unset field reads as Memorial.
    /// </summary>
    Memorial,
    Carta,
    Termo,
    ReurbLotMemorial,
    ReurbLotPlan,

    /// <summary>The REURB perimeter — a document drawn on a sheet, like the lot plan.</summary>
    ReurbPerimeter,

    /// <summary>Mapa das áreas de uso comum — gerado do desenho, espelhando o terreno.</summary>
    ReurbAreas,

    /// <summary>Planta geral da regularização fundiária — o aglutinado do município de um núcleo,
    /// gerado do desenho, com o croqui do terreno no canto.</summary>
    ReurbGeneralPlan,

    /// <summary>Quadro de registros REURB do núcleo — os lotes e as unidades condominiais vendáveis
    /// da ficha número, com o imóvel (citado ou cadastrado), a situação e o título.</summary>
    ReurbRegistrations,
    /// <summary>
    /// These members have no summary. Their numeric values follow the members above them, so new
    /// kinds belong at the end.
    /// </summary>
    ReurbAreaTable,
    ReurbOccupants,
    ReurbCrf,
    ReurbNotices,

    /// <summary>Planta urbana — o croqui urbano do sistema converido na laje 50×20 mm.</summary>
    UrbanPlan,

    /// <summary>Memorial urbano do imóvel, no formato do cartório (3.3.2) — vértices com
    /// confrontante e destinatário, o girador pela malha cartográfica, a síntese e as condições
    /// da prefeitura.</summary>
    UrbanMemorial,

    /// <summary>Memorial parcelar de uma parte do terreno urbano, no mesmo padrão do total.</summary>
    UrbanPartMemorial,

    /// <summary>Quadro de áreas da descrição urbana — cada parcela com a sua área; a somatória
    /// fecha a área total.</summary>
    UrbanAreaTable,

    /// <summary>As cartas do quadrilátero — para a prefeitura e para cada confrontante lindeiro
    /// (o destinatário em cada uma, a referência e o remetente).</summary>
    UrbanLetters,
    /// <summary>
    /// UrbanNotice was the last member of the first set; the kinds below were added after it, so the
    /// earlier numeric values stay stable.
    /// </summary>
    UrbanNotice,

    // Kinds the layouts and the REURB package name that the first set lacked.
    ReurbDrawing,
    ReurbExhibits,
    ReurbMergeDissect,
    ReurbRegularize,
    ReurbTables,
    Pdf,
    ArFichaTecnica,
    ArParecer,
    ArPersonalizado,
    ArComplementar,
    ArDecisorioFaseI,
    ArBancaLitigio,
    ArMinuta,
    ArPrefacio,
    ArEpiloRodape,
    ArMemorialUnificado,

    // The documents the models window (DocModelsWindow) lists.
    Lda,
    Ldpa,
    Criterios,

    // kinds the documents panel names
    ReurbPlan, UrbanLayoutPlan, SituationMap, Crossing, Sketch, LotStatement, Best, Surface, Rights, ReurbFichasCoordenadas, ReurbAttachments, Montagem, Ic, EoAo, DisposalAreas, Decision, Confrontations, Census, Boundaries, Affidavit, UrbanDrainage, SurfaceVolume, Summary, Subdivision, SketchIcar, SketchCover, Site, Report, Oslc, OpenAreas, Names, Move, Lot, Deed, Clcaa, Area
}

/// <summary>
/// Which model entry a late-bound edit targets (for now, only the TRECHO).
/// </summary>
public enum DocModelLevel
{
    /// <summary>Edit the document's own TRECHO (<c>#TRECHO</c>).</summary>
    Factory,

    /// <summary>Edit a company's (<c>#empresa/TRECHO</c>).</summary>
    Company,

    /// <summary>Edit a project's (<c>estilos/TRECHO</c>).</summary>
    Project
}

/// <summary>Origin of an insert.</summary>
public enum DocOrigin
{
    /// <summary>Part of the document's model.</summary>
    Model,

    /// <summary>Added by the user.</summary>
    User,

    /// <summary>
    /// Ai is the third origin (value 2), after Model and User.
    /// </summary>
    Ai
}

namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>How the words of a reference line being imported are read.</summary>
public enum AreaImportMode
{
    /// <summary>By the vocabulary of the reference line: the metragens parcela põe
    /// there, when the line is from an imported metragens.</summary>
    Reference,

    /// <summary>Every metragens row is an ordinary confrontante — a field the memorial
    /// lists and checks, surface included when the row carries one.</summary>
    Confrontante,

    /// <summary>Written in the field's own vocabulary: each entry once is the imóvel's
    /// area total, once more its building area — the useful ones, the second being the
    /// place a slanted parcel keeps her area on the ground once she is drawn upright.</summary>
    Imovel
}

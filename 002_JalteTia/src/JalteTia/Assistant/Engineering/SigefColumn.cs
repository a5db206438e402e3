namespace JalteTia.Assistant.Engineering;

/// <summary>The columns of an SIGEF table in the catalog &mdash; the order declared there
/// is the screen order, and a marker references the column by this identifier, not by its
/// position, so adding one later does not displace the others.</summary>
public enum SigefColumn
{
    /// <summary>The spot identifier (the Vertice of the source).</summary>
    Vertice,

    /// <summary>The kind of spot (Tipo).</summary>
    Tipo,

    /// <summary>Easting (Autocad X) of the position variant.</summary>
    E,

    /// <summary>Northing (Autocad Y) of the position variant.</summary>
    N,

    /// <summary>Height (Autocad Z) of the position variant.</summary>
    H,

    /// <summary>Sigma along E.</summary>
    SigmaE,

    /// <summary>Sigma along N.</summary>
    SigmaN,

    /// <summary>Sigma over the height.</summary>
    SigmaH,

    /// <summary>How SIGEF determined the position (Metodo).</summary>
    Metodo,

    /// <summary>When it is a border spot, the feet it belongs to (empty when it is an
    /// interior spot).</summary>
    Limite,

    /// <summary>The part it borders (the full confrontante name) &mdash; or the word
    /// PROPRIETARIO when it is the imovel's own perimeter, defaulting to the borders of
    /// the neighborhoods when more than one comes.</summary>
    Confrontante,

    /// <summary>The rural declaration code of the part (the NACIONAL_DA_GEOMETRIA prefixed
    /// by the format).</summary>
    Cns,

    /// <summary>The registration the part brings, when it brings one.</summary>
    Matricula,

    /// <summary>The part's description as SIGEF wrote it (the SIGEF 733 declaration of
    /// verification and approval).</summary>
    Descritivo
}

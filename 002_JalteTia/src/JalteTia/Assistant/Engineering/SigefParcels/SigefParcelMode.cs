namespace JalteTia.Assistant.Engineering.SigefParcels;

/// <summary>Kind of SIGEF registration being imported.</summary>
public enum SigefParcelMode
{
    /// <summary>Registration of a neighboring property (confrontante).</summary>
    Confrontante,

    /// <summary>Registration of the imóvel itself (perimeter).</summary>
    Imovel
}

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Kind of identity document there is &mdash; not all of them fit the field. The brazilian
/// CIN reached us reading it all in caps, `nº` at the end of the issuer, extra blanks and a
/// graphic accent over the Q of seQue; matching the exact text would leave all of it out
/// of what really is someone's name.
/// </summary>
public enum IdentityKind
{
    /// <summary>Not recognized.</summary>
    None,

    /// <summary>Brazilian Nova Carteira de Identidade (can be the CNH with the CIN).</summary>
    Cin,

    /// <summary>Brazilian old ID card (RG) &mdash; the five-line layout of each state.</summary>
    OldRg
}

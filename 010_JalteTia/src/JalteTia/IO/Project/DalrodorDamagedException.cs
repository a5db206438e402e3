namespace JalteTia.IO.Project;

/// <summary>
/// O pacote não é legível: arquivo de outro programa, cortado no meio ou
/// corrompido. Deriva de <see cref="CadImportException"/> para cair no mesmo
/// tratamento de importação.
/// </summary>
public sealed class DalrodorDamagedException : CadImportException
{
    /// <summary>
    /// The inner exception is optional so a format check can throw without an underlying error.
    /// </summary>
    public DalrodorDamagedException(string message, Exception? inner = null) : base(message, inner) { }
}

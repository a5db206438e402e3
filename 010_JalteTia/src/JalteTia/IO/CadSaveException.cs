using JalteTia.Core.Work;

namespace JalteTia.IO;

/// <summary>Сбой сохранения.</summary>
public sealed class CadSaveException : System.Exception
{
    /// <param name="inner"><code>null</code>, если исходной ошибки нет.</param>
    public CadSaveException(string message, System.Exception inner = null) : base(message, inner)
    {
    }
}

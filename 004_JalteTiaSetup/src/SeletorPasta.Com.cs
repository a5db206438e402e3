using System.Runtime.InteropServices;

namespace JalteTia.Setup;

internal static partial class SeletorPasta
{
    /// <summary>A coclasse do diálogo de abrir do shell (CLSID_FileOpenDialog).</summary>
    [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    private class FileOpenDialog { }
}

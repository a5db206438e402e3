/*
 * Shows the Windows folder-picker dialog through COM and returns the chosen file-system path, or
 * null when the user cancels. The dialog runs in folder mode and starts at the nearest existing
 * folder of the suggested path. It is released in a finally block whether or not the calls
 * succeed. Both COM interfaces are declared by hand, so their calls go straight through the
 * interface vtables.
 */
using System;
using System.Runtime.InteropServices;

namespace JalteTia.Setup;

/// <summary>Seletor de pasta nativo moderno — o IFileOpenDialog em modo de pastas.</summary>
internal static partial class SeletorPasta
{
    public static string? Escolher(IntPtr dono, string? inicial)
    {
        IFileOpenDialog d = (IFileOpenDialog)new FileOpenDialog();
        try
        {
            d.GetOptions(out uint opcoes);
            // The flags are added to the dialog's current options instead of replacing them: pick
            // folders, return only file-system items, and require the path to exist.
            d.SetOptions(opcoes | FosPickFolders | FosForceFileSystem | FosPathMustExist);
            d.SetTitle("Escolha a pasta de instalação");
            if (!string.IsNullOrEmpty(inicial))
            {
                // Walks up to the nearest existing folder. For C:\Apps\JalteTia\bin, when only
                // C:\Apps exists, it tries C:\Apps\JalteTia and then stops at C:\Apps. If even the
                // root is missing, GetDirectoryName yields null and no start folder is set.
                string? ate = inicial;
                while (ate != null && !System.IO.Directory.Exists(ate))
                    ate = System.IO.Path.GetDirectoryName(ate);
                // An HRESULT of 0 means the shell item was created; on any other result the dialog
                // opens at its default location.
                if (ate != null && SHCreateItemFromParsingName(ate, IntPtr.Zero, typeof(IShellItem).GUID,
                                                              out IShellItem item) == 0)
                    d.SetFolder(item);
            }
            // Show is marked PreserveSig, so a cancel comes back as a nonzero HRESULT instead of
            // an exception.
            if (d.Show(dono) != 0)
                return null;                              // cancelado
            d.GetResult(out IShellItem resultado);
            // SigdnFileSysPath asks for the plain file-system path, which the FosForceFileSystem
            // option makes available for the chosen item.
            resultado.GetDisplayName(SigdnFileSysPath, out string caminho);
            return caminho;
        }
        finally { Marshal.FinalReleaseComObject(d); }
    }

    private const uint FosPickFolders = 0x00000020, FosPathMustExist = 0x00000800,
                       FosForceFileSystem = 0x00000040, SigdnFileSysPath = unchecked((uint)0x80058000);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)]
                                                          Guid riid, out IShellItem item);

    /// <summary>
    /// Method order mirrors the COM vtable, including the inherited dialog methods; reordering,
    /// adding or removing any entry sends calls to the wrong slot, even for methods that are never
    /// called here.
    /// </summary>
    [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig] int Show(IntPtr parent);
        void SetFileTypes(uint c, IntPtr specs);
        void SetFileTypeIndex(uint i);
        void GetFileTypeIndex(out uint i);
        void Advise(IntPtr events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint fos);
        void GetOptions(out uint fos);
        void SetDefaultFolder(IShellItem si);
        void SetFolder(IShellItem si);
        void GetFolder(out IShellItem si);
        void GetCurrentSelection(out IShellItem si);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem si);
        void AddPlace(IShellItem si, int fdap);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
        void Close(int hr);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr filter);
        void GetResults(out IntPtr enumerator);
        void GetSelectedItems(out IntPtr items);
    }

    /// <summary>
    /// Only the IShellItem methods up to Compare are declared, and their order must match the
    /// vtable in the same way.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem si);
        void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(uint mask, out uint attribs);
        void Compare(IShellItem si, uint hint, out int order);
    }
}

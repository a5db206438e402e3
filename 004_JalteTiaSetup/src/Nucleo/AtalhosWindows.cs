using System;
using System.IO;
using System.Runtime.InteropServices;

namespace JalteTia.Setup.Nucleo;

/// <summary>
/// Atalhos "JalteTia.lnk" no menu Iniciar e, se escolhido, na área de trabalho — dos de todos os
/// usuários no escopo da máquina, dos do usuário no outro. Criados pelo ShellLink do Windows (COM).
/// </summary>
public sealed class AtalhosWindows : IAtalhos
{
    /// <summary>
    /// The scope picks the all-users folders on Maquina, the current user's otherwise.
    /// </summary>
    private readonly Escopo _escopo;

    public AtalhosWindows(Escopo escopo) { _escopo = escopo; }

    private string MenuIniciar => Path.Combine(Environment.GetFolderPath(
        _escopo == Escopo.Maquina ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs), Produto.Nome + ".lnk");

    private string AreaTrabalho => Path.Combine(Environment.GetFolderPath(
        _escopo == Escopo.Maquina ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory), Produto.Nome + ".lnk");

    public void Criar(string exe, bool areaTrabalho)
    {
        Gravar(MenuIniciar, exe);
        if (areaTrabalho) Gravar(AreaTrabalho, exe);
        else File.Delete(AreaTrabalho);
        // Tells the shell to refresh, so the Start menu and desktop show the change without a
        // restart.
        NotificarShell();
    }

    public void Remover()
    {
        File.Delete(MenuIniciar);
        File.Delete(AreaTrabalho);
        NotificarShell();
    }

    private static void Gravar(string lnk, string exe)
    {
        // The folder is created first so the save has a place to write.
        Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);
        // The COM object is released in the finally even if a setter or Save throws.
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(exe);
            // The program starts in its own folder when launched from the shortcut.
            link.SetWorkingDirectory(Path.GetDirectoryName(exe)!);
            link.SetIconLocation(exe, 0);
            link.SetDescription(Produto.Nome);
            ((IPersistFile)link).Save(lnk, true);
        }
        finally { Marshal.FinalReleaseComObject(link); }
    }

    private static void NotificarShell() => SHChangeNotify(SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);

    private const int SHCNE_ASSOCCHANGED = 0x08000000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int evento, uint flags, IntPtr item1, IntPtr item2);

    /// <summary>
    /// Creating this class makes the shell link object; the casts to the interfaces below reach its
    /// methods.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    /// <summary>A ordem dos métodos segue a vtable nativa; nenhum pode sair ou mudar de lugar.</summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder arquivo, int max, IntPtr dados, uint flags);
        void GetIDList(out IntPtr pidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder nome, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string nome);
        void GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pasta, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pasta);
        void GetArguments([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short tecla);
        void SetHotkey(short tecla);
        void GetShowCmd(out int cmd);
        void SetShowCmd(int cmd);
        void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder icone, int max, out int indice);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string icone, int indice);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string caminho, uint reservado);
        void Resolve(IntPtr janela, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string arquivo);
    }

    /// <summary>Mesma regra: só a ordem dos slots importa.</summary>
    [ComImport, Guid("0000010b-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid clsid);
        /// <summary>
        /// PreserveSig returns the raw HRESULT, so 0 and 1 can be told apart instead of both
        /// counting as success.
        /// </summary>
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string arquivo, uint modo);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string arquivo, [MarshalAs(UnmanagedType.Bool)] bool lembrar);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string arquivo);
        void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string arquivo);
    }
}

using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace JalteTia.Setup.Nucleo;

/// <summary>
/// Associa .dwg e .dxf ao JalteTia sob a raiz de classes dada (HKLM para a máquina, HKCU para o
/// usuário): um ProgId "JalteTia.dwg"/"JalteTia.dxf" com ícone e comando de abrir, posto como
/// padrão da extensão e na lista "Abrir com".
/// </summary>
public sealed class AssociacoesWindows : IAssociacoes
{
    private readonly Escopo _escopo;
    private readonly string _classes;

    public AssociacoesWindows(Escopo escopo, string classes)
    {
        _escopo = escopo;
        _classes = classes;
    }

    private RegistryKey Raiz() => RegistryKey.OpenBaseKey(
        _escopo == Escopo.Maquina ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);

    public void Aplicar(string pasta, bool dwg, bool dxf)
    {
        var exe = Path.Combine(pasta, Manifesto.Executavel);
        using (var raiz = Raiz())
        {
            Extensao(raiz, "dwg", dwg ? exe : null);
            Extensao(raiz, "dxf", dxf ? exe : null);
        }
        SHChangeNotify(SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);
    }

    public void Remover()
    {
        using (var raiz = Raiz())
        {
            Extensao(raiz, "dwg", null);
            Extensao(raiz, "dxf", null);
        }
        SHChangeNotify(SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>Com exe, registra e associa; sem exe, tira a associação e o ProgId do JalteTia.</summary>
    private void Extensao(RegistryKey raiz, string ext, string? exe)
    {
        var progId = Produto.Nome + "." + ext;
        var chaveExt = _classes + @"\." + ext;
        if (exe != null)
        {
            using (var p = raiz.CreateSubKey(_classes + @"\" + progId))
            {
                p.SetValue("", "Desenho " + ext.ToUpperInvariant());
                using (var icone = p.CreateSubKey("DefaultIcon")) icone.SetValue("", "\"" + exe + "\",0");
                using (var cmd = p.CreateSubKey(@"shell\open\command")) cmd.SetValue("", "\"" + exe + "\" \"%1\"");
            }
            using var e = raiz.CreateSubKey(chaveExt);
            e.SetValue("", progId);
            using var abrirCom = e.CreateSubKey("OpenWithProgids");
            abrirCom.SetValue(progId, Array.Empty<byte>(), RegistryValueKind.None);
            return;
        }
        using (var e = raiz.OpenSubKey(chaveExt, true))
        {
            if (e != null)
            {
                // O padrão da extensão só sai se ainda for o do JalteTia.
                if (string.Equals(e.GetValue("") as string, progId, StringComparison.OrdinalIgnoreCase))
                    e.DeleteValue("", false);
                using var abrirCom = e.OpenSubKey("OpenWithProgids", true);
                abrirCom?.DeleteValue(progId, false);
            }
        }
        raiz.DeleteSubKeyTree(_classes + @"\" + progId, false);
    }

    private const int SHCNE_ASSOCCHANGED = 0x08000000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int evento, uint flags, IntPtr item1, IntPtr item2);
}

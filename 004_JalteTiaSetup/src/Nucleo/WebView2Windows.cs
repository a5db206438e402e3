using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;

namespace JalteTia.Setup.Nucleo;

/// <summary>
/// O runtime WebView2 da Microsoft: presente quando o EdgeUpdate registra uma versão dele
/// ("pv"); instalado pelo bootstrapper da Microsoft que vem na raiz do ZIP do pacote (ele baixa
/// o runtime, por isso precisa de internet).
/// </summary>
public sealed class WebView2Windows : IWebView2
{
    /// <summary>Id do runtime WebView2 (Evergreen) no EdgeUpdate.</summary>
    private const string Cliente = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    public const string Bootstrapper = "MicrosoftEdgeWebview2Setup.exe";

    public bool Presente()
        => Versao(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\" + Cliente)
           || Versao(RegistryHive.LocalMachine, @"SOFTWARE\" + Cliente)
           || Versao(RegistryHive.CurrentUser, @"Software\" + Cliente);

    private static bool Versao(RegistryHive hive, string chave)
    {
        using var raiz = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var k = raiz.OpenSubKey(chave);
        return k?.GetValue("pv") is string pv && pv.Length > 0 && pv != "0.0.0.0";
    }

    public bool Instalar(Func<Stream> abrirZip, Log log)
    {
        var arquivo = Path.Combine(Path.GetTempPath(), "JalteTia Setup", Bootstrapper);
        try
        {
            using (var fonte = abrirZip())
            using (var zip = new ZipArchive(fonte, ZipArchiveMode.Read))
            {
                var entrada = zip.GetEntry(Bootstrapper);
                if (entrada == null) { log.Escrever("pacote sem o instalador do WebView2"); return false; }
                Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
                entrada.ExtractToFile(arquivo, true);
            }
            using var p = Process.Start(new ProcessStartInfo(arquivo, "/silent /install") { UseShellExecute = false, CreateNoWindow = true })!;
            p.WaitForExit();
            log.Escrever("instalador do WebView2 terminou: saída " + p.ExitCode);
            return p.ExitCode == 0 && Presente();
        }
        catch (Exception ex)
        {
            log.Escrever("WebView2 não instalado: " + ex.Message);
            return false;
        }
        finally
        {
            try { File.Delete(arquivo); } catch (Exception) { }
        }
    }
}

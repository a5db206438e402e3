using System;
using Microsoft.Win32;

namespace JalteTia.Setup.Nucleo;

/// <summary>
/// A entrada de desinstalação no registro do Windows (HKLM para a máquina, HKCU para o usuário),
/// na mesma chave que o Inno Setup usava — assim a versão nova toma o lugar da antiga na lista
/// de aplicativos instalados.
/// </summary>
public sealed class RegistroWindows : IRegistroDesinstalacao
{
    private const string Chave = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Produto.AppId + "_is1";
    private readonly Escopo _escopo;

    public RegistroWindows(Escopo escopo) { _escopo = escopo; }

    private RegistryKey Raiz() => RegistryKey.OpenBaseKey(
        _escopo == Escopo.Maquina ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);

    public InstalacaoExistente? Ler()
    {
        using var raiz = Raiz();
        using var k = raiz.OpenSubKey(Chave);
        if (k?.GetValue("InstallLocation") is not string pasta || pasta.Length == 0) return null;
        var versao = k.GetValue("DisplayVersion") as string ?? "";
        // O Inno Setup guarda as tarefas escolhidas numa lista separada por vírgulas.
        if (k.GetValue("Inno Setup: Setup Version") != null)
        {
            var tarefas = (k.GetValue("Inno Setup: Selected Tasks") as string ?? "").ToLowerInvariant();
            return new InstalacaoExistente(pasta.TrimEnd('\\'), versao,
                new Escolhas(tarefas.Contains("desktopicon"), tarefas.Contains("dwg"), tarefas.Contains("dxf")), true);
        }
        return new InstalacaoExistente(pasta.TrimEnd('\\'), versao,
            new Escolhas(Sim(k, "JalteTia: AreaTrabalho"), Sim(k, "JalteTia: Dwg"), Sim(k, "JalteTia: Dxf")), false);
    }

    private static bool Sim(RegistryKey k, string nome) => k.GetValue(nome) is int v && v != 0;

    public void Gravar(string pasta, string versao, long tamanhoKb, Escolhas escolhas)
    {
        using var raiz = Raiz();
        // A entrada é escrita do zero: valores que o Inno Setup deixou não ficam para trás.
        raiz.DeleteSubKeyTree(Chave, false);
        using var k = raiz.CreateSubKey(Chave);
        var desinstalador = System.IO.Path.Combine(pasta, Produto.Desinstalador);
        k.SetValue("DisplayName", Produto.Nome);
        k.SetValue("DisplayVersion", versao);
        k.SetValue("Publisher", Produto.Editora);
        k.SetValue("URLInfoAbout", Produto.Site);
        k.SetValue("InstallLocation", pasta);
        k.SetValue("DisplayIcon", System.IO.Path.Combine(pasta, Manifesto.Executavel));
        k.SetValue("UninstallString", "\"" + desinstalador + "\"");
        k.SetValue("QuietUninstallString", "\"" + desinstalador + "\" /SILENT");
        k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, tamanhoKb), RegistryValueKind.DWord);
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        k.SetValue("JalteTia: AreaTrabalho", escolhas.AtalhoAreaTrabalho ? 1 : 0, RegistryValueKind.DWord);
        k.SetValue("JalteTia: Dwg", escolhas.AbrirDwg ? 1 : 0, RegistryValueKind.DWord);
        k.SetValue("JalteTia: Dxf", escolhas.AbrirDxf ? 1 : 0, RegistryValueKind.DWord);
    }

    public void Apagar()
    {
        using var raiz = Raiz();
        raiz.DeleteSubKeyTree(Chave, false);
    }
}

/*
 * Tests Instalador on a ZIP package built from a temporary app folder with a generated manifest.
 * The Instalador helper opens the package from memory, writes a text file as the uninstaller and
 * uses Registro and Nada for the registry, shortcuts, associations and WebView2. The test installs
 * "versão 2" over an existing "versão 1". It then offers a package with a changed byte and expects
 * a refusal that leaves "versão 2" in place and no working folders behind.
 */
using System.IO.Compression;
using System.Text;
using JalteTia.Setup.Nucleo;

namespace JalteTia.Setup.Tests;

public class InstaladorTests
{
    /// <summary>
    /// Gravar records only the version, and Ler returns null, so the installer sees no existing
    /// installation.
    /// </summary>
    private sealed class Registro : IRegistroDesinstalacao
    {
        public string? Versao;
        public InstalacaoExistente? Ler() => null;
        public void Gravar(string pasta, string versao, long tamanhoKb, Escolhas escolhas) => Versao = versao;
        public void Apagar() { }
    }
    /// <summary>
    /// Every operation does nothing, and both Presente and Instalar report success.
    /// </summary>
    private sealed class Nada : IAtalhos, IAssociacoes, IWebView2
    {
        public void Criar(string exe, bool areaTrabalho) { }
        public void Aplicar(string pasta, bool dwg, bool dxf) { }
        public void Remover() { }
        public bool Presente() => true;
        public bool Instalar(Func<Stream> abrirZip, Log log) => true;
    }

    /// <summary>ZIP do pacote: "manifesto.txt" gerado da pasta do aplicativo e os arquivos sob "app/"; estragar muda um byte depois do manifesto.</summary>
    private static byte[] Zip(string raiz, string exe, bool estragar = false)
    {
        // A new app folder for each call lets both packages in the test share the same root.
        var app = Path.Combine(raiz, "app-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(app, "lib"));
        File.WriteAllText(Path.Combine(app, "JalteTia.exe"), exe);
        File.WriteAllText(Path.Combine(app, "lib", "a.dll"), "biblioteca");
        // The manifest is generated from the files before any byte is changed, so a changed entry
        // no longer matches its recorded hash.
        var manifesto = Manifesto.Gerar(app);
        var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. ZipArchive writes
        // its central directory on dispose, so ToArray has to come after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(zip.CreateEntry(Pacote.EntradaManifesto).Open(), Encoding.UTF8)) manifesto.Escrever(w);
            foreach (var a in manifesto.Arquivos)
            {
                var bytes = File.ReadAllBytes(Path.Combine(app, a.Caminho));
                // XOR 1 flips the lowest bit of the first byte of the exe entry only.
                if (estragar && a.Caminho == "JalteTia.exe") bytes[0] ^= 1;
                using var s = zip.CreateEntry("app/" + a.Caminho).Open();
                s.Write(bytes);
            }
        }
        return ms.ToArray();
    }

    private static Instalador Instalador(byte[] zip, Registro registro, string raiz)
    {
        var nada = new Nada();
        // Each call returns a new stream at position 0 over the same bytes, so the package can be
        // opened more than once.
        return new Instalador(() => new MemoryStream(zip), d => File.WriteAllText(d, "desinstalador"),
            registro, nada, nada, nada, new Log(Path.Combine(raiz, "setup.log")), "2.0");
    }

    [Fact]
    public void Instalar_TrocaAPastaPelaDoPacoteERecusaPacoteCorrompido()
    {
        var raiz = Directory.CreateTempSubdirectory("setup-").FullName;
        var destino = Path.Combine(raiz, "JalteTia");
        Directory.CreateDirectory(destino);
        File.WriteAllText(Path.Combine(destino, "JalteTia.exe"), "versão 1");
        var progresso = new Progress<Andamento>(_ => { });

        var registro = new Registro();
        Instalador(Zip(raiz, "versão 2"), registro, raiz)
            .Instalar(new OpcoesInstalacao(destino, new Escolhas()), progresso, CancellationToken.None);
        Assert.Equal("versão 2", File.ReadAllText(Path.Combine(destino, "JalteTia.exe")));
        Assert.True(File.Exists(Path.Combine(destino, "lib", "a.dll")));
        Assert.True(File.Exists(Path.Combine(destino, "Desinstalar JalteTia.exe")));
        // A successful install leaves no ".JalteTia.anterior" folder next to the target.
        Assert.False(Directory.Exists(Path.Combine(raiz, ".JalteTia.anterior")));
        // The registry gets the "2.0" passed to the constructor, not the exe's text.
        Assert.Equal("2.0", registro.Versao);

        // pacote com um arquivo que não bate com o SHA-256 do manifesto: recusado antes da troca, a versão instalada fica
        var erro = Assert.Throws<FalhaInstalacao>(() => Instalador(Zip(raiz, "versão 3", estragar: true), new Registro(), raiz)
            .Instalar(new OpcoesInstalacao(destino, new Escolhas()), progresso, CancellationToken.None));
        Assert.Contains("corrompido", erro.Message);
        Assert.Equal("versão 2", File.ReadAllText(Path.Combine(destino, "JalteTia.exe")));
        // The refused package leaves no ".JalteTia.novo" folder behind.
        Assert.False(Directory.Exists(Path.Combine(raiz, ".JalteTia.novo")));
        Directory.Delete(raiz, true);
    }
}

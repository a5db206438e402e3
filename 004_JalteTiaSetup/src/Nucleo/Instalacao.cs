/*
 * Core types shared by the setup UI and the installer: the user's optional choices, a found
 * install, fixed product names and default folders, a timestamped text log, detection and shutdown
 * of running program processes, progress reports and the options the UI passes to the core. A
 * process counts only when its executable path lies under the install folder. Closing first asks
 * the main program to exit, and the bridge is force-ended only after the main program is gone. Log
 * writes are serialized by a lock, and IO errors in the log are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace JalteTia.Setup.Nucleo;

/// <summary>Escolhas opcionais do instalador.</summary>
public sealed class Escolhas
{
    /// <summary>
    /// All three choices default to false, so new Escolhas() turns off the desktop shortcut and
    /// both file-type options.
    /// </summary>
    public Escolhas(bool atalhoAreaTrabalho = false, bool abrirDwg = false, bool abrirDxf = false)
    {
        AtalhoAreaTrabalho = atalhoAreaTrabalho;
        AbrirDwg = abrirDwg;
        AbrirDxf = abrirDxf;
    }

    public bool AtalhoAreaTrabalho { get; }
    public bool AbrirDwg { get; }
    public bool AbrirDxf { get; }
}

public sealed class InstalacaoExistente
{
    public InstalacaoExistente(string pasta, string versao, Escolhas escolhas, bool doInnoSetup)
    {
        Pasta = pasta;
        Versao = versao;
        Escolhas = escolhas;
        DoInnoSetup = doInnoSetup;
    }

    public string Pasta { get; }
    public string Versao { get; }
    public Escolhas Escolhas { get; }

    /// <summary>Instalada pelo instalador antigo (Inno Setup).</summary>
    public bool DoInnoSetup { get; }
}

/// <summary>Produto, editora e locais de instalação.</summary>
public static class Produto
{
    public const string Nome = "JalteTia";
    public const string Editora = "Exemplo Software Ltda";
    public const string Desinstalador = "Desinstalar JalteTia.exe";
    public const string NomeProcesso = "JalteTia";
    public const string NomeProcessoPonte = "JalteTia.McpBridge";
    public const string AppId = "{8C56D759-DE76-4F75-BC8D-FCB6641696E8}";
    public const string Site = "https://fabricante.example/";

    /// <summary>Pasta padrão conforme o escopo da instalação.</summary>
    public static string PastaPadrao(Escopo escopo)
    {
        // Machine scope goes under Program Files\JalteTia; any other scope goes under the user's
        // LocalApplicationData\Programs\JalteTia.
        if (escopo == Escopo.Maquina)
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Nome);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Programs", Nome);
    }

    /// <summary>Pastas de dados do usuário que podem sobrar.</summary>
    public static IReadOnlyList<string> PastasDados
    {
        get
        {
            string areas = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new[] { Path.Combine(areas, "JalteTia"), Path.Combine(areas, "JalteTia") };
        }
    }
}

/// <summary>Log em texto puro na pasta temporária.</summary>
public sealed class Log
{
    private readonly object _trava = new();

    /// <summary>
    /// A null path yields setup-&lt;yyyyMMdd-HHmmss&gt;.log in a "JalteTia Setup" temp subfolder,
    /// so two logs started within the same second share one file; the folder is created up front so
    /// later appends never hit a missing directory.
    /// </summary>
    public Log(string? arquivo = null)
    {
        Arquivo = arquivo ?? Path.Combine(Path.GetTempPath(), "JalteTia Setup",
                                          "setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                                          + ".log");
        Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
    }

    public string Arquivo { get; }

    public void Escrever(string texto)
    {
        // The lock keeps lines from concurrent callers from interleaving; each call opens, appends
        // and closes the file, so nothing stays open between writes.
        lock (_trava)
        {
            try
            {
                File.AppendAllText(Arquivo,
                    DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + texto
                    + Environment.NewLine, Encoding.UTF8);
            }
            catch (IOException) { }   // log nunca derruba a instalação
        }
    }
}

public static class AppAberto
{
    /// <summary>
    /// Returns the program processes, plus the bridge processes if comPonte is set, whose
    /// executable lies under pasta; the caller owns the returned Process objects and must dispose
    /// them, while the ones that do not match are disposed here.
    /// </summary>
    public static List<Process> Processos(string pasta, bool comPonte = true)
    {
        // The trailing backslash makes this a folder prefix: C:\Apps\JalteTia\ matches
        // C:\Apps\JalteTia\JalteTia.exe but not C:\Apps\JalteTia2\JalteTia.exe.
        string alvo = Path.GetFullPath(pasta).TrimEnd('\\') + '\\';
        var achados = new List<Process>();
        var nomes = comPonte ? new[] { Produto.NomeProcesso, Produto.NomeProcessoPonte }
                             : new[] { Produto.NomeProcesso };
        foreach (string nome in nomes)
            foreach (Process p in Process.GetProcessesByName(nome))
            {
                // Reading MainModule can throw, for example for a process that has already exited
                // or that cannot be inspected; such processes are treated as not matching.
                try
                {
                    if (p.MainModule?.FileName is string arquivo
                        && arquivo.StartsWith(alvo, StringComparison.OrdinalIgnoreCase))
                    { achados.Add(p); continue; }
                }
                catch { }
                p.Dispose();
            }
        return achados;
    }

    public static bool Aberto(string pasta, bool comPonte = true)
    {
        var lista = Processos(pasta, comPonte);
        lista.ForEach(p => p.Dispose());
        return lista.Count > 0;
    }

    /// <summary>Pede educadamente; espera o programa sair sozinho. A ponte MCP restante
    /// é encerrada à força.</summary>
    public static bool Fechar(string pasta, Log log, int segundos = 30)
    {
        // The first pass only sends a close request to each main program window; bridge processes
        // are not touched yet.
        foreach (Process p in Processos(pasta, comPonte: false))
            using (p)
            {
                log.Escrever($"pedindo para fechar o processo {p.ProcessName} ({p.Id})");
                try { p.CloseMainWindow(); }
                catch (InvalidOperationException) { }
            }

        // Polls every 300 ms until the deadline, which is about 100 checks with the default 30
        // seconds; if the program is still running afterwards, the method returns false without
        // touching the bridge.
        DateTime limite = DateTime.UtcNow.AddSeconds(segundos);
        while (DateTime.UtcNow < limite && Aberto(pasta, comPonte: false))
            Thread.Sleep(300);

        if (Aberto(pasta, comPonte: false))
        {
            log.Escrever("o programa não fechou a tempo");
            return false;
        }

        // comPonte: true also lists the main program, but it was just found gone, so this pass
        // targets leftover bridge processes, waiting up to 5 seconds for each to exit after Kill.
        foreach (Process p in Processos(pasta, comPonte: true))
            using (p)
            {
                log.Escrever($"encerrando a ponte do Assistente IA ({p.Id})");
                try { p.Kill(); p.WaitForExit(5000); }
                catch (Exception falha) { log.Escrever("ponte não encerrada: " + falha.Message); }
            }
        // Returns true only if no program or bridge process remains under the folder.
        return !Aberto(pasta, comPonte: true);
    }
}

public sealed class Andamento
{
    public Andamento(Etapa etapa, double fracao, string? texto = null)
    {
        Etapa = etapa;
        Fracao = fracao;
        _texto = texto;
    }

    private readonly string? _texto;

    public Etapa Etapa { get; }

    /// <summary>0.0 a 1.0 na etapa.</summary>
    public double Fracao { get; }

    /// <summary>
    /// Cancelling is allowed only in stages declared before Atalhos, so this depends on the
    /// declaration order of Etapa.
    /// </summary>
    public bool PodeCancelar => Etapa < Etapa.Atalhos;

    /// <summary>
    /// An explicit text always wins; otherwise each named stage has a fixed label, and any other
    /// stage reads as removing files.
    /// </summary>
    public string Texto => _texto ?? Etapa switch
    {
        Etapa.Preparando => "Preparando",
        Etapa.Copiando => "Copiando arquivos",
        Etapa.Verificando => "Verificando integridade",
        Etapa.Atalhos => "Criando atalhos e associações",
        Etapa.Concluindo => "Concluindo",
        _ => "Removendo arquivos",
    };
}

public sealed class FalhaInstalacao : Exception
{
    public FalhaInstalacao(string mensagem, Exception? causa = null) : base(mensagem, causa) { }
}

/// <summary>O que a UI pede ao núcleo.</summary>
public sealed class OpcoesInstalacao
{
    public OpcoesInstalacao(string pasta, Escolhas escolhas)
    {
        Pasta = pasta;
        Escolhas = escolhas;
    }

    public string Pasta { get; }
    public Escolhas Escolhas { get; }

    /// <summary>Gancho de teste: aborta na etapa nomeada.</summary>
    public string? FalharEm { get; set; }
}

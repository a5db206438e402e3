using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace JalteTia.Setup
{
    /// <summary>Entrada do instalador: decide entre instalar, desinstalar ou rodar em silêncio, e abre a janela quando é o caso.</summary>
    public partial class App : Application
    {
        private static Mutex? _instancia;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var args = Argumentos.Ler(e.Args);
            var log = new Nucleo.Log(null);
            var exe = Process.GetCurrentProcess().MainModule!.FileName;
            var info = Nucleo.Pacote.Ler(exe);

            // Sem pacote embutido (e sem /CAPTURAS), este executável é o desinstalador.
            if (info == null && args.Capturas == null)
                args.Desinstalar = true;
            // Desinstalador de uma instalação que está na pasta do usuário: desinstala como usuário.
            if (args.Desinstalar && info == null && !args.Usuario)
            {
                var instalacao = new Nucleo.RegistroWindows(Nucleo.Escopo.Usuario).Ler();
                if (MesmaPasta(instalacao?.Pasta, args.Origem ?? Path.GetDirectoryName(exe)!))
                    args.Usuario = true;
            }
            // A silent update without /usuario stays per-user when the target folder, or the first
            // registered install when there is no folder, is per-user. Without this, it would ask
            // for elevation and install a second copy for the machine.
            if (args.Silencioso && !args.Desinstalar && !args.Usuario && info != null
                && EscopoExistente(args.Pasta) == Nucleo.Escopo.Usuario)
            {
                log.Escrever("instalação existente só para este usuário: a atualização continua por usuário");
                args.Usuario = true;
            }
            var escopo = args.Usuario ? Nucleo.Escopo.Usuario : Nucleo.Escopo.Maquina;

            // Instalação para a máquina sem ser administrador: abre de novo como administrador (UAC) e sai.
            if (escopo == Nucleo.Escopo.Maquina && args.Capturas == null && !Administrador())
            {
                log.Escrever("pedindo o administrador para instalar para todos os usuários");
                try
                {
                    // /reabrir is removed from the elevated copy's arguments so that the elevated
                    // process does not also reopen the program as administrator. Otherwise the
                    // program would open twice.
                    IEnumerable<string> repassar = args.Reabrir ? e.Args.Where(a => !Argumentos.EhReabrir(a)) : e.Args;
                    // Each argument is wrapped in quotes with any inner quotes stripped, so paths
                    // with spaces reach the new process as one argument.
                    var elevado = new ProcessStartInfo(exe, string.Join(" ", repassar.Select(Aspas)))
                    {
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    using (var processo = Process.Start(elevado))
                    {
                        // Quem reabre o programa é este processo, que não é administrador.
                        if (args.Reabrir && args.Silencioso && processo != null)
                        {
                            processo.WaitForExit();
                            var saida = processo.ExitCode;
                            log.Escrever("instalação como administrador terminou: saída " + saida);
                            Silencioso.Reabrir(args.Pasta ?? new Nucleo.RegistroWindows(Nucleo.Escopo.Maquina).Ler()?.Pasta ?? Nucleo.Produto.PastaPadrao(Nucleo.Escopo.Maquina), log, false);
                            Shutdown(saida);
                            return;
                        }
                    }
                    Shutdown(0);
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == UAC_RECUSADO)
                {
                    log.Escrever("administrador recusado no UAC");
                    if (args.Reabrir && args.Silencioso)
                        Silencioso.Reabrir(args.Pasta ?? new Nucleo.RegistroWindows(Nucleo.Escopo.Maquina).Ler()?.Pasta ?? Nucleo.Produto.PastaPadrao(Nucleo.Escopo.Maquina), log, false);
                    Shutdown(UAC_RECUSADO);
                }
                return;
            }

            // info is null for the uninstaller. Contexto accepts that, and CriarInstalador throws
            // only when the package is actually needed.
            var contexto = new Contexto(exe, info!, args, escopo, log);
            log.Escrever($"Instalador do JalteTia {contexto.Versao}; {escopo}; Windows {Environment.OSVersion.Version}; argumentos: {string.Join(" ", e.Args)}");
            // Desinstalador aberto de dentro da pasta do programa: copia-se para fora dela, abre a cópia com /ORIGEM= e sai.
            if (args.Desinstalar && args.Origem == null && contexto.Info == null)
            {
                var paraFora = Path.Combine(Path.GetDirectoryName(log.Arquivo)!,
                    "desinstalar-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Copy(exe, paraFora, true);
                var argumentos = string.Join(" ", e.Args.Select(Aspas));
                Process.Start(new ProcessStartInfo(paraFora,
                    argumentos + $" \"/origem={Path.GetDirectoryName(exe)}\"" + (args.Usuario ? " /usuario" : "")) { UseShellExecute = false });
                log.Escrever("desinstalador copiado para " + paraFora);
                Shutdown(0);
                return;
            }
            // A cópia de fora se apaga ao sair.
            if (args.Desinstalar && args.Origem != null)
                contexto.ApagarAoSair = true;

            // The mutex name is per scope, so one per-machine run and one per-user run may
            // coexist. Exit code 3 in silent mode tells the caller another setup was already
            // running.
            _instancia = new Mutex(true, @"Local\JalteTia.Setup." + (escopo == Nucleo.Escopo.Maquina ? "Maquina" : "Usuario"), out var normal);
            // A run with /CAPTURAS ignores the single-instance rule.
            if (!normal && args.Capturas == null)
            {
                log.Escrever("outra execução do instalador já está aberta");
                TrazerParaFrente();
                // This run is not the copy that owns the uninstall, so it must not schedule its
                // own deletion.
                contexto.ApagarAoSair = false;
                Shutdown(args.Silencioso ? 3 : 0);
                return;
            }

            // Build 17763 is the 1809 release named in the message.
            if (!Environment.Is64BitOperatingSystem || Environment.OSVersion.Version < new Version(10, 0, 17763))
            {
                Falhar(contexto, "O JalteTia precisa do Windows 10 (versão 1809 ou mais nova) ou do Windows 11, de 64 bits.");
                return;
            }
            if (args.Silencioso)
            {
                var codigo = Silencioso.Executar(contexto);
                // Exit code 2 means the program could not be closed. In that case it is still
                // running, so it is not reopened.
                if (args.Reabrir && !args.Desinstalar && codigo != 2)
                    Silencioso.Reabrir(contexto.PastaInicial, log, Administrador());
                Encerrar(contexto, codigo);
                return;
            }
            Tema.Iniciar(args.Tema);
            var janela = new JanelaSetup(contexto);
            janela.Closed += (_, _) => Encerrar(contexto, janela.CodigoSaida);
            janela.Show();
        }

        private static string Aspas(string a)
        {
            var s = a.Replace("\"", "");
            // Barras invertidas no fim são dobradas para não escaparem a aspa de fechamento.
            return "\"" + s + new string('\\', s.Length - s.TrimEnd('\\').Length) + "\"";
        }

        /// <summary>Escopo da instalação já registrada: com pasta, o da instalação que está nela; sem pasta, o da máquina antes do do usuário.</summary>
        internal static Nucleo.Escopo? EscopoExistente(string? pasta)
        {
            var eu = new Nucleo.RegistroWindows(Nucleo.Escopo.Usuario).Ler();
            var maquina = new Nucleo.RegistroWindows(Nucleo.Escopo.Maquina).Ler();
            if (pasta != null)
                return MesmaPasta(eu?.Pasta, pasta) ? Nucleo.Escopo.Usuario
                    : MesmaPasta(maquina?.Pasta, pasta) ? Nucleo.Escopo.Maquina : (Nucleo.Escopo?)null;
            if (maquina is null) return eu is null ? (Nucleo.Escopo?)null : Nucleo.Escopo.Usuario;
            return Nucleo.Escopo.Maquina;
        }

        /// <summary>
        /// Comparison is case-insensitive on full paths with trailing backslashes removed, so
        /// "C:\A\" and "c:\a" match. A null a is never equal.
        /// </summary>
        private static bool MesmaPasta(string? a, string b) =>
            a != null && string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        private static bool Administrador()
        {
            using var identidade = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identidade)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        /// <summary>Restaura e chama para frente a janela de outro instalador do JalteTia já aberto, para quem mandou abrir de novo não achar que nada aconteceu.</summary>
        private static void TrazerParaFrente()
        {
            var eu = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == eu.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                    // Only windows whose title ends with " o JalteTia" are taken. The first match
                    // is restored and focused, and the search stops.
                    if (!p.MainWindowTitle.EndsWith(" o JalteTia", StringComparison.Ordinal)) continue;
                    ShowWindow(p.MainWindowHandle, SW_RESTAURAR);
                    SetForegroundWindow(p.MainWindowHandle);
                    return;
                }
                catch (Exception) { /* processo encerrou entre a listagem e a leitura do título */ }
            }
        }

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
        private const int SW_RESTAURAR = 9;
        private const int UAC_RECUSADO = 1223;

        private void Falhar(Contexto ctx, string mensagem)
        {
            ctx.Log.Escrever("erro: " + mensagem);
            if (!ctx.Args.Silencioso) MessageBox.Show(mensagem, "JalteTia", MessageBoxButton.OK, MessageBoxImage.Error);
            Encerrar(ctx, 1);
        }

        private void Encerrar(Contexto ctx, int codigo)
        {
            ctx.Log.Escrever("saída " + codigo);
            // A cópia do desinstalador não pode se apagar enquanto roda: um cmd.exe escondido espera um pouco e a apaga.
            if (ctx.ApagarAoSair)
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 localhost >nul & del /f /q \"" + ctx.Exe + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            Shutdown(codigo);
        }
    }

    /// <summary>Aplica os argumentos que o Inno Setup (modelo antigo) já usava — assim o instalador em C# funciona como um substituto direto, sem mexer em nada que já chame o setup por linha de comando.</summary>
    public sealed class Argumentos
    {
        public bool Desinstalar { get; set; }
        public bool Usuario { get; set; }
        public bool Silencioso { get; private set; }
        public bool ApagarDados { get; private set; }
        public string? Pasta { get; private set; }
        public string? Origem { get; private set; }
        public string? Tema { get; private set; }
        public string? Capturas { get; private set; }
        public string? FalharEm { get; private set; }
        public bool AreaTrabalho { get; private set; }
        public bool Dwg { get; private set; }
        public bool Dxf { get; private set; }
        public bool Reabrir { get; private set; }

        /// <summary>
        /// Matches the same forms that Ler accepts for the switch, so /reabrir, -reabrir and padded
        /// spaces are all filtered.
        /// </summary>
        internal static bool EhReabrir(string a) => a.Trim().TrimStart('/', '-').Equals("reabrir", StringComparison.OrdinalIgnoreCase);

        public static Argumentos Ler(string[] args)
        {
            var a = new Argumentos();
            foreach (var cru in args)
            {
                var t = cru.Trim();
                int igual = t.IndexOf('=');
                // Keys are case-insensitive and may start with / or -. Text after the first = is
                // the value, with surrounding quotes stripped. A leading = makes the whole item
                // the key. Unknown keys are ignored.
                var chave = (igual > 0 ? t.Substring(0, igual) : t).TrimStart('/', '-').ToLowerInvariant();
                string? valor = igual > 0 ? t.Substring(igual + 1).Trim('"') : null;
                switch (chave)
                {
                    case "uninstall" or "desinstalar": a.Desinstalar = true; break;
                    case "silent" or "silencioso" or "verysilent": a.Silencioso = true; break;
                    // Takes /apagardados with no value, or =1. Any other value, such as =0, turns
                    // it off.
                    case "apagardados": a.ApagarDados = valor is null || valor == "1"; break;
                    case "dir": a.Pasta = valor; break;
                    case "origem": a.Origem = valor; break;
                    case "tema": a.Tema = valor; break;
                    case "currentuser" or "usuario": a.Usuario = true; break;
                    case "areadetrabalho": a.AreaTrabalho = true; break;
                    case "dwg": a.Dwg = true; break;
                    case "dxf": a.Dxf = true; break;
                    case "reabrir": a.Reabrir = true; break;
                    case "capturas": a.Capturas = valor ?? ""; break;
                    case "falharem": a.FalharEm = valor; break;
                }
            }
            return a;
        }
    }

    /// <summary>
    /// Tudo que é do instalador em si, amarrado numa peça só: argumentos, escopo, log e os serviços do Windows que a instalação usa.
    /// </summary>
    public sealed class Contexto
    {
        public Nucleo.IWebView2 WebView2 { get; } = new Nucleo.WebView2Windows();

        public Contexto(string exe, Nucleo.Pacote.Info? info, Argumentos args, Nucleo.Escopo escopo, Nucleo.Log log)
        {
            Exe = exe; Info = info; Args = args; Escopo = escopo; Log = log;
            var bruta = typeof(Contexto).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0";
            // Drops the build metadata after '+', so "2.3.1+abc" becomes "2.3.1". Falls back to
            // "0" when the attribute is absent.
            Versao = bruta.Split('+')[0];
            Registro = new Nucleo.RegistroWindows(escopo);
            Atalhos = new Nucleo.AtalhosWindows(escopo);
            Associacoes = new Nucleo.AssociacoesWindows(escopo, @"Software\Classes");
            // Read in the chosen scope only. It feeds the initial folder and the choices offered.
            Existente = Registro.Ler();
        }

        public string Exe { get; }
        public Nucleo.Pacote.Info? Info { get; }
        public Argumentos Args { get; }
        public Nucleo.Escopo Escopo { get; }
        public Nucleo.Log Log { get; }
        public string Versao { get; }
        public Nucleo.IRegistroDesinstalacao Registro { get; }
        public Nucleo.IAtalhos Atalhos { get; }
        public Nucleo.IAssociacoes Associacoes { get; }

        /// <summary>Como foi instalado antes: vira a pasta e as escolhas sugeridas de cara, sem o usuário refazer tudo de novo.</summary>
        public Nucleo.InstalacaoExistente? Existente { get; set; }

        /// <summary>Desinstalador copiado para fora da pasta do programa: apaga o próprio executável quando o processo termina.</summary>
        public bool ApagarAoSair { get; set; }

        public Nucleo.Instalador CriarInstalador()
        {
            Func<Stream> abrir = () => Nucleo.Pacote.AbrirZip(Exe, Info ?? throw new Nucleo.FalhaInstalacao("Este instalador está incompleto.", null));
            return new Nucleo.Instalador(abrir,
                destino => Nucleo.Pacote.GravarDesinstalador(Exe, Info!, abrir, destino),
                Registro, Atalhos, Associacoes, WebView2, Log, Versao);
        }

        public string PastaPadrao => Nucleo.Produto.PastaPadrao(Escopo);
        /// <summary>
        /// Priority order: /dir, then the registered folder, then the default folder for the scope.
        /// </summary>
        public string PastaInicial => Args.Pasta ?? Existente?.Pasta ?? PastaPadrao;
        /// <summary>
        /// Previous choices replace the command-line switches entirely when an install exists.
        /// </summary>
        public Nucleo.Escolhas EscolhasIniciais => Existente?.Escolhas
            ?? new Nucleo.Escolhas(Args.AreaTrabalho, Args.Dwg, Args.Dxf);
    }

    /// <summary>Instalação e desinstalação /SILENT, sem janela nenhuma; o andamento é ignorado e só o log registra o que houve.</summary>
    internal static class Silencioso
    {
        public static int Executar(Contexto ctx)
        {
            var progresso = new Progress<Nucleo.Andamento>(_ => { });
            try
            {
                if (ctx.Args.Desinstalar)
                {
                    // Uninstalling with nothing registered and no /origem has nothing to remove
                    // and counts as success.
                    var pasta = ctx.Existente?.Pasta ?? ctx.Args.Origem;
                    if (pasta == null) return 0;
                    // Waits up to 30 for the program to close. If it stays open, the run returns 2
                    // and nothing is touched.
                    if (!Nucleo.AppAberto.Fechar(pasta, ctx.Log, 30)) return 2;
                    Nucleo.Instalador.Desinstalar(pasta, ctx.Args.ApagarDados, ctx.Registro, ctx.Atalhos, ctx.Associacoes, ctx.Log, progresso, null);
                    return 0;
                }
                var pastaDestino = ctx.PastaInicial;
                if (!Nucleo.AppAberto.Fechar(pastaDestino, ctx.Log, 30)) return 2;
                ctx.CriarInstalador().Instalar(new Nucleo.OpcoesInstalacao(pastaDestino, ctx.EscolhasIniciais) { FalharEm = ctx.Args.FalharEm }, progresso, CancellationToken.None);
                return 0;
            }
            catch (Exception e)
            {
                ctx.Log.Escrever("falha no modo silencioso: " + e.Message);
                return 1;
            }
        }

        /// <summary>Abre o programa instalado de novo; quando este processo é administrador, quem abre é o explorer.exe.</summary>
        public static void Reabrir(string pasta, Nucleo.Log log, bool administrador)
        {
            var exe = Path.Combine(pasta, "JalteTia.exe");
            try
            {
                // A missing executable, for example after a failed install, is only logged.
                // Reopening never throws.
                if (!File.Exists(exe)) { log.Escrever($"não reabriu o programa: {exe} não existe"); return; }
                if (administrador)
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{exe}\"") { UseShellExecute = false });
                }
                else
                {
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = pasta });
                }
                log.Escrever("programa reaberto: " + exe);
            }
            catch (Exception e)
            {
                log.Escrever("não reabriu o programa: " + e.Message);
            }
        }
    }
}

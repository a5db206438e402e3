/*
 * Installs, repairs and uninstalls the application from a ZIP package whose manifest lists every
 * file with its size and SHA-256. Instalar extracts into a hidden sibling folder and verifies it.
 * It then swaps that folder in for the current one and keeps the old one as a backup until
 * shortcuts, file associations and the uninstall registry entry are written. A failure before that
 * point runs Desfazer to put the previous state back. Cancellation is honored only until SemVolta
 * is set, and TentarCancelar shares the _trava lock with that step so the two cannot interleave.
 * Reparar hashes the installed files and either reruns Instalar or only rewrites shortcuts,
 * associations and the registry entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace JalteTia.Setup.Nucleo
{
    /// <summary>processo de instalar/reparar/desinstalar, com progresso e cancelamento</summary>
    public sealed class Instalador
    {
        /// <summary>
        /// Invoked for every read of the package, and each caller disposes the stream it gets, so
        /// LerManifesto and Instalar each open the package anew; it is also handed to the WebView2
        /// installer.
        /// </summary>
        private readonly Func<Stream> _abrirZip;          // abre o ZIP do pacote
        /// <summary>
        /// Receives the full target path; Instalar points it inside the temporary folder so the
        /// uninstaller moves together with the swap.
        /// </summary>
        private readonly Action<string> _gravarDesinstalador; // copia o desinstalador para a pasta
        private readonly IRegistroDesinstalacao _registro;
        private readonly IAtalhos _atalhos;
        private readonly IAssociacoes _associacoes;
        private readonly IWebView2 _webView2;
        private readonly Log _log;
        private readonly string _versao;
        /// <summary>
        /// Makes the cancellation in TentarCancelar and the SemVolta switch in Instalar atomic with
        /// respect to each other.
        /// </summary>
        private readonly object _trava = new object();

        /// <summary>por quanto tempo espera a pasta antiga ser liberada (Explorer/antivírus)</summary>
        public TimeSpan EsperaPastaEmUso { get; set; } = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Only stores the dependencies; nothing is read or touched on disk until a method runs.
        /// </summary>
        public Instalador(Func<Stream> abrirZip, Action<string> gravarDesinstalador,
            IRegistroDesinstalacao registro, IAtalhos atalhos, IAssociacoes associacoes, IWebView2 webView2,
            Log log, string versao)
        {
            _abrirZip = abrirZip; _gravarDesinstalador = gravarDesinstalador;
            _registro = registro; _atalhos = atalhos; _associacoes = associacoes; _webView2 = webView2;
            _log = log; _versao = versao;
        }

        /// <summary>o WebView2 não foi instalado (não foi preciso ou falhou); fica para o próximo abrir</summary>
        public bool WebView2Pendente { get; private set; }

        /// <summary>a partir da troca da pasta (ponto sem volta) não se cancela mais</summary>
        public bool SemVolta { get; private set; }

        /// <summary>
        /// Returns false without cancelling once SemVolta is set; because the flag is read under
        /// the same lock Instalar uses to set it, a true result means Instalar's last cancellation
        /// check will still see the request.
        /// </summary>
        public bool TentarCancelar(CancellationTokenSource cts)
        {
            lock (_trava)
            {
                if (SemVolta) return false;
                cts.Cancel();
                return true;
            }
        }

        /// <summary>manifesto (aplicativo) sem tocar no disco</summary>
        public Manifesto LerManifesto()
        {
            // The stream and archive are disposed before returning, so only the parsed manifest
            // survives and nothing is extracted.
            using (var fonte = _abrirZip())
            using (var zip = new ZipArchive(fonte, ZipArchiveMode.Read))
                return Pacote.LerManifesto(zip);
        }

        // ------------------------------------------------------------------
        // validação da pasta (escopo máquina)
        // ------------------------------------------------------------------
        public static string ProblemaNaPasta(string pasta, string exemplo = null)
        {
            // Returns null when the folder is acceptable, otherwise a message for the user;
            // relative paths, invalid characters and network paths starting with two backslashes
            // fail here before any normalization.
            if (string.IsNullOrWhiteSpace(pasta) || !Path.IsPathRooted(pasta) || pasta.IndexOfAny(Path.GetInvalidPathChars()) >= 0
                || pasta.StartsWith(@"\\", StringComparison.Ordinal))
                return "Escolha uma pasta válida, por exemplo " + (exemplo ?? Produto.PastaPadrao(Escopo.Maquina)) + ".";
            string cheia;
            // GetFullPath can still reject input that passed the first checks, and that input gets
            // the same message; the trailing backslash is dropped so later comparisons see one
            // form.
            try { cheia = Path.GetFullPath(pasta).TrimEnd('\\'); }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            { return "Escolha uma pasta válida, por exemplo " + (exemplo ?? Produto.PastaPadrao(Escopo.Maquina)) + "."; }
            // Example: "D:\" becomes "D:" after trimming, and its root "D:\" also trims to "D:",
            // so the drive root is refused while "D:\Apps" passes.
            if (Path.GetPathRoot(cheia).TrimEnd('\\') == cheia) return "Escolha uma pasta, não a raiz do disco.";
            // Appending a backslash before StartsWith keeps a sibling such as "...\DadosX" from
            // matching a data folder "...\Dados", while the equality test catches the data folder
            // itself; both comparisons ignore case.
            if (Produto.PastasDados.Any(d => cheia.StartsWith(d.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(cheia, d.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                return "Essa pasta guarda os dados do JalteTia. Escolha outra.";
            // A non-empty folder is accepted only when it already holds JalteTia.exe or its
            // uninstaller, which lets an upgrade or repair target an existing install.
            if (Directory.Exists(cheia) && Directory.EnumerateFileSystemEntries(cheia).Any()
                && !File.Exists(Path.Combine(cheia, "JalteTia.exe"))
                && !File.Exists(Path.Combine(cheia, "Desinstalar JalteTia.exe")))
                return "A pasta escolhida já tem outros arquivos. Escolha uma pasta vazia ou nova.";
            return null;
        }

        // ------------------------------------------------------------------
        // instalar
        // ------------------------------------------------------------------
        public void Instalar(OpcoesInstalacao op, IProgress<Andamento> progresso, CancellationToken ct)
        {
            // Example: "C:\Programas\JalteTia\" gives destino "C:\Programas\JalteTia", temporaria
            // "C:\Programas\.JalteTia.novo" and backup "C:\Programas\.JalteTia.anterior", all
            // under one parent so the later Directory.Move calls stay on one volume.
            var destino = Path.GetFullPath(op.Pasta).TrimEnd('\\');
            var pai = Path.GetDirectoryName(destino);
            var nome = Path.GetFileName(destino);
            var temporaria = Path.Combine(pai, "." + nome + ".novo");
            var backup = Path.Combine(pai, "." + nome + ".anterior");
            // Reset on each run so a second call on the same instance can be cancelled again until
            // it reaches the swap.
            SemVolta = false;

            // Read before anything changes; Desfazer uses it to decide whether to restore the old
            // shortcuts and associations or to remove them.
            var anterior = _registro.Ler();
            // Rollback flags: trocou marks that the new folder is in place, and mexeuAtalhos that
            // shortcut and association calls may have run.
            var trocou = false; var mexeuAtalhos = false;
            _log.Escrever("instalar " + _versao + " em " + destino
                + "; anterior: " + (anterior == null ? "nenhuma" : anterior.Versao + (anterior.DoInnoSetup ? " (Inno)" : ""))
                + "; área de trabalho " + (op.Escolhas.AtalhoAreaTrabalho ? "sim" : "não")
                + ", .dwg " + (op.Escolhas.AbrirDwg ? "sim" : "não") + ", .dxf " + (op.Escolhas.AbrirDxf ? "sim" : "não"));
            try
            {
                // Progress plan: 0 to 0.03 preparing, 0.03 to 0.75 copying, 0.76 to 0.92
                // verifying, 0.93 to 0.95 shortcuts and registry, 0.96 to 1 finishing.
                progresso.Report(new Andamento(Etapa.Preparando, 0, null));
                // The folder is validated again inside the try so a bad path goes through the same
                // logging and rollback as other failures.
                var problema = ProblemaNaPasta(destino);
                if (problema != null) throw new FalhaInstalacao(problema);
                Directory.CreateDirectory(pai);

                // uma instalação anterior que morreu no meio deixou a versão antiga em ".anterior"
                if (!Directory.Exists(destino) && Directory.Exists(backup))
                {
                    _log.Escrever("restaurando a pasta anterior deixada por uma instalação interrompida");
                    // This has to come before the leftover cleanup below, which would otherwise
                    // delete the only copy of the previous version.
                    Directory.Move(backup, destino);
                }
                // restos de uma tentativa anterior que não terminou
                Apagar(temporaria, 3);
                // After the restore above, any remaining backup sits beside a live destino and is
                // stale; if either deletion still fails after its retries, the exception goes to
                // the catch below.
                Apagar(backup, 3);

                using (var fonte = _abrirZip())
                using (var zip = new ZipArchive(fonte, ZipArchiveMode.Read))
                {
                    var manifesto = Pacote.LerManifesto(zip);
                    // Free space on the parent's drive is checked before the temporary folder
                    // exists, so a full disk is reported without writing anything.
                    ConferirEspaco(pai, manifesto.TotalBytes);
                    Directory.CreateDirectory(temporaria);
                    // a pasta temporária fica escondida ao lado do destino
                    File.SetAttributes(temporaria, File.GetAttributes(temporaria) | FileAttributes.Hidden);
                    progresso.Report(new Andamento(Etapa.Preparando, 0.03, null));

                    // cópia: a barra anda pelos bytes descompactados
                    var total = Math.Max(1L, manifesto.TotalBytes);
                    long feito = 0;
                    // One 64 KiB buffer is reused for every entry.
                    var tampao = new byte[64 * 1024];
                    foreach (var item in manifesto.Arquivos)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Manifest paths use forward slashes and are looked up under the archive's
                        // "app/" prefix; a listed file missing from the archive aborts the
                        // install.
                        var entrada = zip.GetEntry("app/" + item.Caminho);
                        if (entrada == null) throw new FalhaInstalacao("O instalador está incompleto. Baixe o instalador de novo.");
                        var alvo = Path.Combine(temporaria, item.Caminho.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(alvo));
                        // FileMode.CreateNew fails if the file already exists, for example when
                        // the manifest lists the same path twice, since the temporary folder was
                        // just recreated empty.
                        using (var entradaStream = entrada.Open())
                        using (var saida = new FileStream(alvo, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024))
                        {
                            int lidos;
                            while ((lidos = entradaStream.Read(tampao, 0, tampao.Length)) > 0)
                            {
                                saida.Write(tampao, 0, lidos);
                                feito += lidos;
                                // Reports roughly once per 4 MiB, because the remainder is below
                                // the bytes just read only when this read crossed a multiple of 4
                                // MiB; going from 4,194,000 to 4,195,000 bytes leaves 696, under
                                // 1,000, so it reports, while the next read ending at 4,196,000
                                // leaves 1,696 and does not.
                                if (feito % (4 * 1024 * 1024) < lidos)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    // total is at least 1, so an empty package cannot divide by
                                    // zero; the fraction runs from 0.03 to 0.75.
                                    progresso.Report(new Andamento(Etapa.Copiando, 0.03 + 0.72 * feito / total, null));
                                }
                            }
                        }
                    }
                    // Sets the bar to exactly 0.75, since the reports inside the loop fire only at
                    // 4 MiB boundaries.
                    progresso.Report(new Andamento(Etapa.Copiando, 0.75, null));
                    // When the options name "extracao", an IOException is raised here so the
                    // rollback after extraction can be exercised; "troca" and "atalhos" below do
                    // the same at later stages.
                    if (op.FalharEm == "extracao") throw new IOException("falha simulada na extração (teste)");

                    // desinstalador dentro da pasta temporária (entra na troca)
                    _gravarDesinstalador(Path.Combine(temporaria, "Desinstalar JalteTia.exe"));

                    // verificação de integridade (SHA-256 do manifesto) antes da troca
                    progresso.Report(new Andamento(Etapa.Verificando, 0.76, null));
                    // Conferir maps its own 0 to 1 fraction onto 0.76 to 0.92 and throws on the
                    // first file whose size or hash differs.
                    Conferir(temporaria, manifesto, f => progresso.Report(new Andamento(Etapa.Verificando, 0.76 + 0.16 * f, null)), ct);
                }

                // a partir daqui não há volta: o pacote já está inteiro na pasta temporária
                // e cancelar não pode mais reverter
                lock (_trava) { ct.ThrowIfCancellationRequested(); SemVolta = true; }

                // troca
                if (op.FalharEm == "troca") throw new IOException("falha simulada antes da troca (teste)");
                // From here on a cancellation request is ignored; only errors trigger rollback.
                progresso.Report(new Andamento(Etapa.Atalhos, 0.93, null));
                // With no existing folder, as on a first install, the move to the backup is
                // skipped.
                if (Directory.Exists(destino))
                {
                    // o Explorer (miniaturas, uma janela aberta na pasta) e o antivírus seguram os
                    // arquivos por instantes; espera um pouco em vez de culpar logo o utilizador
                    var limite = DateTime.UtcNow + EsperaPastaEmUso;
                    // Retries every 500 ms until EsperaPastaEmUso has elapsed, about 40 attempts
                    // with the default 20 s; only IO and access errors are retried, and anything
                    // else goes straight to the outer catch.
                    for (var tentativa = 1; ; tentativa++)
                    {
                        try
                        {
                            Directory.Move(destino, backup);
                            if (tentativa > 1) _log.Escrever($"pasta anterior liberada na tentativa {tentativa}");
                            break;
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            // The deadline is checked only after a failed attempt, so at least one
                            // attempt happens even with a zero wait.
                            if (DateTime.UtcNow >= limite)
                                throw new FalhaInstalacao("Um arquivo do JalteTia está em uso por outro programa. Feche o JalteTia (e janelas do Explorador abertas na pasta dele) e tente de novo.", ex);
                            // Logged on the first failure only, which keeps the log short during
                            // the wait.
                            if (tentativa == 1) _log.Escrever($"pasta anterior ainda em uso; tentando de novo por até {EsperaPastaEmUso.TotalSeconds:0} s");
                            Thread.Sleep(500);
                        }
                    }
                }
                // If this move fails, destino no longer exists but backup does, and Desfazer moves
                // the backup back even though trocou is still false.
                Directory.Move(temporaria, destino);
                trocou = true;
                // o atributo escondido viaja no Move; o programa instalado fica sem ele
                File.SetAttributes(destino, File.GetAttributes(destino) & ~FileAttributes.Hidden);
                _log.Escrever("pasta nova no lugar");

                // daqui em diante erro desfaz tudo
                mexeuAtalhos = true;
                // mexeuAtalhos is set before these calls so that a failure partway through, with
                // some shortcuts or associations already written, is still undone.
                _atalhos.Criar(Path.Combine(destino, "JalteTia.exe"), op.Escolhas.AtalhoAreaTrabalho);
                _associacoes.Aplicar(destino, op.Escolhas.AbrirDwg, op.Escolhas.AbrirDxf);
                if (op.FalharEm == "atalhos") throw new IOException("falha simulada depois da troca (teste)");

                progresso.Report(new Andamento(Etapa.Atalhos, 0.95, null));
                // Written only after shortcuts and associations succeed, with the size measured
                // from the installed folder.
                _registro.Gravar(destino, _versao, TamanhoKb(destino), op.Escolhas);
                _log.Escrever("registro, atalhos e associações gravados");
            }
            catch (Exception ex)
            {
                // Cancellation is logged apart from failures, but both go through the same
                // rollback.
                _log.Escrever((ex is OperationCanceledException ? "CANCELADO: " : "FALHA: ") + ex);
                // Desfazer catches and logs its own errors, so the exception that surfaces is
                // always the original one.
                Desfazer(destino, temporaria, backup, trocou, mexeuAtalhos, anterior);
                // FalhaInstalacao messages and cancellations pass through unchanged; other
                // exceptions are wrapped in a user message with the original as the inner
                // exception.
                if (ex is FalhaInstalacao || ex is OperationCanceledException) throw;
                if (ex is IOException && EspacoInsuficiente(ex)) throw new FalhaInstalacao("Não há espaço livre suficiente no disco.", ex);
                if (ex is UnauthorizedAccessException) throw new FalhaInstalacao("O Windows não deixou gravar na pasta escolhida. Escolha outra pasta ou abra o instalador de novo.", ex);
                throw new FalhaInstalacao("Não foi possível instalar o JalteTia.", ex);
            }

            // Runs after the try, so the new install stays in place even if this step throws.
            Finalizar(progresso);

            // a versão antiga sai depois do Concluindo; se não sair agora, a próxima
            // instalação a apaga
            try { Apagar(backup, 3); }
            catch (Exception ex) { _log.Escrever("backup não apagado agora (fica para a próxima instalação): " + ex.Message); }

            progresso.Report(new Andamento(Etapa.Concluindo, 1, null));
            _log.Escrever("instalação concluída");
        }

        /// <summary>termina a instalação; instala o WebView2 da Microsoft se ele faltar</summary>
        private void Finalizar(IProgress<Andamento> progresso)
        {
            progresso.Report(new Andamento(Etapa.Concluindo, 0.96, null));
            // Reset on every call so a value left by an earlier run does not carry into this one.
            WebView2Pendente = false;
            // When WebView2 is already present, nothing is installed and the flag stays false.
            if (_webView2.Presente()) return;
            progresso.Report(new Andamento(Etapa.Concluindo, 0.96, "Instalando o WebView2 da Microsoft"));
            // The flag becomes true only when the WebView2 install reports failure.
            WebView2Pendente = !_webView2.Instalar(_abrirZip, _log);
        }

        private static long TamanhoKb(string pasta)
        {
            long bytes = 0;
            // Every file under every subfolder counts, the uninstaller included; the division
            // truncates, so 1,500 bytes gives 1 KB.
            foreach (var f in Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories)) bytes += new FileInfo(f).Length;
            return bytes / 1024;
        }

        // ------------------------------------------------------------------
        // reparar: trazer de volta o que estiver ausente ou diferente
        // ------------------------------------------------------------------

        /// <summary>arquivos (relativos ao manifesto) que faltam na pasta ou não batem com o pacote atual, mais o desinstalador se faltar</summary>
        public IReadOnlyList<string> Diferencas(string pasta, CancellationToken ct)
        {
            // Compares against the manifest of the package being run, so a folder installed from
            // different content reports each file that changed.
            var manifesto = LerManifesto();
            var ruins = new List<string>();
            foreach (var item in manifesto.Arquivos)
            {
                ct.ThrowIfCancellationRequested();
                var caminho = Path.Combine(pasta, item.Caminho.Replace('/', Path.DirectorySeparatorChar));
                // Size is checked first, so a file of the wrong length is flagged without hashing
                // it; hashes are compared as exact strings.
                if (!File.Exists(caminho) || new FileInfo(caminho).Length != item.Tamanho || Manifesto.Sha256Arquivo(caminho) != item.Sha256)
                    ruins.Add(item.Caminho);
            }
            // The uninstaller is not in the manifest, so only its presence is checked, not its
            // content.
            if (!File.Exists(Path.Combine(pasta, "Desinstalar JalteTia.exe"))) ruins.Add("Desinstalar JalteTia.exe");
            return ruins;
        }

        /// <summary>o reparo: se algum arquivo difere, instala o pacote inteiro de novo; senão refaz só atalhos, associações e registro; devolve os arquivos que estavam errados</summary>
        public IReadOnlyList<string> Reparar(OpcoesInstalacao op, IProgress<Andamento> progresso, CancellationToken ct)
        {
            progresso.Report(new Andamento(Etapa.Verificando, 0, null));
            var diferencas = Diferencas(op.Pasta, ct);
            // At most the first 20 differing paths are logged.
            _log.Escrever($"reparar: {diferencas.Count} arquivo(s) diferente(s)" + (diferencas.Count > 0 ? ": " + string.Join(", ", diferencas.Take(20)) : ""));
            if (diferencas.Count > 0)
            {
                // Any single difference triggers a full reinstall through the temporary folder,
                // with the same swap and rollback as a fresh install.
                Instalar(op, progresso, ct);
            }
            else
            {
                // Nothing needs copying: only shortcuts, associations and the registry entry are
                // rewritten with the chosen options, then Finalizar checks WebView2.
                progresso.Report(new Andamento(Etapa.Atalhos, 0.9, null));
                _atalhos.Criar(Path.Combine(op.Pasta, "JalteTia.exe"), op.Escolhas.AtalhoAreaTrabalho);
                _associacoes.Aplicar(op.Pasta, op.Escolhas.AbrirDwg, op.Escolhas.AbrirDxf);
                _registro.Gravar(op.Pasta, _versao, TamanhoKb(op.Pasta), op.Escolhas);
                Finalizar(progresso);
                progresso.Report(new Andamento(Etapa.Concluindo, 1, null));
            }
            // The list is empty when the folder already matched and nothing was reinstalled.
            return diferencas;
        }

        // ------------------------------------------------------------------
        // desinstalar
        // ------------------------------------------------------------------
        public static void Desinstalar(string pasta, bool apagarDados, IRegistroDesinstalacao registro,
            IAtalhos atalhos, IAssociacoes associacoes, Log log, IProgress<Andamento> progresso,
            IReadOnlyList<string> pastasDados = null)
        {
            log.Escrever("desinstalar " + pasta + "; apagar dados: " + (apagarDados ? "sim" : "não"));
            progresso.Report(new Andamento(Etapa.Removendo, 0.05, null));
            // Shortcuts and associations are removed before the folder they point into is deleted.
            atalhos.Remover();
            associacoes.Remover();
            progresso.Report(new Andamento(Etapa.Removendo, 0.15, null));
            // só apaga a pasta se ela tem o programa ou o desinstalador; uma pasta sem eles
            // pode guardar outra coisa e fica
            if (File.Exists(Path.Combine(pasta, "JalteTia.exe")) || File.Exists(Path.Combine(pasta, "Desinstalar JalteTia.exe")))
                Apagar(pasta, 10);
            else if (Directory.Exists(pasta))
                log.Escrever("pasta sem o JalteTia; não apagada");
            progresso.Report(new Andamento(Etapa.Removendo, 0.7, null));
            if (apagarDados)
            {
                // pastasDados, when given, replaces Produto.PastasDados; each folder gets 5
                // attempts, and a failure that remains stops the uninstall before the registry
                // entry is removed.
                foreach (var dados in pastasDados ?? Produto.PastasDados) Apagar(dados, 5);
                log.Escrever("dados do usuário apagados");
            }
            progresso.Report(new Andamento(Etapa.Removendo, 0.9, null));
            // Removed last, so an uninstall that throws earlier leaves the entry in place.
            registro.Apagar();
            progresso.Report(new Andamento(Etapa.Concluindo, 1, null));
            log.Escrever("desinstalação concluída");
        }

        // ------------------------------------------------------------------
        // internos
        // ------------------------------------------------------------------
        private void Conferir(string pasta, Manifesto manifesto, Action<double> fracao, CancellationToken ct)
        {
            // Progress advances by each file's manifest size rather than by bytes hashed; total is
            // clamped to at least 1.
            long total = Math.Max(1L, manifesto.TotalBytes), feito = 0;
            foreach (var item in manifesto.Arquivos)
            {
                ct.ThrowIfCancellationRequested();
                var caminho = Path.Combine(pasta, item.Caminho.Replace('/', Path.DirectorySeparatorChar));
                // Size is checked before hashing, so a truncated file fails without reading it
                // through.
                if (new FileInfo(caminho).Length != item.Tamanho || Manifesto.Sha256Arquivo(caminho) != item.Sha256)
                    throw new FalhaInstalacao("Um arquivo do instalador está corrompido (" + item.Caminho + "). Baixe o instalador de novo.");
                feito += item.Tamanho;
                fracao((double)feito / total);
            }
            // The uninstaller written by _gravarDesinstalador is not in the manifest and is not
            // hashed here; this final check makes sure the executable itself landed in the folder.
            if (!File.Exists(Path.Combine(pasta, "JalteTia.exe")))
                throw new FalhaInstalacao("A verificação de integridade do JalteTia falhou. Baixe o instalador de novo.");
            _log.Escrever("integridade ok (" + manifesto.Arquivos.Count + " arquivos conferidos pelo SHA-256 do manifesto)");
        }

        /// <summary>
        /// Undoes a failed Instalar using the flags it recorded; errors here are only logged so the
        /// caller's original exception still surfaces.
        /// </summary>
        private void Desfazer(string destino, string temporaria, string backup, bool trocou, bool mexeuAtalhos, InstalacaoExistente anterior)
        {
            try
            {
                if (trocou)
                {
                    // The new folder is deleted before the backup moves back, since Directory.Move
                    // needs the target name free.
                    Apagar(destino, 10);
                    if (Directory.Exists(backup)) Directory.Move(backup, destino);
                }
                else if (!Directory.Exists(destino) && Directory.Exists(backup))
                {
                    // Covers a failure after the old folder moved to the backup but before the new
                    // one took its place.
                    Directory.Move(backup, destino);
                }
                // Runs in every case; after a successful swap the temporary folder no longer
                // exists and Apagar returns at once.
                Apagar(temporaria, 5);
                if (mexeuAtalhos)
                {
                    // Previous options are re-applied only if the restored folder still holds the
                    // executable; with a previous install but no executable, shortcuts are left
                    // untouched.
                    if (anterior != null && File.Exists(Path.Combine(destino, "JalteTia.exe")))
                    {
                        _atalhos.Criar(Path.Combine(destino, "JalteTia.exe"), anterior.Escolhas.AtalhoAreaTrabalho);
                        _associacoes.Aplicar(destino, anterior.Escolhas.AbrirDwg, anterior.Escolhas.AbrirDxf);
                    }
                    else if (anterior == null)
                    {
                        // With no previous install, whatever this run created is removed.
                        _atalhos.Remover();
                        _associacoes.Remover();
                    }
                }
                _log.Escrever("desfeito: " + (anterior == null ? "nada instalado" : "versão anterior " + anterior.Versao + " mantida"));
            }
            catch (Exception ex) { _log.Escrever("FALHA ao desfazer: " + ex); }
        }

        /// <summary>espaço: o pacote + 64 MB de folga; avisa antes de começar a gravar</summary>
        private static void ConferirEspaco(string pai, long bytes)
        {
            var raiz = Path.GetPathRoot(pai);           // "C:\"
            // A path with no root skips the check instead of failing.
            if (string.IsNullOrEmpty(raiz)) return;
            var livre = new DriveInfo(raiz).AvailableFreeSpace;
            const long folga = 64L * 1024 * 1024;
            // Example: a 100 MB package needs 164 MB free; the message shows whole MB counts,
            // truncated.
            if (livre < bytes + folga)
                throw new FalhaInstalacao($"Não há espaço livre suficiente: são necessários {bytes / 1024 / 1024 + folga / 1024 / 1024} MB e há {livre / 1024 / 1024} MB livres.");
        }

        /// <summary>
        /// Masks the low 16 bits of HResult and compares them with two fixed codes; a match turns
        /// the IOException into the disk-space message.
        /// </summary>
        private static bool EspacoInsuficiente(Exception ex)
            => (ex.HResult & 0xFFFF) == 0x70 || (ex.HResult & 0xFFFF) == 0x27;

        /// <summary>apaga a pasta, vencendo arquivos de atributos ocultos/somente leitura</summary>
        public static void Apagar(string pasta, int tentativas = 3)
        {
            for (var tentativa = 1; ; tentativa++)
            {
                // Checked on every pass, so a folder that never existed or was removed by an
                // earlier attempt is not an error.
                if (!Directory.Exists(pasta)) return;
                // Failures are retried after sleeps of 300 ms, 600 ms and so on; on the last
                // attempt the filter is false and the exception propagates, and with tentativas of
                // 1 or less the first failure propagates.
                try
                {
                    // Attributes are reset to Normal so read-only or hidden files do not stop
                    // Directory.Delete.
                    foreach (var f in Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories))
                        File.SetAttributes(f, FileAttributes.Normal);
                    Directory.Delete(pasta, true);
                    return;
                }
                catch (Exception) when (tentativa < tentativas) { Thread.Sleep(300 * tentativa); }
            }
        }
    }
}

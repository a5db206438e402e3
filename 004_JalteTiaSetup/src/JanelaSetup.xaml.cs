/*
 * Runs the setup wizard that installs the program, or, when it is already installed, updates,
 * reinstalls, repairs or removes it, all on one window whose pages are Grids inside Paginas. The
 * constructor picks the first page from the arguments and the registry state, and each edit of the
 * folder or an option recomputes the summary and turns the install buttons on or off. Every
 * operation goes through Iniciar. Iniciar detours to a close-the-program page when the program is
 * open in the target folder. Otherwise it calls Executar, which runs the Nucleo work on a pool
 * thread and reports progress back on the UI thread. Executar then re-reads the registry and ends
 * on the completion or error page. _ocupado blocks closing while work runs, and capture mode
 * switches off animation and focus and fixes some values shown on screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using JalteTia.Setup.Nucleo;

namespace JalteTia.Setup;

/// <summary>
/// A janela do assistente: instala na primeira vez e, com o programa já
/// instalado, atualiza, repara ou remove.
/// Toda a lógica vive no Nucleo; aqui só há a tela.
/// </summary>
public partial class JanelaSetup
{
    /// <summary>
    /// Shared context used by every page: arguments, package info, the existing installation,
    /// registry, log and the factory for installer objects.
    /// </summary>
    private readonly Contexto _ctx;
    private readonly bool _capturando;                // --capturar: sem animações e sem foco
    private Grid? _atual;                             // página exibida
    private Grid? _voltarDosTermos;                   // de onde os termos foram abertos
    private Operacao _ultima = Operacao.Instalar;     // o que retomar depois de fechar o programa
    /// <summary>
    /// True from the start of Executar until its work returns; both the Closing handler and the
    /// title-bar close button check it.
    /// </summary>
    private bool _ocupado;
    /// <summary>
    /// Size taken from the package manifest; it stays 0 when there is no package or the manifest
    /// cannot be read, and the space check then needs only the 64 MiB margin.
    /// </summary>
    private long _bytesNecessarios;
    /// <summary>
    /// Index into Cartoes of the card on screen; the carousel timer advances from it.
    /// </summary>
    private int _cartao;
    /// <summary>
    /// Computed once in the constructor; in capture mode it is always false, so the WebView2 line
    /// stays hidden.
    /// </summary>
    private bool _webView2Falta;

    // preparado e em execução
    private System.Threading.CancellationTokenSource? _cancelar;
    /// <summary>
    /// Created per run by Executar and cleared when the run ends; Atualizar reads its SemVolta flag
    /// to decide whether Cancel still makes sense.
    /// </summary>
    private Nucleo.Instalador? _instalador;
    /// <summary>
    /// Reset to false at the start of each run; MostrarConcluido reads it to add a notice that the
    /// install went on to the end.
    /// </summary>
    private bool _cancelamentoRecusado;               // chegou depois do ponto sem volta

    /// <summary>
    /// One entry per step row, in the same order as the names given to MontarEtapas, so MarcarEtapa
    /// can address a row by its index.
    /// </summary>
    private readonly System.Collections.Generic.List<(System.Windows.Shapes.Ellipse Ponto, TextBlock Marca, TextBlock Texto)> _linhasEtapa = new();
    /// <summary>
    /// Rotates the feature cards while an install, update or repair runs; Executar stops it when
    /// the work ends.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _carrossel;

    private enum Operacao { Instalar, Atualizar, Reparar, Desinstalar }

    /// <summary>
    /// Rows shown during install, update and repair; Atualizar picks the row from the reported step
    /// number, clamped to the last index.
    /// </summary>
    private static readonly string[] EtapasInstalar =
    {
        "Preparando", "Copiando arquivos", "Verificando integridade", "Criando atalhos e associações", "Concluindo",
    };
    /// <summary>
    /// Rows shown during uninstall; they are chosen from the progress fraction alone, because
    /// Atualizar ignores the reported step for this operation.
    /// </summary>
    private static readonly string[] EtapasDesinstalar =
    {
        "Removendo atalhos e associações", "Removendo arquivos", "Limpando o registro", "Concluindo",
    };

    /// <summary>
    /// The length of this array also sets the number of dots built by MontarPontos and the modulus
    /// the carousel wraps around.
    /// </summary>
    private static readonly (string Icone, string Titulo, string Texto)[] Cartoes =
    {
        ("\uE8A5", "DWG e DXF", "Abre, edita e salva desenhos DWG e DXF, com camadas, blocos, cotas e plotagem."),
        ("\uE774", "Mapas e georreferenciamento", "O mapa sob o desenho, nas coordenadas usadas no Brasil, e as ferramentas de georreferenciamento de imóveis rurais."),
        ("\uE7C3", "SIGEF", "Planilha de vértices, memorial descritivo e consulta às parcelas certificadas, no formato do INCRA."),
        ("\uE80F", "REURB e imóvel urbano", "Do levantamento às plantas e aos documentos, passo a passo, no padrão Umbrella."),
        ("\uE81E", "Terreno", "Superfície, curvas de nível, perfis, seções e volumes a partir dos pontos levantados."),
        ("\uE8BD", "Assistente IA", "Peça em português: o assistente desenha, confere e explica dentro do JalteTia."),
    };

    public JanelaSetup(Contexto ctx)
    {
        _ctx = ctx;
        // Capture mode is on whenever the Capturas argument is present at all, whatever its value.
        _capturando = ctx.Args.Capturas != null;

        InitializeComponent();
        // _atual must be set before the first IrPara, which dereferences it as the page being
        // left.
        _atual = PBoasVindas;
        _voltarDosTermos = PBoasVindas;

        Title = ctx.Args.Desinstalar ? "Desinstalar o JalteTia" : "Instalar o JalteTia";
        TxtVersaoMarca.Text = "Versão " + ctx.Versao;
        Logo.Source = IconeGrande();

        // o quadro tem cantos arredondados: o conteúdo é recortado para caber
        Corpo.SizeChanged += (_, e) => Corpo.Clip = new System.Windows.Media.RectangleGeometry(new Rect(e.NewSize), 7, 7);
        // Only ever shrinks the fill, so a bar already drawn cannot stick out past a track that
        // got narrower.
        Trilho.SizeChanged += (_, e) => Preenchimento.Width = Math.Min(Preenchimento.Width, e.NewSize.Width);

        // MontarPontos must run before MostrarCartao, which colours the dots by walking
        // Pontos.Children.
        MontarIlustracao();
        MontarPontos();
        MostrarCartao(0, false);

        MontarTermos();

        // O que a instalação copiaria para o disco; com o manifesto ilegível
        // o número fica em zero.
        try
        {
            // Without package info nothing would be copied, so the size is not read at all.
            if (ctx.Info != null)
                _bytesNecessarios = ctx.CriarInstalador().LerManifesto().TotalBytes;
        }
        catch (Exception ex)
        {
            ctx.Log.Escrever("manifesto ilegível: " + ex.Message);
        }

        if (_capturando) _bytesNecessarios = 429916160L;   // 410 MB, o número que a tela mostra

        // In capture mode the missing-WebView2 line is never shown, whatever the machine has.
        _webView2Falta = !ctx.WebView2.Presente() && !_capturando;
        LinhaWebView2.Visibility = _webView2Falta ? Visibility.Visible : Visibility.Collapsed;

        TxtPasta.Text = ctx.PastaInicial;
        var escolhas0 = ctx.EscolhasIniciais;
        ChkAreaTrabalho.IsChecked = escolhas0.AtalhoAreaTrabalho;
        ChkDwg.IsChecked = escolhas0.AbrirDwg;
        ChkDxf.IsChecked = escolhas0.AbrirDxf;
        // Called explicitly because assigning a checkbox the value it already has raises no change
        // event, so the summary might otherwise never be filled.
        AtualizarResumo();

        // The uninstall flag wins over an existing installation. IrPara also runs the matching
        // Prepare method for both of these pages, so their texts are filled before they appear.
        if (ctx.Args.Desinstalar)
        {
            IrPara(PDesinstalar, animar: false);
        }
        else if (ctx.Existente != null)
        {
            IrPara(PManutencao, animar: false);
        }
        else
        {
            IrPara(PBoasVindas, animar: false);
        }

        // Closing is cancelled while busy, which also covers Alt+F4 and closing from the taskbar,
        // not only the title-bar button.
        Closing += (_, e) => e.Cancel = _ocupado;
    }

    /// <summary>
    /// Set to 0 by the completion page and to 1 by the error page; if the window is closed before
    /// any operation it keeps the default 0.
    /// </summary>
    public int CodigoSaida { get; private set; }

    // -------------------------------------------------------------- visual

    private static System.Windows.Media.Imaging.BitmapSource? IconeGrande()
    {
        try
        {
            // OnLoad decodes the icon at once, so the frames are usable after Create returns.
            var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(
                new Uri("pack://application:,,,/Recursos/jaltetia.ico"),
                System.Windows.Media.Imaging.BitmapCreateOptions.None,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            // The widest frame is chosen so the logo stays sharp at its display size.
            var frame = dec.Frames.OrderByDescending(f => f.PixelWidth).First();
            return frame;
        }
        catch (Exception)
        {
            // Any failure leaves the logo without an image instead of stopping the window from
            // opening.
            return null;
        }
    }

    private void IrPara(Grid pagina, bool animar = true)
    {
        // Both pages build their texts from _ctx.Existente, which Executar refreshes, so they are
        // prepared on every visit and not only once.
        if (pagina == PManutencao) PrepararManutencao();
        if (pagina == PDesinstalar) PrepararDesinstalar();

        // Everything except the target and the page being left is collapsed, so at most two pages
        // are visible, and only during a transition.
        foreach (var p in Paginas.Children.OfType<Grid>())
            if (p != pagina && p != _atual) p.Visibility = Visibility.Collapsed;

        var anterior = _atual!;
        _atual = pagina;
        pagina.Visibility = Visibility.Visible;

        // Instant switch when no animation was asked for, in capture mode, when re-showing the
        // same page, or when Windows client-area animations are off.
        if (!animar || _capturando || anterior == pagina
            || !SystemParameters.ClientAreaAnimation)
        {
            if (anterior != pagina) anterior.Visibility = Visibility.Collapsed;
            pagina.Opacity = 1;
            pagina.RenderTransform = null;
            // Passing null removes any running or held fade, so the plain Opacity of 1 set here
            // takes effect again.
            pagina.BeginAnimation(UIElement.OpacityProperty, null);
            anterior.BeginAnimation(UIElement.OpacityProperty, null);
            anterior.Opacity = 1;
            // Navigations made from the constructor pass animar false, so the first page gets no
            // automatic focus.
            if (animar) FocarPrimeiro(pagina);
            return;
        }

        var dur = new Duration(TimeSpan.FromMilliseconds(230));
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };

        var out_ = new System.Windows.Media.Animation.DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(120)));
        out_.Completed += (_, _) =>
        {
            // If the user has already come back to this page during the 120 ms fade, it is the
            // visible page again and must not be collapsed.
            if (_atual != anterior)
            {
                anterior.Visibility = Visibility.Collapsed;
                anterior.BeginAnimation(UIElement.OpacityProperty, null);
                anterior.Opacity = 1;
            }
        };
        anterior.BeginAnimation(UIElement.OpacityProperty, out_);

        // The new page slides 18 units in from the right while fading in; both start 70 ms after
        // the old page begins to fade and last 230 ms.
        var t = new System.Windows.Media.TranslateTransform(18, 0);
        pagina.RenderTransform = t;
        pagina.Opacity = 0;
        pagina.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, dur)
        { BeginTime = TimeSpan.FromMilliseconds(70), EasingFunction = ease });
        t.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
            new System.Windows.Media.Animation.DoubleAnimation(18, 0, dur)
            { BeginTime = TimeSpan.FromMilliseconds(70), EasingFunction = ease });

        FocarPrimeiro(pagina);
    }

    private void FocarPrimeiro(Grid pagina)
    {
        if (_capturando) return;
        // Queued at Input priority, below Loaded and Render, so the newly visible page is laid out
        // before it takes focus.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            // On the completion page the Open button is focused when it is visible, which is every
            // operation but uninstall; pages not listed get no focus.
            System.Windows.UIElement? alvo = pagina == PBoasVindas ? BtnInstalar
                : pagina == PConcluido ? BtnAbrir.Visibility == Visibility.Visible ? BtnAbrir : BtnFecharFim
                : pagina == PFecharApp ? BtnFecharApp
                : pagina == PErro ? BtnTentarDeNovo
                : pagina == PDesinstalar ? BtnCancelarDesinstalar
                : pagina == PPersonalizar ? TxtPasta
                : pagina == PTermos ? RolagemTermos
                : null;
            alvo?.Focus();
        }));
    }

    private void Arrastar(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove needs the mouse button still held, so the drag starts only for a pressed
        // button.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private void Minimizar(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void FecharJanela(object sender, RoutedEventArgs e)
    {
        // Same rule as the Closing handler: the button does nothing while an operation runs.
        if (!_ocupado) Close();
    }

    private string Exibir(string pasta)
    {
        // The path is only altered in capture mode.
        if (!_capturando) return pasta;
        // nada de nome de usuário nas capturas publicadas
        var usuario = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Only a path that starts with the profile folder is rewritten; for example,
        // C:\Users\name\AppData\Local\X becomes C:\Users\Usuário\AppData\Local\X.
        return pasta.StartsWith(usuario, StringComparison.OrdinalIgnoreCase)
            ? @"C:\Users\Usuário" + pasta.Substring(usuario.Length)
            : pasta;
    }

    private static string Tamanho(long bytes)
    {
        const double mb = 1024.0 * 1024, gb = 1024.0 * 1024 * 1024;
        // Below 1 GiB the size is rounded up to whole MiB: 429916160 bytes is exactly 410 and
        // shows "410 MB", and one byte more shows "411 MB". From 1 GiB up there is one decimal:
        // 1610612736 shows "1.5 GB", with the current culture's decimal separator.
        return bytes < gb
            ? Math.Ceiling(bytes / mb).ToString("0") + " MB"
            : (bytes / gb).ToString("0.0") + " GB";
    }

    /// <summary>Bytes livres no disco da pasta.</summary>
    private static long? Livre(string pasta)
    {
        try
        {
            var raiz = Path.GetPathRoot(pasta);
            // A relative path has an empty root and gives null, as does any error such as a drive
            // that is not ready. With null, the summary leaves out the free space and the space
            // check is skipped.
            return string.IsNullOrEmpty(raiz) ? null : new DriveInfo(raiz).AvailableFreeSpace;
        }
        catch (Exception) { return null; }
    }

    private static string Unidade(string pasta)
    {
        // "C:\" gives "C:"; any error gives an empty string.
        try { return (Path.GetPathRoot(pasta) ?? "").TrimEnd('\\'); }
        catch (Exception) { return ""; }
    }

    // -------------------------------------------------------- instalação

    private Nucleo.Escolhas EscolhasDaTela() => new(
        ChkAreaTrabalho.IsChecked == true, ChkDwg.IsChecked == true, ChkDxf.IsChecked == true);

    private void AtualizarResumo()
    {
        var pasta = TxtPasta.Text.Trim();
        TxtResumoPasta.Text = Exibir(pasta);
        TxtResumoPasta.ToolTip = Exibir(pasta);

        // Free space is read again on every call, so each keystroke in the folder box queries the
        // drive.
        var livre = Livre(pasta);
        var espaco = "Espaço necessário: " + Tamanho(_bytesNecessarios) +
            (livre.HasValue ? "   ·   livre no disco " + Unidade(pasta) + " " + Tamanho(livre.Value) : "");
        TxtResumoEspaco.Text = espaco;
        TxtEspaco.Text = espaco;
        TxtResumoAtalhos.Text = ChkAreaTrabalho.IsChecked == true
            ? "Atalhos no menu Iniciar e na área de trabalho"
            : "Atalho no menu Iniciar";

        // The folder rules are checked first. The space check runs only if the folder passes and
        // free space is known, and it needs the package size plus 64 MiB. With 410 MB needed and
        // 450 MB free, 474 MB exceeds 450 and the error shows.
        var erro = Nucleo.Instalador.ProblemaNaPasta(pasta, _ctx.PastaPadrao);
        if (erro == null && livre.HasValue && livre.Value < _bytesNecessarios + 64L * 1024 * 1024)
            erro = "Não há espaço livre suficiente nesse disco.";

        TxtErroPasta.Text = erro ?? "";
        TxtErroPasta.Visibility = erro == null ? Visibility.Collapsed : Visibility.Visible;
        // Both the Next button and the welcome page's Install button follow the same error, so
        // neither can start with a bad folder.
        BtnAvancar.IsEnabled = erro == null;
        BtnInstalar.IsEnabled = erro == null;
    }

    private void PastaMudou(object sender, TextChangedEventArgs e)
    {
        // The guard skips events raised before the window finishes initializing, when controls
        // that AtualizarResumo touches may not exist yet.
        if (IsInitialized) AtualizarResumo();
    }

    private void OpcaoMudou(object sender, RoutedEventArgs e)
    {
        if (IsInitialized) AtualizarResumo();
    }

    private void Personalizar(object sender, RoutedEventArgs e) => IrPara(PPersonalizar);

    private void Voltar(object sender, RoutedEventArgs e) => IrPara(PBoasVindas);

    private void Procurar(object sender, RoutedEventArgs e)
    {
        // The picker is given this window's native handle and the current text; a null result
        // leaves the folder unchanged.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var escolhida = SeletorPasta.Escolher(hwnd, TxtPasta.Text.Trim());
        if (escolhida == null) return;
        // uma pasta que não serve como está recebe uma subpasta própria
        // do programa
        var ultimo = Path.GetFileName(escolhida.TrimEnd('\\'));
        // A chosen folder that is not usable as it stands gets a "JalteTia" subfolder. A folder
        // already named JalteTia is kept as-is, so choosing it twice does not nest
        // JalteTia\JalteTia.
        if (!string.Equals(ultimo, "JalteTia", StringComparison.OrdinalIgnoreCase)
            && Nucleo.Instalador.ProblemaNaPasta(escolhida, null) != null)
        {
            escolhida = Path.Combine(escolhida, "JalteTia");
        }
        // Setting the text raises PastaMudou, which revalidates the final folder and refreshes the
        // summary.
        TxtPasta.Text = escolhida;
    }

    /// <summary>
    /// From the customize page the terms must be accepted before installing, and Back returns to
    /// the customize page.
    /// </summary>
    private void Avancar(object sender, RoutedEventArgs e) => MostrarTermos(aceite: true, voltar: PPersonalizar);

    private void VerTermos(object sender, RoutedEventArgs e)
        // aberto de dentro dos termos, mantém a página de onde eles vieram
        => MostrarTermos(aceite: false, voltar: _atual == PTermos ? _voltarDosTermos! : _atual!);

    private void MostrarTermos(bool aceite, Grid voltar)
    {
        // Remembered so that VoltarDosTermos and a later VerTermos from inside the terms return to
        // the right page.
        _voltarDosTermos = voltar;
        TxtTermosIntro.Text = aceite
            ? "Para instalar, leia e aceite os termos de uso do JalteTia."
            : "Os termos de uso do JalteTia. Ao clicar em Instalar, Atualizar ou Reparar, você os aceita.";
        ChkAceito.Visibility = aceite ? Visibility.Visible : Visibility.Collapsed;
        BtnInstalarTermos.Visibility = aceite ? Visibility.Visible : Visibility.Collapsed;
        // The checkbox keeps its value between visits, so the button state is taken from it each
        // time the page opens.
        BtnInstalarTermos.IsEnabled = ChkAceito.IsChecked == true;
        BtnVoltarTermos.Content = "Voltar";
        // Each opening starts at the top of the text, even when the terms were scrolled earlier.
        RolagemTermos.ScrollToTop();
        IrPara(PTermos);
    }

    private void AceiteMudou(object sender, RoutedEventArgs e)
    {
        // The install button on the terms page follows the acceptance checkbox.
        BtnInstalarTermos.IsEnabled = ChkAceito.IsChecked == true;
    }

    private void VoltarDosTermos(object sender, RoutedEventArgs e) => IrPara(_voltarDosTermos!);

    private void MontarTermos()
    {
        // Clearing first makes the method safe to call again without duplicating paragraphs.
        TextoTermos.Children.Clear();
        foreach (var paragrafo in Setup.Termos.Paragrafos(Setup.Termos.Texto()))
        {
            var bloco = new TextBlock
            {
                Text = paragrafo.Texto,
                TextWrapping = TextWrapping.Wrap,
                FontSize = paragrafo.Titulo ? 13.5 : 13,
                LineHeight = 19,
                FontWeight = paragrafo.Titulo ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, paragrafo.Titulo && TextoTermos.Children.Count > 0 ? 10 : 0, 0, 6),
            };
            // A resource reference, rather than a fixed brush, lets the colour follow a theme
            // change.
            bloco.SetResourceReference(TextBlock.ForegroundProperty, paragrafo.Titulo ? "Texto1" : "Texto2");
            TextoTermos.Children.Add(bloco);
        }
    }

    // -------------------------------------------------- outras operações

    private void PrepararManutencao()
    {
        var inst = _ctx.Existente;
        // With nothing installed the page keeps whatever text it had.
        if (inst == null) return;
        TxtManutencao.Text = "Versão " + inst.Versao + " instalada em " + Exibir(inst.Pasta) + ".";
        TxtManutencao.ToolTip = TxtManutencao.Text;

        // Same version, compared without regard to case, turns the first action into Reinstall.
        // MostrarConcluido compares this title text to "Reinstalar" to choose its wording, so the
        // two strings must stay in step.
        var igual = string.Equals(inst.Versao, _ctx.Versao, StringComparison.OrdinalIgnoreCase);
        TxtAtualizarTitulo.Text = igual ? "Reinstalar" : "Atualizar";
        TxtAtualizarTexto.Text = igual
            ? "Instala de novo a versão " + _ctx.Versao + ". A conta, a licença e as preferências continuam como estão."
            : "Instala a versão " + _ctx.Versao + " no lugar da " + inst.Versao + ". A conta, a licença e as preferências continuam como estão.";
        // The button's content is made of several text blocks, so its accessible name is set from
        // the title explicitly.
        AutomationProperties.SetName(BtnAtualizar, TxtAtualizarTitulo.Text);

        // Without package info there is nothing to copy, so update and repair are hidden, except
        // in capture mode.
        var semPacote = _ctx.Info == null && !_capturando;
        BtnAtualizar.Visibility = semPacote ? Visibility.Collapsed : Visibility.Visible;
        BtnReparar.Visibility = semPacote ? Visibility.Collapsed : Visibility.Visible;
    }

    private void PrepararDesinstalar()
    {
        // The target folder is the registered installation, or else the Origem argument; with
        // neither, removal is disabled.
        var pasta = PastaAlvo();
        TxtDesinstalar.Text = pasta == null
            ? "O JalteTia não está instalado neste computador."
            : "O programa, os atalhos, as associações de arquivos e o registro em \"Aplicativos instalados\" serão removidos de " + Exibir(pasta) + ".";
        BtnDesinstalar.IsEnabled = pasta != null;
    }

    private string? PastaAlvo() => _ctx.Existente?.Pasta ?? _ctx.Args.Origem;

    private void Atualizar(object sender, RoutedEventArgs e) => Iniciar(Operacao.Atualizar);
    private void Reparar(object sender, RoutedEventArgs e) => Iniciar(Operacao.Reparar);
    private void IrDesinstalar(object sender, RoutedEventArgs e) => IrPara(PDesinstalar);

    private void CancelarDesinstalar(object sender, RoutedEventArgs e)
    {
        if (_ctx.Args.Desinstalar)
        {
            Close();
        }
        else
        {
            IrPara(PManutencao);
        }
    }

    private void Desinstalar(object sender, RoutedEventArgs e) => Iniciar(Operacao.Desinstalar);
    private void Instalar(object sender, RoutedEventArgs e) => Iniciar(Operacao.Instalar);

    /// <summary>
    /// An install uses the full path of the text box without trailing backslashes, so
    /// "D:\Apps\JalteTia\" becomes "D:\Apps\JalteTia", and relative text is resolved against the
    /// current directory. Other operations use the target folder or the default folder.
    /// </summary>
    private string PastaDaOperacao(Operacao op) => op switch
    {
        Operacao.Instalar => System.IO.Path.GetFullPath(TxtPasta.Text.Trim()).TrimEnd('\\'),
        _ => PastaAlvo() ?? _ctx.PastaPadrao,
    };

    private void Iniciar(Operacao op)
    {
        // Saved before anything else, so the close-program page, Try again and its Cancel button
        // know which operation to resume.
        _ultima = op;
        var pasta = PastaDaOperacao(op);
        // com o programa aberto nessa pasta, ele precisa ser fechado antes
        if (AppAberto.Aberto(pasta, true))
        {
            // Clears any error left from an earlier failed attempt to close the program.
            TxtFecharErro.Visibility = Visibility.Collapsed;
            IrPara(PFecharApp);
            return;
        }
        // The task is not awaited, so this handler returns while Executar carries on
        // asynchronously on the UI thread.
        _ = Executar(op, pasta);
    }

    private async void FecharAppEContinuar(object sender, RoutedEventArgs e)
    {
        var pasta = PastaDaOperacao(_ultima);
        // The button is disabled while the close runs on a pool thread, so it cannot be pressed
        // twice.
        BtnFecharApp.IsEnabled = false;
        BtnFecharApp.Content = "Fechando…";
        var fechou = await System.Threading.Tasks.Task.Run(() => AppAberto.Fechar(pasta, _ctx.Log, 30));
        BtnFecharApp.IsEnabled = true;
        BtnFecharApp.Content = "Fechar o JalteTia e continuar";
        // If the program could not be closed, the page stays with its error line and nothing is
        // run.
        if (!fechou)
        {
            TxtFecharErro.Visibility = Visibility.Visible;
            return;
        }
        // The operation resumes with the folder computed above, without checking again whether the
        // program is open.
        await Executar(_ultima, pasta);
    }

    private void CancelarFecharApp(object sender, RoutedEventArgs e)
        => IrPara(_ultima == Operacao.Desinstalar ? PDesinstalar : (_ctx.Existente != null ? PManutencao : PBoasVindas));

    /// <summary>
    /// Goes through Iniciar again, so the open-program check is repeated before the retry.
    /// </summary>
    private void TentarDeNovo(object sender, RoutedEventArgs e) => Iniciar(_ultima);

    private void Cancelar(object sender, RoutedEventArgs e)
    {
        // só há o que cancelar enquanto uma instalação ou um reparo correm
        if (_cancelar == null || _instalador == null || _cancelar.IsCancellationRequested || _cancelamentoRecusado)
            return;

        // Disabled at once in both outcomes, so the request cannot be repeated.
        BtnCancelar.IsEnabled = false;
        // If the installer accepts the request, the button only changes its label; the run then
        // ends with OperationCanceledException and lands on the error page as cancelled.
        if (_instalador.TentarCancelar(_cancelar))
        {
            _ctx.Log.Escrever("cancelamento pedido");
            BtnCancelar.Content = "Cancelando…";
            return;
        }

        // depois do ponto sem volta a operação segue até o fim
        _cancelamentoRecusado = true;
        _ctx.Log.Escrever("cancelamento pedido depois do ponto sem volta; a instalação vai até o fim");
    }

    private async Task Executar(Operacao op, string pasta)
    {
        var desinstalar = op == Operacao.Desinstalar;
        // A fresh install, or any operation with nothing registered, takes the checkboxes. Update
        // and repair over an existing installation keep the stored choices.
        var escolhas = op == Operacao.Instalar || _ctx.Existente == null
            ? EscolhasDaTela()
            : _ctx.Existente.Escolhas;
        // Data is removed if either the checkbox or the ApagarDados argument asks for it.
        var apagarDados = ChkApagarDados.IsChecked == true || _ctx.Args.ApagarDados;

        TxtTituloAndamento.Text = op switch
        {
            Operacao.Instalar => "Instalando o JalteTia",
            Operacao.Atualizar => "Atualizando o JalteTia",
            Operacao.Reparar => "Reparando o JalteTia",
            _ => "Desinstalando o JalteTia",
        };
        MontarEtapas(desinstalar ? EtapasDesinstalar : EtapasInstalar);
        // Hidden rather than Collapsed, so the uninstall page keeps the same layout without the
        // cards.
        Carrossel.Visibility = desinstalar ? Visibility.Hidden : Visibility.Visible;
        Cartao.Visibility = Visibility.Visible;
        Pontos.Visibility = Visibility.Visible;
        // The bar and rows are reset before the page appears, so a second run does not flash the
        // old progress.
        DefinirProgresso(0, animar: false);
        MarcarEtapa(0, desinstalar ? EtapasDesinstalar[0] : EtapasInstalar[0]);

        _ocupado = true;
        // Uninstall has no token source and no installer object, so it cannot be cancelled and its
        // Cancel button is disabled.
        _cancelar = desinstalar ? null : new System.Threading.CancellationTokenSource();
        _instalador = desinstalar ? null : _ctx.CriarInstalador();
        _cancelamentoRecusado = false;
        BtnCancelar.Content = "Cancelar";
        BtnCancelar.IsEnabled = !desinstalar;
        BtnFecharJanela.IsEnabled = false;
        IrPara(PAndamento);
        // The carousel runs only for install, update and repair, matching the hidden card area
        // during uninstall.
        if (!desinstalar) IniciarCarrossel();
        IniciarBrilho();

        // Created on the UI thread, so each report from the pool thread is posted back there and
        // may touch controls.
        var progresso = new Progress<Andamento>(a => Atualizar(a, desinstalar));
        var relogio = System.Diagnostics.Stopwatch.StartNew();
        Exception? erro = null;
        System.Collections.Generic.IReadOnlyList<string>? reparados = null;
        var webView2Pendente = false;
        // Uninstall gets CancellationToken.None because it has no source.
        var ct = _cancelar?.Token ?? System.Threading.CancellationToken.None;
        // A local copy keeps the installer reachable from the pool thread even after the field is
        // cleared below.
        var inst = _instalador;
        try
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                var opcoes = new Nucleo.OpcoesInstalacao(pasta, escolhas) { FalharEm = _ctx.Args.FalharEm };
                switch (op)
                {
                    case Operacao.Instalar:
                    case Operacao.Atualizar:
                        // Update uses the same Instalar call as a first install; only the labels
                        // and choices differ.
                        inst!.Instalar(opcoes, progresso, ct);
                        webView2Pendente = inst!.WebView2Pendente;
                        break;
                    case Operacao.Reparar:
                        reparados = inst!.Reparar(opcoes, progresso, ct);
                        webView2Pendente = inst!.WebView2Pendente;
                        break;
                    case Operacao.Desinstalar:
                        // Uninstall is a static call that receives the registry, shortcut,
                        // association and log services from the context.
                        Nucleo.Instalador.Desinstalar(pasta, apagarDados, _ctx.Registro, _ctx.Atalhos, _ctx.Associacoes, _ctx.Log, progresso, null);
                        break;
                }
            });
        }
        catch (Exception ex)
        {
            // Every failure is caught here, including cancellation, which MostrarErro tells apart
            // by type.
            erro = ex;
        }
        relogio.Stop();
        // Writes lines such as "Instalar: ok em 12.3 s", with "cancelado" or "falha" in place of
        // "ok" when the run did not succeed.
        _ctx.Log.Escrever($"{op}: {(erro == null ? "ok" : erro is OperationCanceledException ? "cancelado" : "falha")} em {relogio.Elapsed.TotalSeconds:0.0} s");

        // State is cleared before the result pages, so a late click on Cancel finds no source and
        // does nothing.
        _ocupado = false;
        _cancelar = null;
        _instalador = null;
        BtnFecharJanela.IsEnabled = true;
        _carrossel?.Stop();

        // The previous installation is kept for the error text; the registry is then re-read so
        // the maintenance page and AbrirApp see the new state.
        var anterior = _ctx.Existente;
        _ctx.Existente = _ctx.Registro.Ler();

        if (erro != null) MostrarErro(op, erro, anterior);
        else
        {
            DefinirProgresso(1, animar: true);
            // Passing the row count as the current index marks every row done, and the empty text
            // keeps the last caption.
            MarcarEtapa(_linhasEtapa.Count, "");
            // The full bar stays visible for 450 ms before the completion page replaces it.
            await System.Threading.Tasks.Task.Delay(450);
            MostrarConcluido(op, reparados, webView2Pendente);
        }
    }

    private void Atualizar(Andamento a, bool desinstalar)
    {
        DefinirProgresso(a.Fracao, animar: true);
        if (desinstalar)
        {
            // Uninstall rows are chosen by thresholds: 0.1 gives row 0, 0.5 gives row 1, 0.95
            // gives row 2, and 1.0 gives row 3.
            var i = a.Fracao < 0.15 ? 0 : a.Fracao < 0.9 ? 1 : a.Fracao < 1 ? 2 : 3;
            MarcarEtapa(i, EtapasDesinstalar[i]);
        }
        else
        {
            // The reported step is clamped to the last row, so a step of 7 still marks row 4.
            MarcarEtapa(Math.Min((int)a.Etapa, EtapasInstalar.Length - 1), a.Texto);
            // Depois do ponto sem volta o cancelamento não tem mais efeito:
            // o botão não promete algo que não vai acontecer.
            if (!a.PodeCancelar || (_instalador?.SemVolta ?? false))
            {
                // Cancel is disabled only while no cancellation is pending; after a request it is
                // already disabled with its "Cancelando…" label.
                if (_cancelar != null && !_cancelar.IsCancellationRequested)
                    BtnCancelar.IsEnabled = false;
            }
        }
    }

    private void MostrarConcluido(Operacao op, System.Collections.Generic.IReadOnlyList<string>? reparados, bool webView2Pendente)
    {
        CodigoSaida = 0;
        var desinstalar = op == Operacao.Desinstalar;
        var feito = op switch
        {
            Operacao.Reparar => "reparado",
            Operacao.Atualizar => "atualizado",
            Operacao.Instalar => "instalado",
            _ => "desinstalado",
        };
        // Relies on the title text set by PrepararManutencao, where a reinstall of the same
        // version is labelled "Reinstalar".
        if (op == Operacao.Atualizar && TxtAtualizarTitulo.Text == "Reinstalar") feito = "reinstalado";

        TxtTituloFim.Text = "O JalteTia foi " + feito;
        // Read from the freshly re-read registry, with the checkbox used only when nothing is
        // registered.
        var atalhoNaAreaTrabalho = _ctx.Existente?.Escolhas.AtalhoAreaTrabalho ?? ChkAreaTrabalho.IsChecked == true;
        TxtTextoFim.Text = desinstalar
            ? (ChkApagarDados.IsChecked == true || _ctx.Args.ApagarDados
                ? "O programa, os atalhos, a conta e os dados deste computador foram removidos. Seus desenhos e as preferências ficaram."
                : "O programa e os atalhos foram removidos. A conta e os dados ficaram guardados para quando você instalar de novo.")
            : op == Operacao.Reparar
                ? (reparados == null || reparados.Count == 0
                    ? "Todos os arquivos estavam corretos. Os atalhos, as associações e o registro foram refeitos."
                    : reparados.Count + " arquivo(s) foram restaurados e conferidos. A conta, a licença e as preferências continuam como estavam.")
                : "Ele está no menu Iniciar" + (atalhoNaAreaTrabalho ? " e na área de trabalho." : ".") +
                  (op == Operacao.Instalar ? " Na primeira vez, entre com a mesma conta do site da Umbrella." : " A conta, a licença e as preferências continuam como estavam.");

        var avisos = new System.Collections.Generic.List<string>();
        // Both notices apply only to install, update and repair, and they are joined into one
        // line.
        if (_cancelamentoRecusado && !desinstalar) avisos.Add("O cancelamento chegou quando a pasta do programa já tinha sido trocada, e a instalação foi até o fim.");
        if (webView2Pendente && !desinstalar) avisos.Add("O WebView2 da Microsoft não pôde ser instalado agora (ele precisa de internet). O mapa pede por ele quando for aberto; ou abra este instalador de novo e escolha Reparar.");
        TxtAvisoFim.Text = string.Join(" ", avisos);
        TxtAvisoFim.Visibility = avisos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // There is nothing to open after an uninstall; FocarPrimeiro then focuses the Close button
        // instead.
        BtnAbrir.Visibility = desinstalar ? Visibility.Collapsed : Visibility.Visible;

        IrPara(PConcluido);
        // Called after navigating, so the check mark draws on the visible page.
        AnimarCheck();
    }

    private void MostrarErro(Operacao op, Exception erro, Nucleo.InstalacaoExistente? anterior)
    {
        CodigoSaida = 1;
        var desinstalar = op == Operacao.Desinstalar;
        // Cancellation is recognised by type, which also covers subclasses such as
        // TaskCanceledException.
        var cancelado = erro is OperationCanceledException;

        var acao = desinstalar ? "a desinstalação" : op switch
        {
            Operacao.Reparar => "o reparo",
            Operacao.Atualizar => "a atualização",
            _ => "a instalação",
        };

        TxtErroTitulo.Text = cancelado
            ? op switch
            {
                Operacao.Reparar => "O reparo foi cancelado",
                Operacao.Atualizar => "A atualização foi cancelada",
                _ => "A instalação foi cancelada",
            }
            : "Não foi possível concluir " + acao;

        TxtErroIcone.Text = cancelado ? "\uE7BA" : "\uE783";
        TxtErroIcone.SetResourceReference(TextBlock.ForegroundProperty, cancelado ? "Ambar" : "Vermelho");

        // A FalhaInstalacao message is shown as it is; any other exception is prefixed as
        // unexpected.
        TxtErroMensagem.Text = cancelado
            ? "Tudo o que foi copiado foi desfeito."
            : erro is Nucleo.FalhaInstalacao
                ? erro.Message
                : "Ocorreu um erro inesperado: " + erro.Message;
        // Uses the installation registered before the run, since the one in the context has
        // already been re-read.
        TxtErroEstado.Text = desinstalar
            ? "Parte dos arquivos pode ter ficado na pasta. Feche o JalteTia e tente de novo; se continuar, reinicie o computador."
            : anterior != null
                ? "Nada foi perdido: a versão " + anterior.Versao + " continua instalada e funcionando."
                : "Nada foi instalado: o computador ficou como estava.";

        // The button always calls Iniciar with the last operation; only its label changes.
        BtnTentarDeNovo.Content = cancelado
            ? (op == Operacao.Instalar ? "Instalar" : "Continuar")
            : "Tentar de novo";
        // A cancellation offers no log button, since it is not an error.
        BtnDetalhes.Visibility = cancelado ? Visibility.Collapsed : Visibility.Visible;

        IrPara(PErro);
    }

    private void VerDetalhes(object sender, RoutedEventArgs e)
    {
        // Bloco de notas, aberto pelo nome do programa e não por uma
        // associação de arquivo .log, que pode nem existir na máquina
        try
        {
            // The log path is quoted so a folder with spaces stays a single argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + _ctx.Log.Arquivo + "\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            _ctx.Log.Escrever("não abriu o log: " + ex.Message);
        }
    }

    private void AbrirApp(object sender, RoutedEventArgs e)
    {
        // Com o instalador elevado, o programa é aberto pelo explorer, que
        // roda com o usuário comum.
        var pasta = _ctx.Existente?.Pasta ?? PastaDaOperacao(Operacao.Instalar);
        var exe = System.IO.Path.Combine(pasta, "JalteTia.exe");
        try
        {
            if (Escalado())
            {
                // The executable path is quoted for explorer as a single argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + exe + "\"")
                {
                    UseShellExecute = false, // explorer é comum, não precisa de elevação
                });
            }
            else
            {
                // Without elevation the program is started directly, with its own folder as the
                // working directory.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = pasta });
            }
        }
        catch (Exception ex)
        {
            _ctx.Log.Escrever("não abriu o programa: " + ex.Message);
        }
        // The window closes whether or not the start succeeded; a failure is only logged.
        Close();
    }

    private static bool Escalado()
    {
        using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        // Under UAC this is true only for an elevated token, since a filtered administrator token
        // does not report the role.
        return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    // ----------------------------------------------------- animações

    private void DefinirProgresso(double fracao, bool animar)
    {
        // Clamped to 0..1, so values out of range from the core cannot overfill the bar.
        fracao = Math.Max(0, Math.Min(1, fracao));
        // Before the first layout the track reports width 0, so a fixed fallback width is used
        // instead.
        var trilho = Trilho.ActualWidth > 0 ? Trilho.ActualWidth : 486;
        var largura = Math.Max(0, trilho) * fracao;
        // Floored, so 0.999 shows 99% and 100% appears only at completion.
        TxtPorcentagem.Text = Math.Floor(fracao * 100).ToString("0") + "%";
        if (!animar || _capturando)
        {
            // Removing the animation first lets the local Width take effect.
            Preenchimento.BeginAnimation(FrameworkElement.WidthProperty, null);
            Preenchimento.Width = largura;
        }
        else
        {
            // Animates from the current width to the new one in 350 ms, so frequent reports blend
            // together.
            Preenchimento.BeginAnimation(FrameworkElement.WidthProperty, new System.Windows.Media.Animation.DoubleAnimation(
                largura, new Duration(TimeSpan.FromMilliseconds(350))) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        }
    }

    private void IniciarBrilho()
    {
        if (!SystemParameters.ClientAreaAnimation) return;
        // The shine sweeps across the bar every 1.8 s without end and is never stopped here.
        BrilhoX.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
            new System.Windows.Media.Animation.DoubleAnimation(-90, 580, new Duration(TimeSpan.FromSeconds(1.8))) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
    }

    private void MontarEtapas(string[] etapas)
    {
        ListaEtapas.Children.Clear();
        // Both the panel and the list are cleared together, so row indices stay matched.
        _linhasEtapa.Clear();
        foreach (var etapa in etapas)
        {
            var ponto = new System.Windows.Shapes.Ellipse
            {
                Width = 16, Height = 16, StrokeThickness = 1.5, RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new System.Windows.Media.RotateTransform(),
            };
            // The check glyph is shown only on finished rows.
            var marca = new TextBlock
            {
                Text = "\uE73E", FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            marca.SetResourceReference(TextBlock.FontFamilyProperty, "Icones");
            marca.SetResourceReference(TextBlock.ForegroundProperty, "TextoSobreAcento");
            var texto = new TextBlock { Text = etapa, FontSize = 13, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

            var grade = new Grid { Width = 16, Height = 16 };
            grade.Children.Add(ponto);
            grade.Children.Add(marca);
            var linha = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            linha.Children.Add(grade);
            linha.Children.Add(texto);

            ListaEtapas.Children.Add(linha);
            _linhasEtapa.Add((ponto, marca, texto));
        }
    }

    private void MarcarEtapa(int atual, string texto)
    {
        // An empty text keeps the previous caption, and an ellipsis is appended to any new one.
        if (texto.Length > 0) TxtEtapa.Text = texto + "…";

        for (var i = 0; i < _linhasEtapa.Count; i++)
        {
            var (ponto, marca, texto_) = _linhasEtapa[i];
            var gira = (System.Windows.Media.RotateTransform)ponto.RenderTransform;

            // A non-empty dash array marks a spinning ring, so repeated reports for the same row
            // neither restart nor stack the rotation.
            if (i == atual && ponto.StrokeDashArray.Count == 0)
            {
                ponto.StrokeDashArray = new System.Windows.Media.DoubleCollection { 5.5, 2.2 };
                if (!_capturando && SystemParameters.ClientAreaAnimation)
                    gira.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1.6))) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
            }
            else if (i != atual && ponto.StrokeDashArray.Count > 0)
            {
                // Leaving the current row restores a solid ring and removes its rotation.
                ponto.StrokeDashArray = new System.Windows.Media.DoubleCollection();
                gira.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            }

            // With five rows and a current index of 2, rows 0 and 1 are filled with a check, row 2
            // is highlighted, and rows 3 and 4 stay hollow.
            if (i < atual)
            {
                ponto.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Acento");
                ponto.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Acento");
                marca.Visibility = Visibility.Visible;
                texto_.SetResourceReference(TextBlock.ForegroundProperty, "Texto2");
                texto_.FontWeight = FontWeights.Normal;
            }
            else if (i == atual)
            {
                ponto.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "AcentoSuave");
                ponto.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Acento");
                marca.Visibility = Visibility.Collapsed;
                texto_.SetResourceReference(TextBlock.ForegroundProperty, "Texto1");
                texto_.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                ponto.Fill = System.Windows.Media.Brushes.Transparent;
                ponto.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Borda3");
                marca.Visibility = Visibility.Collapsed;
                texto_.SetResourceReference(TextBlock.ForegroundProperty, "Texto3");
                texto_.FontWeight = FontWeights.Normal;
            }
        }
    }

    private void MontarPontos()
    {
        // One 6×6 dot per card; MostrarCartao colours them.
        Pontos.Children.Clear();
        for (var i = 0; i < Cartoes.Length; i++)
            Pontos.Children.Add(new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Margin = new Thickness(0, 0, 6, 0) });
    }

    private void IniciarCarrossel()
    {
        // Any earlier timer is stopped first, so a second run does not leave two timers advancing
        // the cards.
        _carrossel?.Stop();
        MostrarCartao(0, animar: false);
        _carrossel = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };
        // Wraps around: with six cards, index 5 is followed by 0.
        _carrossel.Tick += (_, _) => MostrarCartao((_cartao + 1) % Cartoes.Length, animar: SystemParameters.ClientAreaAnimation);
        _carrossel.Start();
    }

    private void MostrarCartao(int i, bool animar)
    {
        // Applies the card content and highlights the matching dot; it runs either at once or once
        // the old card has faded out.
        void Aplicar()
        {
            _cartao = i;
            var (icone, titulo, texto) = Cartoes[i];
            TxtCartaoIcone.Text = icone;
            TxtCartaoTitulo.Text = titulo;
            TxtCartaoTexto.Text = texto;
            for (var p = 0; p < Pontos.Children.Count; p++)
                ((System.Windows.Shapes.Ellipse)Pontos.Children[p]).SetResourceReference(System.Windows.Shapes.Shape.FillProperty, p == i ? "Acento" : "Borda3");
        }

        // The instant path removes running animations so the plain opacity and offset take effect.
        if (!animar)
        {
            Aplicar();
            Cartao.BeginAnimation(UIElement.OpacityProperty, null);
            Cartao.Opacity = 1;
            CartaoX.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            CartaoX.X = 0;
            return;
        }

        // The old card fades and slides 24 units left in 180 ms. Only then does the content
        // change, and the new card comes in from 24 units right over 260 ms, so the text never
        // changes while visible.
        var dur = new Duration(TimeSpan.FromMilliseconds(180));
        var saida = new System.Windows.Media.Animation.DoubleAnimation(0, dur);
        saida.Completed += (_, _) =>
        {
            Aplicar();
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            Cartao.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(260))) { EasingFunction = ease });
            CartaoX.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(24, 0, new Duration(TimeSpan.FromMilliseconds(260))) { EasingFunction = ease });
        };
        Cartao.BeginAnimation(UIElement.OpacityProperty, saida);
        CartaoX.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(0, -24, dur));
    }

    private void AnimarCheck()
    {
        // WPF measures dashes in multiples of the stroke thickness, so each length is divided by
        // it. A dash and a gap of equal length, offset by that length, hide the stroke until the
        // offset is animated to 0.
        var ca = 46 / MarcaOk.StrokeThickness;
        MarcaOk.StrokeDashArray = new System.Windows.Media.DoubleCollection { ca, ca };
        // The ring's circumference for radius 38, about 238.8, is used the same way as the check
        // length.
        var circ = 2 * Math.PI * 38;
        var ci = circ / AnelOk.StrokeThickness;
        AnelOk.StrokeDashArray = new System.Windows.Media.DoubleCollection { ci, ci };

        // Without animation both strokes and the circle are set straight to their final state.
        if (_capturando || !SystemParameters.ClientAreaAnimation)
        {
            MarcaOk.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty, null);
            AnelOk.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty, null);
            MarcaOk.StrokeDashOffset = AnelOk.StrokeDashOffset = 0;
            CirculoEscala.ScaleX = CirculoEscala.ScaleY = 1;
            return;
        }

        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        CirculoEscala.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = new System.Windows.Media.Animation.BackEase { Amplitude = 0.4, EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        CirculoEscala.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = new System.Windows.Media.Animation.BackEase { Amplitude = 0.4, EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        AnelOk.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty, new System.Windows.Media.Animation.DoubleAnimation(ci, 0, TimeSpan.FromMilliseconds(520)) { EasingFunction = ease });
        MarcaOk.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty, new System.Windows.Media.Animation.DoubleAnimation(ca, 0, TimeSpan.FromMilliseconds(360)) { BeginTime = TimeSpan.FromMilliseconds(300), EasingFunction = ease });
    }

    private void MontarIlustracao()
    {
        // When not animated, every element starts at its final opacity and no timeline is started.
        var animada = SystemParameters.ClientAreaAnimation && !_capturando;

        // Eleven rings, k from 1 to 11, each with a radius of 26 + 33k plus three sine ripples,
        // squeezed into an ellipse centred at (170, 200). For k = 1 at angle 0 the radius is about
        // 77.7, giving x ≈ 170 + 77.7 × 0.522 ≈ 210.6.
        for (var k = 1; k < 12; k++)
        {
            var figura = new System.Windows.Media.PathFigure { IsClosed = true };
            const int n = 120;
            for (var i = 0; i <= n; i++)
            {
                var ang = i / (double)n * Math.PI * 2;
                var raio = 26 + k * 33 + 16 * Math.Sin(3 * ang + k * 0.35) + 9 * Math.Sin(5 * ang + 1.3 + k * 0.2) + 5 * Math.Sin(8 * ang + k);
                var p = new Point(170 + Math.Cos(ang) * raio * 1.45 * 0.36, 200 + Math.Sin(ang) * raio * 0.92 * 0.36);
                if (i == 0) figura.StartPoint = p;
                else figura.Segments.Add(new System.Windows.Media.LineSegment(p, true));
            }
            // Every fourth ring (k = 1, 5 and 9) is drawn thicker and darker.
            var forte = k % 4 == 1;
            var linha = new System.Windows.Shapes.Path
            {
                Data = new System.Windows.Media.PathGeometry(new[] { figura }),
                StrokeThickness = forte ? 1.2 : 0.8, Opacity = forte ? 0.75 : 0.5,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            };
            linha.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Curva");
            Ilustracao.Children.Add(linha);
        }

        // Six vertices scaled by 0.29 around (170, 214); for example, (0, -265) becomes (170,
        // 137.15).
        var pontos = new[] {
            new Point(-255, -180), new Point(0, -265), new Point(240, -165), new Point(280, 75), new Point(55, 195), new Point(-195, 130),
        }.Select(p => new Point(170 + p.X * 0.29, 214 + p.Y * 0.29)).ToArray();

        var zona = new System.Windows.Shapes.Polygon { Points = new System.Windows.Media.PointCollection(pontos), Opacity = animada ? 0 : 1 };
        zona.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "AcentoFraco");
        Ilustracao.Children.Add(zona);

        var zonaHachura = new System.Windows.Shapes.Polygon { Points = new System.Windows.Media.PointCollection(pontos), Opacity = animada ? 0 : 0.4, Fill = Hachura() };
        Ilustracao.Children.Add(zonaHachura);

        double perim = 0;
        // The modulo adds the closing edge from the last vertex back to the first.
        for (var i = 0; i < pontos.Length; i++) perim += (pontos[(i + 1) % pontos.Length] - pontos[i]).Length;

        var contorno = new System.Windows.Shapes.Polygon { Points = new System.Windows.Media.PointCollection(pontos), StrokeThickness = 1.4, StrokeLineJoin = System.Windows.Media.PenLineJoin.Miter };
        contorno.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Texto2");
        Ilustracao.Children.Add(contorno);

        var vertices = new List<System.Windows.Shapes.Rectangle>();
        foreach (var p in pontos)
        {
            var v = new System.Windows.Shapes.Rectangle { Width = 7, Height = 7, StrokeThickness = 1, Opacity = animada ? 0 : 1 };
            v.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Acento");
            v.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "AcentoSuave");
            // Offsets of 3.5 centre each 7×7 square on its vertex.
            Canvas.SetLeft(v, p.X - 3.5); Canvas.SetTop(v, p.Y - 3.5);
            Ilustracao.Children.Add(v);
            vertices.Add(v);
        }

        var localizacao = new System.Windows.Shapes.Ellipse { Width = 22, Height = 22, StrokeThickness = 1.2, Opacity = 0, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new System.Windows.Media.ScaleTransform() };
        localizacao.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Acento");
        // The pulsing ring is centred on the first vertex, where the outline starts drawing.
        Canvas.SetLeft(localizacao, pontos[0].X - 11); Canvas.SetTop(localizacao, pontos[0].Y - 11);
        Ilustracao.Children.Add(localizacao);

        var seta = new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse("M 0,-9 L 5,7 L 0,3.5 L -5,7 Z"), Opacity = 0.7, RenderTransform = new System.Windows.Media.TranslateTransform(282, 74) };
        seta.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Texto3");
        Ilustracao.Children.Add(seta);
        var norte = new TextBlock { Text = "N", FontSize = 9, Opacity = 0.75 };
        norte.SetResourceReference(TextBlock.ForegroundProperty, "Texto3");
        Canvas.SetLeft(norte, 279); Canvas.SetTop(norte, 83);
        Ilustracao.Children.Add(norte);

        if (!animada) return;

        // Dash and gap both equal the perimeter in thickness units, and the offset starts at that
        // length, so the outline is hidden and is drawn in as the offset eases to 0.
        var r = contorno.StrokeThickness;
        contorno.StrokeDashArray = new System.Windows.Media.DoubleCollection { perim / r, perim / r };
        contorno.StrokeDashOffset = perim / r;
        var comeco = TimeSpan.FromMilliseconds(500);
        var duracao = TimeSpan.FromSeconds(3.2);
        contorno.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty,
            new System.Windows.Media.Animation.DoubleAnimation(perim / r, 0, duracao) { BeginTime = comeco, EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } });

        double acc = 0;
        for (var i = 0; i < vertices.Count; i++)
        {
            // Each vertex appears when the drawn length reaches its distance along the outline.
            // For a vertex halfway round, Fracao(0.5) is 0.5, so it appears at 500 + 1600 = 2100
            // ms; the first vertex appears at 500 ms.
            var momento = comeco + TimeSpan.FromMilliseconds(duracao.TotalMilliseconds * Fracao(acc / perim));
            vertices[i].BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)) { BeginTime = momento });
            acc += (pontos[(i + 1) % pontos.Length] - pontos[i]).Length;
        }

        var fim = comeco + duracao;
        // The fill and hatch fade in only once the outline is complete, 3.7 s after start.
        zona.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(700)) { BeginTime = fim });
        zonaHachura.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 0.4, TimeSpan.FromMilliseconds(900)) { BeginTime = fim });

        var gira = (System.Windows.Media.ScaleTransform)localizacao.RenderTransform;
        var pulsa = new Duration(TimeSpan.FromSeconds(2.8));
        var reinicio = fim + TimeSpan.FromMilliseconds(600);
        // From 600 ms after that, the ring repeats every 2.8 s, growing from 0.4 to 2 times its
        // size while fading from 0.8 to 0.
        gira.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(0.4, 2.0, pulsa) { BeginTime = reinicio, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        gira.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(0.4, 2.0, pulsa) { BeginTime = reinicio, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        localizacao.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0.8, 0, pulsa) { BeginTime = reinicio, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
    }

    /// <summary>
    /// Inverts the SineEase EaseInOut curve (1 − cos πt) / 2 to find the time at which a fraction d
    /// of the length is drawn: d = 0.25 gives 1/3. The clamp keeps rounding errors inside the
    /// domain of Acos.
    /// </summary>
    private static double Fracao(double d) => Math.Acos(Math.Max(-1, Math.Min(1, 1 - 2 * d))) / Math.PI;

    private System.Windows.Media.Brush Hachura()
    {
        // A single diagonal across a 6×6 tile gives parallel hatch lines when tiled.
        var geo = new System.Windows.Media.GeometryDrawing
        {
            Geometry = new System.Windows.Media.LineGeometry(new Point(0, 6), new Point(6, 0)),
        };
        var caneta = new System.Windows.Media.Pen { Thickness = 0.7 };
        caneta.Brush = (System.Windows.Media.Brush)FindResource("Acento");
        geo.Pen = caneta;
        // The viewport and viewbox are absolute, so line spacing stays 6 units whatever the
        // polygon's size.
        var escova = new System.Windows.Media.DrawingBrush(geo)
        {
            TileMode = System.Windows.Media.TileMode.Tile,
            Viewport = new Rect(0, 0, 6, 6),
            ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, 6, 6),
            ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
        };
        // a hachura acompanha a troca de tema
        Tema.Mudou += () => caneta.Brush = (System.Windows.Media.Brush)FindResource("Acento");
        return escova;
    }

}

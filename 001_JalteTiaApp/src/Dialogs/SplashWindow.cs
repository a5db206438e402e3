/*
 * Runs the startup splash: a borderless, draggable card that shows the brand and progress while a
 * caller-supplied preload and the license check run, and swaps its content area for decision
 * screens when the check needs the user. RunAsync starts the preload and an unawaited validation,
 * then waits on one shared TaskCompletionSource. Only three things complete that source: an Ok
 * result in Present, the cancel button, or closing the window. Results of validation, trial start
 * and successful login steps all pass through Present, which either completes that source or
 * builds a screen through GoTo. Decision screens are rebuilt on each visit, while the loading view
 * is built once and reused.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Licensing;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Splash de arranque do produto.
///
/// Mostra a marca e o progresso enquanto o programa inicializa e a licença é
/// validada no servidor. Quando a validação o pede, troca para as telas de
/// entrada em conta, código, período de teste, plano, troca de computador ou
/// nova tentativa.
/// </summary>
/// <remarks>
/// Fluxo: <see cref="RunAsync"/> mostra o splash, roda a inicialização e a
/// validação em background e resolve com o resultado (ou <c>null</c> se o
/// utilizador cancelar ou fechar a janela).
///
/// <para>As telas são montadas em C# (sem DataTemplate) e trocam-se com
/// <see cref="GoTo"/>, que dá o foco ao controlo principal de cada uma.</para>
/// </remarks>
public sealed class SplashWindow : UmbrellaWindow
{
    /// <summary>Identificador da tela de carregamento (primeira do arranque).</summary>
    public const string LoadingView = "carregando";

    /// <summary>Identificador da tela de entrada em conta.</summary>
    public const string LoginView = "entrar";

    /// <summary>Identificador da tela do código de autorização.</summary>
    public const string CodeView = "codigo";

    /// <summary>Identificador da tela de conta sem plano.</summary>
    public const string NoPlanView = "sem-plano";

    /// <summary>Identificador da tela de confirmação do período de teste.</summary>
    public const string TrialView = "teste";

    /// <summary>Identificador da tela de outro computador (oferta de trocar).</summary>
    public const string OtherComputerView = "outro-computador";

    /// <summary>Identificador da tela de trocas esgotadas.</summary>
    public const string SwapsExhaustedView = "trocas-esgotadas";

    /// <summary>Identificador da tela de tentar de novo (falha de ligação).</summary>
    public const string RetryView = "tentar-de-novo";

    /// <summary>Largura da janela (px).</summary>
    public const double WindowWidth = 720;

    /// <summary>Altura mínima da janela (px).</summary>
    public const double WindowHeight = 405;

    /// <summary>Duração do desvanecimento da arte ao final do splash.</summary>
    public static readonly TimeSpan ArtFinish = TimeSpan.FromSeconds(0.4);

    /// <summary>
    /// A comma-separated fallback chain, so the first family installed on the machine is used. It
    /// is shared by the large product name on the loading view, the brand column of decision
    /// screens and every heading.
    /// </summary>
    private static readonly FontFamily BrandFont = new("Montserrat, Yu Gothic UI, Segoe UI, Arial, sans-serif");

    /// <summary>
    /// Style class names added to button Classes: LinkClass marks text-like buttons, and
    /// PrimaryClass marks the emphasised action, added by Primary and also to the other-computers
    /// button on the swaps-exhausted screen.
    /// </summary>
    private const string LinkClass = "link";
    private const string PrimaryClass = "accent";

    /// <summary>
    /// May be null. BeginAsync then presents ConnectionFailed without any call, so the window lands
    /// on the retry screen. Trial start returns early, and sign-out skips the server call.
    /// </summary>
    private readonly ILicenseSession? session;
    private readonly LicensingEnvironment environment;
    /// <summary>
    /// Single-child host whose Child is swapped between the reused loading view and the layouts
    /// that GoTo builds; the footer and art sit outside it and never change.
    /// </summary>
    private readonly Decorator content;
    private readonly SplashArt art;
    /// <summary>
    /// Built once here and put back by ShowLoadingView, so progressText and progressBar stay the
    /// same instances and SetStep updates them whichever screen was shown before.
    /// </summary>
    private readonly Control loadingView;
    private readonly TextBlock progressText;
    private readonly ProgressBar progressBar;
    /// <summary>
    /// Right-hand footer text: the offline-mode line when licensing is skipped, otherwise empty
    /// until Present sees Ok with a license and writes the account line.
    /// </summary>
    private readonly TextBlock connection;
    /// <summary>
    /// Not started until RunAsync calls Restart; before that Elapsed is zero, so WaitMinimumAsync
    /// would wait the whole MinimumVisible.
    /// </summary>
    private readonly Stopwatch elapsed = new();
    /// <summary>
    /// Completed by whichever comes first: an Ok result, the cancel button, or the window closing;
    /// later TrySetResult calls are ignored. RunContinuationsAsynchronously keeps RunAsync's
    /// continuation from running inline inside the click or Closed handler that completes it.
    /// </summary>
    private readonly TaskCompletionSource<ValidationResult?> released = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Chooses between the six-character session code and the 64-character recovery code on the
    /// code screen. The toggle link flips it, and it is reset to false whenever a login step asks
    /// for a code.
    /// </summary>
    private bool codeIsRecovery;
    private string view;
    /// <summary>
    /// Written by Present before it branches, so it holds the latest result even when that result
    /// led to a screen rather than to release.
    /// </summary>
    private ValidationResult? result;

    /// <summary>
    /// Cria a janela: cartão com a arte ao fundo, área das telas por cima e
    /// rodapé com a versão e o estado da ligação.
    /// </summary>
    /// <param name="session">Sessão de licença; pode ser <c>null</c>.</param>
    /// <param name="environment">Endereço da conta/validação, segundo o canal.</param>
    /// <exception cref="ArgumentNullException"><paramref name="environment"/> é <c>null</c>.</exception>
    public SplashWindow(ILicenseSession? session, LicensingEnvironment environment)
    {
        // environment is required because the footer text and every account link read from it;
        // session is allowed to be null.
        ArgumentNullException.ThrowIfNull(environment);

        this.session = session;
        this.environment = environment;

        Name = "SplashWindow";
        Title = "JalteTia";
        Width = WindowWidth;
        MinHeight = WindowHeight;
        // Width stays fixed, and the height follows the content but never drops below MinHeight,
        // so taller screens such as login stretch the window downward.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowTitleBar = false;
        CloseOnEscape = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // A transparent window and background mean only the rounded card is painted; the area
        // outside its 8 px corners shows what lies behind the window.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Background = Brushes.Transparent;

        progressText = new TextBlock { Name = "SplashProgressText", Text = LicenseTexts.LoadingText };
        // Binding to the resource observable makes the brush follow theme changes instead of a
        // one-time lookup; the same pattern repeats for every themed brush below.
        progressText.Bind(TextBlock.ForegroundProperty, progressText.GetResourceObservable("UmbrellaTextBrush"));
        progressBar = new ProgressBar
        {
            Name = "SplashProgressBar",
            Minimum = 0,
            Maximum = 100,
            Height = 3,
            MinHeight = 3,
            CornerRadius = new CornerRadius(1.5),
        };
        progressBar.Bind(TemplatedControl.ForegroundProperty, progressBar.GetResourceObservable("UmbrellaAccentBrush"));
        progressBar.Bind(TemplatedControl.BackgroundProperty, progressBar.GetResourceObservable("UmbrellaBorderMutedBrush"));

        loadingView = BuildInfo();
        var line = Themed(LicenseTexts.VersionLine, "TextMuted");
        connection = Themed(environment.SkipLicense ? LicenseTexts.ModeOffline : string.Empty, "TextMuted");
        connection.HorizontalAlignment = HorizontalAlignment.Right;
        connection.TextTrimming = TextTrimming.CharacterEllipsis;
        connection.VerticalAlignment = VerticalAlignment.Top;
        connection.Margin = new Thickness(16, 0, 0, 0);
        var terms = FooterLink("SplashTermsLink", LicenseTexts.TermsText, () => AboutWindow.ShowTerms(this));
        terms.HorizontalAlignment = HorizontalAlignment.Left;
        var footer = new StackPanel { Spacing = 3 };
        footer.Children.Add(line);
        footer.Children.Add(terms);
        var bar = new DockPanel { Margin = new Thickness(28, 6, 28, 12) };
        DockPanel.SetDock(footer, Dock.Left);
        bar.Children.Add(footer);
        bar.Children.Add(connection);

        // The star row holds the screens and the Auto row holds the footer, so the footer stays at
        // the bottom however tall a screen grows.
        var origin = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        // MinHeight works out to 405 − 81 = 324 px and is the floor for every screen placed in the
        // star row.
        content = new Decorator { Margin = new Thickness(28, 26, 28, 0), MinHeight = WindowHeight - 81 };
        origin.Children.Add(content);
        Grid.SetRow(bar, 1);
        origin.Children.Add(bar);

        // A arte ocupa todo o cartão; ClipToBounds corta o que passa dos cantos.
        art = new SplashArt { Width = double.NaN, Height = double.NaN };

        // Panel draws its children in order, so the art sits behind the screens and footer. The
        // card's own background and border come from theme resources bound below.
        var drag = new Border { Name = "SplashDragSurface", CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = new Panel { Children = { art, origin } }, ClipToBounds = true };
        drag.Bind(Border.BackgroundProperty, drag.GetResourceObservable("UmbrellaBackgroundBrush"));
        drag.Bind(Border.BorderBrushProperty, drag.GetResourceObservable("UmbrellaBorderMutedBrush"));
        drag.PointerPressed += (_, e) =>
        {
            // Com botão esquerdo; cliques nos campos e botões não iniciam o arrasto.
            var source = e.Source;
            // e.Source is the element that raised the event; a null source also starts the drag.
            if ((source is null || source is not (TextBox or Button)) && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                // Capturing the pointer on the card keeps move and release events arriving while
                // the pointer leaves the card; losing capture ends the move through the handler
                // below.
                e.Pointer.Capture(drag);
                BeginManualMove(e.GetPosition(this));
            }
        };
        drag.PointerMoved += (_, e) => DragMoved(e);
        drag.PointerReleased += (_, e) => DragReleased(e);
        drag.PointerCaptureLost += (_, _) => EndManualMove();
        Content = drag;

        // Goes through the private setter because the view field has no initializer; the window
        // always opens on the loading view.
        View = LoadingView;
        this.content.Child = loadingView;

        // Closing resolves RunAsync with null, unless an earlier Ok or cancel already completed
        // the source.
        Closed += (_, _) => released.TrySetResult(null);
    }

    /// <inheritdoc />
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        // The base template must be applied first so that its visual tree, including the named
        // frame, exists to search.
        base.OnApplyTemplate(e);

        // O cartão já desenha a própria borda; a moldura da janela base fica transparente.
        var frame = this.GetVisualDescendants().OfType<Border>().FirstOrDefault(border => border.Name == "WindowBorder");
        // When the base template has no Border named WindowBorder, nothing changes and the base
        // frame keeps its brush.
        if (frame is not null) frame.BorderBrush = Brushes.Transparent;
    }

    /// <summary>Mínimo visível da tela de verificação (não piscar uma rede de 50 ms).</summary>
    public static TimeSpan MinimumVisible { get; set; } = TimeSpan.FromSeconds(1.2);

    /// <summary>Arte do splash.</summary>
    public SplashArt Art => art;

    /// <summary>Tela atual (uma das constantes <c>*View</c>).</summary>
    public string View
    {
        get => view;
        private set => view = value;
    }

    /// <summary>Último resultado de validação mostrado.</summary>
    public ValidationResult? Result
    {
        get => result;
        private set => result = value;
    }

    /// <summary>
    /// Resolve com o resultado válido, ou com <c>null</c> se o splash foi
    /// cancelado ou fechado antes.
    /// </summary>
    public Task<ValidationResult?> Released => released.Task;

    /// <summary>
    /// Mostra o splash, roda <paramref name="preload"/> e a validação em
    /// background e devolve o resultado válido (ou <c>null</c> se cancelado).
    /// </summary>
    /// <remarks>
    /// A validação corre em paralelo com o pré-carregamento; o splash só
    /// resolve depois de os dois terminarem.
    /// </remarks>
    public async Task<ValidationResult?> RunAsync(Func<Task>? preload = null)
    {
        // Restarted here so WaitMinimumAsync measures from this call, even if the method runs
        // again.
        elapsed.Restart();
        // Across this method the bar climbs 5 → 25 → 60 (only while still loading) → 90.
        SetStep(LicenseTexts.LoadingText, 5);

        // Deixa o primeiro quadro do splash ser desenhado antes do trabalho pesado.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        // With no preload, work is already complete, so the wait below returns at once.
        var work = preload is null ? Task.CompletedTask : BackgroundWork.GuardAsync("inicialização do programa", preload);

        SetStep(LicenseTexts.ContactText, 25);
        // Not awaited: its outcome arrives only through Present and released, which lets
        // validation overlap the preload.
        _ = BeginAsync(false);
        // Waiting for preload first lets the step text move on to "preparing" while validation may
        // still be pending; a faulted preload surfaces only at the second await below.
        await Task.WhenAny(work);

        // The "preparing" step is shown only while nothing has resolved and the loading view is
        // still up; once a decision screen has replaced it, the step text is left alone.
        if (!released.Task.IsCompleted && View == LoadingView)
        {
            SetStep(LicenseTexts.PreparingText, 60);
        }

        // This can wait across any number of decision screens and ends only through Ok, cancel or
        // Close.
        var verification = await released.Task;
        if (verification is null)
        {
            // Cancelled or closed: the caller gets null and the opening steps below are skipped.
            return null;
        }

        // work has already finished because of the wait above, so this await only rethrows the
        // preload's exception, after a successful validation.
        await work;
        // A successful login, code or trial leaves a decision screen up, so this switches back to
        // the undimmed loading view before the art fades and the last step shows.
        ShowLoadingView();
        art.Finish(ArtFinish);
        SetStep(LicenseTexts.OpeningText, 90);
        // One Background dispatcher pass lets the 90% frame render before the caller continues.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        return verification;
    }

    /// <summary>
    /// Espera até o splash ter ficado visível por <see cref="MinimumVisible"/>
    /// desde o início de <see cref="RunAsync"/>.
    /// </summary>
    public async Task WaitMinimumAsync()
    {
        // Example: with MinimumVisible at 1.2 s and 0.5 s elapsed, it waits 0.7 s; with 2 s
        // elapsed the remainder is negative and it returns at once.
        var remaining = MinimumVisible - elapsed.Elapsed;
        if (remaining > TimeSpan.Zero) await Task.Delay(remaining);
    }

    /// <summary>Mostra a tela que corresponde ao resultado da validação.</summary>
    public void Present(ValidationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        Result = result;
        switch (result.Kind)
        {
            case ValidationKind.Ok:
                // The footer line changes only when the result carries a license; an Ok without
                // one still releases.
                if (result.License is { } license) connection.Text = LicenseTexts.AccountLine(license);
                // The first completion wins, so an Ok that arrives after cancel or close changes
                // nothing.
                released.TrySetResult(result);
                break;
            // Each result kind that is not Ok replaces the content with a decision screen and
            // leaves released pending.
            case ValidationKind.NeedsLogin:
                ShowLogin(result.Message);
                break;
            case ValidationKind.NoSubscription:
                ShowSubscription(result);
                break;
            case ValidationKind.SubscriptionInactive:
                ShowNoPlan(LicenseTexts.SubscriptionInactiveTitle, LicenseTexts.SubscriptionInactiveText(result));
                break;
            case ValidationKind.InstallationMismatch:
                // It opens in offer mode; the confirm mode with a forced revalidation is reached
                // only through the offer button.
                ShowInstallationMismatch(result, allowOverride: false);
                break;
            case ValidationKind.SwapsExhausted:
                ShowSwapsExhausted(result);
                break;
            case ValidationKind.Offline:
                ShowRetry(LicenseTexts.UnreachableTitle, LicenseTexts.UnreachableText);
                break;
            case ValidationKind.ServerError:
                ShowRetry(LicenseTexts.ServerErrorTitle, LicenseTexts.ServerErrorText);
                break;
            case ValidationKind.Unavailable:
                ShowRetry(LicenseTexts.UnavailableTitle, LicenseTexts.UnavailableText);
                break;
            default:
                // Any other kind lands here, including ConnectionFailed from BeginAsync and trial
                // start. A non-empty Message is shown, otherwise the generic offline text.
                ShowRetry(LicenseTexts.RetryTitle, result.Message is { Length: > 0 } message ? message : LicenseTexts.OfflineText);
                break;
        }
    }

    /// <summary>Atualiza o texto da etapa e a porcentagem da barra de progresso.</summary>
    public void SetStep(string text, double percent)
    {
        progressText.Text = text;
        progressBar.Value = percent;
    }

    private async Task BeginAsync(bool force)
    {
        if (session is null)
        {
            // ConnectionFailed has no case of its own in Present, so a null session always reaches
            // the retry screen through the default branch.
            Present(new ValidationResult(ValidationKind.ConnectionFailed));
            return;
        }

        ValidationResult result;
        try { ValidationResult step = await session.ValidateAsync(force); result = step; }
        catch (Exception ex) when (ex is not OperationCanceledException) { AppLog.Error("Falha ao validar a licença.", ex); result = new ValidationResult(ValidationKind.ConnectionFailed); }
        Present(result);
    }

    // --- vistas padrão ---------------------------------------------------

    private Control BuildInfo()
    {
        var name = new TextBlock { Text = LicenseTexts.ProductName, FontFamily = BrandFont, FontWeight = FontWeight.SemiBold, FontSize = 30 };
        var line = new TextBlock { Name = "SplashVersion", Text = LicenseTexts.BuildDatePromise + LicenseTexts.Version, FontSize = 13 };
        line.Bind(TextBlock.ForegroundProperty, line.GetResourceObservable("UmbrellaTextBrush"));

        // Icon on the left, then name and version stacked; this block fills whatever space the
        // docked progress row leaves.
        var host = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 22, VerticalAlignment = VerticalAlignment.Center, Children = { new BrandIcon { Name = "SplashBrandIcon", Width = 96, Height = 96 }, new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2, Children = { name, line } } } };
        var visual = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 6), Children = { progressText, progressBar } };
        // DockPanel docks children in order and the last one fills, so the progress row is added
        // first, docked at the bottom, and host goes last.
        DockPanel.SetDock(visual, Dock.Bottom);

        // The progress row is pinned to 300 px at the left, so the bar length does not depend on
        // the window width.
        visual.MaxWidth = 300;
        visual.HorizontalAlignment = HorizontalAlignment.Left;
        visual.Width = 300;
        return new DockPanel { Children = { visual, host } };
    }

    private void ShowLoadingView()
    {
        View = LoadingView;
        content.Child = loadingView;
        // Undimming the art restores the plain splash look that GoTo dimmed.
        art.SetDimmed(false);
    }

    // --- troca de vista ----------------------------------------------------

    /// <summary>
    /// Mostra uma tela de decisão: a marca numa coluna à esquerda e
    /// <paramref name="body"/> à direita, com a arte escurecida. O foco vai
    /// para <paramref name="initialFocus"/> no despacho <c>Background</c>,
    /// depois de a vista estar montada.
    /// </summary>
    private void GoTo(string name, Control body, Control? initialFocus = null)
    {
        var product = new TextBlock { Text = LicenseTexts.ProductName, FontFamily = BrandFont, FontWeight = FontWeight.SemiBold, FontSize = 16, TextWrapping = TextWrapping.Wrap };
        var line = new TextBlock { Name = "SplashVersion", Text = LicenseTexts.BuildDatePromise + LicenseTexts.Version, FontSize = 11 };
        line.Bind(TextBlock.ForegroundProperty, line.GetResourceObservable("UmbrellaTextBrush"));
        // Smaller copy of the loading view's brand block for the 200 px column of decision
        // screens.
        var brand = new StackPanel { Spacing = 6, Children = { new BrandIcon { Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left }, product, line } };

        // A fixed 200 px brand column, with the body taking the rest of the width.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("200,*") };
        layout.Children.Add(brand);
        // The column is set on body before insertion; the caller's body needs no layout of its
        // own.
        Grid.SetColumn(body, 1);
        layout.Children.Add(body);

        View = name;
        content.Child = layout;
        // Every decision screen dims the art; only ShowLoadingView undims it.
        art.SetDimmed(true);
        if (initialFocus is not null)
        {
            Control target = initialFocus;
            // Posting at Background priority runs after the new layout is attached and measured,
            // so Focus reaches a control that is already in the visual tree.
            Dispatcher.UIThread.Post(() => target.Focus(), DispatcherPriority.Background);
        }
    }

    private void ShowLogin(string? info)
    {
        // Prefilled from the session's account when there is one, so after sign-out or a retry the
        // user only types the password.
        var email = new TextBox { Name = "SplashEmail", Text = session?.Account?.Email ?? string.Empty };
        var password = new TextBox { Name = "SplashPassword", PasswordChar = '•' };
        var show = new ToggleButton { Name = "ShowLoginPasswordButton", Content = LicenseTexts.ShowActionText, MinWidth = 72, Margin = new Thickness(6, 0, 0, 0) };
        // The toggle both reveals the password and swaps its own caption between show and hide.
        show.IsCheckedChanged += (_, _) => { password.RevealPassword = show.IsChecked == true; show.Content = show.IsChecked == true ? LicenseTexts.HideActionText : LicenseTexts.ShowActionText; };
        DockPanel.SetDock(show, Dock.Right);

        var status = StatusText("SplashLoginStatus", info);
        var enter = Primary("SplashLoginButton", LicenseTexts.EnterText);
        var cancel = CancelButton();
        enter.Click += async (_, _) =>
        {
            // The email must contain a non-space character, while the password only has to be
            // non-empty, so a password of spaces is accepted.
            if (string.IsNullOrWhiteSpace(email.Text) || string.IsNullOrEmpty(password.Text)) { ShowStatus(status, LicenseTexts.FillInEmailPasswordText); return; }
            // Enter and cancel are disabled for the duration; the outcome is handled by
            // ValidatingAsync.
            await ValidatingAsync(new[] { enter, cancel }, status, () => session!.LoginAsync(email.Text!, password.Text!));
        };
        var create = LinkButton("SplashCreateAccount", LicenseTexts.CreateAccountText, LicenseLinks.SignupPath);
        var forgot = LinkButton("SplashForgotPassword", LicenseTexts.ForgotPasswordText, LicenseLinks.RecoverPasswordPath);

        var root = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Heading(LicenseTexts.EnterText),
                Muted(LicenseTexts.LoginText, "SplashLoginHint"),
                FieldLabel(LicenseTexts.EmailLabel, email),
                email,
                FieldLabel(LicenseTexts.PasswordLabel, password),
                new DockPanel { Children = { show, password } },
                status,
                new DockPanel
                {
                    Margin = new Thickness(0, 4, 0, 0),
                    Children =
                    {
                        Docked(Actions(enter, cancel), Dock.Right),
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, VerticalAlignment = VerticalAlignment.Center, Children = { create, forgot } },
                    },
                },
            },
        };
        // Focus goes to the password when the email is already filled, otherwise to the email.
        GoTo(LoginView, root, string.IsNullOrEmpty(email.Text) ? email : password);
    }

    private void ShowCode(string? info)
    {
        // Example: 6 characters for a session code, 64 for a recovery code.
        var code = new TextBox { Name = "SplashCode", MaxLength = codeIsRecovery ? 64 : 6 };
        var status = StatusText("SplashCodeStatus", info);
        var submit = Primary("SplashCodeSubmit", LicenseTexts.ConfirmText);
        var back = new Button { Name = "SplashCodeButton", Content = LicenseTexts.BackText, MinWidth = 80 };
        // Returns to a fresh login screen with no status message.
        back.Click += (_, _) => ShowLogin(null);
        submit.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(code.Text)) { ShowStatus(status, codeIsRecovery ? LicenseTexts.FillInRecoveryCodeText : LicenseTexts.FillInCodeText); return; }
            // The submitted text goes to the recovery or session endpoint according to
            // codeIsRecovery at click time.
            await ValidatingAsync(new[] { submit, back }, status, () => codeIsRecovery ? session!.SubmitRecoveryCodeAsync(code.Text!) : session!.SubmitCodeAsync(code.Text!));
        };
        var toggle = new Button { Name = "SplashCodeToggle", Content = codeIsRecovery ? LicenseTexts.UseSessionCodeText : LicenseTexts.UseRecoveryCodeText };
        toggle.Classes.Add(LinkClass);
        // Rebuilds the whole screen, so any code already typed is discarded and the label, hint
        // and MaxLength follow the new mode.
        toggle.Click += (_, _) => { codeIsRecovery = !codeIsRecovery; ShowCode(null); };

        var root = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Heading(LicenseTexts.AuthorizationCodeTitle),
                Muted(codeIsRecovery ? LicenseTexts.RecoveryCodeText : LicenseTexts.AuthorizationCodeText, "SplashCodeHint"),
                FieldLabel(codeIsRecovery ? LicenseTexts.RecoveryCodeLabel : LicenseTexts.CodeLabel, code),
                code,
                status,
                new DockPanel
                {
                    Margin = new Thickness(0, 4, 0, 0),
                    Children = { Docked(Actions(submit, back), Dock.Right), toggle },
                },
            },
        };
        GoTo(CodeView, root, code);
    }

    private void ShowSubscription(ValidationResult result)
    {
        // Only TrialState.Available leads to the offer; Expired, Unavailable and any other state
        // end on the no-plan screen with their own title and text.
        switch (result.Trial)
        {
            case TrialState.Available:
                ShowTrialOffer(result);
                break;
            case TrialState.Expired:
                ShowNoPlan(LicenseTexts.TrialExpiredTitle, LicenseTexts.TrialExpiredText(result));
                break;
            case TrialState.Unavailable:
                ShowNoPlan(LicenseTexts.TrialUnavailableTitle, result.Message is { Length: > 0 } message ? message : LicenseTexts.TrialFinishedText);
                break;
            default:
                ShowNoPlan(LicenseTexts.NoPlanTitle, LicenseTexts.NoPlanText);
                break;
        }
    }

    private void ShowNoPlan(string title, string message)
    {
        // Here the plan button is the Primary (default) action; on the trial offer it is a plain
        // button so accept stays the default.
        var plan = PlanButton(true);
        var body = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Heading(title),
                Thin(message, "SplashMessage"),
                Muted(LicenseTexts.SignedInLine(session?.Account), "SplashAccount"),
                LinkActions(plan, SignOutButton(), CancelButton()),
            },
        };
        GoTo(NoPlanView, body, plan);
    }

    private void ShowTrialOffer(ValidationResult result)
    {
        var accept = Primary("SplashTrialOffer", LicenseTexts.TryFreeText);
        // Accepting only opens the confirmation screen; nothing is sent yet.
        accept.Click += (_, _) => ShowTrialConfirm(result);
        var root = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Heading(LicenseTexts.TrialTitle),
                Thin(LicenseTexts.TrialText, "SplashMessage"),
                Muted(LicenseTexts.SignedInLine(session?.Account), "SplashAccount"),
                LinkActions(accept, PlanButton(false), SignOutButton(), CancelButton()),
            },
        };
        GoTo(NoPlanView, root, accept);
    }

    private void ShowTrialConfirm(ValidationResult result)
    {
        var start = Primary("SplashStartTrial", LicenseTexts.StartTrialText);
        var back = new Button { Name = "SplashTrialBack", Content = LicenseTexts.BackText, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        back.Click += (_, _) => ShowTrialOffer(result);
        start.Click += async (_, _) =>
        {
            // Without a session the click does nothing and the confirm screen stays.
            if (session is null) return;
            // The loading view at 60% covers the wait, and Present then either releases or shows
            // the next screen.
            ShowLoadingView();
            SetStep(LicenseTexts.StartingTrialText, 60);
            ValidationResult started;
            try { started = await session.StartTrialAsync(); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Error("A operação não foi concluída.", ex);
                started = new ValidationResult(ValidationKind.ConnectionFailed);
            }
            Present(started);
        };
        var root = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Heading(LicenseTexts.TrialOfferedTitle),
                Thin(LicenseTexts.TrialOfferedText, "SplashTrialText"),
                Muted(LicenseTexts.TrialNoteText, "SplashTrialNote"),
                Muted(LicenseTexts.SignedInLine(session?.Account), "SplashAccount"),
                LinkActions(start, back),
                LinkButton("SplashTrialTerms", LicenseTexts.TrialTermsText, LicenseLinks.TrialTermsPath),
            },
        };
        GoTo(TrialView, root, start);
    }

    private void ShowInstallationMismatch(ValidationResult result, bool allowOverride)
    {
        var root = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Heading(LicenseTexts.DifferentComputerTitle),
                Thin(LicenseTexts.InstallationMismatchText(result), "SplashMismatchText"),
                Muted(LicenseTexts.SwapsLeftText(result.SwapsLeft), "SplashSwapsLeft"),
            },
        };

        // Offer mode (allowOverride false) only explains and links to confirm mode; confirm mode
        // sends the forced revalidation.
        Button primary;
        if (allowOverride)
        {
            var confirm = Primary("SplashConfirmSwap", LicenseTexts.ActivateHereText);
            var back = new Button { Name = "SplashSwapBack", Content = LicenseTexts.NotNowText, MinWidth = 80 };
            back.Click += (_, _) => ShowInstallationMismatch(result, false);
            var status = StatusText("SplashSwapStatus", null);
            confirm.Click += async (_, _) =>
            {
                // Both buttons are disabled while the forced validation runs, so it cannot be sent
                // twice.
                confirm.IsEnabled = back.IsEnabled = false;
                ShowStatus(status, null);
                // force: true is the only path that calls ValidateAsync with force set; Present
                // then shows whatever screen the result calls for.
                await BeginAsync(force: true);
                // Re-enabled only when the window is still on the other-computer view; any other
                // screen has already replaced these buttons.
                if (View == OtherComputerView) confirm.IsEnabled = back.IsEnabled = true;
            };
            // The session's computer name is used when there is one, otherwise the local machine
            // name.
            root.Children.Add(Thin(LicenseTexts.ComputerLine(session?.ComputerName ?? Environment.MachineName), "SplashComputerName"));
            root.Children.Add(status);
            root.Children.Add(LinkActions(confirm, back));
            primary = confirm;
        }
        else
        {
            // Sem trocas restantes, a troca não se oferece.
            var disabled = result.SwapsLeft is { } left && left <= 0;
            // A null SwapsLeft counts as unknown and keeps the offer enabled. Example: SwapsLeft 0
            // disables it, 2 keeps it enabled.
            var offer = Primary("SplashSwapButton", LicenseTexts.ActivateHereText);
            offer.IsEnabled = !disabled;
            // Re-entering with allowOverride true rebuilds the screen in confirm mode with the
            // same result.
            offer.Click += (_, _) => ShowInstallationMismatch(result, true);
            root.Children.Add(LinkActions(offer, OtherComputersButton(), SignOutButton(), CancelButton()));
            primary = offer;
        }
        GoTo(OtherComputerView, root, primary);
    }

    private void ShowSwapsExhausted(ValidationResult result)
    {
        var others = OtherComputersButton();
        // Styled as primary but not created through Primary, so it is not the default button.
        others.Classes.Add(PrimaryClass);
        var root = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Heading(LicenseTexts.ChecksExhaustedTitle),
                Thin(LicenseTexts.ChecksExhaustedText(result), "SplashSwapsExhausted"),
                LinkActions(others, SignOutButton(), CancelButton()),
            },
        };
        GoTo(SwapsExhaustedView, root, others);
    }

    private void ShowRetry(string title, string message)
    {
        var retry = Primary("SplashRetryButton", LicenseTexts.TryAgainText);
        retry.Click += async (_, _) =>
        {
            // Shows the loading view at 60% and validates again without force; Present replaces
            // this screen with the outcome.
            ShowLoadingView();
            SetStep(LicenseTexts.PreparingText, 60);
            await BeginAsync(false);
        };
        var root = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Heading(title),
                Thin(message, "SplashRetryText"),
                LinkActions(retry, CancelButton()),
            },
        };
        GoTo(RetryView, root, retry);
    }

    // --- miscelânea da interface -------------------------------------------

    /// <summary>
    /// Roda um passo de entrada em conta com os botões desativados; erros
    /// aparecem em <paramref name="status"/> e os botões voltam a ficar ativos.
    /// </summary>
    private async Task ValidatingAsync(Button[] controls, TextBlock status, Func<Task<LoginStep>> step)
    {
        // The buttons are disabled and any previous error is cleared before the step runs.
        foreach (Button control in controls) control.IsEnabled = false;
        ShowStatus(status, null);

        LoginStep result;
        try { LoginStep step2 = await step(); result = step2; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Error("Falha ao validar a licença.", ex);
            // Any failure other than cancellation becomes an Error step with the generic
            // link-account text, so it shows in status like a server-reported error.
            result = new LoginStep(LoginStepKind.Error, null, LicenseTexts.LinkAccountFailedText);
        }

        // Buttons are re-enabled before the switch, so a screen that stays up is usable again.
        foreach (Button control in controls) control.IsEnabled = true;
        switch (result.Kind)
        {
            // A Result step with no Result attached does not match here and falls to the default
            // branch.
            case LoginStepKind.Result when result.Result is { } validation:
                Present(validation);
                break;
            case LoginStepKind.NeedsCode:
                // A new code prompt always starts in session-code mode.
                codeIsRecovery = false;
                ShowCode(null);
                break;
            default:
                // Error steps show their message; a null Error leaves the status hidden.
                ShowStatus(status, result.Error);
                break;
        }
    }

    // --- peças de interface --------------------------------------------------

    private Button Primary(string name, string text)
    {
        // IsDefault lets Enter trigger it; each screen builds at most one Primary button.
        var button = new Button { Name = name, Content = text, IsDefault = true, MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center };
        button.Classes.Add(PrimaryClass);
        return button;
    }

    private Button CancelButton()
    {
        var button = new Button { Name = "SplashCancelButton", Content = LicenseTexts.CancelText, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        button.Click += (_, _) =>
        {
            AppLog.Info("Splash cancelado pelo utilizador.");
            // Resolves RunAsync with null; ignored if a result has already been set.
            released.TrySetResult(null);
        };
        return button;
    }

    private Button PlanButton(bool primary)
    {
        // The primary flag decides only style and default-ness; both variants open the plan page.
        var button = primary
            ? Primary("SplashPlanButton", LicenseTexts.PlanText)
            : new Button { Name = "SplashPlanButton", Content = LicenseTexts.PlanText, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        button.Click += (_, _) => OpenMyAccount(LicenseLinks.PlanPath);
        return button;
    }

    private Button OtherComputersButton()
    {
        var button = new Button { Name = "SplashOtherComputersButton", Content = LicenseTexts.OtherComputersButtonText, HorizontalContentAlignment = HorizontalAlignment.Center };
        button.Click += (_, _) => OpenMyAccount(LicenseLinks.ComputersPath);
        return button;
    }

    private Button SignOutButton()
    {
        var button = new Button { Name = "SplashSignOutButton", Content = LicenseTexts.OtherAccountText, HorizontalContentAlignment = HorizontalAlignment.Center };
        button.Click += async (_, _) =>
        {
            // Disabled at once so sign-out cannot be sent twice; the login screen that follows is
            // built fresh.
            button.IsEnabled = false;
            // Without a session there is nothing to sign out of, and the login screen still
            // appears.
            if (session is not null) await session.SignOutAsync();
            ShowLogin(null);
        };
        return button;
    }

    private Button LinkButton(string name, string text, string path)
    {
        var button = new Button { Name = name, Content = text };
        button.Classes.Add(LinkClass);
        button.Click += (_, _) => OpenMyAccount(path);
        return button;
    }

    /// <summary>Abre uma página da conta no navegador.</summary>
    private void OpenMyAccount(string path) => LicenseLinks.Open(environment.Link(path));

    /// <summary>
    /// Every screen's heading gets the name SplashTitle; only one screen is in the tree at a time.
    /// </summary>
    private static TextBlock Heading(string text) => new()
    {
        Name = "SplashTitle",
        Text = text,
        FontFamily = BrandFont,
        FontWeight = FontWeight.SemiBold,
        FontSize = 18,
        Margin = new Thickness(0, 0, 0, 2),
    };

    private static TextBlock Thin(string text, string name) => new() { Name = name, Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13 };

    private static TextBlock Muted(string text, string name)
    {
        var block = new TextBlock { Name = name, Text = text, TextWrapping = TextWrapping.Wrap };
        block.Bind(TextBlock.ForegroundProperty, block.GetResourceObservable("UmbrellaTextBrush"));
        return block;
    }

    private static Button FooterLink(string name, string text, Action onClick)
    {
        var button = new Button { Name = name, Content = text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        button.Classes.Add(LinkClass);
        button.Click += (_, _) => onClick();
        return button;
    }

    private static TextBlock Themed(string text, string name)
    {
        var block = new TextBlock { Name = name, Text = text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        block.Bind(TextBlock.ForegroundProperty, block.GetResourceObservable("UmbrellaTextMutedBrush"));
        return block;
    }

    private static TextBlock StatusText(string name, string? value)
    {
        var text = new TextBlock { Name = name, TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("UmbrellaErrorBrush"));
        ShowStatus(text, value);
        return text;
    }

    private static void ShowStatus(TextBlock text, string? value)
    {
        // A null or empty value both clears and hides the block, so it takes no space in the
        // stack.
        text.Text = value ?? string.Empty;
        text.IsVisible = !string.IsNullOrEmpty(value);
    }

    /// <summary>
    /// Target ties the label to its field, and the top padding separates it from the control above.
    /// </summary>
    private static Label FieldLabel(string text, Control target) => new() { Content = text, Target = target, Padding = new Thickness(0, 4, 0, 0) };

    private static Control Docked(Control item, Dock dock)
    {
        // Returns the same control so it can be docked inline inside a collection initializer.
        DockPanel.SetDock(item, dock);
        return item;
    }

    private static StackPanel Actions(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (Button button in buttons) row.Children.Add(button);
        return row;
    }

    private static WrapPanel LinkActions(params Button[] buttons)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Each button's margin is overwritten with right and bottom spacing, so buttons that wrap
        // onto a new row keep their gaps.
        foreach (Button button in buttons) { button.Margin = new Thickness(0, 0, 8, 8); row.Children.Add(button); }
        return row;
    }
}

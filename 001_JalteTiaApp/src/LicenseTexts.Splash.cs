/*
 * Holds the startup screen's Portuguese wording as constants grouped by screen: steps, sign-in,
 * code entry, plan and trial, computer swap and retry. A few methods turn a license, account,
 * computer name or validation result into a line of text. Several bodies reuse one shared constant
 * while their titles differ. LicenseLinks pairs the screens' buttons with site paths.
 */
using JalteTia.Licensing;

namespace JalteTia.App.Services;

/// <summary>Texts of the startup screen (<see cref="Dialogs.SplashWindow"/>): its steps, sign-in,
/// code, trial, plan, computer-swap and retry screens.</summary>
internal static partial class LicenseTexts
{
    public const string ProductName = "JalteTia";
    public const string BuildDatePromise = "Versão ";
    public const string ModeOffline = "Modo offline";
    public const string TermsText = "Termos de uso";

    public const string LoadingText = "Carregando…";
    public const string ContactText = "Conferindo a licença…";
    public const string PreparingText = "Preparando o programa…";
    public const string OpeningText = "Abrindo…";
    public const string StartingTrialText = "Iniciando o teste grátis…";

    public const string EnterText = "Entrar";
    public const string LoginText = "Entre com a sua conta para usar o programa.";
    public const string EmailLabel = "E-mail, celular ou CPF";
    public const string PasswordLabel = "Senha";
    public const string ShowActionText = "Mostrar";
    public const string HideActionText = "Ocultar";
    public const string FillInEmailPasswordText = "Preencha o e-mail e a senha.";
    public const string CreateAccountText = "Criar conta";
    public const string ForgotPasswordText = "Esqueci a senha";
    public const string LinkAccountFailedText = "Não foi possível entrar agora. Tente de novo.";

    public const string AuthorizationCodeTitle = "Código de autorização";
    public const string AuthorizationCodeText = "Digite o código que enviamos por e-mail ou SMS.";
    public const string RecoveryCodeText = "Digite um dos seus códigos de recuperação.";
    public const string CodeLabel = "Código";
    public const string RecoveryCodeLabel = "Código de recuperação";
    public const string FillInCodeText = "Preencha o código.";
    public const string FillInRecoveryCodeText = "Preencha o código de recuperação.";
    /// <summary>
    /// These two texts switch between the recovery-code form and the sent-code form; each form has
    /// its own label and its own fill-in message.
    /// </summary>
    public const string UseRecoveryCodeText = "Usar um código de recuperação";
    public const string UseSessionCodeText = "Usar o código enviado";
    public const string ConfirmText = "Confirmar";
    public const string BackText = "Voltar";
    public const string CancelText = "Cancelar";

    public const string NoPlanTitle = "Sem plano";
    /// <summary>
    /// NoPlanText, TrialFinishedText, TrialText, TrialOfferedText and TrialNoteText are aliases. A
    /// const may only be set from another const, so each named source must be a constant string.
    /// </summary>
    public const string NoPlanText = PlanRequirement;
    public const string PlanText = "Ver planos";
    public const string SubscriptionInactiveTitle = "Assinatura inativa";
    public const string TrialExpiredTitle = "Teste encerrado";
    public const string TrialUnavailableTitle = "Teste indisponível";
    public const string TrialFinishedText = TrialUnavailable;
    public const string TrialTitle = "Teste grátis";
    public const string TrialText = PlanRequirementWithTrial;
    public const string TryFreeText = "Testar grátis";
    public const string TrialOfferedTitle = "Começar o teste grátis";
    public const string TrialOfferedText = TrialTerms;
    public const string TrialNoteText = TrialPrivacy;
    public const string TrialTermsText = "Política de privacidade";
    public const string StartTrialText = "Começar o teste";
    public const string NotNowText = "Agora não";

    public const string DifferentComputerTitle = "Licença em outro computador";
    public const string ActivateHereText = "Ativar neste computador";
    public const string OtherComputersButtonText = "Ver computadores";
    public const string OtherAccountText = "Entrar com outra conta";
    public const string ChecksExhaustedTitle = "Trocas esgotadas";

    public const string RetryTitle = "Sem conexão";
    /// <summary>
    /// OfflineText and UnreachableText are both ConnectToValidate, so those two screens differ only
    /// by title. ServerErrorText and UnavailableText share ServerUnavailable in the same way.
    /// </summary>
    public const string OfflineText = ConnectToValidate;
    public const string TryAgainText = "Tentar de novo";
    public const string UnreachableTitle = "Site fora de alcance";
    public const string UnreachableText = ConnectToValidate;
    public const string ServerErrorTitle = "Erro no servidor";
    public const string ServerErrorText = ServerUnavailable;
    public const string UnavailableTitle = "Validação indisponível";
    public const string UnavailableText = ServerUnavailable;

    /// <summary>The footer's version line.</summary>
    public static string VersionLine => BuildDatePromise + Version + " · " + Copyright;

    public static string AccountLine(LicenseInfo license) => LicenseLine(license);

    public static string SignedInLine(AccountInfo? account) => AccountLine(account);

    /// <summary>
    /// Prefixes the label to the name as given: "PC-01" becomes "Este computador: PC-01", and an
    /// empty name leaves only the label.
    /// </summary>
    public static string ComputerLine(string computer) => "Este computador: " + computer;

    public static string SubscriptionInactiveText(ValidationResult result) => InactiveSubscriptionMessage(result);

    public static string TrialExpiredText(ValidationResult result) => TrialEndedMessage(result);

    public static string InstallationMismatchText(ValidationResult result) => SeatInUseMessage(result);

    /// <summary>
    /// Opens with the same message as InstallationMismatchText, then adds a space and the next-swap
    /// text.
    /// </summary>
    public static string ChecksExhaustedText(ValidationResult result) => SeatInUseMessage(result) + " " + NextSwapText(result);

    /// <summary>
    /// Upper-cases the first character of SwapModeText and adds a period, so a text "abc" gives
    /// "Abc.". SwapModeText is called twice with the same argument and must return at least one
    /// character, or indexing [0] throws.
    /// </summary>
    public static string SwapsLeftText(int? swapsLeft) => char.ToUpper(SwapModeText(swapsLeft)[0]) + SwapModeText(swapsLeft)[1..] + ".";
}

/// <summary>The site pages the startup screen links to.</summary>
internal static partial class LicenseLinks
{
    /// <summary>
    /// Each path aliases a SiteLinks constant, so those must be const as well. TrialTermsPath opens
    /// the privacy page, matching the "Política de privacidade" label of TrialTermsText.
    /// </summary>
    public const string SignupPath = SiteLinks.SignUp;
    public const string RecoverPasswordPath = SiteLinks.Password;
    public const string PlanPath = SiteLinks.Plans;
    public const string ComputersPath = SiteLinks.Account;
    public const string TrialTermsPath = SiteLinks.Privacy;
}

/*
 * Holds two helpers for the licence screens: LicenseTexts, which keeps fixed Portuguese messages
 * and turns a LicenseInfo, AccountInfo or ValidationResult into display sentences, and
 * LicenseLinks, which opens a licence page address in the default browser. Every date is converted
 * to local time and formatted with the pt-BR culture, whatever the system culture is. Optional
 * fields of a result never fail a message: each has its own fallback text or is left out. Opening
 * a link only logs a warning when no handler can start, so the caller goes on.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using JalteTia.Licensing;

namespace JalteTia.App.Services;

/// <summary>
/// Textos da licença — puros, sem UI, testáveis. Fica fora da janela porque o que se
/// conta na tela sobre a própria licença (prazo do teste, sua pendência na conta,
/// vagas em uso) não pode depender de montar uma janela para ser conferido.
/// </summary>
internal static partial class LicenseTexts
{
    public const string Copyright = "© 2026 Cedro Geotecnologia";
    public const string DevelopmentMode = "Modo de desenvolvimento";
    public const string SameAccountHint = "Use a mesma conta do site e do app UMap.";
    public const string PlanRequirement = "O Cedro CAD é do plano Enterprise ou do plano Cedro CAD (mensal ou anual).";
    public const string PlanRequirementWithTrial = "O Cedro CAD é do plano Enterprise ou do plano Cedro CAD (mensal ou anual). Você pode testar o programa completo por 7 dias, grátis e sem cartão.";
    public const string TrialTerms = "O teste começa agora e dura 7 dias. Ele fica preso à sua conta e a este computador: cada conta e cada computador testam uma vez só, e trocar de conta não libera outro teste.";
    public const string TrialPrivacy = "Para isso, o programa envia ao site, cifrada, a identificação do equipamento (chip de segurança, placa-mãe, disco e rede). Nenhum arquivo ou desenho é enviado.";
    public const string CheckingComputer = "Conferindo este computador…";
    public const string TrialUnavailable = "O teste grátis não está disponível para esta conta ou este computador.";
    public const string ClockRolledBack = "O relógio do computador voltou para antes da última verificação da licença. Acerte a data e a hora do Windows e conecte-se à internet para validar de novo.";
    public const string InstallationTampered = "Instalação alterada: reinstale o Cedro CAD. Um arquivo do programa foi trocado, alterado ou está sem a assinatura da Cedro. Baixe o instalador no site e instale de novo; seus desenhos, preferências e a conta não são afetados. (UC-L06)";
    public const string UnlicensedLimits = "Sem licença: os desenhos abrem e salvam, mas salvar como arquivo novo, exportar, plotar, importar, Georreferenciamento, REURB, Terreno e o Assistente IA pedem a licença.";
    public const string InstallationTamperedShort = "Instalação alterada: reinstale o Cedro CAD. Até lá o programa fica sem licença; os desenhos abrem e salvam.";
    public const string ClockRolledBackShort = "O relógio do computador voltou para antes da última verificação: acerte a data e a hora e conecte-se à internet. Até lá o programa fica sem licença.";
    public const string ConnectToValidate = "Conecte-se à internet para validar a licença do Cedro CAD.";
    public const string ServerUnavailable = "O site da Cedro não conseguiu validar a licença agora. Tente de novo em alguns minutos.";
    public const string LicenseNoLongerValid = "A licença do Cedro CAD não está mais válida. Salve seu trabalho; a licença será pedida de novo na próxima abertura.";
    public const string SignOutWarning = "Sair encerra a sessão neste computador e libera a licença para outro. O Cedro CAD continua aberto, mas a licença só volta a valer quando você entrar de novo.";

    // Uma vez só: cultura e versão não engordam o laço da janela, e a
    // hora sai na cultura pt-BR mesmo onde o sistema usa outra.
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Read once from the assembly attribute, with "0.0.0" when it is missing; the split on '+'
    /// drops build metadata, so "1.4.2+abc123" becomes "1.4.2".
    /// </summary>
    private static readonly string InformationalVersion =
        (typeof(LicenseTexts).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? "0.0.0").Split('+')[0];

    public static string Version => InformationalVersion;

    /// <summary>
    /// The "g" pattern is the culture's short date plus short time, so in pt-BR this gives
    /// day/month/year followed by 24-hour time.
    /// </summary>
    public static string FormatInstant(DateTimeOffset instant) =>
        instant.ToLocalTime().ToString("g", Culture);

    /// <summary>
    /// Shows the abbreviated pt-BR weekday, day/month and 24-hour time, with no year.
    /// </summary>
    public static string FormatShortDay(DateTimeOffset instant) =>
        instant.ToLocalTime().ToString("ddd, dd/MM HH:mm", Culture);

    public static string LicenseLine(LicenseInfo info) => $"Nome no contrato: {info.Nome} · Plano: {info.Plano}";
    /// <summary>
    /// Returns an empty string for a null account so the caller can show the line as blank; an
    /// email that is empty or only whitespace leaves just the name.
    /// </summary>
    public static string AccountLine(AccountInfo? account) =>
        account is null
            ? string.Empty
            : !string.IsNullOrWhiteSpace(account.Email)
                ? $"Conta: {account.Nome} · {account.Email}"
                : "Conta: " + account.Nome;
    /// <summary>
    /// A missing computer name reads "outro computador", and the last-access clause is added only
    /// when InUseLastSeen has a value, so the sentence always ends in a single period.
    /// </summary>
    public static string SeatInUseMessage(ValidationResult result) =>
        "A licença está em uso em " + (result.InUseComputer ?? "outro computador")
        + (result.InUseLastSeen is { } last
            ? ", último acesso em " + FormatInstant(last) + "."
            : ".");
    /// <summary>
    /// Without TrialEnded the result is just "O período de teste grátis se encerrou."; with a date,
    /// the day from FormatShortDay is inserted before the period.
    /// </summary>
    public static string TrialEndedMessage(ValidationResult result) =>
        "O período de teste grátis se encerrou"
        + (result.TrialEnded is { } ended
            ? " em " + FormatShortDay(ended)
            : "")
        + ".";
    public static string InactiveSubscriptionMessage(ValidationResult result) =>
        "Seus desenhos continuam abrindo e salvando. A assinatura não está ativa para "
        + (result.InUseComputer ?? "este computador") + ".";
    /// <summary>
    /// Arm order matters: null is caught first, then zero and negatives share "no other seats", 1
    /// gets the singular wording, and any other count uses the plural, so 3 gives "3 trocas".
    /// </summary>
    public static string SwapModeText(int? mode) => mode switch
    {
        null => "modo de revezamento desconhecido",
        <= 0 => "esta licença não tem outras vagas para trocar",
        1 => "o contrato autoriza 1 troca a cada 30 dias",
        _ => $"o contrato autoriza {mode} trocas a cada 30 dias",
    };
    public static string NextSwapText(ValidationResult result) =>
        "próximo revezamento possível: "
        + (result.NextSwap is { } next ? FormatShortDay(next) : "indisponível")
        + ".";
    /// <summary>
    /// The link is inserted verbatim between the fixed prefix and the closing period.
    /// </summary>
    public static string PaymentText(string paymentLink) => "Encerrar sessão para continuar. " + paymentLink + ".";
    /// <summary>
    /// The deadline sentence of the offline notice: until when the cached licence still holds.
    /// </summary>
    public static string Trial(DateTimeOffset until) =>
        " O acesso offline vale até " + FormatInstant(until) + ".";
    /// <summary>
    /// Uses the same local-time "g" formatting as FormatInstant, so the status and the full message
    /// show the same instant identically.
    /// </summary>
    public static string ClockBlockedStatus(DateTimeOffset blocked) =>
        "Relógio do Windows voltou — bloqueado em " + blocked.ToLocalTime().ToString("g", Culture);
    public static string ClockBlockedMessage(DateTimeOffset blocked) =>
        "O relógio do Windows voltou para antes da última validação confiável. Ajuste a data em Configurações › Data e hora e reconecte-se. Bloqueado em "
        + FormatInstant(blocked) + ".";
}

/// <summary>
/// Abre os endereços das páginas de licença no navegador padrão. A ação pode ser
/// trocada por quem precisar de outro abridor.
/// </summary>
internal static partial class LicenseLinks
{
    /// <summary>
    /// A settable static delegate, so another opener, such as one that only records the Uri, can
    /// replace the default, which starts no process.
    /// </summary>
    public static Action<Uri> Open { get; set; } = static target =>
    {
        try
        {
            // Shell execution lets Windows choose the handler for the URI scheme; the returned
            // Process may be null, and when present it is disposed at once to release its handle.
            Process.Start(new ProcessStartInfo { FileName = target.AbsoluteUri, UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Sem abridor, fica só o registro no log.
            AppLog.Warn("Não foi possível abrir o destino da licença: " + target.AbsoluteUri + " — " + e.Message);
        }
    };
}

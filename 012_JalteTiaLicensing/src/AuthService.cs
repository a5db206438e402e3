/*
 * Login-flow enumerations and the fixed Portuguese messages shown to the user for the failures
 * they name.
 */
namespace JalteTia.Licensing;

public enum LoginStepKind
{
    Done,
    NeedsCode,
    Error,
    // Nome que o app (splash) usa para o passo concluído.
    Result = Done,
}

public enum AuthStatus
{
    Ok,
    Requires2FA,
    EmailNotConfirmed,
    InvalidCredentials,
    InvalidCode,
    TooManyAttempts,
    Refused,
    SessionEnded,
    NoConnection,
    ServerError,
    // Os mesmos casos com os nomes que LicenseMonitor usa.
    Offline = NoConnection,
    /// <summary>
    /// Offline and RateLimited are aliases holding the same values as NoConnection and
    /// TooManyAttempts, so they compare equal and Enum.ToString may print either name.
    /// </summary>
    RateLimited = TooManyAttempts,
}

/// <summary>
/// Being const, these texts are copied into calling assemblies at compile time, so editing one
/// takes effect only after the callers are rebuilt.
/// </summary>
public static class LoginMessages
{
    public const string EmailNotConfirmed =
        "Confirme seu e-mail antes de entrar. Verifique sua caixa de entrada.";
    public const string InvalidCredentials = "E-mail, CPF/CNPJ ou senha incorretos.";
    public const string TooManyAttempts = "Muitas tentativas. Aguarde alguns minutos e tente de novo.";
    public const string Refused = "O site recusou a entrada. Tente de novo mais tarde.";
    public const string InvalidCode = "Código incorreto. Confira e tente de novo.";
    /// <summary>
    /// CodeExpired and BadLicense have no AuthStatus member of the same name, unlike the other
    /// texts here.
    /// </summary>
    public const string CodeExpired = "O código expirou. Entre de novo com o e-mail e a senha.";
    public const string NoConnection =
        "Sem conexão com a internet. Confira a rede e tente de novo.";
    public const string ServerError =
        "O site da Contoso não respondeu. Tente de novo em alguns minutos.";
    public const string BadLicense =
        "A licença recebida do site não confere com este computador. Tente de novo; se continuar, fale com o suporte da Contoso.";
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTia.Licensing;

/// <summary>Resultado de um passo do login/cadastro (mesmo formato do login).</summary>
public sealed record LoginStep(LoginStepKind Kind, ValidationResult? Result = null, string? Error = null);

/// <summary>
/// Sessão de uso da licença numa máquina: ciclo de trial, checkout/renovação, login/SCA .
/// O hardware id é resolvido internamente pelo serviço.
/// </summary>
public interface ILicenseSession
{
    /// <summary>
    /// Account state can be read at any time, before or after validation.
    /// </summary>
    AccountInfo? Account { get; }
    /// <summary>
    /// Null until a validation, trial start or login step has produced a result.
    /// </summary>
    ValidationResult? Last { get; }
    string ComputerName { get; }
    /// <summary>
    /// Null when no remaining access time is known for this session.
    /// </summary>
    System.TimeSpan? AccessRemaining { get; }

    /// <summary>Valida a licença para esta máquina. Se já estiver liberada, é o caminho normal.</summary>
    Task<ValidationResult> ValidateAsync(bool transfer = false, CancellationToken ct = default);

    /// <summary>Inicia o trial — só na primeira execução sem regra alguma vinculada ('trial' e 'teste_vencido').</summary>
    Task<ValidationResult> StartTrialAsync(CancellationToken ct = default);

    /// <summary>Login com e-mail/celular/CPF + senha. Pode responder código de confirmação ou 2FA.</summary>
    Task<LoginStep> LoginAsync(string identifier, string password, CancellationToken ct = default);

    /// <summary>Envia o código de confirmação/2FA recebido por e-mail ou SMS.</summary>
    Task<LoginStep> SubmitCodeAsync(string code, CancellationToken ct = default);

    /// <summary>Envia o código de recuperação de login (2FA) quando não tem acesso ao aparelho.</summary>
    Task<LoginStep> SubmitRecoveryCodeAsync(string recoveryCode, CancellationToken ct = default);

    /// <summary>Renova o token SCA imediatamente (novo).</summary>
    Task<AuthStatus> RefreshAccessAsync(CancellationToken ct = default);

    // ---------------------------------------------------------------------
    // Perfil (drawer do plugin): foto local.
    // ---------------------------------------------------------------------
    byte[]? Photo { get; }
    /// <summary>
    /// Returns whether the profile was refreshed; force asks for a refresh even when a local photo
    /// is already held.
    /// </summary>
    Task<bool> RefreshProfileAsync(bool force = false, CancellationToken ct = default);

    /// <summary>
    /// Encerra a sessão começando pelo não-idempotente: primeiro o logout único do JalteTia NET
    /// (<c>POST /v1/logout</c>), e só se ele confirmar (200/204/401), os passos locais (encerra a
    /// licença nuvem, apaga SCA/perfil/etc.). Se o servidor não confirmar, aborta e mantém a
    /// sessão (lança exceção).
    /// </summary>
    Task SignOutAsync(CancellationToken ct = default);

    /// <summary>
    /// Renova o token SCA do usuário (<c>POST /v1/token</c>) e devolve um access token válido,
    /// ou <c>null</c> se não há login ativo. <paramref name="renew"/> renova agora mesmo.
    /// </summary>
    Task<string?> AccessTokenAsync(bool renew = false, CancellationToken ct = default) => Task.FromResult<string?>(null);
}

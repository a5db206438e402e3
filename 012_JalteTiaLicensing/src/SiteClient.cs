using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace JalteTia.Licensing;

/// <summary>Client HTTP do contrato com as edge functions do site (docs/site_server_contract.md
/// §5.7/§5.8). O token da sessão sai no header <c>Authorization</c> — nunca em URL nem em log de
/// aplicação/diagnóstico (contrato §6.2).</summary>
public sealed class SiteClient
{
  /// <summary>Tipo de cliente do edge (<c>clientes_politica</c>): o canal pró em .NET.</summary>
  public const string ClientType = "jaltetia";

  /// <summary>Timeout por requisição (contrato §6.5): 10 s.</summary>
  public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

  /// <summary>Teto de bytes da foto de perfil baixada (contrato §5.2: 5 MB); IGUALDADE aceita — só
  /// passar do teto rejeita.</summary>
  public const int MaxPhotoBytes = 5242880;

  private readonly HttpClient _http;

  public SiteClient(HttpClient http)
  {
    // A null client is rejected at construction, so later calls never check _http.
    ArgumentNullException.ThrowIfNull(http);
    _http = http;
  }

  /// <summary>cria o <see cref="HttpClient"/> do produto: base do site, timeout de 10 s e
  /// <c>User-Agent</c> com o ProductVersion (contrato §6.5). <paramref name="handler"/> deixa o
  /// chamador injetar um <see cref="HttpMessageHandler"/> estável (não é descartado junto com o
  /// cliente); quando <c>null</c>, usa o handler padrão de <c>new HttpClient()</c>.</summary>
  public static HttpClient CreateHttpClient(Uri siteBase, string version, HttpMessageHandler? handler = null)
  {
    ArgumentNullException.ThrowIfNull(siteBase);
    // With an injected handler, disposeHandler is false, so disposing this client leaves the
    // caller's handler usable by later clients.
    var client = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
    client.BaseAddress = siteBase;
    client.Timeout = Timeout;
    // Only the part before '+' goes into the User-Agent, so "1.4.2+abc" sends
    // "jaltetia/1.4.2". A null version sends "jaltetia/0.0.0".
    var upstream = (version ?? "0.0.0").Split('+')[0];
    client.DefaultRequestHeaders.UserAgent.ParseAdd($"jaltetia/{upstream}");
    return client;
  }

  // ----------------------------------------------------- auth

  /// <summary>1ª volta do login: e-mail OU @usuario + senha + label do dispositivo.
  /// <c>ok</c> = sessão aberta; <c>requires_2fa</c> = recado para a fase 2.</summary>
  public Task<AuthResponse> LoginAsync(string identifier, string password, string deviceName, CancellationToken ct = default)
    => PostAuthAsync("auth-login",
      new { identifier, password, device_name = deviceName, client_type = ClientType },
      AuthKind.Login, ct);

  /// <summary>2ª volta (código TOTP de 6 dígitos) — requer o <paramref name="preAuthToken"/>
  /// guardado em memória da 1ª volta.</summary>
  public Task<AuthResponse> LoginTwoFactorAsync(string preAuthToken, string code, string deviceName, CancellationToken ct = default)
    => PostAuthAsync("auth-login-2fa",
      new { pre_auth_token = preAuthToken, code, device_name = deviceName, client_type = ClientType },
      AuthKind.Code, ct);

  /// <summary>2ª volta (recovery code — o edge normaliza maiúsculas/sem "-").</summary>
  public Task<AuthResponse> LoginRecoveryAsync(string preAuthToken, string recoveryCode, string deviceName, CancellationToken ct = default)
    => PostAuthAsync("auth-login-recovery",
      new { pre_auth_token = preAuthToken, recovery_code = recoveryCode, device_name = deviceName, client_type = ClientType },
      AuthKind.Code, ct);

  /// <summary>Rotação do refresh token (contrato §6.1) — devolve par novo; o anterior já foi
  /// invalidado. <c>session_invalid</c> → apaga o token salvo e pede login de novo.</summary>
  public Task<AuthResponse> RefreshAsync(string refreshToken, CancellationToken ct = default)
    => PostAuthAsync("auth-refresh", new { refresh_token = refreshToken }, AuthKind.Refresh, ct);

  /// <summary>Encerra a sessão do access token atual (esta máquina). Best-effort: sem rede/token
  /// inválido só retorna <c>false</c> e o logout local continua.</summary>
  public async Task<bool> LogoutAsync(string accessToken, CancellationToken ct = default)
  {
    try
    {
      using var req = new HttpRequestMessage(HttpMethod.Post, "functions/v1/auth-logout");
      req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
      using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
      // Only a 2xx counts as a logout. The body is never read.
      return resp.IsSuccessStatusCode;
    }
    catch (Exception ex) when (IsNetworkFault(ex, ct))
    {
      return false;
    }
  }

  /// <summary><c>GET /functions/v1/user</c> (contrato §6.1): perfil do dono da sessão — nome, e-mail
  /// e URL da foto. <see langword="null"/> em falha de rede, status não-2xx ou envelope inesperado:
  /// a aba "Perfil" degrada para <c>--</c>.</summary>
  public async Task<UserProfile?> GetUserAsync(string accessToken, CancellationToken ct = default)
  {
    const string endpoint = "functions/v1/user";
    try
    {
      using var req = new HttpRequestMessage(HttpMethod.Get, endpoint);
      req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
      using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
      if (!resp.IsSuccessStatusCode)
        return null;
      var root = await ReadJsonAsync(resp, ct).ConfigureAwait(false);
      // envelope com o objeto aninhado ou o campo direto na raiz — aceita os dois formatos.
      var rootUserValue = root.JsonGetValue("user");
      // If the root has no user object, the root itself is read as the profile. Any non-object
      // yields null.
      var u = rootUserValue.ValueKind == JsonValueKind.Object
        ? rootUserValue
        : root;
      return u.ValueKind == JsonValueKind.Object
        ? new UserProfile(Name: u.JsonGetString("name"), Email: u.JsonGetString("email"), PhotoUrl: u.JsonGetString("photo_url"))
        : null;
    }
    catch (Exception ex) when (IsNetworkFault(ex, ct))
    {
      return null;
    }
  }

  /// <summary>Busca os bytes da foto de perfil pela URL devolvida em <see cref="GetUserAsync"/>
  /// (<c>photo_url</c>). Degrada para <c>null</c> sem lançar (uma falha aqui não pode derrubar a aba
  /// "Perfil" nem o fluxo de licença). <paramref name="url"/> absoluta (http/https) é usada
  /// literalmente; relativa, resolve contra a <c>BaseAddress</c> do <see cref="HttpClient"/>.</summary>
  public async Task<byte[]?> DownloadPhotoAsync(string url, CancellationToken ct = default)
  {
    // Relative URLs pass this check and resolve against BaseAddress. Absolute URLs with any scheme
    // other than http or https return null before any request is sent.
    if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri) ||
        (uri.IsAbsoluteUri && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
      return null;
    try
    {
      using var resp = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
      // Content-Length is only a pre-check and is skipped when the header is absent. The length
      // check after download is what enforces the cap.
      if (!resp.IsSuccessStatusCode || resp.Content.Headers.ContentLength > MaxPhotoBytes)
        return null;
      var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
      // An empty body returns null. Exactly MaxPhotoBytes is accepted; one byte more is rejected.
      return (bytes.Length is > 0 and var n && n <= MaxPhotoBytes) ? bytes : null;
    }
    catch (Exception ex) when (IsNetworkFault(ex, ct) || ex is InvalidOperationException)
    {
      return null;
    }
  }

  // ----------------------------------------------------- license (§5.7)

  /// <summary>Pede a licença do computador atual (edge <c>license-info</c>). Falha de rede/timeout
  /// vira <see cref="LicenseStatus.NoConnection"/>; 401 vira <see cref="LicenseStatus.SessionInvalid"/>
  /// (o chamador apaga a sessão e volta ao login — mesma regra do <see cref="RefreshAsync"/>); os
  /// demais status são mapeados sem lançar.</summary>
  public Task<LicenseResponse> RequestLicenseAsync(
    string accessToken, string computerId, string computerName, bool transfer, CancellationToken ct = default)
    => RequestLicenseAsync(accessToken, computerId, computerName, transfer, null, ct);

  /// <summary>Variante com o relatório de integridade (versão/achado/depurador) somado ao corpo: os
  /// campos só vão quando o chamador tem o que reportar — um edge sem o suporte simplesmente
  /// ignora.</summary>
  public async Task<LicenseResponse> RequestLicenseAsync(
    string accessToken, string computerId, string computerName, bool transfer,
    LicenseClientReport? report, CancellationToken ct = default)
  {
    // The report fields are added only when a report exists. Without one, the body holds just
    // computer_id, computer_name and transfer.
    object body = report is not null
      ? new
      {
        computer_id = computerId,
        computer_name = computerName,
        transfer,
        version = report.Version,
        integrity = report.Integrity,
        integrity_problems = report.IntegrityProblems,
        debugger = report.Debugger,
      }
      : new { computer_id = computerId, computer_name = computerName, transfer };
    return await PostLicenseAsync("functions/v1/license-info", accessToken, body, ct).ConfigureAwait(false);
  }

  // ----------------------------------------------------- trial (§5.8)

  /// <summary>Pede o desafio de trial (1ª volta): <c>POST trial-info</c> com corpo vazio. <c>null</c>
  /// em falha de rede, status não-2xx ou desafio ausente (o coordenador cai no degradado).</summary>
  public async Task<string?> RequestTrialChallengeAsync(string accessToken, CancellationToken ct = default)
  {
    try
    {
      // The body is sent as an empty JSON object, {}, not as a missing body.
      using var req = new HttpRequestMessage(HttpMethod.Post, "functions/v1/trial-info") { Content = JsonContent.Create(new { }) };
      req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
      using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
      if (!resp.IsSuccessStatusCode)
        return null;
      var root = await ReadJsonAsync(resp, ct).ConfigureAwait(false);
      var raw = root.JsonGetString("challenge");
      // An empty challenge string is treated the same as a missing one.
      return string.IsNullOrEmpty(raw) ? null : raw;
    }
    catch (Exception ex) when (IsNetworkFault(ex, ct))
    {
      return null;
    }
  }

  /// <summary>Inicia o trial nesta máquina (2ª volta): <c>POST trial-start</c> com a prova HMAC.
  /// A resposta passa pelo mesmo mapeamento de status da licença (sem lançar — o coordenador decide
  /// o que mostrar).</summary>
  public Task<LicenseResponse> StartTrialAsync(
    string accessToken, string computerId, string computerName, string proof, CancellationToken ct = default)
    => PostLicenseAsync("functions/v1/trial-start", accessToken,
      new { computer_id = computerId, computer_name = computerName, proof },
      ct);

  // ----------------------------------------------------

  private async Task<LicenseResponse> PostLicenseAsync(string endpoint, string accessToken, object body, CancellationToken ct)
  {
    try
    {
      // Passing body.GetType() makes the serializer see the anonymous type's properties rather
      // than a bare object.
      using var req = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = JsonContent.Create(body, body.GetType(), options: JsonHelpers.SerializerOptions) };
      req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
      using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
      var status = resp.StatusCode;
      // Data do Date header da resposta — o frescor do snapshot aceito no boot usa o relógio do
      // servidor, não o deste PC.
      var serverDate = resp.Headers.Date;
      var root = await ReadJsonAsync(resp, ct).ConfigureAwait(false);
      // The Date header is attached after mapping, so every status, not only Ok, carries the
      // server's clock.
      return Map(status, root) with { ServerDate = serverDate };
    }
    catch (Exception ex) when (IsNetworkFault(ex, ct))
    {
      return new LicenseResponse(LicenseStatus.NoConnection);
    }
  }

  private static LicenseResponse Map(HttpStatusCode status, JsonElement body)
  {
    // Resposta empacotada em `data`: desembrulha quando a raiz não traz `error` nem `grant`.
    if (body.ValueKind == JsonValueKind.Object)
    {
      var inner = body.JsonGetValue("data");
      // The body is unwrapped only when the root has neither error nor grant. A root that carries
      // its own result wins over a data sibling.
      if (inner.ValueKind == JsonValueKind.Object && body.JsonGetString("error") is null && body.JsonGetString("grant") is null)
        body = inner;
    }
    var error = body.JsonGetString("error");
    var message = body.JsonGetString("mensagem") ?? body.JsonGetString("message");
    var swaps = body.JsonGetInt("swaps_left");
    switch ((int)status)
    {
      case 200:
        var grant = body.JsonGetString("grant");
        // A 200 without a grant is treated as a server error, not as success.
        if (string.IsNullOrEmpty(grant))
          return new LicenseResponse(LicenseStatus.ServerError) { Message = message };
        // `plan` é OPCIONAL — versões antigas do edge não mandam, e o cliente cai no default sem quebrar.
        var ok = new LicenseGrant(grant,
          body.JsonGetString("key_id"),
          body.JsonGetTime("expires_at"),
          body.JsonGetTime("renew_at"),
          body.JsonGetValue("plan").JsonGetString("name"),
          swaps);
        return new LicenseResponse(LicenseStatus.Ok) { Grant = ok, SwapsLeft = swaps };

      case 401:
        return new LicenseResponse(LicenseStatus.SessionInvalid) { Message = message };
      case 403:
        var trialInfo = body.JsonGetValue("trial_info");
        var trial = trialInfo.JsonGetString("trial");
        // Unknown or missing 403 error codes fall back to ServerError. A missing or unrecognised
        // trial value becomes TrialState.Nenhum.
        return new LicenseResponse(error switch
        {
          "session_wrong_client" => LicenseStatus.SessionWrongClient,
          "no_plan" => LicenseStatus.NoPlan,
          "trial_already_used" => LicenseStatus.TrialRefused,
          _ => LicenseStatus.ServerError,
        }) { Message = message, HttpStatus = 403, Trial = trial switch
        {
          "available" => TrialState.Disponivel,
          "ended" => TrialState.Terminado,
          _ => TrialState.Nenhum,
        }, TrialEnded = trialInfo.JsonGetTime("trial_ended_at") };

      case 409:
        if (error == "trial_in_use_other")
          // 409 `trial_in_use_other` (contrato §5.8)
          return new LicenseResponse(LicenseStatus.TrialOtherComputer)
          {
            Message = message,
            InUseName = body.JsonGetValue("in_use").JsonGetString("name"),
          };
        if (error == "swaps_exhausted")
          return new LicenseResponse(LicenseStatus.SwapsExhausted)
          {
            Message = message,
            NextSwap = body.JsonGetTime("next_swap_available_at"),
            SwapsLeft = 0,
          };

        // Any other 409 error code, including none, is read as the licence being in use on another
        // computer.
        var inUse = body.JsonGetValue("in_use");
        return new LicenseResponse(LicenseStatus.OtherComputer)
        {
          Message = message,
          InUseName = inUse.JsonGetString("name"),
          InUseLastSeen = inUse.JsonGetTime("last_seen_at"),
          SwapsLeft = swaps,
        };

      case 503:
        return new LicenseResponse(LicenseStatus.Unavailable) { Message = message, HttpStatus = 503 };
      default:
        // Statuses with no case, such as 400, 404 or 500, become ServerError with the raw HTTP
        // code kept.
        return new LicenseResponse(LicenseStatus.ServerError) { Message = message, HttpStatus = (int)status };
    }
  }

  private async Task<AuthResponse> PostAuthAsync(string endpoint, object body, AuthKind kind, CancellationToken ct)
  {
    try
    {
      using var content = JsonContent.Create(body, body.GetType(), options: JsonHelpers.SerializerOptions);
      using var resp = await _http.PostAsync(endpoint, content, ct).ConfigureAwait(false);
      var status = resp.StatusCode;
      // sem corpo de resposta de auth em nenhum nível de diagnóstico/log
      var root = await ReadJsonAsync(resp, ct).ConfigureAwait(false);
      var message = root.JsonGetString("message");
      var envelope = root.JsonGetValue("data");

      return (int)status switch
      {
        // 2xx: o sub-objeto `data` traz o recado da 2ª volta ou os tokens
        >= 200 and < 300 when envelope.JsonGetBool("requires_2fa") =>
          envelope.JsonGetString("pre_auth_token") is { Length: > 0 } preAuth
            ? new AuthResponse(AuthStatus.Requires2FA, null, preAuth, message)
            : new AuthResponse(AuthStatus.ServerError, null, null, message),
        >= 200 and < 300 =>
          FromTokens(envelope) is { } tokens
            ? new AuthResponse(AuthStatus.Ok, tokens, null, message)
            : new AuthResponse(AuthStatus.ServerError, null, null, message),

        // 4xx: a mensagem do site pode repetir dados da requisição — nunca entra em log de aplicação.
        401 => root.JsonGetValue("data") is var raw
              && raw.ValueKind != JsonValueKind.Undefined
              && raw.GetRawText().Contains("email_not_confirmed", StringComparison.OrdinalIgnoreCase)
          ? new AuthResponse(AuthStatus.EmailNotConfirmed, null, null, message)
          : new AuthResponse(kind switch
          {
            AuthKind.Code => AuthStatus.InvalidCode,
            AuthKind.Refresh => AuthStatus.SessionEnded,
            _ => AuthStatus.InvalidCredentials,
          }, null, null, message),
        429 => new AuthResponse(AuthStatus.TooManyAttempts, null, null, message),
        403 => new AuthResponse(AuthStatus.Refused, null, null, message),

        _ => new AuthResponse(AuthStatus.ServerError, null, null, message),
      };
    }
    catch (Exception ex) when (IsNetworkFault(ex, ct))
    {
      return new AuthResponse(AuthStatus.NoConnection, null, null, null);
    }
  }

  private static AuthTokens? FromTokens(JsonElement el)
  {
    var token = el.JsonGetString("access_token");
    var refresh = el.JsonGetString("refresh_token");
    // Both tokens are required. A missing or empty one makes the whole reply count as a server
    // error upstream.
    if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(refresh))
      return null;
    // An absolute expires_at wins. Otherwise expires_in counts from the local clock, for example
    // 900 gives now plus 15 minutes. With neither field, it is now plus 3600 s.
    var expiresAt = el.JsonGetTime("expires_at") ?? DateTimeOffset.UtcNow.AddSeconds(el.JsonGetInt("expires_in") ?? 3600);
    var profile = el.JsonGetValue("user");
    var account = profile.ValueKind == JsonValueKind.Object
      ? new AccountInfo(profile.JsonGetString("name") ?? string.Empty,
          profile.JsonGetString("email") ?? string.Empty,
          profile.JsonGetString("photo_url") ?? string.Empty)
      : null;
    // A user object without name, email or photo_url still yields an account, with empty strings
    // in those fields.
    return new AuthTokens(token!, expiresAt, refresh!, el.JsonGetTime("session_id"), account);
  }

  private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage resp, CancellationToken ct)
  {
    var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    if (string.IsNullOrWhiteSpace(text))
      return default;
    try
    {
      using var doc = JsonDocument.Parse(text);
      // Clone is needed because the document is disposed when this block exits.
      return doc.RootElement.Clone();
    }
    catch (JsonException)
    {
      return default;
    }
  }

  /// <summary>Erro transitório de transporte (cobre <see cref="HttpRequestException"/>, SSL, DNS,
  /// timeout do cliente) que NÃO foi o usuário cancelar — quem cancela (logout salvo, app fechando)
  /// não merece virar rede e gravar checkpoint.</summary>
  private static bool IsNetworkFault(Exception ex, CancellationToken ct)
    => ex is HttpRequestException or IOException
      || (ex is TaskCanceledException && !ct.IsCancellationRequested);

  /// <summary>
  /// The kind only changes how a 401 is reported. Login gives bad credentials, a code step gives an
  /// invalid code, and Refresh gives an ended session.
  /// </summary>
  private enum AuthKind
  {
    Login,
    Code,
    Refresh,
  }
}

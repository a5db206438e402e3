using System.Text.Json.Serialization;

namespace JalteTia.Licensing;

/// <summary>
/// Conteúdo do token de licença.
/// </summary>
public sealed record LicensePayload
{
    /// <summary>Versão da estrutura — <see cref="LicenseToken.Verify"/> aceita só <c>1</c>.</summary>
    public int V { get; init; }

    public string App { get; init; } = string.Empty;

    /// <summary>
    /// Serialized as a string holding an unsigned 64-bit number.
    /// </summary>
    [JsonConverter(typeof(UlongString))]
    public string Lid { get; init; } = string.Empty;

    public string Kid { get; init; } = string.Empty;

    [JsonConverter(typeof(UlongString))]
    public string Conta { get; init; } = string.Empty;

    /// <summary>
    /// Descriptive fields; Verify never checks them.
    /// </summary>
    public string Nome { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Plano { get; init; } = string.Empty;
    /// <summary>
    /// Verify does not check PlanoAte or Teste.
    /// </summary>
    public bool Teste { get; init; }

    /// <summary>Identificação do equipamento para o qual a licença foi emitida.</summary>
    public string Computador { get; init; } = string.Empty;

    /// <summary>
    /// ValidaAte and EmitidaEm are the only dates Verify compares with the current time.
    /// </summary>
    [JsonConverter(typeof(Utc))]
    public DateTimeOffset EmitidaEm { get; init; }

    [JsonConverter(typeof(Utc))]
    public DateTimeOffset ValidaAte { get; init; }

    [JsonConverter(typeof(UtcNullable))]
    public DateTimeOffset? PlanoAte { get; init; }
}

using System.Text.Json.Serialization;

namespace JalteTia.Licensing;

/// <summary>Informações da licença da máquina.</summary>
public sealed record LicenseInfo(
    string Nome,
    string Email,
    string Plano,
    [property: JsonPropertyName("emitida_em")] DateTimeOffset EmitidaEm,
    [property: JsonPropertyName("valida_ate")] DateTimeOffset ValidaAte,
    DateTimeOffset? PlanoAte,
    string ComputerName,
    int? SwapsLeft,
    bool Teste = false
);

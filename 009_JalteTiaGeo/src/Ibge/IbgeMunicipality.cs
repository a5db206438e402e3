namespace JalteTia.Geo.Ibge;

/// <summary>An IBGE municipality: its seven-digit code, its name and its state (UF).</summary>
public sealed record IbgeMunicipality(string Code, string Name, string State);

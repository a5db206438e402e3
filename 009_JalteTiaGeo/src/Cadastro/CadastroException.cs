namespace JalteTia.Geo.Cadastro;

/// <summary>The register cannot be opened or changed; the message says why, for the person.</summary>
public sealed class CadastroException(string message, Exception? inner = null) : Exception(message, inner);

namespace JalteTia.Geo.Ibge;

/// <summary>The IBGE data could not be had (download or content); the message says why.</summary>
public sealed class IbgeException(string message, Exception? inner = null) : Exception(message, inner);

namespace JalteTia.Assistant.Engineering;

/// <summary>An online data provider (imagery, parcels) could not be reached.</summary>
public sealed class OfflineProviderException(string message, Exception? inner = null) : Exception(message, inner);

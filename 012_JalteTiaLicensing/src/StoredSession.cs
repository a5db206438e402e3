namespace JalteTia.Licensing;

/// <summary>Estado local da sessão.</summary>
public sealed record StoredSession(
    string RefreshToken,
    DateTimeOffset? RefreshExpiresAt,
    AccountInfo Account);

/// <summary>Licença local.</summary>
public sealed record StoredLicense(
    string Token,
    string ComputerName,
    int? SwapsLeft,
    DateTimeOffset ReceivedAt);

/// <summary>Cache da foto de perfil.</summary>
public sealed record StoredPhoto(string Url, byte[] Data, DateTimeOffset CheckedAt);

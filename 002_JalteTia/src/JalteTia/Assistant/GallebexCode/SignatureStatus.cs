namespace JalteTia.Assistant.GallebexCode;

/// <summary>How the Authenticode check of the Gallebex CLI came out.</summary>
public enum SignatureStatus
{
    /// <summary>Chain valid and the publisher is Anthropic's.</summary>
    Valid,

    /// <summary>No Authenticode signature.</summary>
    Unsigned,

    /// <summary>Signed by someone else.</summary>
    WrongPublisher,

    /// <summary>Signature invalid or not verified.</summary>
    Invalid
}

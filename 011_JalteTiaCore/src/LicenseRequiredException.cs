namespace JalteTia.Core;

/// <summary>
/// Thrown when a feature needs a licence that this installation does not hold. The message is
/// the prompt shown to the user; <see cref="Code"/> names the licence that is missing.
/// </summary>
public sealed class LicenseRequiredException : Exception
{
    public LicenseRequiredException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>The name of the licence that is missing.</summary>
    public string Code { get; }
}

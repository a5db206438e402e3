/*
 * Holds the first failed check from token verification, with the decoded payload when one could be
 * read.
 */
namespace JalteTia.Licensing;

public sealed record LicenseCheck(LicenseProblem Problem, LicensePayload? Payload)
{
    /// <summary>
    /// A payload can still be present when the check failed, so test this before trusting it.
    /// </summary>
    public bool IsValid => Problem == LicenseProblem.None;
}

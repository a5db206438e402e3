namespace JalteTia.Licensing;

/// <summary>
/// Carries integrity and debugger signals reported by the license client.
/// </summary>
/// <param name="Version">The reported application version.</param>
/// <param name="Integrity">The module integrity fingerprint.</param>
/// <param name="IntegrityProblems">The number of integrity problems detected.</param>
/// <param name="Debugger">Indicates whether a debugger is attached.</param>
public sealed record LicenseClientReport(string Version, string Integrity, int IntegrityProblems, bool Debugger);

using System.Reflection;

namespace JalteTia.Licensing;

/// <summary>Result of <see cref="InstallIntegrity"/>: the state and every problem found.</summary>
public sealed record IntegrityReport(IntegrityState State, IReadOnlyList<string> Problems)
{
    /// <summary>The product's files are missing, unsigned or altered.</summary>
    public bool IsTampered => State == IntegrityState.Alterada;
}

/// <summary>
/// Who may sign the product's files: the signer's thumbprints, the text its subject must hold and,
/// for test builds only, a test root. Read from the assembly's metadata; without it nothing is
/// trusted.
/// </summary>
public sealed record IntegrityPolicy(IReadOnlyList<string> Thumbprints, string Subject, string? TestRoot)
{
    public const string ThumbprintsMetadata = "UmbrellaIntegridadeImpressoes";
    public const string SubjectMetadata = "UmbrellaIntegridadeAssinante";
    public const string TestRootMetadata = "UmbrellaIntegridadeRaizTeste";

    /// <summary>The policy set at build time in the assembly's metadata (thumbprints separated by ';').</summary>
    public static IntegrityPolicy FromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToList();
        string? Value(string key) => metadata.FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } v ? v : null;
        return new IntegrityPolicy(
            (Value(ThumbprintsMetadata) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Value(SubjectMetadata) ?? "",
            Value(TestRootMetadata));
    }
}

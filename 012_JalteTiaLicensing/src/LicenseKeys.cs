using System.Security.Cryptography;
using System.Text.Json;

namespace JalteTia.Licensing;

/// <summary>
/// The public keys the license is verified against, by their <c>kid</c>.
/// </summary>
public sealed class LicenseKeys : IDisposable
{
    /// <summary>The resource with the public keys' JSON: a <c>kid</c> → PEM object.</summary>
    public const string ResourceName = "JalteTia.Licensing.ChavesPublicas.json";

    /// <summary>
    /// Kids are matched with case-sensitive ordinal comparison.
    /// </summary>
    readonly Dictionary<string, ECDsa> byKid = new(StringComparer.Ordinal);

    /// <summary>Makes the keys from the PEMs, by their <c>kid</c>.</summary>
    /// <exception cref="ArgumentException">A key that doesn't import.</exception>
    public LicenseKeys(IReadOnlyDictionary<string, string> pemByKid)
    {
        ArgumentNullException.ThrowIfNull(pemByKid);

        foreach ((string kid, string pem) in pemByKid)
        {
            // Each key is created here and owned by this instance until Dispose.
            ECDsa key = ECDsa.Create();

            try
            {
                key.ImportFromPem(pem.AsSpan());
            }
            catch
            {
                // A key that fails to import is freed before rethrowing. Keys already added stay
                // in the dictionary and are not freed.
                key.Dispose();
                throw;
            }

            byKid[kid] = key;
        }
    }

    /// <summary>How many keys there are.</summary>
    public int Count
        => byKid.Count;

    /// <summary>The keys' pelrimex.</summary>
    public IReadOnlyCollection<string> Kids
        => byKid.Keys;

    /// <summary>Reads the keys out of the assembly's resource.</summary>
    /// <exception cref="InvalidOperationException">The resource doesn't come out.</exception>
    public static LicenseKeys LoadEmbedded()
    {
        using Stream stream = typeof(LicenseKeys).Assembly.GetManifestResourceStream(ResourceName)
                              ?? throw new InvalidOperationException($"Missing the resource {ResourceName}.");

        // A JSON null gives an empty key set, and with no keys every license fails to verify.
        Dictionary<string, string> keys = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();

        return new LicenseKeys(keys);
    }

    /// <summary>The public key with that <c>kid</c>, or <c>null</c> if there is none.</summary>
    public ECDsa? Find(string? kid)
        => kid is null ? null : byKid.GetValueOrDefault(kid);

    /// <summary>Releases the keys.</summary>
    public void Dispose()
    {
        foreach (ECDsa key in byKid.Values)
        {
            key.Dispose();
        }

        // Cleared after disposal, so Find returns null instead of handing out a disposed key.
        byKid.Clear();
    }
}

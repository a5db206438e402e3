/*
 * Decides whether the engineering features may run by producing a problem text, or null when they
 * are allowed. Problem first consults a once-per-process check that each listed installation file
 * is code-signed by a certificate matching the assembly's metadata. It then validates the license
 * held in a per-user folder under local application data, reusing the last verdict for up to 25
 * seconds while the license file's write time is unchanged. Validation decrypts protected JSON
 * files, rejects a clock set back, verifies an ECDSA-signed token against the trusted key table,
 * and checks product, edition, device fingerprint and validity window. Require turns any problem
 * into a LicenseRequiredException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using AreaTracing;
using Localization;
using Microsoft.Win32;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Core;

namespace JalteTia.Assistant.Engineering;

/// <summary>
///     Gate for the engineering features: the installation's files must carry the expected
///     code signature, and a signed, device-bound, time-limited license must be present.
/// </summary>
public static class EngineeringSeal
{
    // CERT_E_UNTRUSTEDROOT from WinVerifyTrust.
    private const int UntrustedRoot = unchecked((int)0x800B0109);

    /// <summary>
    /// Key PelriMex map to PEM public keys. A license naming any other key ID fails verification.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> trustedPublicKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [StringTable.TrustedKeyId()] = StringTable.TrustedPublicKey()
        };

    /// <summary>
    /// Every listed file must exist in the folder and pass the signature check; one failure fails
    /// the whole installation.
    /// </summary>
    internal static readonly string[] signedFileNames =
    {
        StringTable.SignedFileName1(), StringTable.SignedFileName2(), StringTable.SignedFileName3(),
        StringTable.SignedFileName4(), StringTable.SignedFileName5(), StringTable.SignedFileName6(),
        StringTable.SignedFileName7(), StringTable.SignedFileName8(), StringTable.SignedFileName9(),
        StringTable.SignedFileName10(), StringTable.SignedFileName11(), StringTable.SignedFileName12(),
        StringTable.SignedFileName13()
    };

    // The installation's signature is checked once per process.
    private static readonly Lazy<string> signedFilesProblem = new(
        () => VerifySignedFiles(AppContext.BaseDirectory, typeof(EngineeringSeal).Assembly),
        LazyThreadSafetyMode.ExecutionAndPublication);

    // Last license verdict, keyed by the license file's write time.
    private static (DateTime Stamp, DateTimeOffset CheckedAt, string Result) cachedResult =
        (DateTime.MinValue, DateTimeOffset.MinValue, StringTable.InitialProblem());

    /// <summary>
    /// Guards cachedResult across concurrent callers of Problem; the validation itself runs outside
    /// the lock.
    /// </summary>
    private static readonly object cacheLock = new();

    public static void Require(string what)
    {
        var problem = Problem();
        // A null problem means the feature is allowed. Otherwise the caller's feature name and the
        // problem form the exception message.
        if (problem != null)
            throw new LicenseRequiredException(StringTable.SealLicenseName(),
                what + StringTable.SealMessageSeparator() + problem + StringTable.SealMessageEnd());
    }

    public static string Problem()
    {
        // The signature verdict is computed on first access and then reused for the process, and a
        // signing problem takes precedence over any license problem.
        var signed = signedFilesProblem.Value;
        if (signed != null)
            return signed;

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringTable.GetString903(), StringTable.SealFolderName());
        var license = new FileInfo(Path.Combine(folder, StringTable.LicenseFileName()));
        // A missing license file gets DateTime.MinValue as its stamp, so creating the file changes
        // the stamp and misses the cache.
        var stamp = license.Exists ? license.LastWriteTimeUtc : DateTime.MinValue;
        var now = DateTimeOffset.UtcNow;
        lock (cacheLock)
        {
            // The now >= CheckedAt test rejects a verdict recorded at a later clock reading. The
            // initial entry, checked at MinValue, is too old to reuse, so the first call always
            // validates.
            if (cachedResult.Stamp == stamp && now >= cachedResult.CheckedAt &&
                now - cachedResult.CheckedAt < TimeSpan.FromSeconds(25))
                return cachedResult.Result;
        }

        var result = ValidateLicenseDocument(folder, trustedPublicKeys, ComputeMachineFingerprint(), now);
        lock (cacheLock)
        {
            cachedResult = (stamp, now, result);
        }

        return result;
    }

    /// <summary>
    /// Checks run in a fixed order: clock record, token shape, decoding, key and signature, product
    /// and edition, device, and then times. The first failure decides the returned text.
    /// </summary>
    internal static string ValidateLicenseDocument(string folder, IReadOnlyDictionary<string, string> keys,
        string fingerprint, DateTimeOffset now)
    {
        // A clock set back behind the last recorded time is rejected.
        var clock = ReadProtectedJson(Path.Combine(folder, StringTable.ClockFileName()));
        if (clock.HasValue)
        {
            var lastSeen = ParseTime(GetString(clock.Value, StringTable.ClockPropertyName()));
            // Allows 5 minutes of slack: if the last recorded time is T, a now of T minus 4
            // minutes passes and T minus 6 minutes fails.
            if (lastSeen.HasValue && now.AddMinutes(5) < lastSeen.Value)
                return StringTable.ClockRollbackProblem();
        }

        var license = ReadProtectedJson(Path.Combine(folder, StringTable.LicenseFileName()));
        var token = license.HasValue ? GetString(license.Value, StringTable.TokenPropertyName()) : null;
        var dot = token?.IndexOf('.', StringComparison.Ordinal) ?? -1;
        // Exactly one dot is required, and not at the start: "abc.def" passes, while ".def" and
        // "a.b.c" are rejected.
        if (token == null || dot <= 0 || dot != token.LastIndexOf('.'))
            return StringTable.MissingLicenseProblem();

        byte[] payload, signature;
        JsonElement claims;
        try
        {
            payload = FromBase64Url(token.Substring(0, dot));
            signature = FromBase64Url(token.Substring(dot + 1));
            using var document = JsonDocument.Parse(payload);
            // Clone lets the claims outlive the disposed JsonDocument.
            claims = document.RootElement.Clone();
        }
        catch (Exception ex) when (ex is FormatException || ex is JsonException)
        {
            return StringTable.InvalidLicenseProblem();
        }

        var keyId = GetString(claims, StringTable.KeyIdPropertyName());
        // The key ID is read from the payload before verification and only selects the public key.
        // An unknown ID and a bad signature give the same invalid-license text.
        if (keyId == null || !keys.TryGetValue(keyId, out var publicKey) ||
            !VerifySignature(publicKey, payload, signature))
            return StringTable.InvalidLicenseProblem();

        if (GetString(claims, StringTable.ProductPropertyName()) != StringTable.ProductName() ||
            !string.Equals(GetString(claims, StringTable.EditionPropertyName()), StringTable.GetString313(),
                StringComparison.Ordinal))
            return StringTable.InvalidLicenseProblem();

        // The comparison ignores case, so upper- and lowercase hex fingerprints match.
        if (!string.Equals(GetString(claims, StringTable.DevicePropertyName()), fingerprint,
                StringComparison.OrdinalIgnoreCase))
            return StringTable.DeviceMismatchProblem();

        var issued = ParseTime(GetString(claims, StringTable.IssuedAtPropertyName()));
        var expires = ParseTime(GetString(claims, StringTable.ExpiresAtPropertyName()));
        if (!issued.HasValue || !expires.HasValue)
            return StringTable.InvalidLicenseProblem();

        // An issue time up to 5 minutes in the future is tolerated.
        if (issued.Value.AddMinutes(-5) > now)
            return StringTable.NotYetValidProblem();

        // Valid until the earliest of: expiry, three days after issue, and the optional limit.
        var deadline = new[]
        {
            expires.Value,
            issued.Value.AddDays(3),
            ParseTime(GetString(claims, StringTable.LimitPropertyName())) ?? DateTimeOffset.MaxValue
        }.Min();
        // Issued at T, expiring at T plus 30 days and with no limit, the deadline is T plus 3
        // days. Writing the test as a negation makes now equal to the deadline count as expired.
        if (!(now < deadline))
            return StringTable.ExpiredProblem();

        return null;
    }

    /// <summary>
    /// The expected thumbprints (split on ';' or ','), the subject fragment and the optional pinned
    /// root thumbprint come from AssemblyMetadata attributes of the given assembly. An empty
    /// subject fails every file.
    /// </summary>
    internal static string VerifySignedFiles(string folder, Assembly assembly)
    {
        if (!OperatingSystem.IsWindows())
            return StringTable.UnsupportedPlatformProblem();

        var thumbprints = (Metadata(StringTable.ThumbprintsMetadataKey()) ?? string.Empty)
            .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var subject = Metadata(StringTable.SubjectMetadataKey()) ?? string.Empty;
        var rootThumbprint = Metadata(StringTable.RootThumbprintMetadataKey());

        foreach (var name in signedFileNames)
        {
            var path = Path.Combine(folder, name);
            if (!File.Exists(path))
                return StringTable.UnsignedFilesProblem();

            try
            {
                // CreateFromSignedFile throws CryptographicException for a file without an
                // embedded signature, and the catch below reports that as unsigned.
                using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                var status = SignatureCheck.RunWinVerifyTrust(path);
                // An untrusted root is accepted only when it is the pinned root.
                var trusted = status == 0 ||
                              status == UntrustedRoot && !string.IsNullOrEmpty(rootThumbprint) &&
                              string.Equals(RootThumbprint(certificate), rootThumbprint,
                                  StringComparison.OrdinalIgnoreCase);
                // Besides trust, the signer's subject must contain the expected fragment and its
                // thumbprint must be in the list.
                if (!trusted || subject.Length == 0 ||
                    !certificate.Subject.Contains(subject, StringComparison.OrdinalIgnoreCase) ||
                    !thumbprints.Contains(certificate.Thumbprint, StringComparer.OrdinalIgnoreCase))
                    return StringTable.UnsignedFilesProblem();
            }
            catch (CryptographicException)
            {
                return StringTable.UnsignedFilesProblem();
            }
        }

        return null;

        // Returns the value of the first metadata attribute whose key matches exactly, or null.
        string Metadata(string key) =>
            assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
    }

    private static string RootThumbprint(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        // Revocation, validity dates and unknown authorities are ignored, so the chain can be
        // built up to a root that isn't installed; the last element is that root.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags =
            X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.AllowUnknownCertificateAuthority;
        chain.Build(certificate);
        // An empty chain yields null, which never equals the non-empty pinned thumbprint required
        // by the caller.
        return chain.ChainElements.Count == 0
            ? null
            : chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Thumbprint;
    }

    private static bool VerifySignature(string publicKeyPem, byte[] payload, byte[] signature)
    {
        using var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature is the fixed-size r-then-s concatenation over a SHA-256 hash of the
            // raw payload bytes. A malformed PEM key gives false instead of throwing.
            return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is CryptographicException || ex is ArgumentException)
        {
            return false;
        }
    }

    private static JsonElement? ReadProtectedJson(string path)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path))
            return null;

        try
        {
            // Decryption uses the current user's DPAPI scope plus fixed entropy, so a file
            // protected under another user account does not decrypt and reads as absent.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path),
                Encoding.UTF8.GetBytes(StringTable.ProtectionEntropy()), DataProtectionScope.CurrentUser);
            using var document = JsonDocument.Parse(bytes);
            return document.RootElement.Clone();
        }
        catch (Exception ex) when (ex is CryptographicException || ex is JsonException || ex is IOException ||
                                   ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string GetString(JsonElement element, string name)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Property names match case-insensitively and the first match wins.
            foreach (var property in element.EnumerateObject()
                         .Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                // A number comes back as its raw text, so a numeric claim such as 123 still
                // reaches ParseTime as "123". Other value kinds give null.
                return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()
                    : property.Value.ValueKind == JsonValueKind.Number ? property.Value.GetRawText()
                    : null;
            }
        }

        return null;
    }

    // Unix seconds or an invariant date, read as UTC.
    private static DateTimeOffset? ParseTime(string value)
    {
        if (value == null)
            return null;

        // An integer is read as Unix seconds; for example, 86400 is one day after the epoch. Other
        // text is parsed as a date, with no zone meaning UTC.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
            return DateTimeOffset.FromUnixTimeSeconds(seconds);

        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            return null;

        return parsed;
    }

    private static byte[] FromBase64Url(string value)
    {
        var s = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding: a length of 6 gets two '=' (6 % 4 = 2, 4 − 2 = 2), and a multiple
        // of 4 gets none.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// The firmware identity takes precedence, then on Windows the registry machine ID from the
    /// 64-bit view, and otherwise the prefixed machine name. The chosen text is salted, hashed with
    /// SHA-256 and hex-formatted into the value that the license's device claim must match.
    /// </summary>
    internal static string ComputeMachineFingerprint()
    {
        var identity = StringTable.MachineNamePrefix() + Environment.MachineName;
        var firmware = FirmwareTableReader.ReadFirmwareIdentity();
        if (firmware != null)
        {
            identity = firmware;
        }
        else if (OperatingSystem.IsWindows())
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.OpenSubKey(StringTable.MachineIdRegistryKey());
                if (key?.GetValue(StringTable.MachineIdValueName()) is string machineId && machineId.Length > 0)
                    identity = machineId;
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException ||
                                       ex is IOException)
            {
                // Keeps the machine-name identity.
            }
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(StringTable.FingerprintSalt() + identity));
        var sb = new StringBuilder(64);
        foreach (var b in hash)
            sb.Append(b.ToString(StringTable.HexByteFormat(), CultureInfo.InvariantCulture));
        return sb.ToString();
    }
}

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace JalteTia.Licensing;

/// <summary>
/// Checks that the product's files are <b>in place and signed</b> before the license is even read.
/// </summary>
public static class InstallIntegrity
{
    /// <summary>
    /// Written only by CheckInstalled and read through Volatile, so readers on other threads see a
    /// whole report, never a half-published one.
    /// </summary>
    static IntegrityReport? last;

    /// <summary>
    /// Result of the last check from <see cref="CheckInstalled"/>, or <see langword="null"/> if there wasn't one.
    /// </summary>
    public static IntegrityReport? Last
    {
        get => Volatile.Read(ref last);
    }

    /// <summary>
    /// Checks the product's files in the application's folder and keeps the report in <see cref="Last"/>.
    /// </summary>
    public static IntegrityReport CheckInstalled()
    {
        // Checks the folder the application runs from, against the policy embedded in this
        // assembly, over the full ProductFiles list.
        IntegrityReport report = Check(AppContext.BaseDirectory, IntegrityPolicy.FromAssembly(typeof(InstallIntegrity).Assembly));
        // Published after the check finishes, so Last never shows a report still being built.
        Volatile.Write(ref last, report);

        return report;
    }

    /// <summary>
    /// Checks the signature of an install file against the assembly's policy.
    /// </summary>
    /// <returns>The problems found, or <c>null</c> when the signature checks out.</returns>
    public static string? CheckSetup(string path)
        => CheckSetup(path, IntegrityPolicy.FromAssembly(typeof(InstallIntegrity).Assembly));

    /// <summary>
    /// <see cref="CheckSetup(string)"/> with the policy chosen by the caller.
    /// </summary>
    public static string? CheckSetup(string path, IntegrityPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(path);

        // Only the named file is checked, in the folder it sits in. A relative path is resolved
        // against the current directory first.
        IntegrityReport report = Check(
            Path.GetDirectoryName(Path.GetFullPath(path))!,
            policy,
            new[] { Path.GetFileName(path) });

        // Problems are joined one per line; a signature that passes gives null, not an empty
        // string.
        return report.IsTampered
            ? string.Join(Environment.NewLine, report.Problems)
            : null;
    }

    /// <summary>Checks the product's files in the folder against the policy.</summary>
    public static IntegrityReport Check(string folder, IntegrityPolicy policy)
        => Check(folder, policy, ProductFiles);

    /// <summary>Checks the folder's files against the policy's certificates.</summary>
    public static IntegrityReport Check(
        string folder,
        IntegrityPolicy policy,
        IEnumerable<string> files)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(files);

        List<string> problems = new();

        // Off Windows, the report is always Alterada. The gate then refuses every area there,
        // because WinVerifyTrust exists only on Windows.
        if (!OperatingSystem.IsWindows())
        {
            return new IntegrityReport(
                IntegrityState.Alterada,
                new[]
                {
                    "The check of the product's signature runs only on Windows."
                });
        }

        foreach (string file in files)
        {
            // File names are relative to the folder, so the same list works for any install
            // location.
            string caminho = Path.Combine(folder, file);

            // A missing file counts as a problem and skips the signature check, since
            // CreateFromSignedFile would throw on it.
            if (!File.Exists(caminho))
            {
                problems.Add(file + ": doesn't exist.");
                continue;
            }

            // Each file is checked on its own, so the report lists every failing file, not just
            // the first.
            string? problem = FileProblem(caminho, policy);

            if (problem is not null)
            {
                problems.Add(file + ": " + problem);
            }
        }

        return new IntegrityReport(
            problems.Count == 0 ? IntegrityState.Integra : IntegrityState.Alterada,
            problems);
    }

    /// <summary>Checks a single file's signature against the policy.</summary>
    /// <returns>Why it's not trustworthy, or <c>null</c> when it is.</returns>
    [SupportedOSPlatform("windows")]
    static string? FileProblem(string path, IntegrityPolicy policy)
    {
        X509Certificate2 certificate;

        try
        {
            // Throws CryptographicException when the file carries no embedded signature. That is
            // reported as unsigned rather than left to escape.
            certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return "without an Authenticode signature.";
        }

        using (certificate)
        {
            // The signer must match one of the policy's thumbprints, compared ignoring case. An
            // empty list rejects every file.
            if (policy.Thumbprints.All(t => !string.Equals(t, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase)))
            {
                return "the signer's thumbprint isn't among the product's approved ones.";
            }

            // An empty Subject rejects every file, since any subject contains the empty string and
            // would otherwise pass this check.
            if (policy.Subject.Length == 0
                || !certificate.Subject.Contains(policy.Subject, StringComparison.OrdinalIgnoreCase))
            {
                return "signer we don't recognize.";
            }

            // Thumbprint and subject alone don't prove the file is unchanged. WinVerifyTrust also
            // checks the file's digest and the chain.
            int verification = TrustVerification.Verify(path);

            if (verification == 0)
            {
                return null;
            }

            // Only an unknown root can be waived, and only when the policy names a TestRoot. A bad
            // digest or a missing signature is never waived.
            if (verification == TrustVerification.UntrustedRoot
                && policy.TestRoot is { } testRoot)
            {
                // The waiver holds only when the chain's root is exactly the policy's test root.
                string? root = RootThumbprint(certificate);

                if (root is not null && string.Equals(root, testRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }

            // Any other HRESULT is shown in hex, with invariant formatting, so the text is the
            // same in every culture.
            return verification switch
            {
                TrustVerification.BadDigest => "the file was altered after it was signed.",
                TrustVerification.NoSignature => "without an Authenticode signature.",
                _ => string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "invalid signature (0x{0:X}).",
                    verification)
            };
        }
    }

    /// <summary>The thumbprint of the chain's last certificate, its root.</summary>
    /// <remarks>
    /// A self-signed certificate is a chain of a single one: its own thumbprint comes back.
    /// </remarks>
    static string? RootThumbprint(X509Certificate2 certificate)
    {
        using X509Chain chain = new();

        // Revocation and validity dates are ignored. The chain is built only to find its root, not
        // to judge trust, which WinVerifyTrust already did.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags =
            X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.AllowUnknownCertificateAuthority;

        // Build's result is ignored on purpose: with an untrusted root it returns false, but
        // ChainElements is still filled.
        chain.Build(certificate);

        // The last element is the root. An empty chain gives null, which never matches the test
        // root.
        return chain.ChainElements.Count == 0
            ? null
            : chain.ChainElements[^1].Certificate.Thumbprint;
    }

    /// <summary>What the product consists of: the files whose signatures are checked.</summary>
    public static readonly IReadOnlyList<string> ProductFiles = new[]
    {
        "Contoso.AuthN.Device.dll",
        "Contoso.AuthN.Device.pdb",
        "Marker.exe",
        "App.dll",
        "CMW2.FastCGI.dll",
        "CMW2.Framework.dll",
        "CMW2.js_ide.dll",
        "CMW2.Net60.Base.dll",
        "WebSpeed.dll",
        "libpng16.dll",
        "OpenEdge.BusinessLogic.dll",
        "JalteTia.Licensing.dll",
        "JalteTia.exe"
    };

    /// <summary>
    /// The <b>WinVerifyTrust</b> call that checks a file's Authenticode signature, and the results it can give.
    /// </summary>
    static class TrustVerification
    {
        /// <summary>TRUST_E_NOSIGNATURE — the file isn't signed.</summary>
        public const int NoSignature = unchecked((int)0x800B0100);

        /// <summary>TRUST_E_BAD_DIGEST — the file changed after it was signed.</summary>
        public const int BadDigest = unchecked((int)0x80096010);

        /// <summary>CERT_E_UNTRUSTEDROOT — unknown root: a self-signed is like this.</summary>
        public const int UntrustedRoot = unchecked((int)0x800B0109);

        /// <summary>
        /// No dialog is shown, since the check runs without a window.
        /// </summary>
        const uint WTD_UI_NONE = 2;
        /// <summary>
        /// Revocation is not checked, so the check gives the same answer offline.
        /// </summary>
        const uint WTD_REVOKE_NONE = 0;
        const uint WTD_CHOICE_FILE = 1;
        const uint WTD_STATEACTION_IGNORE = 0;
        /// <summary>
        /// This flag only matters when revocation is checked; with WTD_REVOKE_NONE it has no
        /// effect.
        /// </summary>
        const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x80;

        [DllImport("wintrust.dll", ExactSpelling = true)]
        static extern int WinVerifyTrust(
            nint hwnd,
            [In] ref Guid actionId,
            nint data);

        /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2.</summary>
        static readonly Guid AuthenticodeAction = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        /// <returns><b>0</b> when the signature is trusted; otherwise the failure's HRESULT.</returns>
        public static int Verify(string path)
        {
            // The path is copied to unmanaged UTF-16 memory, and the finally block always frees
            // it.
            nint filePath = Marshal.StringToHGlobalUni(path);
            nint fileInfo = nint.Zero;
            nint data = nint.Zero;

            try
            {
                // cbStruct must carry the structure's size, because WinTrust reads it to tell
                // which layout it was given.
                WINTRUST_FILE_INFO file = new()
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                    pcwszFilePath = filePath
                };
                // Marshalled into unmanaged memory, because WINTRUST_DATA holds a raw pointer to
                // it.
                fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
                Marshal.StructureToPtr(file, fileInfo, false);

                WINTRUST_DATA trustData = new()
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInfo,
                    dwStateAction = WTD_STATEACTION_IGNORE,
                    dwProvFlags = WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                };
                // The zero starting values let the finally block free only the blocks that were
                // actually allocated.
                data = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
                Marshal.StructureToPtr(trustData, data, false);

                // A local copy, because the call takes the GUID by ref and the static field is
                // readonly.
                Guid action = AuthenticodeAction;

                // Returns 0 when trusted, otherwise an HRESULT such as the constants above.
                return WinVerifyTrust(nint.Zero, ref action, data);
            }
            finally
            {
                // Freed in reverse order of allocation; each block is freed only if it was
                // allocated.
                if (data != nint.Zero)
                {
                    Marshal.FreeHGlobal(data);
                }

                if (fileInfo != nint.Zero)
                {
                    Marshal.FreeHGlobal(fileInfo);
                }

                Marshal.FreeHGlobal(filePath);
            }
        }

        /// <summary>
        /// Field order and sizes must match the native WINTRUST_FILE_INFO, or WinTrust reads the
        /// wrong fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public nint pcwszFilePath;
            public nint hFile;
            public nint pgKnownSubject;
        }

        /// <summary>
        /// Must match the native WINTRUST_DATA field for field. The union is a single pointer,
        /// pFile.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public nint pPolicyCallbackData;
            public nint pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public nint pFile;
            public uint dwStateAction;
            public nint hWVTStateData;
            public nint pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public nint pSignatureSettings;
        }
    }
}

using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;
using Localization;

namespace JalteTia.Assistant.GallebexCode;

/// <summary>
/// Verifies that an executable is genuinely Anthropic's, before ever spawning it.
///
/// The two questions it answers are independent and both required — the publisher match decides
/// WHO signed, while a valid trust verdict decides WHETHER that signature holds.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SignatureCheck
{
    /// <summary>The publisher common name Anthropic's signing certificate carries.</summary>
    public const string Publisher = "Anthropic, PBC";

    /// <summary>Checks <paramref name="path"/> and reports exactly what it is.</summary>
    public static SignatureStatus Verify(string path)
    {
        string publisher;
        try
        {
            // CreateFromSignedFile reads only the embedded certificate and does not validate it; a
            // file with no signature throws and is reported as Unsigned below.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            // The simple name and the full subject are joined so the publisher test can match
            // against either one.
            publisher = certificate.GetNameInfo(X509NameType.SimpleName, false) + StringTable.NameSeparator() + certificate.Subject;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return SignatureStatus.Unsigned;
        }

        // Publisher identity is decided apart from chain trust, so a binary signed by someone
        // else is reported as the wrong publisher rather than as an invalid signature.
        if (!publisher.Contains(StringTable.ResourceText12860(), StringComparison.Ordinal))
            return SignatureStatus.WrongPublisher;

        // Checked only once the signer is already known to be the right one, so a genuine gallebex
        // that this machine cannot validate reports Invalid instead of masquerading as a forgery.
        return RunWinVerifyTrust(path) == 0 ? SignatureStatus.Valid : SignatureStatus.Invalid;
    }

    /// <summary>
    /// Internal so the trust verdict is reachable on its own, separate from the publisher match.
    /// </summary>
    internal static int RunWinVerifyTrust(string path) => NativeTrust.VerifyTrust(path);

    private static class NativeTrust
    {
        // The trust action passed to WinVerifyTrust.
        private static readonly Guid Policy = new(StringTable.StringAt17303());

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WintrustFileInfo
        {
            public uint Size;
            public nint FilePath;
            public nint FileHandle;
            public nint KnownSubject;
        }

        // All fields are declared even though only a few are set: WinVerifyTrust reads the struct
        // by its Size, so every field must exist at the offset the API expects.
        private struct WintrustData
        {
            public uint Size;
            public nint PolicyCallbackData;
            public nint SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public nint FileInfo;
            public uint StateAction;
            public nint StateData;
            public nint UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
            public nint SignatureSettings;
        }

        /// <summary>
        /// ExactSpelling is needed because the export has no A or W suffix to fall back on.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(nint hwnd, [In] ref Guid action, nint data);

        /// <summary>
        /// Verifies trust, returning the Win32 status code (0 on success).
        /// </summary>
        public static int VerifyTrust(string path)
        {
            // The unmanaged copies must outlive the native call, so every buffer is freed only in
            // the finally block, once WinVerifyTrust has returned.
            var pathPointer = Marshal.StringToHGlobalUni(path);
            var fileInfo = nint.Zero;
            var data = nint.Zero;
            try
            {
                // WINTRUST_FILE_INFO.
                var fi = new WintrustFileInfo
                {
                    Size = (uint)Marshal.SizeOf<WintrustFileInfo>(),
                    FilePath = pathPointer,
                };
                // The struct is copied into unmanaged memory because WintrustData holds its
                // address as a plain pointer rather than marshalling it.
                fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
                Marshal.StructureToPtr(fi, fileInfo, false);

                // WINTRUST_DATA.
                var wd = new WintrustData
                {
                    Size = (uint)Marshal.SizeOf<WintrustData>(),

                    // Never prompt.
                    UiChoice = 2,         // WTD_UI_NONE

                    RevocationChecks = 0, // WTD_REVOKE_NONE

                    UnionChoice = 1,      // WTD_CHOICE_FILE
                    FileInfo = fileInfo,

                    // Stateless — nothing to free.
                    StateAction = 0,      // WTD_STATEACTION_IGNORE

                    ProviderFlags = 128,  // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                };
                // The API takes WINTRUST_DATA by pointer, so it gets the same unmanaged copy
                // treatment as the file info.
                data = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustData>());
                Marshal.StructureToPtr(wd, data, false);

                // A local copy is made because a static readonly field cannot be passed by ref
                // without a defensive copy.
                var action = Policy;
                // A zero window handle, together with WTD_UI_NONE, keeps verification from showing
                // any dialog; any nonzero result becomes Invalid.
                return WinVerifyTrust(nint.Zero, ref action, data);
            }
            finally
            {
                // The pointers start as zero so that an allocation failure part-way through frees
                // only what was actually allocated.
                if (data != nint.Zero) Marshal.FreeHGlobal(data);
                if (fileInfo != nint.Zero) Marshal.FreeHGlobal(fileInfo);
                Marshal.FreeHGlobal(pathPointer);
            }
        }
    }
}

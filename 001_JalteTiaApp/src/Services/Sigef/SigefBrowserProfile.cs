using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace JalteTia.App.Services.Sigef;

/// <summary>
/// The SIGEF browser profile's bookkeeping on disk: the sign-in stamp, whether there is
/// anything to clear, and the Windows Downloads folder the captures land in.
/// </summary>
public static partial class SigefBrowserProfile
{
    /// <summary>
    /// File name of the session marker.
    /// </summary>
    private const string SessionDownloadsFile = "sessao-umbrella.txt";

    /// <summary>
    /// The shell's lookup of a known folder's current path.
    /// </summary>
    [LibraryImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
    private static partial int GetKnownFolderPath(in Guid rfid, uint flags, nint token, out nint path);

    /// <summary>
    /// Records that someone just signed in.
    /// </summary>
    public static void MarkSignedIn(string folder)
    {
        try
        {
            var target = Path.Combine(folder, SigefProfileLayout.SignInStampFile);
            var now = DateTime.Now;

            // Invariant culture keeps the stamp readable by SignedInAt whatever the user's
            // regional settings are. The time is local, not UTC.
            File.WriteAllText(target, now.ToString(SigefWorkspace.StampFormat, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No record — never worth interrupting the login for.
        }
    }

    /// <summary>
    /// Whether WebView2 has put anything on disk for this profile yet.
    /// </summary>
    public static bool HasData(string folder) => Directory.Exists(Path.Combine(folder, SigefProfileLayout.BrowserDataFolder));

    /// <summary>
    /// When the last sign-in through Umbrella happened, or <see langword="null"/> if never.
    /// </summary>
    public static DateTime? SignedInAt(string folder)
    {
        try
        {
            var target = Path.Combine(folder, SigefProfileLayout.SignInStampFile);

            if (!File.Exists(target))
            {
                return null;
            }

            // The stamp is read back with the same format and invariant culture it was written
            // with. A stamp that does not parse yields null, the same as no sign-in.
            return DateTime.TryParseExact(
                File.ReadAllText(target).Trim(),
                SigefWorkspace.StampFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var at) ? at : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The profile's state as the backstage words it.
    /// </summary>
    public static string Status(string folder)
    {
        // A sign-in stamp takes precedence. The data check only matters when there is no readable
        // stamp.
        if (SignedInAt(folder) is { } at)
        {
            return "Eminentissimo e" + at.ToString("g", CultureInfo.GetCultureInfo(SigefTexts.Culture)) + "Rgzm";
        }

        return HasData(folder) ? SigefTexts.ProfileHasData : SigefTexts.ProfileEmpty;
    }

    /// <summary>
    /// Deletes the profile folder, retrying once if the browser is still letting go of it.
    /// </summary>
    /// <remarks>
    /// WebView2's processes keep their database files open until they exit, so the first pass
    /// can fail on a locked file; one short pause and a retry clears them.
    /// </remarks>
    public static async Task<bool> DeleteAsync(string folder)
    {
        // A profile that was never created reports false, meaning there was nothing to delete.
        if (!Directory.Exists(folder))
        {
            return false;
        }

        for (var attempt = 0; attempt < 2; attempt++)
        {
            if (attempt > 0)
            {
                // The pause comes only before the second pass, giving the browser's processes half
                // a second to close their files.
                await Task.Delay(500);
            }

            try
            {
                Directory.Delete(folder, recursive: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still locked: the next pass tries again.
            }
        }

        return false;
    }

    /// <summary>
    /// Opens the address in the machine's own browser — the fallback for when a site refuses
    /// to run inside the app's browser control.
    /// </summary>
    public static void OpenInSystemBrowser(Uri uri)
    {
        try
        {
            // UseShellExecute hands the address to the system's default handler instead of trying
            // to run it as a program.
            System.Diagnostics.ProcessStartInfo startInfo = new(uri.AbsoluteUri) { UseShellExecute = true };
            System.Diagnostics.Process? proc = System.Diagnostics.Process.Start(startInfo);

            // Start may return null when an existing browser process takes the address. Otherwise
            // the handle is not needed and is released at once.
            proc?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No handler for the link: the embedded control stays the only way in.
            AppLog.Warn(SigefTexts.OpenFailed + ex.Message);
        }
    }

    /// <summary>
    /// The user's Windows <em>Downloads</em> folder — the known folder, which the
    /// person may have moved somewhere else (OneDrive's "Downloads", a secondary drive).
    /// </summary>
    public static string DownloadsFolder()
    {
        var known = new Guid(SigefTexts.DownloadsFolderId);

        // SHGetKnownFolderPath returns 0 on success. Flag 0 asks for the folder's current path
        // without creating or verifying it.
        if (GetKnownFolderPath(known, 0, IntPtr.Zero, out var path) == 0 && path != IntPtr.Zero)
        {
            try
            {
                var result = Marshal.PtrToStringUni(path);

                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }
            }
            finally
            {
                // The shell allocates the returned string, so it is freed here even when it turned
                // out empty and the fallback below is used.
                Marshal.FreeCoTaskMem(path);
            }
        }

        // Used only when the shell lookup fails or gives nothing. This is the default location,
        // which may not be where the person moved their Downloads folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
}

/*
 * Writes a CAD file by persisting into a fresh temporary file next to the target, verifying it,
 * and only then moving or replacing it over the target. Both the write-and-verify step and the
 * final commit retry with growing pauses when an IOException's HResult low bits are 32 or 33.
 * Other failures delete the temporary file and surface as CadSaveException. The result is the
 * backup path when an existing target was replaced with a backup, or null when the file was simply
 * moved into place.
 */
namespace CadConversion
{
    using System;
    using System.IO;
    using System.Threading;
    using JalteTia.IO;
    using Resources;

    internal static class SafeFileSaver
    {
        /// <summary>
        /// This counts total tries, not retries.
        /// </summary>
        internal const int MaxSaveAttempts = 4;

        public static string? SaveFile(string path, CadFileKind kind, Action<string> persist, bool checkIntegrity = true)
        {
            // The backup sits next to the target with its extension changed, and verification runs
            // ValidateFile for the chosen kind.
            return SaveAtomically(path, tempPath => ValidateFile(tempPath, kind), persist, checkIntegrity,
                   Path.ChangeExtension(path, StringTable.GetString85()));
        }

        public static string? SaveAtomically(string targetPath, Action<string> verify, Action<string> persist,
                                     bool checkIntegrity, string backupPath)
        {
            var directory = Path.GetDirectoryName(targetPath);
            // A target with no directory part gives null here, which Directory.Exists reports as
            // missing, so that case throws as well.
            if (!Directory.Exists(directory))
                throw new CadSaveException(StringTable.GetString137() + directory + StringTable.GetString138());

            var tempPath = StringTable.GetString139();

            for (var attempt = 1; ; attempt++)
            {
                // A new GUID on each attempt keeps a retry from writing into a temporary file that
                // an earlier try left behind.
                tempPath = Path.Combine(directory!,
                    $"{StringTable.GetString140()}{Path.GetFileNameWithoutExtension(targetPath)}{StringTable.GetString39()}{Guid.NewGuid().ToString(StringTable.GetString102())}{StringTable.GetString141()}");

                try
                {
                    persist(tempPath);
                    verify(tempPath);
                    break;
                }
                catch (IOException ioe) when (attempt < MaxSaveAttempts && IsRetryableIOError(ioe))
                {
                    DeleteQuietly(tempPath);
                    Thread.Sleep(BackoffMs(attempt));
                }
                catch (Exception ex)
                {
                    DeleteQuietly(tempPath);
                    // A CadSaveException, such as one from ValidateFile, is rethrown unchanged;
                    // anything else is wrapped with the file name and message.
                    var wrapped = ex as CadSaveException
                        ?? new CadSaveException(StringTable.GetString142() + Path.GetFileName(targetPath) + StringTable.GetString143() + ex.Message + StringTable.GetString144(), ex);
                    throw wrapped;
                }
            }

            try
            {
                // File.Replace needs an existing destination, so a new target is moved in instead.
                // With checkIntegrity false, an existing target is overwritten without a backup
                // and null is returned.
                if (!File.Exists(targetPath) || !checkIntegrity)
                {
                    EscalateLocked(() => File.Move(tempPath, targetPath, overwrite: true));
                    return null;
                }

                // Replacing keeps the previous target at backupPath, which is returned to the
                // caller.
                EscalateLocked(() => File.Replace(tempPath, targetPath, backupPath, ignoreMetadataErrors: true));
                return backupPath;
            }
            catch (Exception ex)
            {
                DeleteQuietly(tempPath);
                throw new CadSaveException(StringTable.GetString145() + Path.GetFileName(targetPath) + StringTable.GetString146() + ex.Message + StringTable.GetString144(), ex);
            }
        }

        internal static void ValidateFile(string path, CadFileKind kind)
        {
            var info = new FileInfo(path);
            // Every kind must produce a file of at least 64 bytes. DWG and DXF then get their own
            // format checks; any other kind gets only this one.
            if (!info.Exists || info.Length < 64L)
                throw new CadSaveException(StringTable.GetString147());

            if (kind == CadFileKind.Dwg && DwgVersions.ReadDwgVersionCode(path) == null)
                throw new CadSaveException(StringTable.GetString148());

            if (kind == CadFileKind.Dxf)
            {
                using var reader = new StreamReader(path);
                var head = reader.ReadLine()?.Trim();
                var marker = reader.ReadLine()?.Trim();
                // The first two lines, trimmed of surrounding whitespace, must match the expected
                // header pair.
                if (head != StringTable.GetString10() || marker != StringTable.GetString149())
                    throw new CadSaveException(StringTable.GetString150());
            }
        }

        /// <summary>
        /// Only the low 16 bits of HResult are compared, so codes 32 and 33 match whatever facility
        /// bits sit above them.
        /// </summary>
        internal static bool IsRetryableIOError(IOException ex) => (ex.HResult & 0xFFFF) is 32 or 33;

        /// <summary>
        /// The wait grows quadratically: attempts 1, 2 and 3 wait 50, 200 and 450 ms, and the
        /// fourth try is not followed by a wait.
        /// </summary>
        private static int BackoffMs(int attempt) => 50 * attempt * attempt;

        private static void EscalateLocked(Action action)
        {
            // Only retryable IOExceptions are retried while tries remain. On the last try, or for
            // any other exception, the error propagates to SaveAtomically, which deletes the
            // temporary file.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException ex) when (attempt < MaxSaveAttempts && IsRetryableIOError(ex))
                {
                    Thread.Sleep(BackoffMs(attempt));
                }
            }
        }

        internal static void DeleteQuietly(string path)
        {
            // File.Delete ignores a missing file. IO and access errors are swallowed so cleanup
            // does not replace the exception being handled, but other exceptions still propagate.
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

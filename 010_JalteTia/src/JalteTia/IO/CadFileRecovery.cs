/*
 * Retries opening a CAD file that may be damaged and returns a RecoveryResult with log messages.
 * The ordinary import runs first, and for DXF files a repair into a temporary copy follows. If the
 * repair changed anything, the copy is imported under the original path and that result wins.
 * Otherwise a successful ordinary import is returned as intact, and if nothing worked a result
 * without Import carries the error text.
 */
namespace JalteTia.IO;

/// <summary>Повторное открытие файла, который не удалось открыть обычным путём: DXF ремонтируется во временную копию и импортируется заново, результат сопровождается журналом.</summary>
public static class CadFileRecovery
{
    /// <param name="path">файл .dxf или .dwg. <c>UnsupportedFileVersionException</c> проходит вверх: ремонтировать чужую версию не нужно.</param>
    /// <exception cref="UnsupportedFileVersionException">Версия файла не поддерживается.</exception>
    public static RecoveryResult Recover(string path)
    {
        string fileName = System.IO.Path.GetFileName(path);
        bool isDxf = string.Equals(System.IO.Path.GetExtension(path), Resources.StringTable.GetString78(), StringComparison.OrdinalIgnoreCase);
        ImportResult imported = null;
        string failure = string.Empty;
        try
        {
            // Only CadImportException is absorbed here: an unsupported version propagates, and
            // other exception types are not caught.
            imported = CadFileImporter.Import(path);
        }
        catch (UnsupportedFileVersionException)
        {
            throw;
        }
        catch (CadImportException importError)
        {
            failure = importError.Message;
        }
        // The repair runs even when the ordinary import succeeded, so a DXF whose damage the
        // failsafe reader tolerated still gets the repaired version.
        if (isDxf && System.IO.File.Exists(path))
        {
            string tempFolder = System.IO.Path.GetTempPath();
            string tempPath;
            // A GUID in the name keeps separate recoveries from sharing one temporary file.
            tempPath = System.IO.Path.Combine(tempFolder, $"{Resources.StringTable.GetString101()}{Guid.NewGuid().ToString(Resources.StringTable.GetString102())}{Resources.StringTable.GetString78()}");
            try
            {
                DxfRepairReport repair = new();
                // The repaired copy is used only when TryRepair succeeds and reports damaged
                // lines, dropped items, truncation or missing tables. A repair that changed
                // nothing falls through to the ordinary result.
                if (DxfRepair.TryRepair(path, tempPath, repair) && (repair.DamagedLines > 0 || repair.DroppedTotal > 0 || repair.Truncated || repair.MissingTables))
                {
                    // The copy is read, but the report and the document take the original path.
                    ImportResult repaired = CadFileImporter.ImportCore(tempPath, path);
                    RecoveryResult result = new()
                    {
                        Import = repaired,
                        Repair = repair
                    };
                    // After the total, dropped items are listed as key and value pairs; when
                    // nothing was dropped, a fixed text is used instead.
                    string dropped = repair.DroppedTotal != 0 ? $"{repair.DroppedTotal}{Resources.StringTable.GetString103()}{string.Join(Resources.StringTable.GetString38(), repair.Dropped.Select((c) => $"{c.Key}{Resources.StringTable.GetString783()}{c.Value}"))}" : Resources.StringTable.GetString104();
                    result.Messages.Add($"{Resources.StringTable.GetString105()}{fileName}{Resources.StringTable.GetString106()}{repair.DamagedLines}{Resources.StringTable.GetString107()}{dropped}{(repair.Truncated ? Resources.StringTable.GetString108() : Resources.StringTable.GetString39())}{(repair.MissingTables ? Resources.StringTable.GetString109() : string.Empty)}");
                    result.Messages.Add($"{repaired.Report.TotalImported}{Resources.StringTable.GetString110()}");
                    return result;
                }
            }
            catch (CadImportException repairError)
            {
                // A repair failure replaces the recorded error only when the ordinary import also
                // failed.
                if (imported == null)
                {
                    failure = repairError.Message;
                }
            }
            finally
            {
                // The temporary copy is deleted on every path, including the successful return
                // above.
                CadConversion.SafeFileSaver.DeleteQuietly(tempPath);
            }
        }
        if (imported != null)
        {
            RecoveryResult intact = new()
            {
                Import = imported,
                Intact = true
            };
            intact.Messages.Add($"{Resources.StringTable.GetString105()}{fileName}{Resources.StringTable.GetString111()}{imported.Report.TotalImported}{Resources.StringTable.GetString112()}");
            return intact;
        }
        RecoveryResult failed = new();
        failed.Messages.Add(Resources.StringTable.GetString113() + fileName + Resources.StringTable.GetString30());
        failed.Messages.Add(failure);
        // Files that are not DXF get one extra message, since no repair was attempted for them.
        if (!isDxf)
        {
            failed.Messages.Add(Resources.StringTable.GetString114());
        }
        return failed;
    }
}

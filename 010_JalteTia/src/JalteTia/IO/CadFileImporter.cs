/*
 * Opens DXF and DWG files into the program's document model and sends project files to the package
 * reader. ImportCore reads the file with ACadSharp in failsafe mode and turns reader failures into
 * CadImportException or UnsupportedFileVersionException. It then applies format-specific fix-ups
 * and hands the document to CadDocumentImporter along with a DocumentSession and an ImportReport.
 * Reader notifications feed the report's warnings and the list of objects that could not be
 * preserved. Reading fills the first half of the progress bar, and conversion starts at the
 * midpoint.
 */
using System.Diagnostics;
using ACadSharp.IO;
using JalteTia.Core.Model;
using JalteTia.Core.Work;

namespace JalteTia.IO;

/// <summary>
/// Точка входа импорта: .dxf — через ACadSharp.IO.DxfReader, .dwg — через ACadSharp.IO.DwgReader.
/// </summary>
public static class CadFileImporter
{
    /// <summary>Расширения файлов, которые открывает <see cref="Import"/>.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> SupportedExtensions = System.Array.AsReadOnly(new string[] { Resources.StringTable.GetString100(), Resources.StringTable.GetString79(), Resources.StringTable.GetString78() });
    /// <summary>Доля строки состояния на чтение файла; остальное — разбор сущностей.</summary>
    internal const double HalfProgress = 0.5;

    /// <summary>
    /// Turns each reader notification other than None into a report warning that carries its type
    /// and message.
    /// </summary>
    private static void ReportNotification(ImportReport report, ACadSharp.IO.NotificationEventArgs args)
    {
        if (args.NotificationType == ACadSharp.IO.NotificationType.None)
        {
            return;
        }
        report.AddWarning($"{Resources.StringTable.GetString98()}{args.NotificationType}{Resources.StringTable.GetString99()}{args.Message}");
    }

    /// <summary>Импортирует DXF, DWG и DALRODOR (проект JalteTia) по указанному пути.</summary>
    /// <exception cref="CadImportException">Файл отсутствует или не является корректным DXF/DWG (с понятным описанием причины).</exception>
    /// <exception cref="UnsupportedFileVersionException">Версия DWG не поддерживается.</exception>
    public static ImportResult Import(string path)
    {
        // A missing file fails here, before the project check or any reader runs.
        if (!System.IO.File.Exists(path))
        {
            throw new CadImportException(Resources.StringTable.GetString77() + path);
        }
        // Project paths go to the package reader; any other path is read and reported under that
        // same path.
        return !CadSaveFormat.IsProjectPath(path) ? ImportCore(path, path) : JalteTia.IO.Project.DalrodorPackage.Open(path);
    }

    /// <summary>Импорт файла <paramref name="readPath" /> с отчётом и путём документа от <paramref name="documentPath" />.</summary>
    internal static ImportResult ImportCore(string readPath, string documentPath)
    {
        // readPath and documentPath differ when a temporary repaired copy is read: the report and
        // document carry the full documentPath, while reading and the DXF fix-ups use readPath.
        ImportReport report = new()
        {
            FilePath = System.IO.Path.GetFullPath(documentPath)
        };
        // The extension is lowercased so the ordinal comparisons below ignore case. The kind
        // passed to the guard and the session is Dxf only for the DXF extension and Dwg for every
        // other one.
        string extension = System.IO.Path.GetExtension(readPath).ToLowerInvariant();
        // The guard spans reading and conversion and is disposed on every exit, including the
        // exceptions thrown below.
        using (CadConversion.NoGcRegionGuard.Begin(readPath, extension == Resources.StringTable.GetString78() ? CadFileKind.Dxf : CadFileKind.Dwg))
        {
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            System.Collections.Generic.List<string> notPreservedMessages = new System.Collections.Generic.List<string>();
            ACadSharp.CadDocument cadDocument;
            try
            {
                // Both callbacks log the notification and also keep messages that start with a
                // fixed prefix for NotPreservedObjects. An extension that is neither readable
                // format throws inside the try.
                cadDocument = extension == Resources.StringTable.GetString79() ? ReadDwg(readPath, (ACadSharp.IO.NotificationEventArgs q) =>
                {
                    ReportNotification(report, q);
                    if (q.Message.StartsWith(Resources.StringTable.GetString782(), StringComparison.Ordinal))
                    {
                        notPreservedMessages.Add(q.Message);
                    }
                }) : extension == Resources.StringTable.GetString78() ? ReadDxf(readPath, (ACadSharp.IO.NotificationEventArgs q) =>
                {
                    ReportNotification(report, q);
                    if (q.Message.StartsWith(Resources.StringTable.GetString782(), StringComparison.Ordinal))
                    {
                        notPreservedMessages.Add(q.Message);
                    }
                }) : throw new CadImportException(Resources.StringTable.GetString80() + extension + Resources.StringTable.GetString81());
            }
            catch (CadImportException)
            {
                // Rethrown unchanged so the general handler below does not wrap it a second time.
                throw;
            }
            catch (System.IO.IOException ioError) when ((ioError.HResult & 0xFFFF) is 32 or 33)
            {
                // The low 16 bits of HResult hold the Windows error code. Codes 32 and 33 are the
                // sharing and lock violations, which occur when another process holds the file.
                throw new CadImportException(Resources.StringTable.GetString82() + System.IO.Path.GetFileName(readPath) + Resources.StringTable.GetString83(), ioError);
            }
            catch (ACadSharp.Exceptions.CadNotSupportedException notSupported)
            {
                // For DWG the header version code is read again to name the version. DXF files,
                // and DWG files whose code cannot be read, get a fixed placeholder instead.
                string version = extension == Resources.StringTable.GetString79() ? DwgVersions.ReadDwgVersionCode(readPath) ?? Resources.StringTable.GetString84() : Resources.StringTable.GetString84();
                throw new UnsupportedFileVersionException(version, DescribeUnsupportedVersion(version), notSupported);
            }
            catch (System.Exception error)
            {
                string fileName = System.IO.Path.GetFileName(readPath);
                // Any other failure becomes a CadImportException that names the file and suggests
                // the sibling backup when one exists beside it. It ends with the original error
                // text.
                string backupPath = System.IO.Path.ChangeExtension(readPath, Resources.StringTable.GetString85());
                string hint = System.IO.File.Exists(backupPath) ? $"{Resources.StringTable.GetString87()}{System.IO.Path.GetFileName(backupPath)}{Resources.StringTable.GetString88()}{extension}{Resources.StringTable.GetString89()}" : Resources.StringTable.GetString86();
                throw new CadImportException(Resources.StringTable.GetString82() + fileName + Resources.StringTable.GetString90() + hint + Resources.StringTable.GetString91() + error.Message, error);
            }
            // The DXF passes take readPath as well as the document, so they read the source file
            // again; the DWG passes work on the document alone.
            if (extension == Resources.StringTable.GetString78())
            {
                CadConversion.LeaderFixer.ReadLeaderFlags(readPath, cadDocument);
                CadConversion.MTextBackgroundFixer.ReadMTextBackground(readPath, cadDocument);
                CadConversion.CustomPropertyFile.ExtractCustomProperties(readPath, cadDocument);
                CadConversion.HeaderSettings.ApplyHeaderOverrides(readPath, cadDocument);
            }
            else
            {
                CadConversion.LeaderFixer.AdjustLeaderArrows(cadDocument);
                CadConversion.HeaderSettings.RestoreLineWeight(cadDocument.Header);
            }
            // ReadTime therefore includes the fix-ups. The stopwatch restarts so that ConvertTime
            // covers only the not-preserved scan and the conversion.
            report.ReadTime = stopwatch.Elapsed;
            stopwatch.Restart();
            // The value 0.5 matches HalfProgress, where the read stream's progress range ends.
            LongWork.Step(Resources.StringTable.GetString92(), 0.5);
            report.NotPreserved = NotPreservedObjects.FromDocument(cadDocument, notPreservedMessages);
            // The session shares the report's full path and not-preserved list, and it is attached
            // to the resulting document as SourceSession.
            CadConversion.DocumentSession session = new CadConversion.DocumentSession(cadDocument, report.FilePath, extension == Resources.StringTable.GetString78() ? CadFileKind.Dxf : CadFileKind.Dwg)
            {
                NotPreserved = report.NotPreserved
            };
            Document document = new CadConversion.CadDocumentImporter(cadDocument, report, session).Import();
            document.FilePath = report.FilePath;
            document.SourceSession = session;
            report.SourceFormat = document.SourceFormat;
            report.ConvertTime = stopwatch.Elapsed;
            return new ImportResult(document, report);
        }
    }

    /// <summary>Читает DWG поддерживаемой версии в безопасном режиме и нормализует прозрачность сущностей.</summary>
    private static ACadSharp.CadDocument ReadDwg(string path, Action<ACadSharp.IO.NotificationEventArgs> onNotification)
    {
        // The version code comes from the file header before parsing. An unreadable code, or one
        // outside SupportedDwg, stops the import before any reader opens the file.
        string version = DwgVersions.ReadDwgVersionCode(path) ?? throw new CadImportException(Resources.StringTable.GetString93() + System.IO.Path.GetFileName(path) + Resources.StringTable.GetString94());
        if (!DwgVersions.SupportedDwg.Contains(version))
        {
            throw new UnsupportedFileVersionException(version, DescribeUnsupportedVersion(version));
        }
        using (System.IO.Stream stream = OpenReadStream(path))
        {
            // Notifications are forwarded to the caller's callback. Transparency normalisation
            // runs here only, not in ReadDxf.
            ACadSharp.CadDocument cadDocument = ACadSharp.IO.DwgReader.Read(stream, new ACadSharp.IO.DwgReaderConfiguration
            {
                Failsafe = true
            }, (object sender, ACadSharp.IO.NotificationEventArgs q) => onNotification(q));
            NormalizeDocument(cadDocument);
            return cadDocument;
        }
    }

    /// <summary>Читает DXF в безопасном режиме.</summary>
    private static ACadSharp.CadDocument ReadDxf(string path, Action<ACadSharp.IO.NotificationEventArgs> onNotification)
    {
        using (System.IO.Stream stream = OpenReadStream(path))
        {
            return ACadSharp.IO.DxfReader.Read(stream, new ACadSharp.IO.DxfReaderConfiguration
            {
                Failsafe = true
            }, (object sender, ACadSharp.IO.NotificationEventArgs q) => onNotification(q));
        }
    }

    /// <summary>Поток чтения файла; при активной длительной операции чтение занимает долю [0;<see cref="HalfProgress" />] полосы прогресса.</summary>
    private static System.IO.Stream OpenReadStream(string path)
    {
        // Without an active long operation the raw file stream is returned and no progress is
        // reported. Otherwise reading is mapped onto the range 0 to HalfProgress of the bar.
        System.IO.FileStream fileStream = OpenFileStream(path);
        if (LongWork.Current == null)
        {
            return fileStream;
        }
        LongWork.Step(Resources.StringTable.GetString95(), 0.0);
        return new ProgressReadStream(fileStream, 0.0, HalfProgress);
    }

    internal static System.IO.FileStream OpenFileStream(string path)
    {
        // The file is opened read-only while other processes may still read, write or delete it,
        // with a 64 KiB buffer and a sequential-scan hint.
        return new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete, 65536, System.IO.FileOptions.SequentialScan);
    }

    /// <summary>Нормализует прозрачность сущностей всех блоков и атрибутов вставок.</summary>
    internal static void NormalizeDocument(ACadSharp.CadDocument cadDocument)
    {
        // Walks the entities of every block record; the attributes of each Insert are visited
        // through the insert as well.
        foreach (ACadSharp.Entities.Entity entity in System.Linq.Enumerable.SelectMany(cadDocument.BlockRecords, (Func<ACadSharp.Tables.BlockRecord, IEnumerable<ACadSharp.Entities.Entity>>)((ACadSharp.Tables.BlockRecord record) => record.Entities)))
        {
            ResolveByBlockTransparency(entity);
            if (entity is ACadSharp.Entities.Insert insert)
            {
                foreach (ACadSharp.Entities.AttributeEntity attribute in insert.Attributes)
                {
                    ResolveByBlockTransparency(attribute);
                }
            }
        }
    }

    private static string DescribeUnsupportedVersion(string version)
    {
        // The message is DwgVersions' description of the version, wrapped in two fixed text
        // pieces.
        return Resources.StringTable.GetString96() + DwgVersions.Describe(version) + Resources.StringTable.GetString97();
    }

    /// <summary>Сущностям с цветом BYBLOCK и нулевой прозрачностью ставит прозрачность BYLAYER.</summary>
    internal static void ResolveByBlockTransparency(ACadSharp.Entities.Entity entity)
    {
        // Only entities with BYBLOCK colour and a stored transparency value of 0 change, and they
        // become ByLayer; any other value is kept.
        if (entity.Color.IsByBlock && entity.Transparency.Value == 0)
        {
            entity.Transparency = ACadSharp.Transparency.ByLayer;
        }
    }
}

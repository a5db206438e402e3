/*
 * Saves a document to DWG, DXF or a Dalrodor project package, and builds the version-change notice
 * shown before a save. Every public save entry point funnels into the private Save. For R12 DXF,
 * Save hands the document to DxfWriter2. For every other format it converts the model into the
 * session's ACadSharp document, patches table styles, the header, block flags and, for DWG only,
 * multiple inserts and MTEXT. It then writes through SafeFileSaver or DalrodorPackage, with
 * WriteNativeFile as the callback that produces the bytes. A normal save rebinds the document to
 * the new path and format and marks it saved; a copy leaves that state alone and puts back the
 * header version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CadConversion;
using Resources;
using JalteTia.Core.Model;
using JalteTia.Core.Work;
using JalteTia.IO.Project;

namespace JalteTia.IO;

/// <summary>
/// Saves a document's working state to disk in a uniform way.
/// </summary>
public static class CadFileWriter
{
    /// Root dictionary entry that is kept out of DXF output.
    private const string AppDataName = "AcDsDecomposeData";
    /// The format a document saves in by default.
    public static CadSaveFormat DefaultFormat(JalteTia.Core.Model.Document document)
    => document.FilePath is not null ? CadSaveFormat.ForExisting(document.FilePath, SourceVersionCode(document)) : CadSaveFormat.Dwg2013;

    /// The file's own version code as it opened (e.g. "AC1015"), so a save can keep it;
    /// <c>null</c> for a new document or one that didn't open from DWG/DXF.
    public static string? SourceVersionCode(JalteTia.Core.Model.Document document)
        => document.FilePath is not null ? document.SourceSession is DocumentSession session ? session.Cad.Header.Version.ToString() : null : null;

    /// A notice that saving <paramref name="document"/> into <paramref name="format"/> will change the file's
    /// on-disk version (e.g. opened as "AC1015", saving as 2013) - or <c>null</c> when the versions match.
    public static string? VersionChangeNotice(JalteTia.Core.Model.Document document, CadSaveFormat format)
    {
        // No source version (new document, or no DWG/DXF session) means no notice; the comparison
        // ignores case, so "ac1015" and "AC1015" count as equal.
        string? from = SourceVersionCode(document);
        if (from is null || string.Equals(from, format.VersionCode, StringComparison.OrdinalIgnoreCase)) return null;
        string name = Path.GetFileName(document.FilePath!);
        // Any kind other than Dwg takes the second label.
        string kind = format.Kind == CadFileKind.Dwg ? StringTable.GetString116() : StringTable.GetString115();
        // The message is assembled from string table pieces around the file name, the described
        // source version, and the target's short name, version code and year.
        return $"{StringTable.GetString117()}{name}{StringTable.GetString118()}{kind}{StringTable.GetString119()}{DwgVersions.Describe(from)}{StringTable.GetString120()}" +
               $"{StringTable.GetString121()}{format.ShortName}{StringTable.GetString122()}{format.VersionCode}{StringTable.GetString123()}{format.Year}{StringTable.GetString124()}";
    }

    /// What saving <paramref name="document"/> will not write.
    /// Empty for documents without a session.
    public static NotPreservedObjects NotPreserved(JalteTia.Core.Model.Document document)
    => (document.SourceSession as DocumentSession)?.NotPreserved ?? NotPreservedObjects.Empty;

    /// Saves a copy of <paramref name="document"/> at <paramref name="path"/> in <paramref name="format"/>.
    /// The open file is left untouched: its path, format and saved state don't change.
    public static SaveReport SaveCopy(JalteTia.Core.Model.Document document, string path, CadSaveFormat format)
    {
        // Both paths are normalized and compared without case, so a relative path or a differently
        // cased name that points at the open file is still refused.
        string full = Path.GetFullPath(path);
        string? current = document.FilePath;
        if (current is not null && string.Equals(Path.GetFullPath(current), full, StringComparison.OrdinalIgnoreCase))
            throw new CadSaveException(StringTable.GetString125());
        // Because copy is true, the private Save passes !copy && backup to the writers, so a copy
        // never leaves a backup file.
        return Save(document, full, format, copy: true);
    }

    /// <summary>
    /// The plain overload always asks for a backup of the file being replaced.
    /// </summary>
    public static SaveReport Save(JalteTia.Core.Model.Document document, string path, CadSaveFormat format)
        => Save(document, path, format, backup: true);

    public static SaveReport Save(JalteTia.Core.Model.Document document, string path, CadSaveFormat format, bool backup)
        => Save(document, path, format, copy: false, backup);

    /// <summary>
    /// Writes a Dalrodor package as a copy with no backup, taking the package's attached files from
    /// filesFrom rather than from document.
    /// </summary>
    internal static SaveReport SaveWithFilesFrom(JalteTia.Core.Model.Document document, string path, JalteTia.Core.Model.Document filesFrom)
        => Save(document, Path.GetFullPath(path), CadSaveFormat.Dalrodor, copy: true, backup: false, filesFrom: filesFrom, filesFromCopy: true);

    private static SaveReport Save(JalteTia.Core.Model.Document document, string path, CadSaveFormat format,
        bool copy, bool backup = true, JalteTia.Core.Model.Document? filesFrom = null, bool filesFromCopy = false)
    {
        string full = Path.GetFullPath(path);
        if (!copy && document.ReadOnlyReason is { } reason && document.FilePath is { } current && string.Equals(Path.GetFullPath(current), full, StringComparison.OrdinalIgnoreCase))
            throw new CadSaveException($"{StringTable.GetString117()}{Path.GetFileName(full)}{StringTable.GetString126()}{reason}{StringTable.GetString127()}");

        // Elapsed covers conversion, fixes and writing, not just disk output.
        var timer = Stopwatch.StartNew();
        // R12 DXF skips the session, the converter and every fix below, and returns before the
        // post-save updates, so FilePath, SourceFormat and the saved state stay as they were.
        if (format == CadSaveFormat.DxfR12)
        {
            var legacyReport = new SaveReport { FilePath = full, Format = format };
            // The writer callback receives the destination SafeFileSaver chooses and fills
            // legacyReport directly.
            legacyReport.BackupPath = SafeFileSaver.SaveFile(full, format.Kind, destination => DxfWriter2.Save(document, destination, legacyReport), !copy && backup);
            legacyReport.Elapsed = timer.Elapsed;
            return legacyReport;
        }

        // A document that didn't open from a file has no session yet; start an empty one.
        if (document.SourceSession is not DocumentSession session)
        {
            // The new session has no path and takes its kind from the target format.
            session = new DocumentSession(new ACadSharp.CadDocument(), null, format.Kind);
            // Header defaults are imperial only when the document's Measurement setting equals
            // Imperial; any other value gets metric defaults.
            HeaderSettings.ApplyDefaults(session.Cad.Header, document.Settings.Measurement == (int)Measurement.Imperial);
            // Attaching the session here means every later save reuses it instead of starting
            // over.
            document.SourceSession = session;
        }

        var report = new SaveReport { FilePath = full, Format = format };
        ACadSharp.ACadVersion originalVersion = session.Cad.Header.Version;
        // Set only after NormalizeHeader has run, so a failure before that point skips
        // RestoreLineWeight.
        bool restoreLineWeight = false;
        try
        {
            ACadSharp.CadDocument cadDocument;
            try
            {
                LongWork.Step(StringTable.GetString128(), 0.05);
                new DrawingConverter(document, session, report).Save();
                // The format's version code must be the name of an ACadVersion member; a parse
                // failure is wrapped in CadSaveException together with any conversion error.
                session.Cad.Header.Version = Enum.Parse<ACadSharp.ACadVersion>(format.VersionCode);
            }
            catch (Exception ex) { throw new CadSaveException(StringTable.GetString129() + ex.Message, ex); }
            // These fixes run outside the wrapping try, so their exceptions propagate unwrapped,
            // and the finally block still runs.
            FixTableStyles(session.Cad);
            HeaderSettings.NormalizeHeader(session.Cad.Header, format.Kind);
            restoreLineWeight = format.Kind == CadFileKind.Dwg;
            UpdateBlockAttributeFlags(session.Cad);
            if (format.Kind == CadFileKind.Dwg)
            {
                // Runs before anything is written, so a grid insert stops the save without
                // touching the target file.
                ValidateMultipleInserts(session.Cad);
                FixMTextSpacing(session.Cad);
            }
            // Captured in a local so the writer lambdas below have a definitely assigned variable
            // to close over.
            cadDocument = session.Cad;
            LongWork.Step(StringTable.GetString130(), 0.4);
            // Project formats go through the package writer, which also receives filesFrom; both
            // paths call WriteNativeFile for the destination they pick and return the backup path,
            // if one was made.
            report.BackupPath = format.IsProject
                ? DalrodorPackage.SavePackage(document, full, destination => WriteNativeFile(cadDocument, destination, format, report), !copy && backup, filesFrom, filesFromCopy)
                : SafeFileSaver.SaveFile(full, format.Kind, destination => WriteNativeFile(cadDocument, destination, format, report), !copy && backup);
        }
        finally
        {
            // Runs whether or not the save succeeded.
            session.PurgeDetached(false);
            if (restoreLineWeight) HeaderSettings.RestoreLineWeight(session.Cad.Header);
            // A copy puts back the version the open file had.
            if (copy && document.FilePath is not null) session.Cad.Header.Version = originalVersion;
        }
        // A copy returns here, leaving the session's path, kind and NotPreserved, the document's
        // path and format, and the dirty state unchanged.
        if (copy)
        {
            report.Elapsed = timer.Elapsed;
            return report;
        }

        // Recomputed for the format just written, so later NotPreserved queries reflect this save.
        session.NotPreserved = session.NotPreserved.AfterSave(format);
        session.Path = full;
        session.Kind = format.Kind;
        // The old path decides below whether the read-only reason clears and where attached files
        // come from.
        string? previousPath = document.FilePath;
        document.FilePath = full;
        document.SourceFormat = format.IsProject ? DalrodorPackage.Describe(format.VersionCode) : DwgVersions.Describe(format.VersionCode);
        if (previousPath is null || !string.Equals(Path.GetFullPath(previousPath), full, StringComparison.OrdinalIgnoreCase))
            document.ReadOnlyReason = null;
        // A package registers its files against the new path; otherwise files attached to the
        // previous path are registered again under the new one.
        if (format.IsProject) DalrodorPackage.RegisterPackage(full, previousPath);
        else if (previousPath is not null && DocumentFiles.For(previousPath) is { } attached) DocumentFiles.Register(full, attached);
        document.MarkSaved();
        report.Elapsed = timer.Elapsed;
        return report;
    }

    /// Refuses the save when any block insert is a MULTIPLE (grid) insert, naming up to five of their handles.
    private static void ValidateMultipleInserts(ACadSharp.CadDocument cad)
    {
        // Scans every block record, including model and paper space; each handle is formatted with
        // a string table format and the invariant culture.
        List<string> incomplete = cad.BlockRecords
            .SelectMany(block => block.Entities.OfType<ACadSharp.Entities.Insert>())
            .Where(insert => insert.IsMultiple)
            .Select(insert => insert.Handle.ToString(StringTable.GetString47(), System.Globalization.CultureInfo.InvariantCulture)).ToList();
        // With 7 grid inserts, the message reports 7 and lists only the first five handles.
        if (incomplete.Count > 0)
            throw new CadSaveException($"{StringTable.GetString131()}{incomplete.Count}{StringTable.GetString132()}{string.Join(StringTable.GetString38(), incomplete.Take(5))}{StringTable.GetString133()}" + StringTable.GetString134());
    }

    /// MTEXT without a line spacing style gets At Least; dynamic columns without auto height
    /// get one column per stored height.
    internal static void FixMTextSpacing(ACadSharp.CadDocument cad)
    {
        // Covers standalone MTEXT and the MTEXT held by attributes, including attributes attached
        // to inserts.
        foreach (var m in EnumerateMTexts(cad.BlockRecords.SelectMany(block => block.Entities)))
        {
            if (m.LineSpacingStyle == ACadSharp.Entities.LineSpacingStyleType.None) m.LineSpacingStyle = ACadSharp.Entities.LineSpacingStyleType.AtLeast;
            ACadSharp.Entities.MText.TextColumnData columns = m.ColumnData;
            // A dynamic-column MTEXT without auto height and with three stored heights gets
            // ColumnCount 3.
            if (columns.ColumnType == ACadSharp.Entities.ColumnType.DynamicColumns && !columns.AutoHeight) columns.ColumnCount = columns.Heights.Count;
        }
    }

    /// Repairs the cell styles of every table style - out-of-range alignments, missing text heights and
    /// text styles from another document - and takes over overridden table cell margins as the style's margins.
    internal static void FixTableStyles(ACadSharp.CadDocument document)
    {
        if (document.TableStyles is null) return;
        // Units pick the default text heights below: 4.5 or 6 when metric, 0.18 or 0.25 otherwise.
        bool isMetric = document.Header.MeasurementUnits == ACadSharp.Header.MeasurementUnits.Metric;
        foreach (var style in document.TableStyles)
        {
            // Data cells fall back to TopCenter and height 4.5 or 0.18; title and header cells
            // fall back to MiddleCenter.
            RepairCellStyle(style.DataCellStyle, ACadSharp.Objects.TableStyle.CellAlignmentType.TopCenter, 4.5, .18);
            RepairCellStyle(style.TitleCellStyle, ACadSharp.Objects.TableStyle.CellAlignmentType.MiddleCenter, 6, .25);
            RepairCellStyle(style.HeaderCellStyle, ACadSharp.Objects.TableStyle.CellAlignmentType.MiddleCenter, 4.5, .18);
            ACadSharp.Objects.TableStyle.CellStyle? dataCell = style.TableCellStyle;
            // The == true comparison also treats a null TableCellStyle as no override; a zero
            // horizontal margin is not taken over.
            if (dataCell?.MarginOverrideFlags.HasFlag(ACadSharp.Objects.TableStyle.MarginFlags.Override) == true && dataCell.HorizontalMargin > 0)
            {
                style.HorizontalCellMargin = dataCell.HorizontalMargin;
                style.VerticalCellMargin = dataCell.VerticalMargin;
            }
        }

        void RepairCellStyle(ACadSharp.Objects.TableStyle.CellStyle cell, ACadSharp.Objects.TableStyle.CellAlignmentType fallback, double metricHeight, double imperialHeight)
        {
            // An out-of-range CellAlignment takes the integer Alignment when that lies in 1 to 9,
            // otherwise the fallback; for example Alignment 5 becomes (CellAlignmentType)5.
            if (cell.CellAlignment is < ACadSharp.Objects.TableStyle.CellAlignmentType.TopLeft or > ACadSharp.Objects.TableStyle.CellAlignmentType.BottomRight)
                cell.CellAlignment = cell.Alignment is >= 1 and <= 9 ? (ACadSharp.Objects.TableStyle.CellAlignmentType)cell.Alignment : fallback;
            // Afterwards Alignment is synced from CellAlignment, so the two fields agree whenever
            // Alignment was out of range.
            if (cell.Alignment is < 1 or > 9) cell.Alignment = (int)cell.CellAlignment;
            // Written as !(x > 0) so zero, negative and NaN heights all get the default.
            if (!(cell.TextHeight > 0)) cell.TextHeight = isMetric ? metricHeight : imperialHeight;
            // A missing style, or one from another document, is swapped for the same-named style
            // in this document, else for the style named by the string table; if neither exists,
            // it stays as it is.
            if (cell.TextStyle is null || !ReferenceEquals(cell.TextStyle.Document, document))
            {
                string? name = ((ACadSharp.Tables.TableEntry?)cell.TextStyle)?.Name;
                if ((!string.IsNullOrEmpty(name) && document.TextStyles.TryGetValue(name, out ACadSharp.Tables.TextStyle? style)) || document.TextStyles.TryGetValue(StringTable.GetString15(), out style))
                    cell.TextStyle = style;
            }
        }
    }

    /// Every block that isn't an external reference gets its non-constant-attribute flag set when it holds
    /// an attribute definition that isn't constant, and cleared otherwise.
    internal static void UpdateBlockAttributeFlags(ACadSharp.CadDocument cad)
    {
        foreach (ACadSharp.Tables.BlockRecord block in cad.BlockRecords)
        {
            // Skips block records without a block entity, and external references.
            if (block.BlockEntity is not { } entity || entity.Flags.HasFlag(ACadSharp.Blocks.BlockTypeFlags.XRef)) continue;
            bool nonConstant = block.Entities.OfType<ACadSharp.Entities.AttributeDefinition>()
                .Any(attribute => !attribute.Flags.HasFlag(ACadSharp.Entities.AttributeFlags.Constant));
            // The flag is both set and cleared, so a stale flag from an earlier save is corrected.
            entity.Flags = nonConstant ? entity.Flags | ACadSharp.Blocks.BlockTypeFlags.NonConstantAttributeDefinitions
                                       : entity.Flags & ~ACadSharp.Blocks.BlockTypeFlags.NonConstantAttributeDefinitions;
        }
    }

    /// Writes the document as DWG or DXF. Writer warnings and errors go to the report.
    internal static void WriteNativeFile(ACadSharp.CadDocument cad, string destination, CadSaveFormat format, SaveReport report)
    {
        if (format.Kind == CadFileKind.Dwg)
        {
            // Leaders are written without annotation; their creation type is put back afterwards.
            var writtenLeaders = cad.BlockRecords
                .SelectMany(block => block.Entities)
                .OfType<ACadSharp.Entities.Leader>()
                .Where(leader => leader.CreationType != ACadSharp.Entities.LeaderCreationType.CreatedWithoutAnnotation)
                .Select(leader => (leader, leader.CreationType))
                .ToList();
            // The original creation types were recorded in the list above before being overwritten
            // here.
            foreach (var item in writtenLeaders) item.leader.CreationType = ACadSharp.Entities.LeaderCreationType.CreatedWithoutAnnotation;
            try
            {
                ACadSharp.IO.DwgWriter.Write(destination, cad,
                    new ACadSharp.IO.DwgWriterConfiguration { WriteDynamicBlockData = true },
                    OnNotification);
            }
            finally
            {
                // Runs even when the writer throws, so the in-memory leaders always get back their
                // original creation type.
                foreach (var item in writtenLeaders) item.leader.CreationType = item.CreationType;
            }
            // One warning gives the number of leaders whose creation type was changed for writing.
            if (writtenLeaders.Count > 0)
                report.Warn($"{writtenLeaders.Count}{StringTable.GetString135()}");
        }
        else
        {
            // The entry is detached from the root dictionary only for the duration of the DXF
            // write.
            ACadSharp.Objects.NonGraphicalObject? appData = null;
            ACadSharp.Objects.CadDictionary? roots = cad.RootDictionary;
            if (roots is not null && roots.ContainsKey(AppDataName)) roots.Remove(AppDataName, out appData);
            try
            {
                // In ACadSharp the false argument selects text DXF rather than binary.
                ACadSharp.IO.DxfWriter.Write(destination, cad, false,
                    new ACadSharp.IO.DxfWriterConfiguration { WriteAllHeaderVariables = true, WriteDynamicBlockData = true },
                    OnNotification);
            }
            finally
            {
                // Put back only if the entry is still absent, so a root dictionary that already
                // has it again is left alone.
                if (appData is not null && cad.RootDictionary is { } restoredRoots && !restoredRoots.ContainsKey(AppDataName))
                    restoredRoots.Add(AppDataName, appData);
            }
            // These post-processing passes rework the finished DXF file one after another, and
            // only for DXF output.
            LeaderFixer.ApplyLeaderFlags(destination, cad);
            MTextBackgroundFixer.WriteMTextBackground(destination, cad);
            CustomPropertyFile.InjectCustomProperties(destination, cad);
        }

        // Only warnings and errors reach the report; other notification types are dropped.
        void OnNotification(object sender, ACadSharp.IO.NotificationEventArgs notification)
        {
            if (notification.NotificationType is ACadSharp.IO.NotificationType.Warning or ACadSharp.IO.NotificationType.Error)
                report.Warn($"{StringTable.GetString98()}{notification.NotificationType}{StringTable.GetString99()}{notification.Message}");
        }
    }

    /// <summary>
    /// A lazy iterator: it yields each MText entity, the MTEXT of any attribute or attribute
    /// definition, and the MTEXT of insert attributes, but does not look inside block definitions.
    /// </summary>
    internal static IEnumerable<ACadSharp.Entities.MText> EnumerateMTexts(IEnumerable<ACadSharp.Entities.Entity> entities)
    {
        foreach (var entity in entities)
        {
            if (entity is ACadSharp.Entities.MText m) yield return m;
            else if (entity is ACadSharp.Entities.AttributeBase { MText: { } text }) yield return text;
            else if (entity is ACadSharp.Entities.Insert insert)
                foreach (var attribute in insert.Attributes) if (attribute.MText is { } attributeText) yield return attributeText;
        }
    }
}

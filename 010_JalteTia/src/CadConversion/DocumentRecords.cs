/*
 * Stores drawing settings that have no native place as named XRECORDs in the root dictionary. Grid
 * and snap settings are stored as code 40 reals followed by code 70 integers. The geolocation is
 * stored as JSON text split into 250-character code 1 entries. Project data is stored as pairs of
 * a code 1 tag and a code 3 value. Every write goes through Replace, so the old record is dropped
 * and rebuilt whole. Reads tolerate a missing record by leaving the target alone or by returning
 * null or empty data. A hatch's background colour is kept as extended data under its own
 * registered application id.
 */
using System.Globalization;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Objects;
using JalteTia.Core.Colors;
using JalteTia.Core.Model;

namespace CadConversion;

/// <summary>
/// Drawing settings the tables and header have no place for (grid and snap, geolocation, project
/// data) are kept as XRECORDs in the root dictionary, one record each.
/// </summary>
internal static class DocumentRecords
{
    /// <summary>
    /// These names are the dictionary keys; renaming one leaves records in already saved drawings
    /// unfound.
    /// </summary>
    internal const string GridSnapRecord = "JALTETIA_GRIDSNAP";
    internal const string GeoRecord = "JALTETIA_GEOLOCATION";
    internal const string ProjectRecord = "JALTETIA_PROJECT";
    /// <summary>Longest string kept in one record entry; longer text is split over several.</summary>
    private const int Chunk = 250;

    /// <summary>
    /// Null when the document has no root dictionary or no entry of that name.
    /// </summary>
    public static XRecord? Find(CadDocument document, string name) =>
        document.RootDictionary is { } root && root.TryGetEntry(name, out XRecord record) ? record : null;

    /// <summary>Replaces the named record with a new one; <paramref name="fill"/> null just removes it.</summary>
    public static void Replace(CadDocument document, string name, Action<XRecord>? fill)
    {
        // Removing first means no entry of the old record survives into the new one.
        document.RootDictionary.Remove(name);
        if (fill is null) return;
        XRecord record = new(name);
        fill(record);
        document.RootDictionary.Add(name, record);
    }

    /// <summary>
    /// Text is cut into pieces of up to Chunk characters under the same code: 600 characters give
    /// entries of 250, 250 and 100. ReadText joins them back in order.
    /// </summary>
    public static void AddText(XRecord record, int code, string text)
    {
        // Empty text still gets one empty entry, so a tag written before it keeps a value entry.
        if (text.Length == 0) record.CreateEntry(code, string.Empty);
        for (int i = 0; i < text.Length; i += Chunk)
            record.CreateEntry(code, text.Substring(i, Math.Min(Chunk, text.Length - i)));
    }

    /// <summary>
    /// Concatenates every entry of the code in record order; an entry whose value is not a string
    /// adds nothing.
    /// </summary>
    public static string ReadText(XRecord record, int code) =>
        string.Concat(record.Entries.Where(e => e.Code == code).Select(e => e.Value as string ?? string.Empty));

    public static double Real(object? value) => value switch
    {
        double d => d,
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) => d,
        null => 0,
        _ => Convert.ToDouble(value, CultureInfo.InvariantCulture),
    };
}

/// <summary>Grid and snap settings in and out of the drawing.</summary>
internal static class GridSnapMapper
{
    // Entry order of the record: the reals, then the integers.
    public static void ReadGridSnap(CadDocument document, GridSnapSettings target)
    {
        // Without the record the target is left unchanged, and FromFile is not set.
        if (DocumentRecords.Find(document, DocumentRecords.GridSnapRecord) is not { } record) return;
        // Filtering by code keeps record order, so list positions match the order WriteGridSnap
        // used; the integers are read as reals and then truncated.
        var reals = record.Entries.Where(e => e.Code == 40).Select(e => DocumentRecords.Real(e.Value)).ToList();
        var ints = record.Entries.Where(e => e.Code == 70).Select(e => (int)DocumentRecords.Real(e.Value)).ToList();
        // A record with too few values is ignored entirely; extra values beyond the first 11 reals
        // and 6 integers are not read.
        if (reals.Count < 11 || ints.Count < 6) return;
        target.FromFile = true;
        target.GridX = reals[0]; target.GridY = reals[1]; target.SnapX = reals[2]; target.SnapY = reals[3];
        target.SnapBaseX = reals[4]; target.SnapBaseY = reals[5]; target.SnapAngle = reals[6]; target.ViewTwist = reals[7];
        target.ViewCenter = new JalteTia.Core.Geometry.Vector3d(reals[8], reals[9], 0); target.ViewHeight = reals[10];
        target.GridMode = ints[0] != 0; target.GridMajor = ints[1]; target.GridDisplay = ints[2];
        target.SnapMode = ints[3] != 0; target.IsometricSnap = ints[4] != 0; target.IsoPlane = ints[5];
    }

    public static void WriteGridSnap(CadDocument document, GridSnapSettings source)
    {
        DocumentRecords.Replace(document, DocumentRecords.GridSnapRecord, record =>
        {
            // This order must match the indices in ReadGridSnap: for example, positions 8 and 9
            // are the view centre's X and Y.
            foreach (double value in new[] { source.GridX, source.GridY, source.SnapX, source.SnapY, source.SnapBaseX, source.SnapBaseY,
                         source.SnapAngle, source.ViewTwist, source.ViewCenter.X, source.ViewCenter.Y, source.ViewHeight })
                record.CreateEntry(40, value);
            // Flags are stored as 1 or 0 and written as shorts under code 70.
            foreach (int value in new[] { source.GridMode ? 1 : 0, source.GridMajor, source.GridDisplay, source.SnapMode ? 1 : 0, source.IsometricSnap ? 1 : 0, source.IsoPlane })
                record.CreateEntry(70, (short)value);
        });
    }
}

/// <summary>The drawing's geolocation in and out of the drawing, as JSON text.</summary>
internal static class GeoLocationMapper
{
    /// <summary>
    /// IncludeFields makes the serializer handle public fields of GeoLocation as well as its
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    public static GeoLocation? GetGeoLocation(CadDocument document)
    {
        if (DocumentRecords.Find(document, DocumentRecords.GeoRecord) is not { } record) return null;
        // Malformed or empty JSON, or a type the serializer cannot handle, gives null instead of
        // an exception.
        try { return JsonSerializer.Deserialize<GeoLocation>(DocumentRecords.ReadText(record, 1), Options); }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    public static void SetGeoLocation(CadDocument document, GeoLocation? geo, JalteTia.IO.SaveReport report)
    {
        if (geo is null)
        {
            DocumentRecords.Replace(document, DocumentRecords.GeoRecord, null);
            return;
        }
        string json;
        // If serialization fails, the method warns and returns before Replace, so any record
        // already in the drawing stays as it was.
        try { json = JsonSerializer.Serialize(geo, Options); }
        catch (NotSupportedException error)
        {
            report.Warn("The geolocation could not be stored: " + error.Message);
            return;
        }
        DocumentRecords.Replace(document, DocumentRecords.GeoRecord, record => DocumentRecords.AddText(record, 1, json));
    }
}

/// <summary>The project data fields in and out of the drawing: tag (code 1) then value (code 3), field by field.</summary>
internal static class ProjectDataMapper
{
    public static ProjectData ReadProjectData(CadDocument document)
    {
        ProjectData data = new();
        if (DocumentRecords.Find(document, DocumentRecords.ProjectRecord) is not { } record) return data;
        // A code 1 entry sets the current field, and each code 3 entry after it is appended, which
        // rejoins values that AddText split. Value entries before any tag are dropped.
        string? tag = null;
        foreach (var entry in record.Entries)
        {
            if (entry.Code == 1) tag = entry.Value as string;
            else if (entry.Code == 3 && tag is not null) data[tag] += entry.Value as string ?? string.Empty;
        }
        return data;
    }

    public static void WriteProjectData(CadDocument document, ProjectData project)
    {
        // An empty project removes the record instead of storing an empty one.
        DocumentRecords.Replace(document, DocumentRecords.ProjectRecord, project.IsEmpty ? null : record =>
        {
            foreach (var (field, value) in project.Filled)
            {
                record.CreateEntry(1, field.Tag);
                DocumentRecords.AddText(record, 3, value);
            }
        });
    }
}

/// <summary>A hatch's background fill colour, kept as extended data of the hatch.</summary>
internal static class BackgroundColorStore
{
    internal const string AppName = "HATCHBACKGROUNDCOLOR";

    public static CadColor? GetBackgroundColor(ACadSharp.Entities.Hatch hatch)
    {
        // Only the first data record is read. A 32-bit integer is unpacked as RGB bytes: 0xFF8000
        // gives red 255, green 128, blue 0. A 16-bit integer is taken as a colour index, and
        // anything else gives null.
        if (!hatch.ExtendedData.TryGet(AppName, out var data)) return null;
        return data.Records.FirstOrDefault() switch
        {
            ACadSharp.XData.ExtendedDataInteger32 rgb => CadColor.FromRgb((byte)(rgb.Value >> 16), (byte)(rgb.Value >> 8), (byte)rgb.Value),
            ACadSharp.XData.ExtendedDataInteger16 index => CadDocumentImporter.ConvertColor(new Color(index.Value)),
            _ => null,
        };
    }

    public static void SetBackgroundColor(ACadSharp.Entities.Hatch hatch, CadColor? color, CadDocument document)
    {
        // The old data is removed first, so a null, ByLayer or ByBlock colour leaves the hatch
        // with no background data.
        hatch.ExtendedData.Remove(AppName);
        if (color is not { } value || value.IsByLayer || value.IsByBlock) return;
        // The application id is registered in the document once and reused on later calls.
        if (!document.AppIds.TryGetValue(AppName, out var app))
        {
            app = new ACadSharp.Tables.AppId(AppName);
            document.AppIds.Add(app);
        }
        Color stored = DrawingConverter.ToColor(value);
        // A true colour is stored as a 32-bit integer and an indexed colour as a 16-bit one, the
        // two forms GetBackgroundColor decodes.
        ACadSharp.XData.ExtendedDataRecord record = stored.IsTrueColor
            ? new ACadSharp.XData.ExtendedDataInteger32(stored.TrueColor)
            : new ACadSharp.XData.ExtendedDataInteger16(stored.Index);
        hatch.ExtendedData.Add(app, new ACadSharp.XData.ExtendedData([record]));
    }
}

/*
 * Imports planned SIGEF parcels into the editor document inside the caller's transaction,
 * following one of three routes. If the plan has no perimeter and the parcels are exactly one
 * readable ODS workbook, the raw bytes go to SigefOds.Import. If the plan has a perimeter and the
 * action is Keep, nothing is drawn: survey values are written onto matching point cells, and empty
 * property fields are filled. Otherwise a memorial is rebuilt from the parcels and passed to
 * SigefMemorialImporter, and survey data is written afterwards. Every route except the empty-plan
 * one ends with AttachRecords, and notes collect into the returned result.
 */
using Localization;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;
using JalteTia.Geo.Sigef;

namespace AreaTracing;

/// <summary>Applies SIGEF parcels to the document, either by loading the whole source workbook,
/// by completing the opened property and point survey with their data, or by drawing every
/// perimeter and its holes.</summary>
internal static class SigefParcelImporter
{
    /// <summary>Imports the planned parcels and reports what the load changed.</summary>
    public static SigefParcelResult ImportParcels(EditorSession session, Transaction b, SigefParcelPlan c, List<SigefPlannedParcel> d, SigefPerimeterAction e)
    {
        List<string> notes = new();
        if (d.Count == 0)
        {
            // An empty plan returns a zero result carrying a single note and touches nothing.
            return new SigefParcelResult(SigefParcelMode.Imovel, 0, 0, 0, 0, 0, new SingleItemList<string>(StringTable.brK()));
        }

        // The workbook route is tried only without a perimeter; if ReadWholeWorkbook returns null,
        // control falls through to the memorial route below.
        if (!c.HasPerimeter)
        {
            byte[]? workbook = ReadWholeWorkbook(d);
            if (workbook is not null)
            {
                SigefImportResult imported = SigefOds.Import(session, b, workbook);
                // Stamps are refreshed only when the workbook import actually drew glebes.
                if (imported.Drawn?.Glebas is { Count: > 0 }) { GeoSheet.RefreshStamps(session, b); }
                notes.Add(imported.Summary.TrimEnd('.'));
                notes.AddRange(imported.Errors);
                // The glebe count is capped at the number of planned parcels, and fields plus
                // cells are reported together as the written count.
                return new SigefParcelResult(SigefParcelMode.Imovel, Math.Min(imported.Drawn?.Glebas.Count ?? 0, d.Count), 0, 0, 0,
                    imported.Fields + imported.Cells, notes) { Outlines = AttachRecords(session, b, d) };
            }
        }

        // This note is added whenever any parcel carries a Documento value, before either of the
        // remaining routes runs.
        if (d.Any(a => a.Parcel.Documento.Length > 0)) { notes.Add(StringTable.brk()); }

        if (c.HasPerimeter && e == SigefPerimeterAction.Keep)
        {
            (int written, List<string> unmatched) = WriteSurveyData(session, b, d);
            // Property data is taken only from the first planned parcel, even when several are
            // imported.
            int filled = FillPropertyData(session, b, d[0].Parcel, notes);
            if (unmatched.Count > 0)
            {
                // At most eight unmatched codes are listed, followed by a marker when there are
                // more; with 11 unmatched, the count, eight codes and the marker appear.
                notes.Add(SigefParcelImport.Count(unmatched.Count, StringTable.brL(), StringTable.brl()) + StringTable.brM() +
                    string.Join(StringTable.GetString205(), unmatched.Take(8)) + (unmatched.Count > 8 ? StringTable.GetString203() : string.Empty));
            }
            return new SigefParcelResult(SigefParcelMode.Imovel, 0, 0, 0, 0, written + filled, notes) { Outlines = AttachRecords(session, b, d) };
        }

        SigefMemorialPreview preview = SigefMemorialImporter.Analyze(BuildMemorialFile(d));
        SigefMemorialImportResult memorial = SigefMemorialImporter.Import(session, b, preview, SigefMemorialMode.Project, null, false, false, c.HasPerimeter);
        // Survey data is written after the memorial import so that point cells it has just drawn
        // can be found by name; the unmatched list is not used on this route.
        int surveyed = WriteSurveyData(session, b, d).Written;
        if (memorial.Glebas > 0) { GeoSheet.RefreshStamps(session, b); }
        // Only holes with at least three vertices are counted, which matches the holes
        // BuildMemorialFile turns into extra parcels.
        int holes = d.Sum(a => a.Parcel.Holes.Count(h => h.Count >= 3));
        // The hole clause appears only when more glebes were drawn than parcels planned; for
        // example, 2 parcels with 1 hole giving 3 glebes.
        notes.Add($"{SigefParcelImport.Count(memorial.Glebas, StringTable.brm(), StringTable.brN())}" +
            $"{(holes > 0 && memorial.Glebas > d.Count ? StringTable.GetString1043() + SigefParcelImport.Count(holes, StringTable.brn(), StringTable.brO()) + StringTable.GetString922() : string.Empty)}" +
            $"{StringTable.GetString205()}{SigefParcelImport.Count(memorial.NewPoints, StringTable.bro(), StringTable.brP())}" +
            $"{StringTable.GetString205()}{SigefParcelImport.Count(memorial.Confrontantes, StringTable.MF(), StringTable.lx())}");
        notes.AddRange(memorial.Notes.Where(a => a.Length > 0));
        notes.AddRange(memorial.Errors);
        // This note appears when some parcel has vertices without a code; those vertices received
        // generated names in the memorial.
        if (d.Any(a => a.Parcel.Coded < a.Parcel.Vertices.Count)) { notes.Add(StringTable.brp()); }

        // Holes produce extra glebes, so the count is capped; 3 glebes from 2 parcels are reported
        // as 2.
        return new SigefParcelResult(SigefParcelMode.Imovel, Math.Min(memorial.Glebas, d.Count), 0, 0, 0, surveyed + memorial.Fields, notes)
            { Outlines = AttachRecords(session, b, d) };
    }

    /// <summary>The source workbook's bytes when every parcel comes from one readable ODS file
    /// whose perimeters are exactly the planned parcels; otherwise null.</summary>
    private static byte[]? ReadWholeWorkbook(IReadOnlyList<SigefPlannedParcel> a)
    {
        SigefParcelFile file = a[0].File;
        // The parcels must all share the same file instance, be in ODS format with a path that
        // exists on disk, and match the file's parcel count.
        if (file.Format != SigefParcelFormat.Ods || file.Path.Length == 0 || a.Count != file.Parcels.Count ||
            a.Any(p => !ReferenceEquals(p.File, file)) || !File.Exists(file.Path))
        {
            return null;
        }

        try
        {
            byte[] bytes = File.ReadAllBytes(file.Path);
            SigefWorkbook workbook = SigefWorkbook.Read(OdsDocument.Load(bytes));
            // Checked again after parsing: no sheet may be missing and the perimeter count must
            // still equal the planned count, or null is returned.
            return workbook.MissingSheet is null && workbook.Perimeters.Count == a.Count ? bytes : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Xml.XmlException)
        {
            // Read and parse failures return null, so the caller falls back to the memorial route
            // instead of failing.
            return null;
        }
    }

    /// <summary>Attaches a parcel's SIGEF record to the glebe its vertices describe.</summary>
    private static List<Entity> AttachRecords(EditorSession session, Transaction b, IReadOnlyList<SigefPlannedParcel> c)
    {
        List<Entity> outlines = new();

        foreach (SigefPlannedParcel a in c)
        {
            // Vertex codes are compared case-insensitively, blank codes are dropped and repeated
            // codes collapse into one name.
            HashSet<string> names = a.Parcel.Vertices.Select(a => a.Code).Where(a => a.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Fewer than three distinct codes cannot identify an outline, so the parcel is
            // skipped.
            if (names.Count < 3) { continue; }
            // The first non-internal glebe is chosen whose vertex count equals the name count and
            // whose every vertex name is in the set.
            GeoGleba? glebe = GeoGlebas.All(session.Document).FirstOrDefault(a =>
                !a.Internal && a.State.Vertices.Count == names.Count &&
                a.State.Vertices.All(a => names.Contains(a.Name)));
            Polyline? polyline = glebe?.Polyline;
            if (polyline is null) { continue; }
            string data = SigefParcelImport.BuildRecord(a, StringTable.ll()).ToJsonString(AssistantJson.Options);
            // The polyline is registered with the transaction before its app data changes.
            b.Modify(polyline);
            polyline.SetAppData(StringTable.brH(), data);
            outlines.Add(polyline);
        }

        return outlines;
    }

    /// <summary>Reconstructs the memorial the SIGEF file defines, one parcel per perimeter
    /// then one per hole, in document order.</summary>
    public static SigefMemorialFile BuildMemorialFile(IReadOnlyList<SigefPlannedParcel> c)
    {
        List<SigefMemorialParcel> list = new();
        // The counter is shared across all parcels and holes, so generated names stay distinct
        // throughout the file.
        int surveyor = 0;

        foreach (SigefPlannedParcel d in c)
        {
            SigefParcel e = d.Parcel;
            // Numbers are one-based positions in the list; the declared area is kept only for
            // parcels without holes.
            SigefMemorialParcel parcel = new() { Number = list.Count + 1, AreaHa = e.Holes.Count == 0 ? e.DeclaredAreaHa : null };
            string name(SigefParcelVertex v) => v.Code.Length > 0 ? v.Code : $"{StringTable.CachedString16538()}{(++surveyor).ToString(StringTable.BKS())}";

            void field(string key, string value) { if (value.Trim().Length > 0) { parcel.Fields[key] = value.Trim(); } }
            field(StringTable.GetString35(), e.Denominacao);
            field(StringTable.ll(), e.Imovel);
            field(StringTable.GetString36(), e.Matricula);
            field(StringTable.GetString33(), e.Cns);
            field(StringTable.GetString41(), e.Sncr);
            field(StringTable.GetString37(), e.Municipio);
            field(StringTable.GetString40(), e.Detentor);
            field(StringTable.lu(), e.Code);
            field(StringTable.Qp(), e.Natureza);
            field(StringTable.aug(), e.CertificacaoData);
            field(StringTable.BNs(), e.Situacao);
            // The Documento value itself is not copied; only its key is recorded as masked.
            if (e.Documento.Length > 0) { parcel.Masked.Add(StringTable.GetString34()); }

            void rows(SigefMemorialParcel m, IReadOnlyList<SigefParcelVertex> v)
            {
                // Names are computed once per ring, so the next-point reference below reuses the
                // same generated name instead of advancing the counter again.
                List<string> l = v.Select(name).ToList();
                for (int i = 0; i < v.Count; i++)
                {
                    SigefParcelVertex k = v[i];
                    // The last row's next point wraps to the first; with 4 vertices, row 3 points
                    // to name 0.
                    m.Rows.Add(new SigefMemorialRow(l[i], k.Lon, k.Lat, k.Alt, l[(i + 1) % l.Count],
                        k.Azimuth, k.Distance, k.Confrontante) { Limit = k.Limit, Cns = k.Cns, Matricula = k.Matricula });
                }
            }

            rows(parcel, e.Vertices);
            list.Add(parcel);
            // Holes with fewer than three vertices are skipped; each remaining hole becomes its
            // own parcel carrying only the denomination.
            foreach (IReadOnlyList<SigefParcelVertex> hole in e.Holes.Where(a => a.Count >= 3))
            {
                SigefMemorialParcel m = new() { Number = list.Count + 1 };
                if (e.Denominacao.Trim().Length > 0) { m.Fields[StringTable.GetString35()] = e.Denominacao.Trim(); }
                rows(m, hole);
                list.Add(m);
            }
        }

        return new SigefMemorialFile(list, 0);
    }

    /// <summary>Writes the SIGEF survey onto the point cells already drawn for the same coded
    /// perimeter vertices, filling only what those cells lack.</summary>
    private static (int Written, List<string> Unmatched) WriteSurveyData(EditorSession session, Transaction b, IReadOnlyList<SigefPlannedParcel> c)
    {
        // Point cells are keyed case-insensitively by name; when names repeat, the first cell
        // wins.
        Dictionary<string, (Insert Cell, SurveyPoint Survey)> cells = PointSurvey.Points(session.Document)
            .GroupBy(p => p.Item2.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        int written = 0;
        List<string> unmatched = new();

        // Vertices are deduplicated by code across all parcels, keeping the first occurrence;
        // uncoded vertices are ignored.
        foreach (SigefParcelVertex vertex in c.SelectMany(p => p.Parcel.Vertices).Where(v => v.Code.Length > 0)
            .GroupBy(v => v.Code, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
        {
            if (!cells.TryGetValue(vertex.Code, out (Insert Cell, SurveyPoint Survey) found)) { unmatched.Add(vertex.Code); continue; }

            SurveyPoint current = found.Survey;
            // Only null or blank survey values are filled, and existing values are always kept.
            SurveyPoint updated = current with
            {
                EllipsoidalHeight = current.EllipsoidalHeight ?? vertex.Alt,
                SigmaX = current.SigmaX ?? vertex.SigmaLon,
                SigmaY = current.SigmaY ?? vertex.SigmaLat,
                SigmaZ = current.SigmaZ ?? vertex.SigmaAlt,
                Method = current.Method.Trim().Length > 0 ? current.Method : vertex.Method,
                Limit = current.Limit.Trim().Length > 0 ? current.Limit : vertex.Limit,
            };
            // When nothing was missing, the updated record equals the current one, so no rewrite
            // happens and nothing is counted.
            if (updated == current) { continue; }
            PointSurvey.Rewrite(b, found.Cell, updated);
            written++;
        }

        return (written, unmatched);
    }

    /// <summary>Completes the opened property and the object's sheet with the parcel's data,
    /// only where they are empty.</summary>
    private static int FillPropertyData(EditorSession session, Transaction b, SigefParcel c, List<string> d)
    {
        JalteTia.Core.Model.Document document = session.Document;
        // Existing property values are keyed by field key using ordinal comparison.
        Dictionary<string, string> properties = GeoPropertyData.Read(document).ToDictionary(a => a.Field.Key, a => a.Value, StringComparer.Ordinal);
        bool hasSheet = SigefSheet.Read(document).State is not null;
        List<(string Key, string Value)> fills = new();

        void fill(string key, string value)
        {
            if (value.Trim().Length == 0) { return; }
            string? current = properties.TryGetValue(key, out string? value2) ? value2 : null;
            // A key the property lacks is filled only if a sheet exists and names that key; a key
            // the property has is filled only when its value is blank.
            if (current is null ? hasSheet && SigefSheet.Field(key) is not null : current.Trim().Length == 0) { fills.Add((key, value.Trim())); }
        }

        fill(StringTable.GetString35(), c.Denominacao);
        fill(StringTable.GetString41(), c.Sncr);
        fill(StringTable.GetString37(), c.Municipio);
        fill(StringTable.GetString36(), c.Matricula);
        fill(StringTable.GetString33(), c.Cns);
        fill(StringTable.GetString40(), c.Detentor);
        fill(StringTable.lu(), c.Code);
        fill(StringTable.Qp(), c.Natureza);
        fill(StringTable.aug(), c.CertificacaoData);
        fill(StringTable.BNs(), c.Situacao);
        if (fills.Count == 0) { return 0; }

        // The sheet takes only what it names and the property does not know; the property
        // takes the rest. A name is never duplicated into both.
        List<(string, string)> onSheet = fills.Where(v => GeoPropertyData.Field(v.Item1) is null && SigefSheet.Field(v.Item1) is not null).ToList();
        // Whatever the sheet does not take goes to the property, so each pair lands in exactly one
        // target.
        List<(string, string)> onProperty = fills.Except(onSheet).ToList();
        (int sheet, List<string> sheetErrors) = SigefSheet.SetFields(session, b, onSheet);
        (int properties2, List<string> properties2Errors) = GeoPropertyData.Write(session, b, onProperty);
        // Errors from both writes are appended to the caller's notes instead of stopping the
        // import.
        d.AddRange(sheetErrors.Concat(properties2Errors));
        // The sum of values written to the sheet and to the property is returned.
        return sheet + properties2;
    }
}

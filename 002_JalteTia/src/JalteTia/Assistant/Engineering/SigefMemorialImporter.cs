/*
 * Reads a SIGEF memorial, checks it and turns it into a preview, then writes that preview into the
 * editor document in one of two ways: as project glebas (survey points, perimeters, confrontations
 * and property data) or as a drawn reference made of closed polylines with labels. Analyze builds
 * the SigefMemorialPreview that Import consumes, so Analyze runs first. Import sends the work to
 * WriteProject or WriteReference inside the caller's Transaction, then can save the memorial file
 * and register the technician. WriteProject inserts any missing points first, then finds those
 * inserts by vertex code to build each ring, assigns the sides, and fills the metadata only for
 * parcels whose perimeter was built.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Localization;

using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo;
using JalteTia.Geo.Cadastro;
using JalteTia.Geo.Points;
using JalteTia.Geo.Projections;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Importa um memorial do SIGEF como glebas do projeto ou como referência desenhada.
/// </summary>
public static partial class SigefMemorialImporter
{
    public const string ReferenceLayer = "UMB-REFERENCIA-SIGEF";
    public const string ReferenceRecord = "UMB_REF_SIGEF";

    public const string MaskedSuffix = "mascarado no memorial do SIGEF — preencha";

    private const string SourceLabel = "Memorial SIGEF";

    /// <summary>Lê e confere o memorial, sem tocar no documento.</summary>
    public static SigefMemorialPreview Analyze(byte[] pdf) => Analyze(SigefMemorialReader.Read(pdf));

    public static SigefMemorialPreview Analyze(SigefMemorialFile file)
    {
        // The check result is indexed in step with file.Parcels below (check.Parcels[i]), so it
        // must list the same parcels in the same order.
        SigefMemorialCheckResult check = SigefMemorialCheck.Run(file);

        List<string> names = [.. file.Parcels.Select(p => p.Get(StringTable.GetString35()))];

        // Takes the first parcel whose value for this key is non-blank after collapsing whitespace
        // runs; FirstOrDefault yields null when none is, which hands over to ImovelName on the raw
        // names.
        string property = file.Parcels.Select(p => Controls().Replace(p.Get(StringTable.GetString1219()), StringTable.GetString170()).Trim())
                                      .FirstOrDefault(v => v.Length > 0)
                       ?? ImovelName(names);

        List<string> parcelNames = ParcelNames(file, property);

        // Each preview parcel pairs the memorial's declared area and perimeter with the values
        // recomputed by the check, keeps the vertex list as (Lon, Lat) pairs, and takes its
        // display name from parcelNames at the same index.
        List<SigefMemorialPreviewParcel> parcels = [.. file.Parcels.Select((p, i) => new SigefMemorialPreviewParcel(
            p.Caption,
            p.Get(StringTable.GetString35()),
            parcelNames[i],
            p.Rows.Count,
            p.AreaHa,
            check.Parcels[i].AreaHa,
            p.PerimeterM,
            check.Parcels[i].PerimeterM,
            [.. p.Rows.Select(r => (r.Lon, r.Lat))],
            check.Parcels[i].Ok))];

        List<string> masked = [];

        // A masked code that appears in several parcels is reported once; codes missing from
        // MaskedLabels are shown as the raw code.
        foreach (string code in file.Parcels.SelectMany(p => p.Masked).Distinct(StringComparer.Ordinal))
        {
            masked.Add(MaskedLabels.GetValueOrDefault(code, code) + StringTable.GetString8311());
        }

        List<string> pending = [StringTable.GetString8312(), StringTable.GetString8313(), StringTable.GetString8314()];

        // With more than one parcel each note is prefixed with its parcel caption, so identical
        // text from different parcels stays separate; exact duplicates are removed by ordinal
        // comparison.
        List<string> notes = [.. file.Parcels.SelectMany(p => p.Notes.Select(n => file.Parcels.Count > 1 ? p.Caption + StringTable.GetString167() + n : n))
                                             .Distinct(StringComparer.Ordinal)];

        // The technician is taken from the first parcel that has a non-empty value for this key;
        // later parcels are not compared with it.
        SigefMemorialParcel? pro = file.Parcels.FirstOrDefault(p => p.Get(StringTable.GetString3550()).Length > 0);

        CadTechnician? technician = pro is null ? null : new CadTechnician
        {
            Name                 = pro.Get(StringTable.GetString3550()),
            Formation            = pro.Get(StringTable.GetString1244()),
            Registration         = pro.Get(StringTable.GetString1246()),
            Credential           = pro.Get(StringTable.GetString1286()),
            ResponsibilityNumber = pro.Get(StringTable.GetString3356())
        };

        return new SigefMemorialPreview
        {
            File        = file,
            Check       = check,
            Imovel      = property,
            Parcels     = parcels,
            Masked      = masked,
            Pending     = pending,
            Notes       = notes,
            Technician  = technician
        };
    }

    /// <summary>
    /// Grava o memorial como glebas do projeto ou como referência e, se pedido, salva o arquivo e cadastra o técnico.
    /// </summary>
    public static SigefMemorialImportResult Import(EditorSession s, Transaction tr, SigefMemorialPreview preview,
                                                   SigefMemorialMode mode, string? path = null,
                                                   bool registerTechnician = false, bool save = true, bool replace = false)
    {
        // Every mode other than Project falls through to the reference drawing.
        SigefMemorialImportResult r = mode switch
        {
            SigefMemorialMode.Project => WriteProject(s, tr, preview, replace),
            _                         => WriteReference(s, tr, preview),
        };

        // A null path is passed on as an empty string; when save is false nothing is written and
        // Saved stays null.
        string? saved = save ? CadastroService.SaveMemorialFile(preview, path ?? string.Empty) : null;

        CadTechnician? unknown    = null;
        string?        registered = null;
        CadTechnician? rt         = preview.Technician;

        // Technician handling only happens when the file is saved. A technician with no match in
        // the database is returned as NewTechnician unless registerTechnician merged it, in which
        // case a confirmation message is returned instead.
        if (save && rt is not null)
        {
            try
            {
                if (CadastroService.Db.FindTechnicianMatch(rt) is null)
                {
                    unknown = rt;

                    if (registerTechnician)
                    {
                        CadastroService.Db.MergeTechnician(rt);
                        registered = StringTable.GetString8315() + rt.Name + StringTable.GetString8316();
                        unknown    = null;
                    }
                }
            }
            catch (Exception ex) when (ex is CadastroException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                registered = StringTable.GetString8315() + ex.Message;
            }
        }

        return r with { Saved = saved, NewTechnician = unknown, TechnicianSaved = registered };
    }

    private static SigefMemorialImportResult WriteProject(EditorSession s, Transaction tr, SigefMemorialPreview preview, bool replace = false)
    {
        Document            doc    = s.Document;

        // Without replace, a document that already has a perimeter is refused before anything is
        // written.
        if (!replace && GeoPerimeter.Read(doc) is not null)
        {
            throw new InvalidOperationException(StringTable.GetString8317());
        }

        SigefMemorialFile file   = preview.File;
        List<string>      notes  = [];
        List<string>      issues = [];
        int               zone   = ZoneOf(file);
        int?              selected = SelectedZone(doc);

        // A zone mismatch does not stop the import; it only adds a note naming the zone in force
        // and the memorial's zone.
        if (selected is int inForce && inForce != zone)
        {
            notes.Add($"{StringTable.GetString8318()}{inForce}{StringTable.GetString8319()}{zone}{StringTable.GetString8320()}");
        }

        // Point names are compared case-insensitively, both against points already in the document
        // and within this import, so a vertex code shared by adjacent parcels is inserted only
        // once.
        var existing = PointSurvey.Points(doc).Select(p => p.Item2.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        List<SurveyPoint> fresh = [];
        int row = 0;

        foreach (SigefMemorialRow r in file.Parcels.SelectMany(p => p.Rows))
        {
            // row counts every vertex across all parcels, skipped ones included, so Line is the
            // 1-based position in the concatenated row list; for example, the second parcel's
            // first vertex after a 4-vertex first parcel gets 5.
            row++;

            if (existing.Contains(r.Code) || fresh.Any(q => string.Equals(q.Name, r.Code, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            fresh.Add(new SurveyPoint
            {
                Name              = r.Code,
                Latitude          = r.Lat,
                Longitude         = r.Lon,
                Elevation         = r.Alt,
                EllipsoidalHeight = r.Alt,
                VertexType        = TypeOf(r.Code),
                Source            = StringTable.GetString8321(),
                Line              = row
            });
        }

        int inserted = 0;

        if (fresh.Count > 0)
        {
            var method = new PointProfile { Name = StringTable.GetString8321(), System = PointSystemKind.Geographic };
            // The new points are checked against the document as geographic coordinates, and the
            // import skips duplicates and leaves the method marked as pending.
            PointReading reading = PointSurvey.Check(doc, method, fresh, [], []);

            inserted = PointSurvey.Import(s, tr, reading, new PointImportOptions
            {
                Duplicates    = DuplicatePolicy.Skip,
                MethodPending = true
            }).Inserts.Count;

            notes.Add(reading.Placement.Note.TrimEnd('.'));
        }

        // The lookup is rebuilt from the whole document after the import, so rings can use both
        // the points inserted here and points that already existed; if several points share a
        // name, the first one wins.
        Dictionary<string, Insert> insertsByCode = PointSurvey.Points(doc)
                                                              .GroupBy(p => p.Item2.Name, StringComparer.OrdinalIgnoreCase)
                                                              .ToDictionary(g => g.Key, g => g.First().Item1, StringComparer.OrdinalIgnoreCase);
        var sides = new Dictionary<string, GeoSide>(StringComparer.Ordinal);
        List<(SigefMemorialParcel Parcel, Polyline Perimeter, int Index)> built = [];
        string group = GeoRings.NewBatch();

        for (int p = 0; p < file.Parcels.Count; p++)
        {
            SigefMemorialParcel parcel  = file.Parcels[p];
            // Rows whose code has no insert are dropped here, which makes ring.Count smaller than
            // parcel.Rows.Count; the parcel is then reported as an issue instead of being drawn
            // with missing vertices.
            List<Insert>        inserts = [.. parcel.Rows.Select(r => insertsByCode.GetValueOrDefault(r.Code)).OfType<Insert>()];
            List<Vector3d>      ring    = [.. inserts.Select(i => new Vector3d(i.InsertPoint.X, i.InsertPoint.Y, 0))];

            if (ring.Count < 3 || ring.Count != parcel.Rows.Count)
            {
                issues.Add(parcel.Caption + StringTable.GetString8322());
                continue;
            }

            string name = Controls().Replace(parcel.Get(StringTable.GetString35()), StringTable.GetString170()).Trim();
            // The tagging happens before the duplicate-gleba test, so a parcel skipped as already
            // present is still tagged in this batch with its index p.
            GeoRings.Tag(tr, group, p, parcel.Caption + StringTable.GetString8323() + (name.Length > 0 ? StringTable.GetString1043() + name + StringTable.GetString922() : string.Empty), inserts);

            if (!replace && GeoGlebas.Same(doc, ring) is not null)
            {
                issues.Add(parcel.Caption + StringTable.GetString8324());
                continue;
            }

            // The ring keeps the memorial's vertex order; Clockwise is taken from the ring itself
            // and Renumber is off, so the vertices keep the memorial codes that the side matching
            // below relies on.
            GeoState state = GeoPerimeter.Make(s, tr, ring, new GeoSettings
            {
                Start     = PerimeterStart.First,
                Clockwise = PerimeterMath.IsClockwise(ring),
                Renumber  = false
            }).State;

            built.Add((parcel, state.Polyline, p));

            var edits = new List<(int Index, GeoSide Side)>();
            // Maps each vertex code to its row index within this parcel; with a repeated code in
            // one parcel, ToDictionary throws.
            var labels = parcel.Rows.Select((r, index2) => (Row: r, Index: index2))
                                .ToDictionary(x => x.Row.Code, x => x.Index, StringComparer.OrdinalIgnoreCase);

            for (int v = 0; v < state.Vertices.Count; v++)
            {
                // Perimeter vertices whose name is not a code of this parcel get no side edit.
                if (!labels.TryGetValue(state.Vertices[v].Name, out int source))
                {
                    continue;
                }

                SigefMemorialRow r = parcel.Rows[source];
                string text = Controls().Replace(r.Confrontacao, StringTable.GetString170()).Trim();

                if (text.Length == 0)
                {
                    continue;
                }

                // The confrontation text, CNS and matrícula are joined with a control character so
                // the parts cannot run together, and sides is shared by all parcels, so the same
                // neighbour on two glebas becomes one side.
                string key = string.Join('\x1', text, r.Cns.Trim(), r.Matricula.Trim());

                if (!sides.TryGetValue(key, out GeoSide side))
                {
                    side = SigefMemorialConfrontacao.Read(text).Side;

                    // When the parsed confrontation has no matrícula, the row's matrícula is used;
                    // the row's CNS is used only if the parsed side has none.
                    if (side.Matricula.Length == 0 && r.Matricula.Trim().Length > 0)
                    {
                        side = side with { Matricula = r.Matricula.Trim(), Cns = side.Cns.Length > 0 ? side.Cns : r.Cns.Trim() };
                    }

                    string baseName = side.Name;

                    // Distinct sides with the same name get a numbered suffix starting at 2,
                    // compared case-insensitively; for example, a third side named "Rio" becomes
                    // the base name plus 3 once "Rio" and its 2 version exist.
                    for (int i = 2; sides.Values.Any(x => string.Equals(x.Name, side.Name, StringComparison.OrdinalIgnoreCase)); i++)
                    {
                        side = side with { Name = $"{baseName}{StringTable.GetString1043()}{i}{StringTable.GetString922()}" };
                    }

                    sides[key] = side;
                }

                // A limit from the row overrides the side's limit for this vertex only; the shared
                // side stored in sides keeps its own value.
                BoundaryLimit? limit = r.Limit.Trim().Length > 0 ? SigefCatalog.Limit(r.Limit) : null;

                edits.Add((v, limit is null ? side : side with { Limit = limit.Code }));
            }

            if (edits.Count > 0)
            {
                GeoPerimeter.Assign(s, tr, state, edits);
            }
        }

        int materialized = 0;

        // Each built parcel is made the active gleba before its metadata is written, and the first
        // built parcel is made active again once all are done.
        foreach ((SigefMemorialParcel parcel, Polyline perimeter, int index) in built)
        {
            GeoGlebas.SetActive(doc, perimeter);
            (int filled, List<string> lines) = Metadata(s, tr, preview, parcel, index);
            materialized += filled;
            issues.AddRange(lines.Select(line => built.Count > 1 ? parcel.Caption + StringTable.GetString167() + line : line));
        }

        if (built.Count > 0)
        {
            GeoGlebas.SetActive(doc, built[0].Perimeter);
        }

        // Parcels after the first whose value for this key is non-empty are listed in one note
        // that names the first parcel's caption.
        List<string> other = [.. file.Parcels.Skip(1).Where(p => p.Get(StringTable.GetString1237()).Length > 0)
                                             .Select(p => p.Caption + StringTable.GetString170() + p.Get(StringTable.GetString1237()))];

        if (other.Count > 0)
        {
            notes.Add(StringTable.GetString8325() + file.Parcels[0].Caption + StringTable.GetString8326() + string.Join(StringTable.GetString205(), other));
        }

        // Lists later parcels whose non-empty value for this key differs from the first parcel's
        // value; the comparison is exact and case-sensitive.
        List<string> duplicata = [.. file.Parcels.Skip(1).Where(p => p.Get(StringTable.GetString36()).Length > 0
                                                                  && p.Get(StringTable.GetString36()) != file.Parcels[0].Get(StringTable.GetString36()))
                                                 .Select(p => p.Caption + StringTable.GetString15838() + p.Get(StringTable.GetString36()))];

        if (duplicata.Count > 0)
        {
            notes.Add(StringTable.GetString8327() + file.Parcels[0].Caption + StringTable.GetString8328() + string.Join(StringTable.GetString205(), duplicata));
        }

        // The counts returned are glebas built, points inserted, distinct sides created and
        // metadata fields filled.
        return new SigefMemorialImportResult(SigefMemorialMode.Project, preview, built.Count, inserted, sides.Count, materialized, notes, issues);
    }

    private static (int Filled, List<string> Issues) Metadata(EditorSession s, Transaction tr,
                                                              SigefMemorialPreview preview, SigefMemorialParcel parcel, int index)
    {
        Document                  doc      = s.Document;
        // Reads the property data already in the document so that technician fields already filled
        // there are not overwritten below.
        var                       existing = GeoPropertyData.Read(doc).ToDictionary(d => d.Field.Key, d => d.Value, StringComparer.Ordinal);
        var                       values   = new List<(string Key, string Value)>
        {
            (StringTable.GetString35(),   preview.Imovel),
            (StringTable.GetString1031(), preview.Parcels[index].Gleba),
            (StringTable.GetString6663(), (index + 1).ToString(StringTable.GetString6484(), CultureInfo.InvariantCulture))
        };

        Add(StringTable.GetString1695(), parcel.Get(StringTable.GetString1695()));
        Add(StringTable.GetString41(), parcel.Get(StringTable.GetString41()));
        Add(StringTable.GetString37(), parcel.Get(StringTable.GetString37()));

        // This group of fields is written only when the parcel has a value for the key tested
        // here.
        if (parcel.Get(StringTable.GetString36()).Length > 0)
        {
            Add(StringTable.GetString1110(), StringTable.GetString4853());
            Add(StringTable.GetString4647(), StringTable.GetString6080());
            Add(StringTable.GetString36(), parcel.Get(StringTable.GetString36()));
            Add(StringTable.GetString33(), parcel.Get(StringTable.GetString33()));
        }

        Add(StringTable.GetString40(), parcel.Get(StringTable.GetString40()));
        Add(StringTable.GetString34(), parcel.Get(StringTable.GetString34()));

        // These fields are taken from the first parcel only.
        if (index == 0)
        {
            Add(StringTable.GetString1237(), parcel.Get(StringTable.GetString1237()));
            Add(StringTable.GetString4849(), parcel.Get(StringTable.GetString4849()));
            Add(StringTable.GetString6797(), parcel.Get(StringTable.GetString6797()));
        }

        foreach (string key in new[] { StringTable.GetString3550(), StringTable.GetString1244(),
                                       StringTable.GetString1286(), StringTable.GetString1246(),
                                       StringTable.GetString3356() })
        {
            // Each technician field is filled from the parcel only when the document's current
            // value is missing or blank.
            if (existing.GetValueOrDefault(key, string.Empty).Trim().Length == 0)
            {
                Add(key, parcel.Get(key));
            }
        }

        // For every parcel after the first, only the keys in SigefSheet.GlebaKeys are kept, so
        // shared property fields are written once, from the first parcel.
        if (index > 0)
        {
            values.RemoveAll(v => !SigefSheet.GlebaKeys.Contains(v.Key));
        }

        // Keys GeoPropertyData does not know but SigefSheet does go to the sheet; all other
        // entries go to GeoPropertyData.Write. Except compares whole (Key, Value) tuples and also
        // removes repeats.
        List<(string Key, string Value)> fields = [.. values.Where(v => GeoPropertyData.Field(v.Key) is null && SigefSheet.Field(v.Key) is not null)];
        List<(string Key, string Value)> rest   = [.. values.Except(fields)];

        (int filled, List<string> issues) = SigefSheet.SetFields(s, tr, fields);
        (int extra, List<string> more) = GeoPropertyData.Write(s, tr, rest, null, null);
        issues.AddRange(more);

        // Only keys that GeoPropertyData knows are marked as imported; entries routed to the sheet
        // map to null and are dropped by OfType.
        GeoPropertyData.MarkImported(tr, doc, values.Select(v => GeoPropertyData.Field(v.Key)?.Key).OfType<string>());

        return (filled + extra, issues);

        // Blank values are ignored and kept values are trimmed, so a memorial field with only
        // spaces never clears an existing value.
        void Add(string key, string value)
        {
            if (value.Trim().Length > 0)
            {
                values.Add((key, value.Trim()));
            }
        }
    }

    private static SigefMemorialImportResult WriteReference(EditorSession s, Transaction tr, SigefMemorialPreview preview)
    {
        Document            doc   = s.Document;
        List<string>        notes = [];

        Layer layer = PointSurvey.EnsureLayer(doc, tr, StringTable.GetString8296(), 8);
        (Func<double, double, Vector3d> planimetric, string placement) = Placement(doc, preview.File);
        notes.Add(placement);

        // The label height follows the drawing scale, with a floor of 0.5; for example, a scale of
        // 1000 with 1 metre per unit gives 1000 × 0.0025 / 1 = 2.5.
        double labelSize = Math.Max(0.5, ProjectScale.Current(doc) * 0.0025 / PaperUnits.MetersPerUnit(doc));
        int    placed    = 0;

        for (int p = 0; p < preview.File.Parcels.Count; p++)
        {
            SigefMemorialParcel parcel = preview.File.Parcels[p];

            // A parcel with fewer than three vertices cannot form a closed area, so it is skipped
            // and not counted in placed.
            if (parcel.Rows.Count < 3)
            {
                continue;
            }

            var perimeter = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = true };
            List<Vector3d> ring = [.. parcel.Rows.Select(r => planimetric(r.Lat, r.Lon))];

            foreach (Vector3d v in ring)
            {
                perimeter.Vertices.Add(new PolylineVertex(v, 0, 0, 0));
            }

            // The parcel's caption and key fields are stored on the polyline as a JSON string,
            // with the declared area left as a number.
            perimeter.SetAppData(StringTable.GetString8329(), new JsonObject
            {
                [StringTable.GetString35()] = parcel.Get(StringTable.GetString35()),
                [StringTable.GetString6663()] = parcel.Caption,
                [StringTable.GetString1237()] = parcel.Get(StringTable.GetString1237()),
                [StringTable.GetString1109()] = parcel.AreaHa
            }.ToJsonString());

            tr.Add(perimeter);

            // The label sits at the plain average of the vertices, which is not the area centroid
            // and can fall outside a concave outline.
            Vector3d where = new(ring.Average(v => v.X), ring.Average(v => v.Y), 0);
            string area = parcel.AreaHa is { } ha
                        ? StringTable.GetString3892() + ha.ToString(StringTable.GetString4790(), DisplayCulture) + StringTable.GetString4854()
                        : string.Empty;
            string text = $"{preview.Parcels[p].Denominacao}{StringTable.GetString1043()}{parcel.Caption}{StringTable.GetString922()}{area}";

            tr.Add(new Text(layer, text.Trim(), where, labelSize));
            placed++;
        }

        return new SigefMemorialImportResult(SigefMemorialMode.Reference, preview, placed, 0, 0, 0, notes, []);
    }

    /// <summary>
    /// Returns a (lat, lon) to plane converter together with a note that says which coordinate
    /// system was used.
    /// </summary>
    private static (Func<double, double, Vector3d> Planimetric, string Placement) Placement(Document doc, SigefMemorialFile file)
    {
        GeoLocation? location = doc.Settings.Geo;

        // A document georeference takes priority; otherwise the EPSG code of the existing points
        // is used, then the SIRGAS UTM system for the memorial's zone and hemisphere, and finally
        // 31984, which SelectedZone's arithmetic reads as zone 24.
        if (location is not null)
        {
            DrawingGeoreference? georeference = DrawingGeoreference.Create(location);

            if (georeference is not null)
            {
                return ((lat, lon) => georeference.FromLatLong(lat, lon),
                        StringTable.GetString8330() + georeference.System.Name + StringTable.GetString922());
            }
        }

        double latitude = file.Parcels.SelectMany(p => p.Rows).Average(r => r.Lat);
        // The hemisphere comes from the mean latitude of all vertices: a negative mean selects the
        // southern system.
        int    epsg     = PointEpsg(doc) ?? PointCoordinates.SirgasUtm(ZoneOf(file), latitude < 0) ?? 31984;
        CoordinateSystem system = CoordinateSystems.Find(epsg);

        return ((lat, lon) =>
                {
                    (double x, double y) = system.FromLatLong(lat, lon);
                    return new Vector3d(x, y, 0);
                },
                StringTable.GetString8331() + system.Name);
    }

    private static int? PointEpsg(Document doc)
    {
        // Returns the first integer EPSG code found in any point's app data; points without that
        // data or without an integer value there are passed over.
        foreach ((Insert insert, _) in PointSurvey.Points(doc))
        {
            string? raw = insert.GetAppData(StringTable.GetString6651());

            if (raw is not null && JsonNode.Parse(raw) is JsonObject j && j[StringTable.GetString8115()] is JsonValue v
                && v.TryGetValue(out int epsg))
            {
                return epsg;
            }
        }

        return null;
    }

    /// <summary>
    /// O fuso UTM do sistema SIRGAS 2000 que o desenho já usa, pela localização do documento ou pelos pontos.
    /// </summary>
    private static int? SelectedZone(Document doc)
    {
        // The document's georeference EPSG takes priority over the one stored on points.
        int? epsg = doc.Settings.Geo?.Epsg ?? PointEpsg(doc);

        // Maps the two EPSG ranges to zone numbers by subtraction; for example, 31984 − 31960 = 24
        // and 31974 − 31954 = 20. Any other code gives null.
        return epsg switch
        {
            >= 31978 and <= 31985 => epsg - 31960,
            >= 31972 and <= 31976 => epsg - 31954,
            _                     => null,
        };
    }

    private static int ZoneOf(SigefMemorialFile f)
    {
        // The zone comes from the mean longitude of all vertices; with no vertices the mean is
        // −39.
        return PointCoordinates.Zone(f.Parcels.SelectMany(p => p.Rows).Select(r => r.Lon).DefaultIfEmpty(-39).Average());
    }

    /// <summary>
    /// The catalogue decides first. Otherwise a code with exactly three dash-separated parts and a
    /// single-character middle part is classified by that character, upper-cased; anything else is
    /// Unknown.
    /// </summary>
    public static SigefVertexType TypeOf(string code)
    {
        SigefVertexType catalog = SigefCatalog.Classify(code);

        if (catalog != SigefVertexType.Unknown)
        {
            return catalog;
        }

        string[] parts = code.Split('-');

        if (parts.Length != 3 || parts[1].Length != 1)
        {
            return SigefVertexType.Unknown;
        }

        string letter = parts[1].ToUpperInvariant();

        return letter == StringTable.GetString8332() ? SigefVertexType.Virtual
             : letter == StringTable.GetString2161() ? SigefVertexType.Monument
             : letter == StringTable.GetString4452() ? SigefVertexType.Point
             : SigefVertexType.Unknown;
    }

    /// <summary>
    /// Picks one property name from the parcel names: blank names are ignored, identical names
    /// (ignoring case) return the first, and names that become identical once a trailing parcel
    /// marker is removed return that shared stem; otherwise the first name is returned.
    /// </summary>
    public static string ImovelName(IReadOnlyList<string> names)
    {
        List<string> all = [.. names.Select(v => Controls().Replace(v, StringTable.GetString170()).Trim()).Where(v => v.Length > 0)];

        if (all.Count == 0)
        {
            return string.Empty;
        }

        if (all.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
        {
            return all[0];
        }

        // For example, "Fazenda Boa Vista - Gleba 1" and "Fazenda Boa Vista - Gleba 2" both become
        // "Fazenda Boa Vista".
        List<string> bare = [.. all.Select(v => Tail().Replace(v, string.Empty).Trim())];

        if (bare[0].Length > 0 && bare.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
        {
            return bare[0];
        }

        return all[0];
    }

    /// <summary>
    /// Gives one display name per parcel, in parcel order, so Analyze can index it alongside
    /// file.Parcels.
    /// </summary>
    private static List<string> ParcelNames(SigefMemorialFile file, string property)
    {
        List<string> codes = [.. file.Parcels.Select(p => Controls().Replace(p.Get(StringTable.GetString35()), StringTable.GetString170()).Trim())];

        if (file.Parcels.Count == 1)
        {
            // A single parcel whose name equals the property name (case-sensitive) gets an empty
            // gleba name, so the property is not named twice.
            return [codes[0] == property ? string.Empty : codes[0]];
        }

        // If any name is blank or two names match ignoring case, every parcel gets a generated
        // name from its declared number, or from its 1-based position when the declared number is
        // not positive.
        if (codes.Distinct(StringComparer.OrdinalIgnoreCase).Count() != codes.Count || !codes.All(c => c.Length > 0))
        {
            return [.. file.Parcels.Select((p, i) => $"{StringTable.GetString6662()}{(p.Declared > 0 ? p.Declared : i + 1)}")];
        }

        return codes;
    }

    /// <summary>
    /// Matches a trailing "Parcela", "Gleba", "Lote" or "Área" followed by digits or by a single
    /// letter after a separator, plus any dashes, colons, commas or spaces before it, ignoring
    /// case.
    /// </summary>
    [GeneratedRegex("[\\s\\-–—:,]*\\b(?:Parcela|Gleba|Lote|Área)(?:\\s*\\d+|[\\s\\-–—]+[A-Za-z])\\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Tail();

    /// <summary>
    /// Matches every run of whitespace; callers replace each run with one shared string and then
    /// trim.
    /// </summary>
    [GeneratedRegex("\\s+")]
    private static partial Regex Controls();

    private static readonly CultureInfo DisplayCulture = CultureInfo.GetCultureInfo(StringTable.GetString1097());

    /// <summary>
    /// Turns masked field codes into the labels used in the preview's Masked list; a code not
    /// listed here is shown as it is.
    /// </summary>
    private static readonly Dictionary<string, string> MaskedLabels = new(StringComparer.Ordinal)
    {
        [StringTable.GetString40()]   = StringTable.GetString8333(),
        [StringTable.GetString34()]   = StringTable.GetString5011(),
        [StringTable.GetString36()]   = StringTable.GetString6080(),
        [StringTable.GetString41()]   = StringTable.GetString8334(),
        [StringTable.GetString33()]   = StringTable.GetString7617(),
        [StringTable.GetString3550()] = StringTable.GetString4766(),
        [StringTable.GetString1246()] = StringTable.GetString8335(),
        [StringTable.GetString3356()] = StringTable.GetString8336()
    };
}

using System.Globalization;
using System.Text;
using System.Text.Json;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Geo.Points;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Shapes;

namespace JalteTia.Assistant.Engineering.Reurb;
/// <summary>
/// Exports the REURB II dataset (Anexo XI, created outline parcels only) as a State
/// Registry Office (ONR) submission package: the outlines as <b>Shapefile</b>
/// (<c>.shp/.shx/.dbf/.prj/.cpg</c>) and <b>GeoPackage</b>, with the
/// ONR field set, plus a CRS note and a provenance sidecar. Derived purely from the stored state
/// (<see cref="ReurbContext"/>): the source edges are not rewritten and the export is repeatable.
/// </summary>
public static partial class ReurbOnrExport
{
    /// <summary>The provenance marker stamped on every export — a draft, provisional package, never a
    /// finalized submission.</summary>
    public const string ProvisionalMark = "formato provisório";

    /// <summary>The layer name the outlines are stored under in the GeoPackage.</summary>
    public const string LayerName = "reurb_lotes";

    /// <summary>File stem of the Shapefile set inside the export folder.</summary>
    public const string ShapefileBaseName = "reurb_lotes_onr";

    /// <summary>GeoPackage file name inside the export folder.</summary>
    public const string GeoPackageFileName = "reurb_lotes_onr.gpkg";

    /// <summary>CRS-note file name inside the export folder.</summary>
    public const string ReadmeFileName = "README-formato-provisorio.txt";

    /// <summary>Provenance sidecar file name inside the export folder.</summary>
    public const string MetaFileName = "reurb_lotes_onr.meta.json";

    /// <summary>The projection WKT stored in the GeoPackage when none can be read back from the Shapefile.</summary>
    private const string FallbackProjectionWkt =
        "GEOGCS[\"SIRGAS 2000\",DATUM[\"Sistema_de_Referencia_Geocentrico_para_las_AmericaS_del_Sur_2000\","
        + "SPHEROID[\"GRS 1980\",6378137,298.257222101]],PRIMEM[\"Greenwich\",0],"
        + "UNIT[\"degree\",0.0174532925199433]]";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Indented output keeps the sidecar readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions MetaJson = new() { WriteIndented = true };

    /// <summary>
    /// The default export folder: a <c>formato provisório</c> folder beside the project's
    /// field-sheet artifacts.
    /// </summary>
    public static string DefaultFolder(Document d)
    {
        // Only the file name's suffix from the artifact infix onward is kept, so the export folder
        // shares the field sheet's naming; without the infix the folder is just the provisional
        // mark.
        var pdf = ReurbFieldSheet.DefaultPath(d, string.Empty);
        var file = Path.GetFileName(pdf);
        var idx = file.IndexOf(ReurbFieldSheet.ArtifactInfix, StringComparison.Ordinal);
        var suffix = idx < 0 ? string.Empty : file[idx..];
        return Path.Combine(Path.GetDirectoryName(pdf)!, ProvisionalMark + suffix);
    }

    /// <summary>
    /// Builds the ONR polygons — the created parcels, in plan order — and
    /// reports the CRS metadata (SRS id, a human-quotable name, a note, and whether it is geographic). The CRS
    /// resolves from the project CRS when set and known; otherwise from an SIRGAS 2000 / UTM zone inferred
    /// from the nucleus.
    /// </summary>
    public static (
        IReadOnlyList<ShapefilePolygon> Polygons,
        int SrsId,
        string CrsName,
        string CrsNote,
        bool Geographic) Build(Document d)
    {
        var ctx = ReurbContext.Of(d);
        if (ctx.Nucleus is null)
            throw new InvalidOperationException(
                "No REURB nucleus work (with a quadra enclosure) in this drawing.");
        if (ctx.Lots.Count == 0)
            throw new InvalidOperationException("No REURB lot works in this drawing.");

        var (srsId, srsName, note, geographic, toGeographic) = ResolveCrs(d, ctx.Nucleus);

        // Georeferenced easting/northing → lat/lon for the geographic (SIRGAS 2000) CRSs we emit.
        Vector3d ToGeographicVertex(Vector3d v)
        {
            // Without a converter the working or UTM coordinates pass through unchanged and only
            // the Z component is dropped.
            if (toGeographic is null) return new Vector3d(v.X, v.Y);
            var (lat, lon) = toGeographic(v.X, v.Y);
            // Vertices are emitted as (longitude, latitude) in degrees, X first, the axis order
            // both writers take for geographic rings; the converter returns radians, so a latitude
            // of -0.41 rad becomes about -23.49°.
            return new Vector3d(lon * 180.0 / Math.PI, lat * 180.0 / Math.PI);
        }

        var nucleusName = ctx.Nucleus.Name.Trim();
        var polygons = new List<ShapefilePolygon>();
        foreach (var lot in ctx.Ordered())
        {
            var outline = ctx.Outline(lot);
            // Lots without an outline are skipped silently; only the final count check reports
            // when none remain.
            if (outline is null) continue;
            // An arc (curved work side) cannot be a GeoPackage/Shapefile polygon ring on its own: an
            // arc edge is a tessellated chain of chords (point-to-point), which IS a valid polygon
            // encoding for both GeoPackagePolygons and ShapefilePolygons. Densify at the 0.01 m
            // tolerance.
            var src = outline.HasArcs ? outline.Densify(0.01) : outline.Vertices;
            var ring = new List<Vector3d>(src.Count);
            foreach (var v in src) ring.Add(ToGeographicVertex(v));
            var areaM2 = ctx.LotArea(lot);
            // A lot's own modality wins only when it is not blank; otherwise the nucleus modality
            // is used.
            var modality = lot.Data.Modality.Trim().Length > 0
                ? lot.Data.Modality
                : ctx.Nucleus.Modality;
            polygons.Add(new ShapefilePolygon(ring, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [ReurbAttributeKeys.NucleusName] = nucleusName,
                [ReurbAttributeKeys.Quadra] = lot.Quadra,
                [ReurbAttributeKeys.LotNumber] = lot.Number,
                [ReurbAttributeKeys.Area] = areaM2.ToString("F2", Inv),
                [ReurbAttributeKeys.Registration] = lot.Data.Registration.Trim(),
                [ReurbAttributeKeys.Use] = lot.Data.Use,
                [ReurbAttributeKeys.Modality] = modality,
                [ReurbAttributeKeys.Status] = ProvisionalMark,
            }));
        }

        // Checked after the loop because lots can exist without outlines; this error differs from
        // the earlier empty-lot check.
        if (polygons.Count == 0)
            throw new InvalidOperationException(
                "No created REURB lots — ONR exports the created parcels only.");
        return (polygons, srsId, srsName, note, geographic);
    }

    /// <summary>
    /// Writes the ONR submission package as a Shapefile + GeoPackage + README + meta under
    /// <paramref name="folder"/> (created when missing), reports the lot count and the
    /// <c>Files</c> written.
    /// </summary>
    public static Result Write(Document d, string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // Build runs before the folder is created, so a drawing with no nucleus or no created lots
        // throws without leaving an empty folder behind.
        var (polygons, srsId, srsName, note, geographic) = Build(d);
        Directory.CreateDirectory(folder);

        var shpPath = Path.Combine(folder, ShapefileBaseName);
        // The writer takes a path without an extension and adds .shp/.shx/.dbf/.prj/.cpg itself;
        // the file list below depends on that.
        ShapefilePolygons.Write(shpPath, polygons, srsName);

        var gpkgPath = Path.Combine(folder, GeoPackageFileName);
        // The Shapefile must be written first: its .prj is read back so both formats carry the
        // same projection text, with the fixed SIRGAS 2000 WKT used only when none can be read.
        var projWkt = ShapefilePolygons.ReadProjectionWkt(shpPath) ?? FallbackProjectionWkt;
        GeoPackagePolygons.Write(gpkgPath, LayerName, polygons, srsId, projWkt, ProvisionalMark);

        var readmePath = Path.Combine(folder, ReadmeFileName);
        // UTF-8 without a byte-order mark, so the accented Portuguese text reads correctly without
        // a leading BOM.
        File.WriteAllText(
            readmePath,
            BuildNote(d, polygons.Count, srsId, note, geographic),
            new UTF8Encoding(false));

        // Created is the only field that changes between otherwise identical exports.
        var metaPath = Path.Combine(folder, MetaFileName);
        var meta = new
        {
            Format = "Formato para envio ao ONR (registral REURB II - Anexo XI: lotes criados)",
            Status = ProvisionalMark,
            FeatureClass = "Poligonal",
            FinalFormatPending = true,
            Fields = new[] { "nucleo", "quadra", "lote", "area_m2", "matricula", "uso", "modalidade", "status" },
            SrsId = srsId,
            CrsNote = note,
            CrsGeographic = geographic,
            Lots = polygons.Count,
            Files = new[]
            {
                ShapefileBaseName + ".shp", ShapefileBaseName + ".shx", ShapefileBaseName + ".dbf",
                ShapefileBaseName + ".prj", ShapefileBaseName + ".cpg",
                GeoPackageFileName, ReadmeFileName, MetaFileName,
            },
            Created = DateTime.UtcNow.ToString("o", Inv),
        };
        File.WriteAllText(metaPath, JsonSerializer.Serialize(meta, MetaJson), new UTF8Encoding(false));

        var files = new List<string>
        {
            shpPath + ".shp", shpPath + ".shx", shpPath + ".dbf", shpPath + ".prj", shpPath + ".cpg",
            gpkgPath, readmePath, metaPath,
        };
        return new Result(folder, polygons.Count, files, note, srsId, geographic);
    }

    /// <summary>
    /// Reads an exported Shapefile back and reports each polygon as (label, reported area,
    /// |shoelace area| recomputed from the returned ring).
    /// </summary>
    public static (int PolygonCount, IReadOnlyList<(string Label, double Reported, double Computed)> Rows)
        VerifyShapefile(string folder)
    {
        var shpPath = Path.Combine(folder, ShapefileBaseName);
        var polygons = ShapefilePolygons.Read(shpPath);
        return Summarize(polygons);
    }

    /// <inheritdoc cref="VerifyShapefile"/>
    public static (int PolygonCount, IReadOnlyList<(string Label, double Reported, double Computed)> Rows)
        VerifyGeoPackage(string folder)
    {
        var path = Path.Combine(folder, GeoPackageFileName);
        var polygons = GeoPackagePolygons.Read(path, LayerName);
        return Summarize(polygons);
    }

    private static (int, IReadOnlyList<(string, double, double)>) Summarize(
        IReadOnlyList<ShapefilePolygon> polygons)
    {
        var rows = new List<(string, double, double)>();
        foreach (var p in polygons)
        {
            var label = (p.Attributes.TryGetValue(ReurbAttributeKeys.Quadra, out var q) ? q : "?")
                        + '/'
                        + (p.Attributes.TryGetValue(ReurbAttributeKeys.LotNumber, out var n) ? n : "?");
            if (!p.Attributes.TryGetValue(ReurbAttributeKeys.Area, out var reported)
                || !double.TryParse(reported, NumberStyles.Float, Inv, out var reportedValue))
            {
                // A missing or unparsable area is flagged by a computed value of -1, which a real
                // absolute area can never take, with 0 as the reported area.
                rows.Add((label, 0, -1));
                continue;
            }
            // The absolute value makes the check independent of ring orientation; for geographic
            // rings the result is in square degrees and cannot be compared directly with square
            // metres.
            var computed = Math.Abs(ShoelaceArea(p.Ring));
            rows.Add((label, reportedValue, computed));
        }
        return (polygons.Count, rows);
    }

    /// <summary>The signed shoelace area of a closed ring, in the ring's units squared.</summary>
    private static double ShoelaceArea(IReadOnlyList<Vector3d> ring)
    {
        double sum = 0;
        for (var i = 0; i < ring.Count; i++)
        {
            var p = ring[i];
            // The modulo wraps the last vertex back to the first, so the ring does not need a
            // repeated closing point; an empty ring gives 0.
            var q = ring[(i + 1) % ring.Count];
            sum += p.X * q.Y - q.X * p.Y;
        }
        return sum * 0.5;
    }

    /// <summary>
    /// Resolves the CRS to stamp on the ONR package (and so the geometry to emit): the project CRS when
    /// set and known → SIRGAS 2000 / UTM <c>zone</c> inferred from the nucleus → SIRGAS 2000 with
    /// working coordinates and a note saying so.
    /// </summary>
    private static (int SrsId, string SrsName, string Note, bool Geographic, Func<double, double, (double Lat, double Lon)>? ToGeographic)
        ResolveCrs(Document d, ReurbNucleus nucleus)
    {
        var projCrs = d.Settings.Geo?.Epsg;
        // A project CRS that is set but not found falls through to the zone-based rules rather
        // than failing.
        if (projCrs is { } epsg && CoordinateSystems.Find(epsg) is { } project)
        {
            // Every branch that converts or already holds geographic coordinates stamps EPSG:4674,
            // so the SRS id always matches the emitted geometry.
            return project.IsGeographic
                ? (4674, "SIRGAS 2000 (EPSG:4674)",
                    "O lote segue o SRS do projeto; coordenadas geográficas, em graus decimais.",
                    true, null)
                : (4674, "SIRGAS 2000 (EPSG:4674)",
                    $"Coordenadas georreferenciadas em EPSG:{epsg} ({project.Name}); o pacote ONR usa as coordenadas geográficas SIRGAS 2000 (EPSG:4674) correspondentes.",
                    true, (double e, double n) => project.ToGeographic(e, n));
        }

        // A zone label alone is not enough: the drawing's own coordinates must look like UTM, or
        // converting them to lat/lon would produce nonsense positions.
        if (TryParseZone(nucleus.Zone, out var zone, out var south)
            && PointCoordinates.SirgasUtm(zone, south) is { } srsId
            && CoordinateSystems.Find(srsId) is { } crs
            && UtmFits(d))
        {
            return (4674,
                "SIRGAS 2000 (EPSG:4674)",
                $"Coordenadas em UTM, datum SIRGAS 2000, zona {zone}{(south ? "S" : "N")} (EPSG:{srsId}).",
                true, (double e, double n) => crs.ToGeographic(e, n));
        }

        // Reached when the zone parses but the UTM CRS is unknown or the sample vertex is out of
        // range: the inferred UTM SRS id is stamped and the geometry stays planar, so the note
        // asks for a check before delivery.
        if (TryParseZone(nucleus.Zone, out zone, out south)
            && PointCoordinates.SirgasUtm(zone, south) is { } inferred)
        {
            var srsName = inferred.ToString(Inv);
            return (inferred, srsName,
                $"Zona inferida do núcleo: {zone}{(south ? "S" : "N")} (EPSG:{inferred}) — confirme margens e o SRC antes da entrega.",
                false, null);
        }

        return (4674,
            "SIRGAS 2000 (EPSG:4674)",
            "Nenhum SRC configurado neste desenho — entregue em coordenadas de trabalho (planas locais, pouca probabilidade de cálculo no ONR).",
            false, null);
    }

    /// <summary>
    /// Whether the first vertex of the first lot outline lies in the plausible UTM easting/northing
    /// range.
    /// </summary>
    private static bool UtmFits(Document d)
    {
        var ctx = ReurbContext.Of(d);
        var sample = ctx.Lots.Select(ctx.Outline).FirstOrDefault(o => o is not null);
        if (sample is null) return false;
        var (x, y) = (sample.Vertices[0].X, sample.Vertices[0].Y);
        // The plausible range is an easting of 100 000–900 000 m and a northing of 1 000 000–10
        // 000 000 m; a vertex at (350 000, 7 400 000) fits, while local working coordinates such
        // as (1 200, 800) do not.
        return x is >= 100_000 and <= 900_000 && y is >= 1_000_000 and <= 10_000_000;
    }

    /// <summary>Parses a <c>24S</c>- or <c>22N</c>-style guessed zone label (UTM zone 1..60).</summary>
    private static bool TryParseZone(string zone, out int number, out bool south)
    {
        number = 0;
        south = true;
        // A null zone is matched as an empty string, which fails the pattern instead of throwing.
        var match = ZoneLabel().Match(zone ?? string.Empty);
        if (!match.Success) return false;
        number = int.Parse(match.Groups[1].Value, Inv);
        // A missing hemisphere letter counts as south, so "24" parses as 24S.
        south = !match.Groups[2].Success || char.ToUpperInvariant(match.Groups[2].Value[0]) == 'S';
        // A two-digit match outside 1..60, such as "0" or "75", still sets number but reports
        // failure.
        return number is >= 1 and <= 60;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*(\d{1,2})\s*([NSns])?\s*$")]
    private static partial System.Text.RegularExpressions.Regex ZoneLabel();

    private static string BuildNote(
        Document d, int lots, int srsId, string crsNote, bool geographic)
    {
        // The nucleus is looked up again from the store; when it is missing the note prints
        // "(nenhum)" instead of failing.
        var nucleus = ReurbStore.Nucleus(d)?.Item2;
        var sb = new StringBuilder();
        sb.AppendLine("ONR - pacote de envio (REURB II)");
        sb.AppendLine(ProvisionalMark.ToUpperInvariant());
        sb.AppendLine();
        sb.AppendLine("Status: formato provisório.");
        sb.AppendLine("Este envio não representa arquivo final ONR/Anexo XI oficial.");
        sb.AppendLine("Não utilizar como submissão final.");
        sb.AppendLine("Não afirmar aceite, protocolo ou validação registral.");
        sb.AppendLine("Dependências:");
        sb.AppendLine("- aguardar planilha final ONR/Anexo XI;");
        sb.AppendLine();
        sb.AppendLine("Informações deste pacote:");
        sb.AppendLine("Formato de entrega: Shapefile (.shp/.shx/.dbf/.prj) e GeoPackage.");
        sb.AppendLine(string.Concat("SRS: EPSG:", srsId.ToString(Inv),
            geographic ? " — geometria em coordenadas geográficas (graus decimais)." : " — geometria em coordenadas planas/UTM, não geográficas."));
        sb.AppendLine(string.Concat("Nota de SRS: ", crsNote));
        sb.AppendLine(string.Concat("Núcleo no desenho: ", nucleus?.Name ?? "(nenhum)"));
        sb.AppendLine(string.Concat("Lotes criados: ", lots.ToString(Inv)));
        sb.AppendLine();
        sb.AppendLine("Campos do atributo: nucleo, quadra, lote, area_m2, matricula, uso, "
                      + "modalidade, status.");
        sb.AppendLine("Formato para envio ao ONR (registral REURB II - Anexo XI: lotes criados)");
        sb.AppendLine("JalteTia - exportação local");
        return sb.ToString();
    }

    /// <summary>The outcome of <see cref="Write"/>.</summary>
    public sealed record Result(
        string Folder,
        int Lots,
        IReadOnlyList<string> Files,
        string CrsNote,
        int SrsId,
        bool Geographic);
}

using System.Globalization;
using System.Text.Json.Nodes;
using NetTopologySuite.Operation.Overlay;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering.SigefParcels;

// The analysis and the drawing of an import: where the parcels of the files go (Analyze) and the
// outlines drawn for the ones chosen (Apply).
public static partial class SigefParcelImport
{
    /// <summary>How far (m) a surveyed point may stand from the SIGEF corner of the same code before they disagree.</summary>
    private const double ConflictM = 0.10;

    /// <summary>Metres per degree along a meridian (the plane fallback when the drawing has no system).</summary>
    private const double MetersPerDegree = 111319.49;

    /// <summary>
    /// The plan of an import: each readable parcel of the files placed in drawing coordinates — by
    /// the drawing's own system, else by the zone asked, stored or where the parcels fall — with
    /// the surveyed points it disagrees with and what it overlaps of the drawn perimeter.
    /// </summary>
    public static SigefParcelPlan Analyze(Document d, IReadOnlyList<SigefParcelFile> files, int? epsg = null)
    {
        List<SigefParcelFile> read = [.. files.Where(static f => f.Recognized && f.Parcels.Count > 0)];
        double mpu = PaperUnits.MetersPerUnit(d);
        GeoState? state = GeoPerimeter.Read(d);
        LatLongToGeo? place = epsg is null ? GeoSgl.Inverse(d) ?? (state is null ? null : GeoSgl.InverseFromProperty(state.Settings.Property, mpu)) : null;
        int? code = null;
        string note = "Coordenadas no sistema do desenho.";
        if (place is null)
        {
            List<SigefParcelVertex> all = [.. read.SelectMany(static f => f.Parcels).SelectMany(static p => p.Vertices)];
            code = epsg ?? Areas.AreaOverlap.StoredEpsg(d) ?? (all.Count > 0 ? UtmEpsg(all.Average(static v => v.Lat), all.Average(static v => v.Lon)) : null);
            if (code is int c && CoordinateSystems.Find(c) is { IsGeographic: false } system)
            {
                place = (lat, lon) => system.FromLatLong(lat, lon) is var (x, y) ? new Vector3d(x / mpu, y / mpu, 0) : default;
                note = "Projeção " + system.Name + ".";
            }
            else note = "Sem sistema de coordenadas: cada parcela fica na origem do seu primeiro vértice.";
        }

        List<IReadOnlyList<Vector3d>> property = state is null ? [] : [[.. state.Vertices.Select(static v => v.Position)]];
        NetTopologySuite.Geometries.Geometry? perimeter = property is [{ Count: >= 3 } ring] ? GeometryOps.Valid(GeometryOps.Polygon(ring)) : null;
        List<(Insert Insert, string Name)> survey = [.. PointSurvey.Points(d).Select(static x => (x.Insert, x.Point.Name))];
        Dictionary<string, SigefParcelMode> existing = Existing(d);
        List<SigefPlannedParcel> parcels = [];
        foreach (SigefParcelFile file in read)
            for (int i = 0; i < file.Parcels.Count; i++)
            {
                SigefParcel parcel = file.Parcels[i];
                if (parcel.Vertices.Count < 3) continue;
                SigefParcelVertex first = parcel.Vertices[0];
                Vector3d At(SigefParcelVertex v) => place?.Invoke(v.Lat, v.Lon) ?? new Vector3d(
                    (v.Lon - first.Lon) * MetersPerDegree * Math.Cos(first.Lat * Math.PI / 180) / mpu, (v.Lat - first.Lat) * MetersPerDegree / mpu, 0);
                List<Vector3d> positions = [.. parcel.Vertices.Select(At)];
                List<SigefVertexConflict> conflicts = [];
                foreach (SigefParcelVertex v in parcel.Vertices.Where(static v => v.Code.Length > 0))
                    foreach (var (insert, _) in survey.Where(p => string.Equals(p.Name, v.Code, StringComparison.OrdinalIgnoreCase)))
                    {
                        Vector3d at = At(v);
                        double m = Math.Sqrt(Math.Pow(insert.InsertPoint.X - at.X, 2) + Math.Pow(insert.InsertPoint.Y - at.Y, 2)) * mpu;
                        if (m > ConflictM) conflicts.Add(new SigefVertexConflict(v.Code, insert, at, m, v.Lat, v.Lon));
                    }
                NetTopologySuite.Geometries.Geometry overlap = NetTopologySuite.Geometries.Polygon.Empty;
                if (perimeter is not null)
                {
                    NetTopologySuite.Geometries.Geometry shape = GeometryOps.Valid(GeometryOps.Polygon(positions));
                    if (shape.Intersects(perimeter)) overlap = GeometryOps.Overlay(shape, perimeter, SpatialFunction.Intersection);
                }
                string key = KeyOf(file, i);
                parcels.Add(new SigefPlannedParcel(key, parcel, file, positions, conflicts, overlap.Area * mpu * mpu, overlap)
                {
                    Holes = [.. parcel.Holes.Where(static h => h.Count >= 3).Select(h => (IReadOnlyList<Vector3d>)[.. h.Select(At)])],
                    Existing = existing.TryGetValue(key, out SigefParcelMode mode) ? mode : null,
                });
            }

        return new SigefParcelPlan
        {
            Parcels = parcels,
            Unread = [.. files.Except(read)],
            SystemNote = note,
            NeedsZone = code is not null,
            Epsg = code,
            HasPerimeter = state is not null,
            Property = property,
            Earlier = [.. d.ModelSpace.Entities.OfType<Polyline>().Where(static p => RecordOf(p) is not null)
                .Select(static p => (IReadOnlyList<Vector3d>)[.. p.Vertices.Select(static v => v.Location)])],
            MetersPerUnit = mpu,
            Place = place,
        };
    }

    /// <summary>
    /// Draws the chosen parcels of the plan (all of them when nothing is chosen) as closed outlines
    /// carrying their record: the property's on the perimeter layer, the others on the neighbours'
    /// layer. A parcel already in the drawing under the same key is replaced.
    /// </summary>
    public static SigefParcelResult Apply(EditorSession s, Transaction tr, SigefParcelPlan plan, SigefParcelOptions o)
    {
        Document d = s.Document;
        bool imovel = o.Mode == SigefParcelMode.Imovel;
        List<SigefPlannedParcel> chosen = [.. plan.Parcels.Where(p => o.Selected is not { Count: > 0 } selected || selected.Contains(p.Key))];
        List<string> notes = [];
        List<Entity> outlines = [];
        if (chosen.Count == 0) return new SigefParcelResult(o.Mode, 0, 0, 0, 0, 0, ["nenhuma parcela escolhida"]);
        Layer layer = PointSurvey.EnsureLayer(d, tr, imovel ? GeoPerimeter.PerimeterLayer : o.ConfrontanteLayer, imovel ? 1 : 7);
        HashSet<string> keys = chosen.Select(static p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<Entity> old = [.. d.ModelSpace.Entities.Where(e => (string?)RecordOf(e)?[KeyId] is { } k && keys.Contains(k))];
        if (old.Count > 0) tr.Erase(old);
        foreach (SigefPlannedParcel p in chosen)
        {
            Polyline outline = new(layer) { IsClosed = true };
            outline.Vertices.AddRange(p.Positions.Select(static v => new PolylineVertex(v)));
            JsonObject record = BuildRecord(p, imovel ? Target : KindParcel);
            record[KeyAreaHa] = Math.Round(p.Parcel.AreaHa, 4);
            if (o.CodeField.Length > 0) record[o.CodeField] = p.Parcel.Code;
            if (plan.Epsg is int epsg) record[Areas.AreaImport.KeyEpsg] = epsg;
            outline.SetAppData(RecordName, record.ToJsonString());
            tr.Add(outline);
            outlines.Add(outline);
        }
        if (plan.Conflicts.Count > 0)
            notes.Add(Count(plan.Conflicts.Count, "vértice diverge", "vértices divergem") + " do levantamento");
        return new SigefParcelResult(o.Mode, chosen.Count, 0, 0, 0, 0, notes) { Outlines = outlines };
    }

    /// <summary>The key of the parcel at <paramref name="index"/> of a file: its SIGEF code in lower case, else the file and the position.</summary>
    public static string KeyOf(SigefParcelFile file, int index) =>
        file.Parcels[index].Code is { Length: > 0 } code ? code.ToLowerInvariant() : file.FileName + "#" + (index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>The record an outline of the parcel carries.</summary>
    public static JsonObject BuildRecord(SigefPlannedParcel p, string kind) => new()
    {
        [KeyKind] = kind,
        [KeyId] = p.Key,
        [KeyOwner] = p.Parcel.Detentor,
        [KeyVertices] = p.Parcel.Vertices.Count,
        ["code"] = p.Parcel.Code,
        ["name"] = p.Parcel.Denominacao,
        ["file"] = p.File.FileName,
    };

    /// <summary>One line of a parcel for a list: its caption, its vertices and its area.</summary>
    public static string RowText(SigefParcel p) =>
        p.Caption + " · " + Count(p.Vertices.Count, "vértice", "vértices") + " · " + Hectares(p.AreaHa) + " ha";

    /// <summary>An area in square metres as the reports write it, e.g. 1.234,56 m².</summary>
    public static string Area(double m2) => Meters(m2) + " m²";

    /// <summary>The SIRGAS 2000 UTM system of a latitude and longitude (south zones 31960 + zone, north 31954 + zone).</summary>
    private static int UtmEpsg(double lat, double lon) => (lat < 0 ? 31960 : 31954) + (int)Math.Floor((lon + 180) / 6) + 1;

    /// <summary>The parcels already drawn: key → the mode they were drawn in.</summary>
    private static Dictionary<string, SigefParcelMode> Existing(Document d)
    {
        Dictionary<string, SigefParcelMode> found = new(StringComparer.OrdinalIgnoreCase);
        foreach (Entity e in d.ModelSpace.Entities)
            if (RecordOf(e) is { } r && (string?)r[KeyId] is { Length: > 0 } key)
                found.TryAdd(key, (string?)r[KeyKind] == Target ? SigefParcelMode.Imovel : SigefParcelMode.Confrontante);
        return found;
    }
}

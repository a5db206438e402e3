using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Store = Localization.StringTable;

namespace JalteTia.Geo.Sigef;

/// <summary>
/// Une os dois arquivos CSV do SIGEF, o de vértices e o de limites, numa só página: cada vértice recebe
/// o confrontante, o tipo, o azimute e a distância do limite que parte dele, e o que não bate entre os
/// dois arquivos vira aviso nas notas da parcela.
/// </summary>
public static class SigefParcelMerge
{
    public const string NoLimits = "Sem os limites: os confrontantes ficaram em branco.";
    public const string NoVertices = "Sem os vértices: eles foram montados pelas pontas dos limites, sem sigma, altitude e método.";
    public const string Mismatch = "Os dois arquivos não batem";
    public const string OtherParcel = "O arquivo é de outra parcela (o código nele não é o da página).";

    /// <summary>Tolerância de casamento azimute calculado x registrado, em segundos.</summary>
    public const double AzimuthToleranceSeconds = 1.0;
    public const double DistanceToleranceM = 0.01;

    const double CoordinateTolerance = 2e-7;

    readonly static CultureInfo Invariant = CultureInfo.InvariantCulture;
    readonly static CultureInfo Display = CultureInfo.GetCultureInfo(Store.GetString257());

    /// <summary>Junta o arquivo de vértices e o de limites da mesma parcela. Com um só deles, devolve-o com um
    /// aviso em cada parcela; arquivo não reconhecido, de outra parcela ou que não casa com o par volta com o
    /// motivo em Problem.</summary>
    public static SigefParcelFile Merge(SigefParcelFile vertices, SigefParcelFile limits, string? expectedCode = null)
    {
        // With neither file present there is nothing to merge, so an empty page returns with only
        // the problem set.
        if (vertices is null && limits is null)
            return new SigefParcelFile { FileName = string.Empty, Format = SigefParcelFormat.Csv, Problem = Store.eR() };

        // A vertex file that was recognized but reports a problem keeps its own reason; any other
        // rejection uses the generic message.
        if (vertices is not null && (vertices.Kind != SigefCsvKind.Vertices || !vertices.Recognized))
            return Fail(vertices, vertices.Kind == SigefCsvKind.Vertices && vertices.Problem.Length > 0 ? vertices.Problem : Store.er());
        if (limits is not null && (limits.Kind != SigefCsvKind.Limits || !limits.Recognized))
            return Fail(limits, limits.Kind == SigefCsvKind.Limits && limits.Problem.Length > 0 ? limits.Problem : Store.eS());

        // A página sabe o código da parcela aberta: o arquivo que você mandou tem que ser dela antes
        // de qualquer coisa.
        if (expectedCode is not null and not "")
        {
            // The file is refused if any parcel or limit row carries another code, even when
            // others match.
            bool otherParcel(SigefParcelFile file) =>
                file.Parcels.Any(parcel => !SameParcel(parcel.Code, expectedCode))
                || file.Limits.Any(limit => !SameParcel(limit.Parcel, expectedCode));

            if (vertices is not null && otherParcel(vertices)) return Fail(vertices, Store.es());
            if (limits is not null && otherParcel(limits)) return Fail(limits, Store.es());
        }

        // Um arquivo só: a página sai como veio, com o aviso do arquivo que falta em cada parcela.
        if (limits is null)
            return vertices! with { Parcels = vertices.Parcels.Select(parcel =>
                parcel with { Notes = [.. parcel.Notes, Store.XL()] }).ToList() };

        if (vertices is null)
            return limits with { Parcels = limits.Parcels.Select(parcel =>
                parcel with { Notes = [.. parcel.Notes, Store.Xl()] }).ToList() };

        // Codes are compared case-insensitively on both sides; if the sets of parcel codes differ
        // at all, the pair is refused before any per-vertex work.
        var parcelCodes = vertices.Parcels.Select(parcel => parcel.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var limitCodes = limits.Limits.Select(limit => limit.Parcel).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!parcelCodes.SetEquals(limitCodes))
            return Fail(vertices, Store.eT());

        var merged = new List<SigefParcel>();
        foreach (var parcel in vertices.Parcels)
        {
            // Limits of this parcel keep their file order here; TieLimits sorts them by declared
            // index.
            var ofParcel = limits.Limits.Where(limit => SameParcel(limit.Parcel, parcel.Code)).ToList();
            // Hole vertices count too, because limits of internal rings also start at vertices of
            // this parcel.
            var ownCodes = parcel.Vertices.Concat(parcel.Holes.SelectMany(hole => hole)).Select(vertex => vertex.Code.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var otherCodes = ofParcel.Select(limit => limit.From.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Every vertex must start exactly one distinct code of limit, and every limit start
            // must be a vertex, before any tying is done.
            if (!ownCodes.SetEquals(otherCodes))
            {
                // Os códigos que faltam em cada lado, para o operador caçar a divergência por vértice.
                var onlyInVertices = ownCodes.Except(otherCodes, StringComparer.OrdinalIgnoreCase).ToList();
                var onlyInLimits = otherCodes.Except(ownCodes, StringComparer.OrdinalIgnoreCase).ToList();
                var partsOfDivergence = new List<string>();
                if (onlyInVertices.Count > 0)
                    partsOfDivergence.Add(CountedVertices(onlyInVertices.Count, Store.et(), Store.eU()) + Store.eu() + List(onlyInVertices) + Store.GetString77());
                if (onlyInLimits.Count > 0)
                    partsOfDivergence.Add(CountedVertices(onlyInLimits.Count, Store.et(), Store.eU()) + Store.eV() + List(onlyInLimits) + Store.GetString77());
                return Fail(vertices, Store.ev() + string.Join(Store.eW(), partsOfDivergence) + Store.GetString99());
            }

            var parcelNotes = new List<string>(parcel.Notes);
            // Outer boundary limits are those not marked internal; every hole gets the same set of
            // internal limits, and TieLimits keeps only those leaving one of that hole's vertices.
            var vertexList = TieLimits(parcel.Vertices, ofParcel.Where(limit => !limit.Internal).ToList(), string.Empty, parcelNotes);
            var holes = parcel.Holes.Select((hole, h) => TieLimits(hole, ofParcel.Where(limit => limit.Internal).ToList(),
                parcel.Holes.Count > 1 ? Store.XN() + (h + 1).ToString(Invariant) : Store.Xm(), parcelNotes)).ToList();
            merged.Add(parcel with { Vertices = vertexList, Holes = holes, Notes = parcelNotes });
        }

        var result = new SigefParcelFile
        {
            FileName = vertices.FileName, Path = vertices.Path, PairPath = limits.Path, Format = SigefParcelFormat.Csv, Kind = SigefCsvKind.Pair,
            Parcels = merged, Limits = limits.Limits, Header = Store.ew(),
            Notes = [.. vertices.Notes, .. limits.Notes],
        };
        return result;
    }

    static string CountedVertices(int count, string singular, string plural) =>
        count.ToString(Invariant) + Store.GetString327() + (count == 1 ? singular : plural);

    /// <summary>
    /// At most three codes are listed, and a trailing marker shows that more were left out.
    /// </summary>
    static string List(IReadOnlyList<string> codes) => string.Join(Store.GetString64(), codes.Take(3)) + (codes.Count > 3 ? Store.GetString56() : string.Empty);

    static string List(IReadOnlyList<int> numbers, string kind)
    {
        // At most eight numbers are shown; the last is joined with a different separator than the
        // rest.
        var shown = numbers.Take(8).Select(number => number.ToString(Invariant)).ToList();
        var and = shown.Count == 1 ? shown[0] : string.Join(Store.GetString64(), shown.Take(shown.Count - 1)) + Store.eX() + shown[^1];
        return (numbers.Count == 1 ? Store.eY() : Store.ex()) + and + (numbers.Count > 8 ? Store.GetString56() : string.Empty) + kind;
    }

    /// <summary>Casa os limites da parcela com os vértices dela, na ordem em que aparecem no de vértices.
    /// Vértice sem limite fica como veio, e o que não casa vira aviso em <paramref name="notes"/>.</summary>
    static IReadOnlyList<SigefParcelVertex> TieLimits(IReadOnlyList<SigefParcelVertex> vs, List<SigefLimitRow> lines, string kind, List<string> notes)
    {
        int count = vs.Count;
        // Cada vértice carrega os do limite de saída; o último liga com o primeiro do anel.
        // Os limites vão pelo índice declarado, não pela ordem no arquivo; sem índice, ficam no fim, na ordem das linhas.
        var byCode = lines.Where(limit => vs.Any(vertex => SameParcel(vertex.Code, limit.From)))
            .OrderBy(limit => limit.Index ?? int.MaxValue).ThenBy(limit => limit.Line).ToList();
        // Sides are computed only for rings with at least three points; for smaller rings the
        // measurement comparison is skipped, since i never falls below sides.Count.
        IReadOnlyList<JalteTia.Geo.Sgl.SglSide> sides = count >= 3
            ? JalteTia.Geo.Sgl.SglMath.Compute([.. vs.Select(v => new JalteTia.Geo.Sgl.SglPoint(v.Lat, v.Lon, v.Alt))], null, false).Exterior.Sides
            : [];
        var tied = new List<SigefParcelVertex>(count);
        var lineOrder = new List<int>();
        var chainOrder = new List<int>();
        var measureOrder = new List<int>();
        var measureDisagreements = new List<(int Number, double? Length, double? AzimuthDelta)>();
        for (int i = 0; i < count; i++)
        {
            var vertex = vs[i];
            // The modulo closes the ring, so the last vertex pairs with the first.
            var nextVertex = vs[(i + 1) % count];
            // The limit at the same position in the sorted list is tried first; it is used only
            // when it runs from this vertex to the next one in the ring, otherwise the search
            // falls back to any limit from this vertex to the next, and then to any limit leaving
            // this vertex.
            var byIndex = i < byCode.Count ? byCode[i] : null;
            var straight = byIndex is not null && SameParcel(byIndex.From, vertex.Code) && SameParcel(byIndex.To, nextVertex.Code);
            // A limit found by the fallback that leaves this vertex but ends elsewhere is still
            // attached, but it is kept out of the coordinate check on its end and out of the
            // measurement comparison.
            var line = straight ? byIndex : byCode.FirstOrDefault(limit => SameParcel(limit.From, vertex.Code) && SameParcel(limit.To, nextVertex.Code))
                                             ?? byCode.FirstOrDefault(limit => SameParcel(limit.From, vertex.Code));
            if (line is null)
            {
                chainOrder.Add(i + 1);
                tied.Add(vertex);
            }
            else
            {
                // Vertex numbers in these lists are 1-based positions in the ring, not indexes.
                if (!straight) lineOrder.Add(i + 1);
                // Posição do vértice da parcela contra as pontas escritas no limite, em graus.
                if (line.StartLon is double sLon && line.StartLat is double sLat && line.EndLon is double eLon && line.EndLat is double eLat
                    && (Math.Abs(sLon - vertex.Lon) > CoordinateTolerance || Math.Abs(sLat - vertex.Lat) > CoordinateTolerance
                        || (SameParcel(line.To, nextVertex.Code) && (Math.Abs(eLon - nextVertex.Lon) > CoordinateTolerance || Math.Abs(eLat - nextVertex.Lat) > CoordinateTolerance))))
                    measureOrder.Add(i + 1);
                // Distância e azimute calculados dos graus contra os registrados no limite; só contam os que passam da tolerância.
                if (i < sides.Count && SameParcel(line.To, nextVertex.Code))
                {
                    double? distanceDelta = line.Length is double len ? Math.Abs(len - sides[i].Distance) : null;
                    // The negated comparison also clears a missing length, since a null delta
                    // never compares greater; only excesses beyond the tolerance survive.
                    if (!(distanceDelta > DistanceToleranceM)) distanceDelta = null;
                    // Folding the difference through +540, %360 and -180 gives the shortest
                    // angular gap, so bearings on either side of north compare correctly: computed
                    // 359.9995° against recorded 0.0005° gives 0.001°, which is 3.6 seconds, not
                    // 359.999°.
                    double? azimuthDelta = line.Azimuth is double az ? Math.Abs((sides[i].GeodeticAzimuth - az + 540.0) % 360.0 - 180.0) * 3600.0 : null;
                    if (!(azimuthDelta > AzimuthToleranceSeconds)) azimuthDelta = null;
                    if (distanceDelta is not null || azimuthDelta is not null)
                        measureDisagreements.Add((i + 1, distanceDelta, azimuthDelta));
                }
                // Azimuth and distance copied onto the vertex are the recorded ones, never the
                // computed ones.
                tied.Add(vertex with { Confrontante = line.Confrontante, Limit = line.Type, Azimuth = line.Azimuth, Distance = line.Length });
            }
        }
        if (lineOrder.Count > 0) notes.Add(Store.ey() + List(lineOrder, kind) + Store.eZ());
        if (chainOrder.Count > 0) notes.Add(Store.ez() + List(chainOrder, kind) + Store.FA());
        if (measureOrder.Count > 0) notes.Add(Store.Fa() + List(measureOrder, kind) + Store.FB());
        if (measureDisagreements.Count > 0)
        {
            // Only the first four disagreements are detailed, though all of their numbers appear
            // in the listing before them.
            string listing = string.Join(Store.eW(), measureDisagreements.Take(4).Select(d =>
                Store.eY() + d.Number.ToString(Invariant) + Store.eq()
                + string.Join(Store.GetString64(), new[]
                    {
                        d.Length is { } len ? len.ToString(Store.kM(), Display) + Store.XM() : null,
                        d.AzimuthDelta is { } az ? az.ToString(az < 10.0 ? Store.IV() : Store.kQ(), Display) + Store.GetString130() : null,
                    }.OfType<string>())
                + Store.GetString77()));
            notes.Add(Store.Fb() + List([.. measureDisagreements.Select(d => d.Number)], kind)
                + Store.ej() + listing + (measureDisagreements.Count > 4 ? Store.GetString56() : string.Empty) + Store.GetString99());
        }
        return tied;
    }

    static bool SameParcel(string left, string right) => string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Devolve a página do arquivo recusado, com o motivo em Problem.</summary>
    static SigefParcelFile Fail(SigefParcelFile file, string reason) => new()
    {
        FileName = file.FileName, Path = file.Path, Format = SigefParcelFormat.Csv, Kind = file.Kind, Problem = reason, Header = file.Header,
    };
}

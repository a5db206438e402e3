using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Geo.Ibge;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Sigef;
using Localization;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Pairs the streets found in the drawing with IBGE face polygons by location and name
/// (<see cref="IbgeStreetMatch"/>). Tries the drawing's own municipality first, then the nearest
/// ones; a failed result applies nothing.
/// </summary>
public static class ReurbIbgeNames
{
    /// <summary>The drawing has no location to search around — nothing is downloaded.</summary>
    public const string NotLocated = "O desenho não está geolocalizado: os nomes do IBGE dependem da posição das ruas. Use Configurar projeto (sistema e fuso) e tente de novo.";

    /// <summary>
    /// The face store, defaulting to <see cref="IbgeStreetFaces.DefaultFolder"/> — a test can point
    /// at its own directory first.
    /// </summary>
    public static string Folder { get; set; } = IbgeStreetFaces.DefaultFolder;

    /// <summary>
    /// Yields each candidate municipality's faces in turn (<see cref="IbgeStreetFaces.LoadAsync"/>);
    /// a test can replace it.
    /// </summary>
    public static Func<IReadOnlyList<(string, string)>, CancellationToken, IEnumerable<(string, IReadOnlyList<IbgeFace>)>> Source { get; set; } = IterateFaces;

    /// <summary>
    /// Names every street in <paramref name="found"/> from the first candidate municipality whose
    /// faces reach the drawing.
    /// </summary>
    public static Result Find(Document d, IReadOnlyList<ReurbStreetFinder.Street> found, double metersPerUnit, CancellationToken ct)
    {
        var names = new IbgeStreetName[found.Count];
        if (d.Settings.Geo is not { } g || DrawingGeoreference.Create(g) is not { } geo)
        {
            return new(names, StringTable.ResolveText10957(), true);
        }

        var spots = found.SelectMany(s => s.Points).ToList();
        // Streets with no points give no extent to search, so this refuses before any download.
        if (spots.Count == 0)
        {
            return new(names, StringTable.ResolveText10958(), true);
        }

        // A 150 m margin on every side, converted to drawing units: with 0.001 m per unit
        // (millimetre drawings) the slack is 150000 units.
        var slackX = 150 / metersPerUnit;
        var slackY = 150 / metersPerUnit;
        var west = spots.Min(p => p.X) - slackX;
        var south = spots.Min(p => p.Y) - slackY;
        var east = spots.Max(p => p.X) + slackX;
        var north = spots.Max(p => p.Y) + slackY;

        // All four corners are projected because a grid-aligned box in drawing units is generally
        // not aligned with latitude and longitude; the min and max over the projected corners give
        // a lat/long box that covers it.
        var corners = new[]
        {
            new Vector3d(west, south, 0), new Vector3d(east, south, 0),
            new Vector3d(west, north, 0), new Vector3d(east, north, 0),
        }.Select(geo.ToLatLong).ToList();
        var south1 = corners.Min(c => c.Item1);
        var north1 = corners.Max(c => c.Item1);
        var west1 = corners.Min(c => c.Item2);
        var east1 = corners.Max(c => c.Item2);
        var inBox = (double lat, double lon) => lat >= south1 && lat <= north1 && lon >= west1 && lon <= east1;

        // The drawing's own municipality first, then the ones nearest to the box centre.
        var centre = geo.ToLatLong(new Vector3d((west + east) / 2, (south + north) / 2, 0));
        var candidates = new List<(string, string)>();
        // The nucleus municipality is used only with a non-blank name and a two-letter state,
        // which is upper-cased to compare with the nearest list.
        if (ReurbContext.Of(d).Nucleus is { } n && n.Municipality.Trim().Length > 0 && n.State.Trim().Length == 2)
        {
            candidates.Add((n.Municipality.Trim(), n.State.Trim().ToUpperInvariant()));
        }

        foreach (var c in SigefMunicipios.Nearest(centre.Item1, centre.Item2, 4))
        {
            // A nearest municipality equal to the drawing's own, after folding the name and
            // comparing the state, is skipped so the same faces are not loaded and matched twice.
            if (!candidates.Any(x => IbgeStreetFaces.Fold(x.Item1) == IbgeStreetFaces.Fold(c.Item1) && x.Item2 == c.Item2))
            {
                candidates.Add(c);
            }
        }

        try
        {
            // The first municipality whose faces reach the box decides the result, even if it
            // names no street; later candidates are then never loaded, because the sequence is
            // lazy.
            foreach (var (municipio, faces) in Source(candidates, ct))
            {
                ct.ThrowIfCancellationRequested();

                // Face polygons in drawing coordinates — only the ones near the drawing matter.
                var local = new List<(string, IReadOnlyList<Vector3d>)>();
                foreach (var face in faces)
                {
                    if (face.Points.Any(p => inBox(p.Item1, p.Item2)))
                    {
                        // Faces are kept whole once any one vertex falls in the box, so a polygon
                        // may reach well outside it; converting back to drawing coordinates lets
                        // the matcher work in the same units as the found streets.
                        local.Add((face.Name, new ReadOnlyListView<Vector3d>(face.Points.Select(p => geo.FromLatLong(p.Item1, p.Item2)).ToList())));
                    }
                }

                if (local.Count == 0)
                {
                    continue; // this municipality's faces do not reach this far
                }

                var queries = found.Select(s => new IbgeStreetQuery(s.Points, s.MeanWidth / 2, s.Length)).ToList();
                var names0 = IbgeStreetMatch.Match(local, queries, metersPerUnit);

                var hits = names0.Count(x => x is not null);
                var source = StringTable.ResolveText10959();
                // With zero hits the summary still reports the municipality and the result is not
                // failed, so an all-null name list is returned as a success.
                var first = hits == 0
                    ? StringTable.ResolveText10962()
                    : string.Concat(StringTable.ResolveText10960(), ReurbText.Number(hits), StringTable.GetString2037(),
                        ReurbText.Count(found.Count, StringTable.GetString472(), StringTable.GetString473(), true), StringTable.ResolveText10961());
                return new(names0, string.Concat(source, municipio, StringTable.GetString167(), first), false);
            }
        }
        catch (IbgeException ex)
        {
            // A download or load error stops the whole search instead of moving to the next
            // candidate, and every name stays null.
            return new(names, ex.Message, true);
        }

        // Reached when no candidate yields faces inside the box, including when no municipality
        // matched by name.
        return new(names, StringTable.ResolveText10963(), true);
    }

    /// <summary>The default source: loads each candidate's faces in turn, under one CancellationToken.</summary>
    static IEnumerable<(string, IReadOnlyList<IbgeFace>)> IterateFaces(IReadOnlyList<(string, string)> candidates, CancellationToken ct)
    {
        foreach (var (municipio, estado) in candidates)
        {
            // Blocking on the async loaders keeps the iterator synchronous; each candidate is only
            // fetched when the caller asks for the next one.
            var m = IbgeStreetFaces.MunicipalitiesAsync(estado, Folder, ct).GetAwaiter().GetResult()
                .FirstOrDefault(x => IbgeStreetFaces.Fold(x.Name) == IbgeStreetFaces.Fold(municipio));
            if (m is not null)
            {
                yield return (string.Concat(m.Name, StringTable.GetString1593(), m.State), IbgeStreetFaces.LoadAsync(m, Folder, ct).GetAwaiter().GetResult());
            }
        }
    }

    /// <param name="Names">One entry per found street, in order — null for an unnamed one or a failed pass.</param>
    /// <param name="Summary">A ready sentence for the command's message box.</param>
    /// <param name="Failed">A refusal or exception — nothing was matched (so nothing is applied).</param>
    public sealed record Result(IReadOnlyList<IbgeStreetName> Names, string Summary, bool Failed);
}

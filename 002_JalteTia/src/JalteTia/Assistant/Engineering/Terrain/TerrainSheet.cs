using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Geo.Points;
using JalteTia.Geo.Projections;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// The planialtimetric stamp: the drawing's main surface laid on the title block — its contour interval, altitude reference,
/// elevation source, point count and survey date, beside the planimetric line.
/// </summary>
public static partial class TerrainSheet
{
    /// <summary>The title of the sheet.</summary>
    public const string Title = "PLANTA PLANIALTIMÉTRICA";

    public const string StampId = "planialtimetrico";
    public const string CompactStampId = "planialtimetrico-compacto";
    public const string ContoursField = "curvas_nivel";
    public const string AltitudeField = "altitudes";
    public const string SourceField = "fonte_relevo";
    public const string PointsField = "pontos_relevo";
    public const string DateField = "data_relevo";
    public const string ViewRecord = "UMB_PRANCHA_VISTA";
    public const string UndoName = "PLANTAPLANIALTIMETRICA";
    public const string NoSurface = "O desenho ainda não tem o terreno (a superfície). Comece por Terreno › Criar superfície e depois monte a planta planialtimétrica.";
    public const string NoArea = "A superfície não montou: não dá para saber a área da planta. Reconstrua a superfície (RECONSTRUIRSUPERFICIE) e monte a planta de novo.";

    public static readonly IReadOnlyList<string> Fields =
    [
        StringTable.BVQ(),
        StringTable.BVr(),
        StringTable.BVT(),
        StringTable.BVu(),
        StringTable.BVW()
    ];

    static readonly CultureInfo Pt = CultureInfo.GetCultureInfo(StringTable.kc());

    static readonly IReadOnlyList<FormOption> altitudeOptions =
    [
        new(string.Empty, StringTable.bpU()),
        new(StringTable.bpu(), StringTable.bpV()),
        new(StringTable.bpv(), StringTable.bpW()),
        new(StringTable.bpw(), StringTable.bpX()),
        new(StringTable.bpx(), StringTable.bpY()),
        new(StringTable.bpy(), StringTable.bpZ()),
        new(StringTable.bpz(), StringTable.bQA()),
        new(StringTable.bpa(), StringTable.bQa())
    ];

    /// <summary>The close-out form's altitude choices.</summary>
    public static IReadOnlyList<FormOption> AltitudeOptions => altitudeOptions;

    /// <summary>The reference with a legacy altitude mode mapped onto the generic mode; any other reference is returned as it is.</summary>
    static TerrainReference Lifted(TerrainReference r) =>
        r.Altitude == StringTable.bPz() && r.Geoid.StartsWith(StringTable.bpA(), StringComparison.OrdinalIgnoreCase)
            ? r with { Altitude = StringTable.ZL() }
            : r;

    /// <summary>The key the close-out form's altitude field uses for a reference: the mode joined with its geoid, the
    /// mode alone, or empty when the mode is unknown.</summary>
    public static string AltitudeKey(TerrainReference r) => Lifted(r) is { } f
        ? f.Altitude == StringTable.bPz() || f.Altitude == StringTable.ZL()
            ? f.Altitude + StringTable.acl() + f.Geoid
            : f.Altitude == StringTable.bpa()
                ? StringTable.bpa()
                : string.Empty
        : string.Empty;

    /// <summary>The reference the form's key names. An unknown key clears the mode and the geoid.</summary>
    public static TerrainReference WithAltitude(TerrainReference r, string key)
    {
        // Keys are matched in the same shapes AltitudeKey writes them: the bare mode, or a mode,
        // one separator character and the geoid. The slice after the mode assumes the separator is
        // a single character.
        if (key == StringTable.bpa()) return r with { Altitude = StringTable.bpa(), Geoid = string.Empty };
        foreach (var mode in new[] { StringTable.ZL(), StringTable.bPz() })
        {
            if (key.StartsWith(mode + StringTable.acl(), StringComparison.Ordinal)) return r with { Altitude = mode, Geoid = key[(mode.Length + 1)..] };
        }

        return r with { Altitude = string.Empty, Geoid = string.Empty };
    }

    /// <summary>The stamp's wording of the altitude reference, with the geoid model when one is named.</summary>
    public static string AltitudeText(TerrainReference r) => Lifted(r) is { } alt
        ? alt.Altitude == StringTable.ZL()
            ? alt.Geoid.Length > 0 ? StringTable.bpb() + alt.Geoid + StringTable.GetString922() : StringTable.bpB()
            : alt.Altitude == StringTable.bPz()
                ? alt.Geoid.Length > 0 ? StringTable.bpc() + alt.Geoid + StringTable.GetString922() : StringTable.bpC()
                : alt.Altitude == StringTable.bpa()
                    ? StringTable.bpD()
                    : string.Empty
        : string.Empty;

    /// <summary>What the close-out might offer for each field, drawn from the drawing alone: a raster surface's file name
    /// names its geoid; otherwise the survey points decide the altitude mode and the most frequent survey date.</summary>
    public static TerrainReference Suggest(JalteTia.Core.Model.Document d, TerrainDefinition def, DateTime today)
    {
        if (def.Raster is { } raster)
        {
            var file = Path.GetFileName(raster.Path);
            var datum = FileDatums(file);
            var geoid = datum == StringTable.bpd()
                ? StringTable.bpf()
                : datum == StringTable.bpE() || datum == StringTable.bpe() || datum == StringTable.bpF()
                    ? StringTable.bpG()
                    : string.Empty;
            return new TerrainReference
            {
                Altitude = geoid.Length > 0 ? StringTable.bPz() : string.Empty,
                Geoid = geoid
            };
        }

        var generic = 0;
        var brazilian = 0;
        var dates = new Dictionary<string, int>(StringComparer.Ordinal);
        // At most 20,000 points are read, to bound the cost on large surveys.
        foreach (var (_, point) in PointSurvey.Points(d).Take(20000))
        {
            if (point.Elevation is { } h && point.EllipsoidalHeight is { } e)
            {
                // A gap of more than 5 mm between the elevation and the ellipsoidal height counts
                // the point as generic. A point whose two heights agree within 5 mm counts the
                // other way. Points missing either height are not counted.
                if (Math.Abs(h - e) > 0.005) generic++; else brazilian++;
            }

            if (Iso(point.Date) is { } date) dates[date] = dates.GetValueOrDefault(date) + 1;
        }

        // Generic wins only on a strict majority. A tie with at least one counted point picks the
        // other mode, and with no counted points the mode is left empty. When no point has a
        // readable date, the date defaults to today.
        return new TerrainReference
        {
            Altitude = generic > brazilian ? StringTable.ZL() : brazilian > 0 ? StringTable.bpa() : string.Empty,
            Date = dates.Count > 0 ? dates.MaxBy(static e => e.Value).Key : today.ToString(StringTable.rN(), CultureInfo.InvariantCulture)
        };
    }

    /// <summary>A date rewritten in the form's own format, whatever format the export used; <c>null</c> when it names no day at all.</summary>
    static string? Iso(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string[] shapes = [StringTable.rN(), StringTable.aVW(), StringTable.aVw(), StringTable.bpg(), StringTable.bpH(), StringTable.bph(), StringTable.bpI()];
        // Only the text before the first space or 'T' is parsed, so a time part such as
        // "2021-03-04T10:00" is dropped.
        var head = text.Trim().Split([' ', 'T'])[0];
        return DateTime.TryParseExact(head, shapes, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString(StringTable.rN(), CultureInfo.InvariantCulture) : null;
    }

    /// <summary>The vertical datum named by a model file's own name, or <c>null</c> when it names none.</summary>
    static string? FileDatums(string fileName)
    {
        var name = fileName.ToLowerInvariant();
        return name.Contains(StringTable.bpi(), StringComparison.Ordinal)
            || name.Contains(StringTable.bpJ(), StringComparison.Ordinal)
            || name.Contains(StringTable.bpj(), StringComparison.Ordinal)
            || name.Contains(StringTable.bpK(), StringComparison.Ordinal) ? StringTable.bpd()
            : name.Contains(StringTable.bpk(), StringComparison.Ordinal) ? StringTable.bpe()
            : name.Contains(StringTable.bpL(), StringComparison.Ordinal) ? StringTable.bpE()
            : name.Contains(StringTable.bpl(), StringComparison.Ordinal) ? StringTable.bpF()
            : name.Contains(StringTable.bpM(), StringComparison.Ordinal) || name.Contains(StringTable.bpm(), StringComparison.Ordinal) ? StringTable.bpN()
            : null;
    }

    /// <summary>The drawing's main surface: the first visible uncarved surface, else the first uncarved one, else the first one found.</summary>
    public static TerrainSurface? Main(JalteTia.Core.Model.Document d)
    {
        var all = TerrainSurfaces.All(d).ToList();
        // Carved surfaces are considered only as a last resort, when no surface was left uncarved.
        return all.FirstOrDefault(s => s.Definition.CarvedFrom is null && Visible(s.Insert))
               ?? all.FirstOrDefault(s => s.Definition.CarvedFrom is null)
               ?? all.FirstOrDefault();
    }

    static bool Visible(Entity e) => e.Layer.IsOn && !e.Layer.IsFrozen;

    /// <summary>The legend lines the terrain adds to the delivery: the master and intermediate contours of the main surface
    /// and its spot elevations, as their layers draw them. The terrain draws no block marks, so the blocks already listed
    /// (<paramref name="listed"/>) gain nothing from it.</summary>
    public static IEnumerable<GeoLegendEntry> LegendEntries(JalteTia.Core.Model.Document d, IReadOnlySet<BlockDefinition> listed)
    {
        if (Main(d) is not { } surface) yield break;
        foreach (var (layerName, label, weight) in new[] { (TerrainContours.MajorLayer, "CURVA MESTRA", (short)35), (TerrainContours.MinorLayer, "CURVA INTERMEDIÁRIA", (short)18) })
        {
            // A contour kind the drawing has no layer for (never generated) is not listed.
            if (d.Layers[layerName] is not { } layer) continue;
            yield return new GeoLegendEntry(layerName, label, label, false, GeoLegendSymbol.Line)
            { LineTypeName = layer.LineTypeName, Weight = weight, Paint = layer.Color };
        }
        // Spots are drawn as a pair of points (x, y) each, so two numbers make one spot.
        if (surface.Definition.Labels.Spots.Count >= 2 && d.Layers[TerrainLabeler.SpotLayer] is { } spots)
            yield return new GeoLegendEntry(TerrainLabeler.SpotLayer, "PONTO COTADO", "PONTO COTADO", false, GeoLegendSymbol.Mark)
            { Paint = spots.Color };
    }

    /// <summary>The main surface's report fields, or <c>null</c> when the document has no surface.</summary>
    public static TerrainSheetData? Data(JalteTia.Core.Model.Document d)
    {
        // Returns null when the drawing has no surface at all. A point count of zero is written as
        // an empty field, not as "0".
        if (Main(d) is not { } surface) return null;
        var def = surface.Definition;
        var reference = def.Reference;
        var points = Points(d, surface);
        return new TerrainSheetData(
                def.Name,
                ContoursText(surface),
                AltitudeText(reference),
                SourceText(d, surface),
                points > 0 ? points.ToString(StringTable.aqP(), Pt) : string.Empty,
                reference.Date.Trim())
            { Purpose = reference.Purpose.Trim(), Benchmark = reference.Benchmark.Trim(), Planimetric = PlanimetricText(d) };
    }

    /// <summary>The planimetric line of the stamp: the projection's name and its central meridian in degrees, east or west.</summary>
    public static string PlanimetricText(JalteTia.Core.Model.Document d)
    {
        if (GeoSheetBlocks.Frame(d)?.System is not TransverseMercatorSystem proj) return string.Empty;
        // The central meridian is stored in radians. For example, −0.9163 rad becomes about
        // −52.5°, which is printed as 52.5 with the west suffix.
        var centralDegs = proj.Projection.CentralMeridian * 180 / Math.PI;
        return $"{proj.Name}{StringTable.bpn()}{Math.Abs(centralDegs).ToString(StringTable.kB(), Pt)}{StringTable.BpJ()}{(centralDegs < 0 ? StringTable.aHl() : StringTable.beJ())}";
    }

    /// <summary>The drawing's own contour interval, in metres — the smallest elevation gap between its contour levels, else the
    /// style's interval — and with it the major index interval. Zero when no interval is found.</summary>
    public static (double Interval, double Major) Intervals(TerrainSurface surface)
    {
        var style = surface.Definition.Style;
        var levels = new SortedSet<double>();
        foreach (var e in surface.Insert.Block.Entities)
        {
            if (e is Polyline { Layer.Name: var n } c && (n == StringTable.blJ() || n == StringTable.blj()))
                levels.Add(Math.Round(c.Elevation, 4));
        }

        var step = style.Interval;
        if (levels.Count >= 2)
        {
            var gap = double.MaxValue;
            double? prev = null;
            foreach (var z in levels)
            {
                // Levels closer than 0.0001 count as equal, and rounding to 4 decimals before they
                // go into the set merges near-duplicates. For example, levels 100, 100.5 and 101
                // give an interval of 0.5.
                if (prev is { } p && z - p > 0.0001) gap = Math.Min(gap, z - p);
                prev = z;
            }

            // When every level is closer than 0.0001 to the one before it, no gap is found, and
            // the style's interval is used instead.
            if (gap < double.MaxValue) step = Math.Round(gap, 4);
        }

        // MajorEvery below 1 is treated as 1. For example, an interval of 0.5 with MajorEvery 5
        // gives a major interval of 2.5. An interval of zero or less yields (0, 0).
        return step > 0 ? (step, step * Math.Max(1, style.MajorEvery)) : (0, 0);
    }

    /// <summary>The contour reading of a surface as it stands (the drawing's own interval, metres).</summary>
    public static string ContoursText(TerrainSurface surface)
    {
        var (step, major) = Intervals(surface);
        if (step <= 0) return string.Empty;
        return surface.Definition.Style.MajorEvery > 1
            ? $"{StringTable.bpO()}{FormatNumber(step)}{StringTable.aAP()}{FormatNumber(step)}{StringTable.bpo()}{FormatNumber(major)}{StringTable.aAP()}{FormatNumber(major)}{StringTable.kA()}"
            : $"{StringTable.bpO()}{FormatNumber(step)}{StringTable.aAP()}{FormatNumber(step)}{StringTable.kA()}";
    }

    internal static string FormatNumber(double value) => value.ToString(StringTable.GetString211(), Pt);

    /// <summary>Where the drawing's elevations come from: what the user declared; else the carve's source surface; else what the
    /// surface itself recorded — the file it was built from, or the field points under it.</summary>
    public static string SourceText(JalteTia.Core.Model.Document d, TerrainSurface surface)
    {
        var def = surface.Definition;
        if (def.Reference.Source.Trim() is { Length: > 0 } declared) return declared;
        // A carved surface takes its source from the surface it was carved from. The reference
        // check stops a surface that finds itself as its own source from recursing forever.
        if (def.CarvedFrom is { } from && TerrainSurfaces.Find(d, from) is { } basis
                                       && !ReferenceEquals(basis.Insert, surface.Insert))
            return SourceText(d, basis);
        // A raster file that names a datum is reported by that datum alone; otherwise the text is
        // built from the file name.
        if (def.Raster is { } raster) return FileDatums(Path.GetFileName(raster.Path)) ?? StringTable.bpP() + Path.GetFileName(raster.Path);
        if (def.LandXmlFile is { Length: > 0 } file) return StringTable.bpp() + file;
        var date = def.Reference.Date.Trim();
        var dated = date.Length > 0 ? StringTable.te() + date : string.Empty;
        if (def.Points is not null && PointSurvey.Points(d).Any())
        {
            var pts = PointSurvey.Points(d);
            // Only the first 200 points are checked for an elevation.
            var real = pts.Take(200).Any(static p => p.Item2.Elevation is not null);
            return (real ? StringTable.bpq() : StringTable.bpQ()) + dated;
        }

        if (surface.Insert.GetAppData(StringTable.bNA()) is { Length: > 0 }
            || (def.Points is not null && Points(d, surface) > 0
                                       && def.Breaklines.All(static b => b.Kind != StringTable.bKn())))
            return StringTable.bpQ() + dated;
        return def.Breaklines.Any(static b => b.Kind == StringTable.bKn()) ? StringTable.bpR() : string.Empty;
    }

    /// <summary>Elevation points in the surface's model, or zero when the model cannot be read.</summary>
    static int Points(JalteTia.Core.Model.Document d, TerrainSurface surface)
    {
        try
        {
            return TerrainSurfaces.Model(d, surface.Insert).Model?.Statistics.Points ?? 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException)
        {
            return 0;
        }
    }

    static string Underscored(string text) => CoordinateSystems.Fold(text).Replace(' ', '_');

    /// <summary>Whether the delivery is built with the surface stamp (the planialtimetric model <see cref="Make"/> lays).</summary>
    static bool UsesSurface(GeoStampModel model) => string.Equals(model.Id, StringTable.BXC(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The main-surface sheet on a title block: the drawing title swapped for the planialtimetric one.</summary>
    public static GeoStampContext Titled(GeoStampModel model, GeoStampContext c) => c.Surface is not null && UsesSurface(model) && c.Drawing.StartsWith(StringTable.BUF(), StringComparison.Ordinal)
        ? c with { Drawing = StringTable.bpr() + c.Drawing[StringTable.BUF().Length..] }
        : c;

    /// <summary>
    /// Unknown keys return null, so callers can tell a field this sheet doesn't own from a known
    /// field with no data, which returns an empty string.
    /// </summary>
    public static string? FieldValue(string key, TerrainSheetData? data) =>
        key == StringTable.BVQ() ? data?.Contours ?? string.Empty
        : key == StringTable.BVr() ? data?.Altitude ?? string.Empty
        : key == StringTable.BVT() ? data?.Source ?? string.Empty
        : key == StringTable.BVu() ? data?.Points ?? string.Empty
        : key == StringTable.BVW() ? data?.Date ?? string.Empty
        : null;

    /// <summary>Builds the drawing's planialtimetric delivery from the main surface, switching its contours on first, and
    /// refreshes the stamps when view sheets exist. Returns the build result and the number of view sheets.</summary>
    public static (GeoSheetResult Result, int RelevoPages) Make(EditorSession s, GeoSheetOptions? options = null)
    {
        var d = s.Document;
        var surface = Main(d) ?? throw new InvalidOperationException(StringTable.bpS());
        var o = options ?? GeoSheet.Current(d) ?? new GeoSheetOptions(StringTable.Xk());
        // With no glebas the sheet area has to come from the surface model's bounding box. A model
        // that is unreadable or has no points cannot frame the sheet, so the build stops here.
        if (GeoGlebas.All(d).Count == 0)
        {
            if (o.Area is null)
            {
                var stats = TerrainSurfaces.Model(d, surface.Insert).Model?.Statistics;
                if (stats is null || stats.Points <= 0)
                    throw new InvalidOperationException(StringTable.bps());
                o = o with { Area = new Rect2d(stats.MinX, stats.MinY, stats.MaxX, stats.MaxY) };
            }

            // Without glebas there is nothing for the tables and the info block to list.
            o = o with { Tables = false, Info = false };
        }

        // The plan is made before the transaction opens and always uses this stamp model, whatever
        // model the options carried.
        var plan = GeoSheet.Plan(s, o with { StampModel = StringTable.BXC() });
        using var tr = s.StartTransaction(StringTable.bpT());
        // Contours are switched on; automatic contours only when the mesh is small enough to draw them.
        var def = surface.Definition;
        if (!def.Style.ShowContours) def = def with { Style = def.Style with { ShowContours = true } };
        // Automatic contours are turned on only when the user has set no manual contour lines, and
        // only when the model is at most 400,000 triangles. A larger or unreadable model keeps its
        // labels unchanged.
        if (def.Labels is { AutoContours: false, ContourLines.Count: 0 }
            && TerrainSurfaces.Model(d, surface.Insert).Model is { TriangleCount: <= 400_000 })
            def = def with { Labels = def.Labels with { AutoContours = true, AutoArea = Array.Empty<double>() } };
        // The surface is rewritten only when a style or label change was actually made, which
        // avoids a needless update on a rebuild.
        if (def != surface.Definition)
            TerrainSurfaces.Update(s, tr, surface.Insert, def);
        var result = GeoSheet.Build(s, tr, plan);
        // Stamps are refreshed when view sheets already exist or when profile views of either kind
        // exist.
        if (ViewPages(d).Count > 0
            || TerrainProfiles.All(d).Any(static p => p.Item2.Kind == StringTable.aDf() || p.Item2.Kind == StringTable.bjt()))
            GeoSheet.RefreshStamps(s, tr);
        tr.Commit();
        return (result, ViewPages(d).Count);
    }

    /// <summary>The view sheets of the document: every layout whose border polyline carries the view record, in sheet order.</summary>
    public static List<(Layout Layout, Polyline Frame, string Scale, int Number)> ViewPages(JalteTia.Core.Model.Document d)
    {
        var pages = new List<(Layout Layout, Polyline Frame, string Scale, int Number)>();
        foreach (var layout in d.Layouts)
        {
            foreach (var border in layout.Block.Entities.OfType<Polyline>())
            {
                if (border.GetAppData(StringTable.BPq()) is not { } json) continue;
                // A border counts as a view sheet only if its app data parses to a JSON object
                // with a scale. A missing sheet number sorts as 0.
                if (JsonNode.Parse(json) is not JsonObject root || root[StringTable.BPR()]?.GetValue<string>() is not { } scale) continue;
                pages.Add((layout, border, scale, root[StringTable.aCm()]?.GetValue<int>() ?? 0));
                // Only the first marked border of each layout is taken, so a layout is listed at
                // most once.
                break;
            }
        }

        return pages.OrderBy(static p => p.Number).ToList();
    }

    /// <summary>Re-fits the profile views to the sheet width, lays every view tile on a numbered sheet after the delivery's own
    /// pages (reusing the matching sheet where one exists), deletes the view sheets no longer used and returns the tile count.
    /// Does nothing while the delivery is not built with a surface stamp.</summary>
    public static int SyncViews(EditorSession s, JalteTia.Core.Model.Editing.Transaction tr)
    {
        var d = s.Document;
        var pages = GeoSheet.Pages(d);
        var views = ViewPages(d);
        // Without delivery pages, or when the delivery's stamp model doesn't use the surface,
        // nothing is changed, and the count of existing view sheets is returned as it stands.
        if (pages.Count == 0 || GeoSheet.StampModelOf(d) is not { } own || !UsesSurface(own)) return views.Count;
        var frame = GeoSheet.ReadSheetSetup(d).Item5;

        foreach (var (insert, view) in TerrainProfiles.All(d).Where(static p => p.Item2.Kind == StringTable.bjt()).ToList())
        {
            // Twelve drawing units are kept off the frame width before fitting columns. A view
            // whose column count already fits is left untouched, so it is not regenerated.
            var columns = TerrainProfiles.FitColumns(d, view, frame.Width - 12);
            if (columns == view.Columns) continue;
            tr.Modify(insert, d.ModelSpace);
            insert.SetAppData(StringTable.bnl(), (view with { Columns = columns }).ToJson());
            // The regeneration runs with the follower suspended, so the profile edits don't
            // trigger a stamp refresh halfway through the sync.
            RunGuarded(() => { TerrainProfiles.Regenerate(s, tr, insert); return 0; });
        }

        // A view that yields one tile or none is still given exactly one null tile. Every view
        // therefore gets a sheet, and the null stands for the whole view rather than a clipped
        // part.
        var parts = TerrainProfiles.All(d)
            .Where(static p => p.Item2.Kind == StringTable.aDf() || p.Item2.Kind == StringTable.bjt())
            .ToList()
            .Select(p => (Insert: p.Item1, View: p.Item2, Tiles: TerrainProfiles.Tiles(s, p.Item1, p.Item2, frame.Width, frame.Height)))
            .Select(static v => (v.Insert, v.View,
                Tiles: v.Tiles is not { Count: > 1 } tiles
                    ? (IReadOnlyList<Rect2d?>)new Rect2d?[] { null }
                    : tiles.Select(static r => (Rect2d?)r).ToList()))
            .ToList();
        // The set compares by reference, so each layout is claimed at most once. Two tiles with
        // the same scale and order can never both bind to one existing sheet.
        var kept = new HashSet<Layout>(ReferenceEqualityComparer.Instance);
        // View sheets are numbered after the delivery's own pages, and the total runs to the last
        // tile. For example, 3 delivery pages and views of 1 and 2 tiles give sheets 4, 5 and 6,
        // each marked as "of 6".
        var number = pages.Count;
        var last = pages.Count + parts.Sum(static p => p.Tiles.Count);
        foreach (var (insert, view, tiles) in parts)
        {
            var hex = TerrainBreaklines.Hex(insert);
            for (var k = 0; k < tiles.Count; k++)
            {
                number++;
                // An existing view sheet is reused only when its recorded scale matches this
                // view's hex and its recorded tile order matches k. If nothing matches, the
                // default tuple's null layout is passed, and GeoSheet.A receives no sheet to
                // reuse.
                var layout = views.FirstOrDefault(v => v.Scale == hex && Order(v.Frame) == k && !kept.Contains(v.Layout)).Layout;
                kept.Add(GeoSheet.A(s, tr, layout, insert, view.Kind == StringTable.aDf() ? StringTable.bPh() : StringTable.bpt(), hex, number, last, TerrainProfiles.SheetScaleOf(d, view), tiles[k], k));
            }
        }

        // Runs only after every tile has claimed its sheet, so just the view sheets that no tile
        // claimed are deleted.
        foreach (var (layout, _, _, _) in views.Where(x => !kept.Contains(x.Layout))) JalteTia.Core.Model.Editing.LayoutEdits.Delete(tr, d, layout);
        return parts.Sum(static p => p.Tiles.Count);
    }

    static int Order(Polyline border)
    {
        if (border.GetAppData(StringTable.BPq()) is not { } json) return 0;
        return JsonNode.Parse(json) is not JsonObject root ? 0 : root[StringTable.GetString1047()]?.GetValue<int>() ?? 0;
    }

    /// <summary>Reacts after a transaction: while the delivery is built with a surface stamp, refreshes its stamps and sheet
    /// blocks (skipped while a regeneration is running, so its edits don't loop).</summary>
    public static void Follow(EditorSession s, JalteTia.Core.Model.Editing.Transaction tr)
    {
        var d = s.Document;
        if (regenerating || GeoSheet.Pages(d).Count == 0
            || GeoSheet.StampModelOf(d) is not { } own || !UsesSurface(own)) return;
        // The flag is set before the refreshes and cleared in finally. Edits made by RefreshStamps
        // or Refresh therefore can't re-enter Follow, and an exception can't leave the follower
        // switched off for good.
        regenerating = true;
        try
        {
            GeoSheet.RefreshStamps(s, tr);
            GeoSheetBlocks.Refresh(s, tr, false);
        }
        finally { regenerating = false; }
    }

    /// <summary>Runs an action with the follower suspended, restoring its previous state afterwards.</summary>
    internal static T RunGuarded<T>(Func<T> action)
    {
        // The previous value is saved and restored rather than cleared, so a guarded call nested
        // inside Follow or another guarded call leaves the flag set for the outer caller.
        var previous = regenerating;
        regenerating = true;
        try
        {
            return action();
        }
        finally { regenerating = previous; }
    }

    /// <summary>
    /// Per-thread flag shared by Follow and RunGuarded. While it is set, Follow returns at once, so
    /// stamp refreshes and regenerations made inside a transaction don't set off another refresh
    /// pass.
    /// </summary>
    [ThreadStatic]
    static bool regenerating;
}

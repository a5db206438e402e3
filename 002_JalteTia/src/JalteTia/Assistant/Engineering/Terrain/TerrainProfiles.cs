/*
 * Builds the drawings for terrain views of several kinds: a long profile, cross sections, a
 * station plan along an alignment polyline, and volume drawings. A view's settings are stored as
 * JSON app data on an Insert. Read and All find these views, and AlignmentEntity resolves the
 * alignment by its hex handle. BuildTerrainBlock draws a fresh, unregistered block while any
 * layers it creates wait in a pending scope. Write then commits those layers, gives the block's
 * entities handles, registers the block, swaps it into the insert and deletes prefixed blocks that
 * no model-space insert still uses. Tiles and the Fit*Scale methods size views against the sheet
 * area.
 */
using System.Globalization;
using Localization;
using Subdivision2;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Terrain views (profile, sections, station plan, volumes) stored as an insert whose block is rebuilt
/// from the alignment and the surfaces whenever either changes.
/// </summary>
public static class TerrainProfiles
{
    /// <summary>
    /// App-data key for the JSON view definition. Read and All only recognise inserts that carry
    /// data under this key.
    /// </summary>
    public const string RecordName = "UMB_VISTA_TERRENO";

    /// <summary>
    /// Every view block gets this prefix. Write deletes any block whose name starts with it once no
    /// model-space insert references it, so unrelated blocks must not use it.
    /// </summary>
    public const string BlockPrefix = "UMB_VISTA_TERRENO$";

    public const string ProfileLayer = "UMB-PERFIL";

    public const string SectionLayer = "UMB-SECOES";

    public const string GridLayer = "UMB-PERFIL-MALHA";

    public const string TextLayer = "UMB-PERFIL-TEXTO";

    /// <summary>
    /// Sheet scale used for section views that store none, and the fallback result of
    /// FitSectionScale.
    /// </summary>
    public const int DefaultSectionScale = 200;

    public const string FrameLayer = "UMB-PERFIL-QUADRO";

    public const string GroundLayer = "UMB-PERFIL-TERRENO";

    public const string GroundHatchLayer = "UMB-PERFIL-TERRENO-HACHURA";

    public const string FillLayer = "UMB-PERFIL-CORTE-ATERRO";

    public const string StationLayer = "UMB-EIXO-ESTACAS";

    public const string AxisLayer = "UMB-EIXO";

    public const string CutColor = "#F4B8A0";

    public const string FillColor = "#A9CDE6";

    public const string GroundColor = "#E3D3B5";

    /// <summary>
    /// Culture for every number printed into the drawing, so decimals use a comma: 12.5 prints as
    /// "12,5".
    /// </summary>
    private static readonly CultureInfo TextCulture = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Colour indexes for surface layers, picked by surface ordinal modulo 6: the seventh surface
    /// (index 6) reuses the first colour.
    /// </summary>
    private static readonly int[] GroundLayerColors = [32, 1, 5, 3, 6, 4];

    /// <summary>
    /// Candidate scale denominators in ascending order. FitProfileScale and PlanScale return the
    /// first one that satisfies their test and fall back to the last.
    /// </summary>
    private static readonly int[] ScaleNumerators = [100, 200, 250, 500, 750, 1000, 1500, 2000, 2500, 5000, 10000, 20000, 25000, 50000];

    /// <summary>
    /// Anything that is not an Insert yields null.
    /// </summary>
    public static TerrainViewDefinition Read(Entity e)
        => e is Insert { } insert ? TerrainViewDefinition.FromJson(insert.GetAppData(RecordName)) : null;

    /// <summary>
    /// Enumerates lazily over model space. Callers that regenerate views first copy the result with
    /// ToList, so the enumeration is not live while blocks and inserts are being edited.
    /// </summary>
    public static IEnumerable<(Insert Insert, TerrainViewDefinition Def)> All(Document d)
    {
        foreach (Entity e in d.ModelSpace.Entities)
        {
            if (e is not Insert { } insert)
            {
                continue;
            }

            if (Read(insert) is { } def)
            {
                yield return (insert, def);
            }
        }
    }

    /// <summary>
    /// The view stores its alignment as a hex handle string, for example "1A3F" for handle 6719. A
    /// string that does not parse, or a handle that matches no model-space polyline, returns null.
    /// </summary>
    public static Polyline AlignmentEntity(Document d, TerrainViewDefinition def)
    {
        if (!ulong.TryParse(def.Alignment, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong handle))
        {
            return null;
        }

        return d.ModelSpace.Entities.OfType<Polyline>().FirstOrDefault(p => p.Handle == handle);
    }

    /// <summary>
    /// Converts the polyline to the 2D point list the Alignment uses, dropping Z.
    /// </summary>
    public static Alignment AlignmentOf(Polyline pl)
    {
        // A 2D polyline is flattened at a 0.01 tolerance, so arc segments become chords. 3D
        // polylines, or a flatten that yields fewer than two points, fall back to the raw WCS
        // vertices.
        List<Vector3d> path = pl.Is3D ? null : pl.BuildLocalPath()?.Flatten(0.01);
        List<(double X, double Y)> xy = (path is { Count: >= 2 } ? path : pl.GetVerticesWcs().ToList())
            .Select(p => (p.X, p.Y)).ToList();
        // A closed polyline gets its first point repeated at the end, unless it already ends
        // there. A closed square of 4 vertices becomes 5 points, so the alignment length includes
        // the closing side.
        if (pl.IsClosed && xy.Count > 2 && Math.Abs(xy[0].X - xy[^1].X) + Math.Abs(xy[0].Y - xy[^1].Y) > 1e-9)
        {
            xy.Add(xy[0]);
        }

        return new Alignment(xy);
    }

    /// <summary>
    /// Surfaces that cannot be found, or that have no model, are skipped. The result can therefore
    /// be shorter than the request, and index i need not match def.Surfaces[i]. Each entry carries
    /// the located surface's name rather than the requested one.
    /// </summary>
    public static List<(string Surface, IReadOnlyList<ProfileSample> Samples)> Profiles(
        Document d, Alignment axis, IReadOnlyList<string> surfaces)
    {
        var profiles = new List<(string, IReadOnlyList<ProfileSample>)>();
        foreach (string name in surfaces)
        {
            TerrainSurface located = TerrainSurfaces.Find(d, name);
            if (located is null)
            {
                continue;
            }
            ISurfaceModel model = TerrainSurfaces.Model(d, located.Insert).Model;
            if (model is null)
            {
                continue;
            }
            profiles.Add((located.Name, model.Profile(axis.Points)));
        }

        return profiles;
    }

    public static List<SectionData> Sections(Document d, Alignment axis, TerrainViewDefinition def)
    {
        // Unlike Profiles, keeps one slot per requested surface, with null for a missing one.
        // Ground index i then stays aligned with def.Surfaces[i] and with the table rows built
        // from it.
        var models = def.Surfaces.Select(name =>
        {
            TerrainSurface located = TerrainSurfaces.Find(d, name);
            return located is null ? null : TerrainSurfaces.Model(d, located.Insert).Model;
        }).ToList();

        var sections = new List<SectionData>();
        foreach (double station in axis.Stations(def.Interval))
        {
            (var left, var right) = axis.SectionLine(station, def.Left, def.Right);
            var ground = new List<IReadOnlyList<(double, double)>>();
            foreach (ISurfaceModel model in models)
            {
                if (model is null)
                {
                    ground.Add([]);
                    continue;
                }
                // The model profiles the section line from its left end, so subtracting def.Left
                // turns the distance along the line into an offset from the axis. With Left = 20,
                // a sample 5 along the line becomes -15. NaN elevations are dropped.
                ground.Add(new List<(double, double)>(model.Profile([left, right])
                    .Where(p => !double.IsNaN(p.Z))
                    .Select(p => (p.Station - def.Left, p.Z))));
            }
            sections.Add(new SectionData(station, left, right, ground));
        }
        return sections;
    }

    /// <summary>
    /// Picks the smallest round step that splits the span into at most `lines` intervals. Span 37
    /// with 8 lines gives wanted 4.625 and returns 5. Anything needing more than 500 is capped at
    /// 500, and lines below 1 count as 1.
    /// </summary>
    public static double NiceStep(double span, int lines = 8)
    {
        double[] steps = [0.1, 0.2, 0.25, 0.5, 1, 2, 2.5, 5, 10, 20, 25, 50, 100, 200, 250, 500];
        double wanted = span / Math.Max(1, lines);
        return steps.FirstOrDefault(s => s >= wanted, steps[^1]);
    }

    /// <summary>
    /// Synchronous creation: Draw places a placeholder insert, then Regenerate builds and writes
    /// the real block.
    /// </summary>
    public static Insert Create(
        EditorSession s, Transaction tr, TerrainViewDefinition def)
    {
        Insert insert = Draw(s, tr, def);
        Regenerate(s, tr, insert);
        return insert;
    }

    /// <summary>
    /// The block is computed inside WorkAsync before the insert exists, so the record's Insert is
    /// null. Write receives the insert explicitly afterwards.
    /// </summary>
    public static async Task<Insert> CreateAsync(
        EditorSession s, Transaction tr, TerrainViewDefinition def, string title, VolumeReport volumes = null)
    {
        EnsureTableTextStyle(s.Document, tr);
        TerrainProfileRecord computation = await s.WorkAsync(title,
            _ => BuildTerrainBlock(s, tr, def, volumes: volumes), true);
        Insert insert = Draw(s, tr, def);
        Write(s, tr, insert, computation);
        TerrainSheet.Follow(s, tr);
        return insert;
    }

    /// <summary>
    /// Creates the insert at the origin on a kind-specific layer, holding a new, empty named block,
    /// and stores the definition JSON on it. When Write later swaps in the built block, this
    /// placeholder is left without inserts and is removed as an orphan.
    /// </summary>
    private static Insert Draw(EditorSession s, Transaction tr, TerrainViewDefinition def)
    {
        Document d = s.Document;
        EnsureTableTextStyle(d, tr);
        string layerName = def.Kind == TerrainViewDefinition.ProfileKind
            ? StringTable.boq()
            : (def.Kind == TerrainViewDefinition.VolumeKind
                ? StringTable.boR()
                : (def.Kind == TerrainViewDefinition.PositionKind
                    ? StringTable.bor()
                    : StringTable.boS()));
        Layer layer = PointSurvey.EnsureLayer(d, tr, layerName, 7);
        // Twelve hex characters from a new GUID give the block a unique name under the shared
        // prefix.
        string blockName = BlockPrefix + Guid.NewGuid().ToString("N")[..12];
        var block = new BlockDefinition(blockName);
        ToolCatalog3.AddNamedItem(tr, d.Blocks, block);
        var insert = new Insert(layer, block, Vector3d.Zero);
        insert.SetAppData(RecordName, def.ToJson());
        tr.Add(insert, d.ModelSpace);
        return insert;
    }

    /// <summary>
    /// Draws a new view block without adding it to the document. Layers requested while drawing go
    /// into PendingLayers through the scope and are only created when Write commits them. Volume
    /// views do not need an alignment. For the other kinds, a missing alignment leaves the block
    /// empty.
    /// </summary>
    internal static TerrainProfileRecord BuildTerrainBlock(
        EditorSession s, Transaction tr, TerrainViewDefinition def, Insert insert = null,
        VolumeReport volumes = null)
    {
        Document d = s.Document;
        var layers = new TerrainContours.PendingLayers();
        using (TerrainContours.BeginLayerScope(layers))
        {
            var block = new BlockDefinition(BlockPrefix + Guid.NewGuid().ToString("N")[..12]);
            if (def.Kind == TerrainViewDefinition.VolumeKind)
            {
                TerrainVolumes.Draw(s, tr, block, def, volumes);
            }
            else if (AlignmentEntity(d, def) is { } pl)
            {
                Alignment axis = AlignmentOf(pl);
                double textHeight = TextHeight(d, def);
                if (def.Kind == TerrainViewDefinition.ProfileKind)
                {
                    // The alignment polyline is passed as a drainage route only when it carries
                    // route data. That switches DrawProfile to slope labels and state colouring
                    // and turns off its cut/fill hatching.
                    DrawProfile(d, tr, block, def, axis, textHeight, TerrainDrainage.ReadRoute(pl) is null ? null : pl);
                }
                else if (def.Kind == TerrainViewDefinition.PositionKind)
                {
                    DrawPlan(d, tr, block, def, axis, textHeight);
                }
                else
                {
                    DrawSections(d, tr, block, def, axis, textHeight);
                }
            }
            return new TerrainProfileRecord(insert, block, layers);
        }
    }

    /// <summary>
    /// Rebuilds from the definition currently stored on the insert, writes the result, then lets
    /// the sheet layout follow.
    /// </summary>
    public static void Regenerate(EditorSession s, Transaction tr, Insert insert)
    {
        EnsureTableTextStyle(s.Document, tr);
        TerrainProfileRecord data = BuildTerrainBlock(s, tr, Read(insert), insert);
        Write(s, tr, insert, data);
        TerrainSheet.Follow(s, tr);
    }

    /// <summary>
    /// First of a two-phase update: builds new blocks for every view that lists the surface
    /// (case-insensitive) without touching the document. RebuildViews writes them later.
    /// </summary>
    internal static List<TerrainProfileRecord> BuildViewsForSurface(EditorSession n, Transaction tr, string surface)
        => All(n.Document).ToList()
            .Where(v => v.Def.Surfaces.Contains(surface, StringComparer.OrdinalIgnoreCase))
            .Select(v => BuildTerrainBlock(n, tr, v.Def, v.Insert))
            .ToList();

    internal static void RebuildViews(EditorSession n, Transaction tr, IEnumerable<TerrainProfileRecord> data)
    {
        foreach (TerrainProfileRecord it in data)
        {
            Insert insert = it.Insert;
            // A view may have been deleted, or lost its definition, between building and writing.
            // Such records are dropped.
            if (insert is null || Read(insert) is null)
            {
                continue;
            }
            Write(n, tr, insert, it);
        }
    }

    /// <summary>
    /// Installs a built block as the insert's block and sweeps unused view blocks.
    /// </summary>
    private static void Write(EditorSession n, Transaction tr, Insert insert, TerrainProfileRecord data)
    {
        Document d = n.Document;
        BlockDefinition block = data.Block;
        // Layers are committed before the block is registered, so every entity's layer exists in
        // the document.
        data.Layers.CommitLayers(d, tr);
        // The entities were created outside the document, so each receives a freshly allocated
        // handle here.
        foreach (Entity e in block.Entities)
        {
            e.Handle = d.AllocateHandle();
        }
        SanitizeBlockText(block);
        ToolCatalog3.AddNamedItem(tr, d.Blocks, block);
        // The insert is marked modified before its Block changes, so the transaction can capture
        // the state before the swap.
        tr.Modify(insert, d.ModelSpace);
        insert.Block = block;
        // Orphan sweep: any prefixed block that no model-space insert uses is removed. This
        // includes this insert's previous block and Draw's placeholder. Each removal is recorded
        // with re-add and remove actions for undo and redo.
        HashSet<BlockDefinition> active = d.ModelSpace.Entities.OfType<Insert>()
            .Select(ins => ins.Block).ToHashSet();
        foreach (BlockDefinition orphan in d.Blocks.Where(
            b => b.Name.StartsWith(BlockPrefix, StringComparison.Ordinal) && !active.Contains(b)).ToList())
        {
            d.Blocks.Remove(orphan);
            tr.Record(() => d.Blocks.Add(orphan), () => d.Blocks.Remove(orphan), false);
        }
    }

    public static void Follow(Transaction tr, EditorSession s)
    {
        // Handles of polylines touched or added in the transaction, formatted as uppercase hex.
        // They are matched against def.Alignment ignoring case, so handle 6719 ("1A3F") matches a
        // stored "1a3f".
        HashSet<string> changed = tr.TouchedEntities.Concat(tr.AddedEntities)
            .OfType<Polyline>().Select(p => p.Handle.ToString("X", CultureInfo.InvariantCulture))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (changed.Count == 0)
        {
            return;
        }
        foreach ((Insert insert, TerrainViewDefinition def) in All(s.Document).ToList())
        {
            if (changed.Contains(def.Alignment))
            {
                Regenerate(s, tr, insert);
            }
        }
    }

    /// <summary>
    /// Regenerates every view that lists the surface, comparing names case-insensitively.
    /// </summary>
    public static void FollowSurface(EditorSession s, Transaction tr, string surface)
    {
        foreach ((Insert insert, TerrainViewDefinition def) in All(s.Document).ToList())
        {
            if (def.Surfaces.Contains(surface, StringComparer.OrdinalIgnoreCase))
            {
                Regenerate(s, tr, insert);
            }
        }
    }

    private static MText Text(Layer layer, string text, double x, double y, double height, MTextAttachment point, TextStyle style)
        => new(layer, Plain(text), new Vector3d(x, y, 0), height) { Attachment = point, Style = style };

    /// <summary>
    /// Reduces typographic symbols to plain ASCII so the text renders in any font.
    /// </summary>
    public static string Plain(string text)
        => text.Replace("³", "3", StringComparison.Ordinal)
            .Replace("·", "-").Replace("×", "x").Replace("—", "-").Replace("–", "-").Replace("−", "-")
            .Replace("²", "2").Replace("³", "3");

    /// <summary>
    /// Only MText entities directly in the block are rewritten.
    /// </summary>
    internal static void SanitizeBlockText(BlockDefinition block)
    {
        foreach (MText text in block.Entities.OfType<MText>())
        {
            text.Value = Plain(text.Value);
        }
    }

    private static Polyline Line(Layer layer,
        double x1, double y1, double x2, double y2)
    {
        var line = new Polyline(layer);
        line.Vertices.Add(new PolylineVertex(new Vector3d(x1, y1, 0), 0, 0, 0));
        line.Vertices.Add(new PolylineVertex(new Vector3d(x2, y2, 0), 0, 0, 0));
        return line;
    }

    /// <summary>
    /// The vertical scale is the sheet scale divided by the exaggeration, which defaults to 10. At
    /// 1:1000 with factor 10 the vertical scale is 100, an integer, so it goes through
    /// ProjectScale.Format. At 1:250 with factor 3 it is 83.33 and prints as "83,33".
    /// </summary>
    public static string ScalesText(Document d, TerrainViewDefinition def)
    {
        double factor = def.Exaggeration > 0 ? def.Exaggeration : 10;
        int sheet = SheetScaleOf(d, def);
        double vertical = (double)sheet / factor;
        string verticalText = Math.Abs(vertical - Math.Round(vertical)) < 1e-6
            ? ProjectScale.Format((int)Math.Round(vertical))
            : vertical.ToString("0.##", TextCulture);
        return $"Escala horiz.: {ProjectScale.Format(sheet)}   ·   Escala vert.: {verticalText}" +
               $"   ·   Exaggeração: {factor.ToString("0.#", TextCulture)}×";
    }

    /// <summary>
    /// Linear interpolation within the first segment whose station range, widened by 1e-9, contains
    /// the station. Samples (0, 10) and (20, 14) at station 5 give f = 0.25 and Z = 11. The result
    /// is NaN outside the range or when either end is not finite. A zero-length segment returns its
    /// first Z.
    /// </summary>
    public static double Interpolate(IReadOnlyList<ProfileSample> samples, double station)
    {
        for (int i = 0; i + 1 < samples.Count; i++)
        {
            ProfileSample a = samples[i], b = samples[i + 1];
            if (station >= a.Station - 1e-9 && station <= b.Station + 1e-9)
            {
                if (!double.IsFinite(a.Z) || !double.IsFinite(b.Z))
                {
                    return double.NaN;
                }
                double f = b.Station > a.Station ? (station - a.Station) / (b.Station - a.Station) : 0;
                return a.Z + (b.Z - a.Z) * f;
            }
        }
        return double.NaN;
    }

    /// <summary>
    /// Section readouts: the axis elevation of each surface and, when two surfaces exist, the cut and
    /// fill areas between them.
    /// </summary>
    internal static List<string> BuildGroundLabels(SectionData section, TerrainViewDefinition def)
    {
        var items = new List<string>();
        for (int i = 0; i < section.Ground.Count; i++)
        {
            IReadOnlyList<(double Station, double Z)> line = section.Ground[i];
            // The surface elevation on the axis comes from interpolating at offset 0. A line with
            // fewer than two points, or no coverage at 0, prints "--".
            double grade = line.Count < 2 ? double.NaN : Interpolate(
                new List<ProfileSample>(line.Select(p => new ProfileSample(p.Station, 0, 0, p.Z))), 0);
            items.Add("Relevo " +
                (def.Surfaces.ElementAtOrDefault(i) ?? "TERRENO") + ": " +
                (double.IsFinite(grade) ? grade.ToString("0.00", TextCulture) : "--"));
        }
        // Areas are computed only when the first two surfaces each have at least two points. The
        // first surface is passed as the first argument of SectionAreas.
        if (section.Ground.Count >= 2 && section.Ground[0].Count >= 2 && section.Ground[1].Count >= 2)
        {
            (double cut, double fill) = VolumeCalculator.SectionAreas(section.Ground[0], section.Ground[1]);
            items.Add($"Corte {cut.ToString("0.00", TextCulture)} m² · Aterro {fill.ToString("0.00", TextCulture)} m²");
        }
        return items;
    }

    /// <summary>
    /// The value called metersPerMm is paper millimetres per drawing unit. At 1:200 with 1 m units
    /// it is 5, so a 370 mm area spans 74 units. A 60-unit column then gives floor(1.23) = 1. The
    /// result is at least 1.
    /// </summary>
    public static int FitColumns(Document d, TerrainViewDefinition def, double areaWidthMm)
    {
        double metersPerMm = 1000.0 * PaperUnits.MetersPerUnit(d) / SheetScaleOf(d, def);
        double textHeight = TextHeight(d, def);
        double columnWidth = SectionColumnWidth(def, textHeight);
        return Math.Max(1, (int)Math.Floor(areaWidthMm / metersPerMm / columnWidth));
    }

    /// <summary>
    /// The sheet scale stored in the view, or the default for its kind when none is stored.
    /// </summary>
    public static int SheetScaleOf(Document d, TerrainViewDefinition def)
    {
        if (def.SheetScale > 0)
        {
            return def.SheetScale;
        }
        // Sections default to DefaultSectionScale. Other kinds use the project scale rounded to an
        // integer.
        return def.Kind == TerrainViewDefinition.SectionKind
            ? DefaultSectionScale
            : (int)Math.Round(ProjectScale.Current(d));
    }

    /// <summary>
    /// Converts the label height in paper millimetres to drawing units: mm × scale / 1000 gives
    /// metres, which are then divided by metres per unit, with 1 used when that is not positive. A
    /// 2.5 mm height at 1:500 gives 1.25 m, or 1.25 units in metre drawings.
    /// </summary>
    public static double TextHeight(Document d, TerrainViewDefinition def)
    {
        double metersPerUnit = PaperUnits.MetersPerUnit(d);
        return new TerrainLabels().HeightMm * SheetScaleOf(d, def) / 1000.0
               / (metersPerUnit > 0 ? metersPerUnit : 1);
    }

    /// <summary>
    /// The view split into sheet tiles.
    /// </summary>
    public static List<Rect2d> Tiles(EditorSession s, Insert insert, TerrainViewDefinition def,
        double areaWidthMm, double areaHeightMm)
    {
        Document d = s.Document;
        // Extents of the drawn insert. An empty box yields no tiles.
        BoundingBox3d box = d.ComputeExtents([insert], new GeometryContext(d, s.TextMeasurer));
        if (box.IsEmpty)
        {
            return [];
        }
        double metersPerMm = 1000.0 * PaperUnits.MetersPerUnit(d) / SheetScaleOf(d, def);
        double areaWidth = areaWidthMm / metersPerMm;
        double areaHeight = areaHeightMm / metersPerMm;
        var extents = new Rect2d(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
        // A view that fits within the sheet area becomes one tile covering its extents.
        if (extents.Width <= areaWidth && extents.Height <= areaHeightMm / metersPerMm)
        {
            return [extents];
        }
        // Profile views are cut vertically into strips. The first strip starts at the extents'
        // left edge so the row names stay on it. Later strips start at OriginX plus whole
        // multiples of the strip width.
        if (def.Kind == TerrainViewDefinition.ProfileKind)
        {
            double advance = def.OriginX - extents.MinX;
            // The strip width is what remains after the left labels, rounded down to a multiple of
            // 20. Area 300, OriginX 100, MinX 60 gives advance 40 and width 260, so strips run
            // 60–360, 360–620 and so on. A view that is too tall, or a width under 20, gives no
            // tiles.
            double widthTiles = Math.Floor((areaWidth - advance) / 20) * 20;
            if (extents.Height > areaHeight || widthTiles < 20)
            {
                return [];
            }

            var tiles = new List<Rect2d>();
            double cut = def.OriginX;
            while (cut < extents.MaxX - 1e-6)
            {
                tiles.Add(new Rect2d(tiles.Count == 0 ? extents.MinX : cut,
                    extents.MinY, Math.Min(extents.MaxX, cut + widthTiles), extents.MaxY));
                cut += widthTiles;
            }
            return tiles;
        }
        // Besides profiles, only section views with a resolvable alignment can be tiled. Other
        // oversized views return an empty list.
        if (def.Kind != TerrainViewDefinition.SectionKind || AlignmentEntity(d, def) is not { } pl)
        {
            return [];
        }
        Alignment axis = AlignmentOf(pl);
        List<SectionData> sections = Sections(d, axis, def);
        (_, _, double cellWidth, double cellHeight, int columns) = ComputeSectionGrid(sections, def, TextHeight(d, def));
        // Cells across one tile and cell rows per tile. Half a text height is reserved at the top
        // for the station titles that rise above the first row.
        int rows = (int)Math.Floor(areaWidth / cellWidth);
        int fitting = (int)Math.Floor((areaHeight - TextHeight(d, def) * 0.5) / cellHeight);
        int sheetColumns = rows;
        if (sheetColumns < 1 || fitting < 1 || sections.Count == 0)
        {
            return [];
        }
        columns = Math.Min(columns, sections.Count);
        int sheetRows = (int)Math.Ceiling((double)sections.Count / columns);
        var result = new List<Rect2d>();
        // Walks the section grid in blocks of `fitting` rows by `sheetColumns` columns. Cell (row,
        // column) holds section row × columns + column, matching DrawSections' i / columns and i %
        // columns. Blocks with no section index are skipped. With 10 sections in 3 columns, blocks
        // of 2 by 2 give four tiles.
        for (int tileRow = 0; tileRow < sheetRows; tileRow += fitting)
        {
            for (int tileColumn = 0; tileColumn < columns; tileColumn += sheetColumns)
            {
                if (!Enumerable.Range(tileRow, Math.Min(sheetRows, tileRow + fitting) - tileRow)
                    .Any(row => Enumerable.Range(tileColumn,
                        Math.Min(columns, tileColumn + sheetColumns) - tileColumn)
                        .Any(column => row * columns + column < sections.Count)))
                {
                    continue;
                }
                double labelHeight = TextHeight(d, def);
                result.Add(new Rect2d(def.OriginX + tileColumn * cellWidth,
                    def.OriginY - Math.Min(sheetRows, tileRow + fitting) * cellHeight,
                    def.OriginX + Math.Min(columns, tileColumn + sheetColumns) * cellWidth,
                    def.OriginY - tileRow * cellHeight + labelHeight * 0.5));
            }
        }
        return result;
    }

    internal static TextStyle GetTableTextStyle(Document d)
        => d.TextStyles[GeoTextStyles.NameOf(GeoTextKind.Quadro)] ?? d.TextStyles[LayerConventions.DefaultTextStyle];

    internal static void EnsureTableTextStyle(Document d, Transaction tr)
        => GeoTextStyles.Style(d, tr, GeoTextKind.Quadro);

    /// <summary>
    /// Estimated width of the row-name column: longest entry × 0.624 text heights, plus 6 text
    /// heights. 14 characters at height 1 give 14.74. Entries must not be empty, since Max throws
    /// on an empty sequence.
    /// </summary>
    internal static double ComputeNameWidth(IEnumerable<string> entries, double textHeight)
        => entries.Max(e => e.Length) * textHeight * 0.8 * 0.78 + textHeight * 6;

    /// <summary>
    /// Row names of a section table: a station row, one row per surface (a default name when none
    /// is listed), and a difference row when there are two or more surfaces. DrawSections and
    /// ComputeSectionGrid use this list only to size the name column.
    /// </summary>
    private static List<string> Surfaces(TerrainViewDefinition def)
    {
        IReadOnlyList<string> profiles = def.Surfaces.Count > 0
            ? def.Surfaces
            : ["TERRENO"];
        var rows = new List<string> { "Estaca" };
        rows.AddRange(profiles.Select(SurfaceRow));
        if (profiles.Count >= 2)
        {
            rows.Add("Corte / Aterro");
        }
        return rows;
    }

    private static Polyline Line(Layer layer, IEnumerable<(double X, double Y)> points, bool closed = false)
    {
        var line = new Polyline(layer) { IsClosed = closed };
        foreach ((double x, double y) in points)
        {
            line.Vertices.Add(new PolylineVertex(new Vector3d(x, y, 0), 0, 0, 0));
        }

        return line;
    }

    private static Polyline Rectangle(Layer layer, double x1, double y1, double x2, double y2)
        => Line(layer, [(x1, y1), (x2, y1), (x2, y2), (x1, y2)], closed: true);

    private static MText Text(Layer layer, string text, double x, double y, double height,
        bool rotated, TextStyle style)
        => new(layer, Plain(text), new Vector3d(x, y, 0), height)
        {
            Attachment = MTextAttachment.MiddleCenter,
            Rotation = rotated ? Math.PI / 2 : 0,
            Style = style
        };

    /// <summary>
    /// Ordinal 0 uses a fixed label. Other surfaces use their upper-cased name wrapped in two table
    /// strings.
    /// </summary>
    private static string SurfaceRow(string surface, int ordinal)
        => ordinal != 0
            ? StringTable.boZ() + surface.ToUpper(TextCulture) + StringTable.boz()
            : StringTable.bPA();

    /// <summary>
    /// The prefix depends on the sign, and the digits are of the absolute value. Zero takes the
    /// non-negative prefix.
    /// </summary>
    private static string SignedText(double value, string format = "0.00")
        => (value >= 0 ? StringTable.aZe() : StringTable.Pq()) + Math.Abs(value).ToString(format, TextCulture);

    /// <summary>
    /// Same interpolation as Interpolate, for (station, Z) tuples.
    /// </summary>
    internal static double InterpolateLine(IReadOnlyList<(double Station, double Z)> line, double station)
    {
        for (int i = 0; i + 1 < line.Count; i++)
        {
            (double Station, double Z) a = line[i], b = line[i + 1];
            if (station >= a.Station - 1e-9 && station <= b.Station + 1e-9)
            {
                if (!double.IsFinite(a.Z) || !double.IsFinite(b.Z))
                {
                    return double.NaN;
                }
                double f = b.Station > a.Station ? (station - a.Station) / (b.Station - a.Station) : 0;
                return a.Z + (b.Z - a.Z) * f;
            }
        }
        return double.NaN;
    }

    /// <summary>
    /// Draws the ground band under a profile or section line: a solid fill 2.2 text heights deep
    /// plus diagonal ticks.
    /// </summary>
    private static void HatchGround(BlockDefinition block, Layer layer, IReadOnlyList<(double X, double Y)> line, double textHeight)
    {
        double length = 0;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            length += Math.Abs(line[i + 1].X - line[i].X);
        }
        if (line.Count >= 2)
        {
            var hatch = new Hatch(layer)
            {
                IsSolid = true,
                PatternName = StringTable.Kz(),
                PatternType = HatchPatternType.Predefined,
                Color = TerrainAnalysisDisplay.Color(StringTable.boy())
            };
            // The outline runs along the line and back along a copy shifted down 2.2 text heights,
            // giving a closed band of constant depth.
            hatch.SetLoops([CurvePath.FromPoints(
                [.. line.Select(p => new Vector3d(p.X, p.Y, 0)),
                 .. line.Reverse().Select(p => new Vector3d(p.X, p.Y - textHeight * 2.2, 0))], true)]);
            block.Entities.Add(hatch);
        }
        // Ticks are spaced by horizontal distance at the larger of 1.1 text heights and total
        // length / 1500, starting half a spacing in. With height 1 and length 3000 the spacing is
        // 2, so ticks fall at 1, 3, 5 and so on. Each tick slants down-left at 45°.
        double spacing = Math.Max(textHeight * 1.1, length / 1500);
        double tick = textHeight * 1.1;
        double next = spacing / 2;
        double walked = 0;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            (double X, double Y) a = line[i], b = line[i + 1];
            double dx = b.X - a.X;
            // Segments that do not advance in X add no horizontal distance and get no ticks.
            if (dx <= 1e-12)
            {
                continue;
            }
            while (next <= walked + dx)
            {
                double f = (next - walked) / dx;
                double x = a.X + dx * f;
                double y = a.Y + (b.Y - a.Y) * f;
                block.Entities.Add(Line(layer, [(x, y), (x - tick * 0.7, y - tick * 0.7)]));
                next += spacing;
            }
            walked += dx;
        }
    }

    /// <summary>
    /// Hatches the area between two polylines in bands of constant sign. The first line is treated
    /// as ground and the second as design. Both are read at every station either one has.
    /// </summary>
    private static void HatchCutFill(BlockDefinition block, Layer layer,
        IReadOnlyList<(double, double)> ground, IReadOnlyList<(double, double)> design,
        Func<double, double> mapX, Func<double, double> mapY)
    {
        List<double> stations = ground.Select(p => p.Item1).Concat(design.Select(p => p.Item1))
            .Distinct().OrderBy(s => s).ToList();
        var band = new List<(double Station, double Ground, double Design)>();
        (double Station, double Ground, double Design)? previous = null;
        foreach (double station in stations)
        {
            double g = InterpolateLine(ground, station);
            double z = InterpolateLine(design, station);
            // A station where either line is undefined closes the current band, so gaps are never
            // bridged.
            if (!double.IsFinite(g) || !double.IsFinite(z))
            {
                Flush();
                previous = null;
                continue;
            }
            // A sign change in ground − design inserts the zero crossing as the last point of one
            // band and the first of the next. With a previous difference of +2 and a new one of
            // -1, f = 2 / 3. Both the crossing's ground and design take the interpolated ground
            // value, so each band closes to zero height there.
            if (previous is { } last && (last.Ground - last.Design) * (g - z) < 0)
            {
                double f = (last.Ground - last.Design) / (last.Ground - last.Design - (g - z));
                var crossing = (last.Station + (station - last.Station) * f,
                    last.Ground + (g - last.Ground) * f,
                    last.Ground + (g - last.Ground) * f);
                band.Add(crossing);
                Flush();
                band.Add(crossing);
            }
            band.Add((station, g, z));
            previous = (station, g, z);
        }
        Flush();

        // A band with fewer than two points is discarded. Its colour is chosen by the sign of the
        // average difference: ground above design uses the first colour, otherwise the second. The
        // band is cleared in every case.
        void Flush()
        {
            if (band.Count >= 2)
            {
                bool cut = band.Average(p => p.Ground - p.Design) > 0;
                List<Vector3d> outline = band.Select(p => new Vector3d(mapX(p.Station), mapY(p.Ground), 0))
                    .Concat(band.AsEnumerable().Reverse().Select(p => new Vector3d(mapX(p.Station), mapY(p.Design), 0)))
                    .ToList();
                var hatch = new Hatch(layer)
                {
                    IsSolid = true,
                    PatternName = StringTable.Kz(),
                    PatternType = HatchPatternType.Predefined,
                    Color = TerrainAnalysisDisplay.Color(cut ? StringTable.bPi() : StringTable.bPJ())
                };
                hatch.SetLoops([CurvePath.FromPoints(outline, true)]);
                block.Entities.Add(hatch);
            }
            band.Clear();
        }
    }

    /// <summary>
    /// Draws a long profile into the block: a grid, surface lines and hatching, a station table,
    /// bend marks, optional drainage labels, a title and a legend.
    /// </summary>
    private static void DrawProfile(
        Document d, Transaction tr, BlockDefinition block, TerrainViewDefinition def, Alignment axis, double textHeight,
        Polyline route = null)
    {
        Layer grid = TerrainContours.GetOrCreateLayer(d, tr, StringTable.bPa(), 8, 9);
        Layer frame = TerrainContours.GetOrCreateLayer(d, tr, StringTable.bPB(), 7, 35);
        Layer textLayer = TerrainContours.GetOrCreateLayer(d, tr, StringTable.bPb(), 7, 18);
        Layer hatchLayer = TerrainContours.GetOrCreateLayer(d, tr, StringTable.bPC(), 8, 0);
        Layer groundHatch = TerrainContours.GetOrCreateLayer(d, tr, StringTable.bPc(), 32, 13);
        TextStyle style = GetTableTextStyle(d);
        List<(string Surface, IReadOnlyList<ProfileSample> Samples)> profiles = Profiles(d, axis, def.Surfaces);
        List<double> elevations = profiles.SelectMany(p => p.Samples).Select(p => p.Z).Where(double.IsFinite).ToList();
        double originX = def.OriginX;
        double originY = def.OriginY;
        double length = axis.Length;
        double exaggeration = def.Exaggeration > 0 ? def.Exaggeration : 10;
        // With no finite elevation in any surface, the block holds only a message at the origin.
        if (elevations.Count == 0)
        {
            block.Entities.Add(Text(textLayer, StringTable.bPD(), originX, originY, textHeight, MTextAttachment.BottomLeft, style));
            return;
        }

        // Grid step from the relief plus 20%, aiming at 8 lines, padded by one step above and
        // below. Elevations 102.3–131.7 give relief 29.4, wanted 4.41, step 5, bottom 95 and top
        // 140.
        double step = NiceStep((elevations.Max() - elevations.Min()) * 1.2, 8);
        double bottom = Math.Floor(elevations.Min() / step) * step - step;
        double top = Math.Ceiling(elevations.Max() / step) * step + step;
        // Station marks start every 20 units in the Hashes format and every 100 otherwise. They
        // grow fivefold until two intervals reach 6 text heights: with height 25, 20 becomes 100.
        double every = def.Format == StationFormat.Hashes ? 20 : 100;
        while (every * 2 < textHeight * 6)
        {
            every *= 5;
        }

        // X is the station unscaled. Y is the elevation above the grid bottom multiplied by the
        // exaggeration.
        double MapX(double station) => originX + station;
        double MapY(double z) => originY + (z - bottom) * exaggeration;

        var marks = new List<(double Station, string Label)>();
        for (double x = 0; x <= length + 1e-6; x += every)
        {
            marks.Add((x, def.Format != StationFormat.Hashes
                ? Stationing.Format(x, def.Format, 0)
                : Math.Round(x / 20).ToString("0", TextCulture)));
        }
        // Labels are rotated when marks are closer than 5.5 text heights. A final mark at the
        // alignment end replaces the last regular mark if the two would be closer than the minimum
        // gap.
        bool rotated = every < textHeight * 5.5;
        double minGap = rotated ? textHeight * 1.6 : textHeight * 5;
        if (length - marks[^1].Station > 0.001)
        {
            if (length - marks[^1].Station < minGap && marks.Count > 1)
            {
                marks.RemoveAt(marks.Count - 1);
            }
            marks.Add((length, Stationing.Format(length, def.Format, 2)));
        }

        for (double z = bottom; z <= top + 1e-9; z += step)
        {
            block.Entities.Add(Line(grid, MapX(0), MapY(z), MapX(length), MapY(z)));
            block.Entities.Add(Text(textLayer, z.ToString(step < 1 ? "0.00" : StringTable.tN(), TextCulture),
                MapX(0) - textHeight * 0.8, MapY(z), textHeight, MTextAttachment.MiddleRight, style));
        }
        foreach (var (station, _) in marks)
        {
            block.Entities.Add(Line(grid, MapX(station), MapY(bottom), MapX(station), MapY(top)));
        }

        List<IReadOnlyList<(double, double)>> lines = profiles
            .Select(p => (IReadOnlyList<(double, double)>)p.Samples.Select(s => (s.Station, s.Z)).ToList())
            .ToList();
        DrainageRouteData drainage = route is null ? null : TerrainDrainage.ReadRoute(route);
        // Cut/fill between the first two surfaces is hatched only for plain profiles. Drainage
        // routes colour the line by state instead.
        if (lines.Count >= 2 && drainage is null)
        {
            HatchCutFill(block, hatchLayer, lines[0], lines[1], MapX, MapY);
        }
        IReadOnlyList<DitchStretch> runs = drainage is null ? null : TerrainDrainage.StateRuns(drainage);

        for (int i = 0; i < profiles.Count; i++)
        {
            string layerName = i == 0 ? StringTable.bPE() : $"{StringTable.bPd()}{i + 1}";
            Layer layer = TerrainContours.GetOrCreateLayer(d, tr, layerName, GroundLayerColors[i % GroundLayerColors.Length], 50);
            // The surface named as the route's after-surface is drawn in pieces coloured by the
            // ditch state at each segment's midpoint. A new piece starts at the previous sample
            // whenever the state changes.
            bool byState = runs != null && drainage != null &&
                string.Equals(profiles[i].Surface, TerrainDrainage.AfterName(drainage.Surface), StringComparison.OrdinalIgnoreCase);
            Polyline current = null;
            DitchState? currentState = null;
            ProfileSample? previous = null;
            var pieces = new List<Polyline>();
            foreach (ProfileSample sample in profiles[i].Samples)
            {
                // A non-finite elevation ends the current line, so the next valid sample starts a
                // new piece.
                if (!double.IsFinite(sample.Z))
                {
                    current = null;
                    previous = null;
                    continue;
                }
                if (byState && previous is { } last)
                {
                    DitchState state = TerrainDrainage.StateAt(runs, (last.Station + sample.Station) / 2);
                    if (current is null || state != currentState)
                    {
                        currentState = state;
                        current = new Polyline(layer)
                        {
                            Color = TerrainDrainage.StateColor(state),
                            LineWeight = new LineWeight(state == DitchState.Critical ? (short)50 : (short)35)
                        };
                        current.Vertices.Add(new PolylineVertex(new Vector3d(MapX(last.Station), MapY(last.Z), 0), 0, 0, 0));
                        block.Entities.Add(current);
                    }
                }
                else if (!byState && current is null)
                {
                    current = new Polyline(layer);
                    block.Entities.Add(current);
                    pieces.Add(current);
                }
                current?.Vertices.Add(new PolylineVertex(new Vector3d(MapX(sample.Station), MapY(sample.Z), 0), 0, 0, 0));
                previous = sample;
            }
            // Only the first surface receives the ground band and ticks.
            if (i == 0)
            {
                foreach (Polyline piece in pieces)
                {
                    HatchGround(block, groundHatch,
                        piece.Vertices.Select(v => (v.Location.X, v.Location.Y)).ToList(), textHeight);
                }
            }
        }
        block.Entities.Add(Rectangle(frame, MapX(0), MapY(bottom), MapX(length), MapY(top)));

        // Each table row maps a mark index to its text. Null means no text. Between rows are
        // placed midway to the next mark.
        var rows = new List<(string Name, Func<int, string> Value, bool Between)>
        {
            (StringTable.bPe(), m => marks[m].Label, false),
            (StringTable.bPF(), m => marks[m].Station.ToString("0.#", TextCulture), false)
        };
        for (int i = 0; i < profiles.Count; i++)
        {
            IReadOnlyList<ProfileSample> samples = profiles[i].Samples;
            rows.Add((SurfaceRow(profiles[i].Surface, i), m =>
            {
                double z = Interpolate(samples, marks[m].Station);
                return double.IsFinite(z) ? z.ToString("0.00", TextCulture) : null;
            }, false));
        }
        if (profiles.Count >= 2 && drainage is null)
        {
            rows.Add(("Corte / Aterro", m =>
            {
                double first = Interpolate(profiles[0].Samples, marks[m].Station);
                double second = Interpolate(profiles[1].Samples, marks[m].Station);
                return double.IsFinite(first) && double.IsFinite(second) ? SignedText(second - first, "0.00") : null;
            }, false));
        }
        // Grade of the first surface between consecutive marks, in percent: a rise of 1.5 over 100
        // gives 1.5. The last mark has no next mark and returns null.
        rows.Add((StringTable.bPf(), m =>
        {
            if (m + 1 >= marks.Count)
            {
                return null;
            }
            double first = Interpolate(profiles[0].Samples, marks[m].Station);
            double second = Interpolate(profiles[0].Samples, marks[m + 1].Station);
            if (!double.IsFinite(first) || !double.IsFinite(second))
            {
                return null;
            }
            return SignedText((second - first) / (marks[m + 1].Station - marks[m].Station) * 100, StringTable.tN());
        }, true));

        double labelHeight = textHeight * 0.8;
        // The table hangs below the profile origin, with taller rows when labels are rotated. It
        // spans from the name column to a margin beyond the alignment end.
        double rowHeight = rotated ? textHeight * 5.4 : textHeight * 2.2;
        double nameWidth = ComputeNameWidth(rows.Select(r => r.Name), textHeight);
        double margin = textHeight * 3.5;
        double left = MapX(0) - nameWidth;
        double right = MapX(length) + margin;
        double tableTop = originY - textHeight * 1.8;
        double tableBottom = tableTop - rows.Count * rowHeight;
        for (int r = 0; r < rows.Count; r++)
        {
            double y = tableTop - (r + 0.5) * rowHeight;
            block.Entities.Add(Line(grid, left, tableTop - (r + 1) * rowHeight, right, tableTop - (r + 1) * rowHeight));
            block.Entities.Add(Text(textLayer, rows[r].Name, left + textHeight * 0.6, y, labelHeight, MTextAttachment.MiddleLeft, style));
            for (int m = 0; m < marks.Count; m++)
            {
                string value = rows[r].Value(m);
                if (value == null)
                {
                    continue;
                }
                // For between rows, Value has already returned null at the last mark, so m + 1 is
                // in range here. Gaps too narrow for the text are skipped.
                double x = rows[r].Between ? (marks[m].Station + marks[m + 1].Station) / 2 : marks[m].Station;
                if (rows[r].Between &&
                    marks[m + 1].Station - marks[m].Station < (rotated ? textHeight * 1.6 : textHeight * 4.5))
                {
                    continue;
                }
                block.Entities.Add(Text(textLayer, value, MapX(x), y, labelHeight, rotated, style));
            }
        }
        block.Entities.Add(Line(grid, MapX(0), tableTop, MapX(0), tableBottom));
        block.Entities.Add(Rectangle(frame, left, tableBottom, right, tableTop));
        foreach (var (station, _) in marks)
        {
            block.Entities.Add(Line(grid, MapX(station), originY, MapX(station), tableTop - textHeight * 0.4));
        }

        // Finds bends in the alignment: vertices where the direction turns by more than 5°. Each
        // must be more than 3 text heights from the previous accepted bend and from the end.
        // `walked` is the distance to vertex k.
        var bends = new List<double>();
        double walked = 0;
        IReadOnlyList<(double, double)> points = axis.Points;
        for (int k = 1; k + 1 < points.Count; k++)
        {
            walked += Math.Sqrt(Math.Pow(points[k].Item1 - points[k - 1].Item1, 2) + Math.Pow(points[k].Item2 - points[k - 1].Item2, 2));
            double before = Math.Atan2(points[k].Item2 - points[k - 1].Item2, points[k].Item1 - points[k - 1].Item1);
            double after = Math.Atan2(points[k + 1].Item2 - points[k].Item2, points[k + 1].Item1 - points[k].Item1);
            if (Math.Abs(Math.IEEERemainder(after - before, 2 * Math.PI)) > 5 * Math.PI / 180 &&
                (bends.Count == 0 || walked - bends[^1] > textHeight * 3) &&
                length - walked > textHeight * 3)
            {
                bends.Add(walked);
            }
        }
        // Bend labels are drawn only when there are at most 40. In that case a band of 7 text
        // heights is reserved above the grid so the title sits clear of them.
        double bendBand = bends.Count > 0 && bends.Count <= 40 ? textHeight * 7 : 0;
        if (bends.Count <= 40)
        {
            foreach (double bend in bends)
            {
                block.Entities.Add(Line(frame, MapX(bend), MapY(top), MapX(bend), MapY(top) + textHeight * 0.8));
                block.Entities.Add(new MText(textLayer, StringTable.bPG() + Stationing.Format(bend, def.Format, 2),
                    new Vector3d(MapX(bend), MapY(top) + textHeight * 0.9, 0), textHeight * 0.7)
                {
                    Attachment = MTextAttachment.MiddleLeft,
                    Rotation = Math.PI / 2,
                    Style = style
                });
            }
        }

        // For a drainage route, each 3D segment at least 4 text heights long gets its slope in
        // percent, positive when the second vertex is lower. The label sits at the segment's
        // midpoint, using cumulative plan distance along the route as the station.
        if (route != null)
        {
            List<Vector3d> vertices = route.GetVerticesWcs().ToList();
            double along = 0;
            for (int k = 0; k + 1 < vertices.Count; k++)
            {
                double span = Math.Sqrt(Math.Pow(vertices[k + 1].X - vertices[k].X, 2) + Math.Pow(vertices[k + 1].Y - vertices[k].Y, 2));
                if (span >= textHeight * 4)
                {
                    double slope = (vertices[k].Z - vertices[k + 1].Z) / span;
                    double middleZ = (vertices[k].Z + vertices[k + 1].Z) / 2;
                    block.Entities.Add(Text(textLayer, (slope * 100).ToString("0.00", TextCulture) + StringTable.BTD(),
                        MapX(along + span / 2), MapY(middleZ) - textHeight * 0.4, textHeight * 0.8, MTextAttachment.TopCenter, style));
                }
                along += span;
            }
            string flow = drainage is null
                ? string.Empty
                : StringTable.GetString170() + TerrainDrainage.FlowLabel(drainage.Flow) +
                  (drainage.Flow != DrainageFlowStatus.Ok && drainage.FlowReason.Length > 0
                      ? ": " + drainage.FlowReason
                      : StringTable.GetString165());
            block.Entities.Add(Text(textLayer, StringTable.bPg() + flow + StringTable.bPH(),
                MapX(0), MapY(top) + bendBand + textHeight * 0.2, textHeight * 0.8, MTextAttachment.BottomLeft, style));
        }

        // The title and scale text stack above the grid and any bend band. The legend line sits
        // just below them.
        double labelY = MapY(top) + bendBand + textHeight * 1.6;
        block.Entities.Add(Text(textLayer, StringTable.bPh(), MapX(0), labelY + textHeight * 4.2, textHeight * 1.8, MTextAttachment.BottomLeft, style));
        block.Entities.Add(Text(textLayer, ScalesText(d, def), MapX(0), labelY + textHeight * 2.2, textHeight, MTextAttachment.BottomLeft, style));
        // The legend is built only without drainage: one line sample per surface, then the two
        // cut/fill swatches when there are at least two surfaces.
        if (drainage is null)
        {
            double cursor = MapX(0);
            for (int i = 0; i < profiles.Count; i++)
            {
                string layerName = i == 0 ? StringTable.bPE() : $"{StringTable.bPd()}{i + 1}";
                // Reuses the surface layer if it exists and otherwise creates it with the same
                // colour rule as the drawn lines.
                Layer layer = d.Layers[layerName] ??
                    TerrainContours.GetOrCreateLayer(d, tr, layerName, GroundLayerColors[i % GroundLayerColors.Length], 50);
                AddLegend(i == 0 ? StringTable.bPI() : profiles[i].Surface.ToUpper(TextCulture),
                    x => Line(layer, x, labelY, x + textHeight * 4, labelY));
            }
            if (profiles.Count >= 2)
            {
                (string Name, string Color)[] swatches = [(StringTable.bOv(), StringTable.bPi()), (StringTable.bOV(), StringTable.bPJ())];
                foreach ((string name, string color) in swatches)
                {
                    AddLegend(name, x =>
                    {
                        var hatch = new Hatch(hatchLayer)
                        {
                            IsSolid = true,
                            PatternName = StringTable.Kz(),
                            PatternType = HatchPatternType.Predefined,
                            Color = TerrainAnalysisDisplay.Color(color)
                        };
                        hatch.SetLoops([CurvePath.FromPoints(
                        [
                            new Vector3d(x, labelY - textHeight * 0.6, 0),
                            new Vector3d(x + textHeight * 4, labelY - textHeight * 0.6, 0),
                            new Vector3d(x + textHeight * 4, labelY + textHeight * 0.6, 0),
                            new Vector3d(x, labelY + textHeight * 0.6, 0)
                        ], true)]);
                        return hatch;
                    });
                }
            }

            // Places the sample, moves 5 text heights for its text, then advances by an estimated
            // text width plus 3 text heights.
            void AddLegend(string name, Func<double, Entity> sample)
            {
                block.Entities.Add(sample(cursor));
                cursor += textHeight * 5;
                block.Entities.Add(Text(textLayer, name, cursor, labelY, labelHeight, MTextAttachment.MiddleLeft, style));
                cursor += name.Length * labelHeight * 0.95 + textHeight * 3;
            }
        }
    }

    /// <summary>
    /// Offset-label interval from the full section width, aiming at 4 lines. Width 40 gives 10.
    /// Labels are rotated when that interval is under 5.5 text heights, and the third value is then
    /// the taller row height.
    /// </summary>
    private static (double interval, bool upright, double columnSpacing) Sizing(
        TerrainViewDefinition def, double textHeight)
    {
        double interval = NiceStep(def.Left + def.Right, 4);
        bool rotated = interval < textHeight * 5.5;
        return (interval, rotated, rotated ? textHeight * 5.4 : textHeight * 2.2);
    }

    /// <summary>
    /// Cell width: the section's full width, plus the name column, plus 4.5 text heights of margin.
    /// </summary>
    internal static double SectionColumnWidth(TerrainViewDefinition def, double textHeight)
        => def.Left + def.Right + ComputeNameWidth(Surfaces(def), textHeight) + textHeight * 4.5;

    internal static (double Relief, double Step, double Width, double Height, int Columns) ComputeSectionGrid(
        IReadOnlyList<SectionData> sections, TerrainViewDefinition def, double textHeight)
    {
        double exaggeration = def.Exaggeration > 0 ? def.Exaggeration : 1;
        // Relief is the largest elevation range within any one section, or 1 when no section has
        // data. Every cell uses it, so all cells share one size.
        double relief = sections
            .Select(s => s.Ground.SelectMany(g => g).Select(p => p.Item2).DefaultIfEmpty(double.NaN))
            .Select(values => values.Where(double.IsFinite).ToList())
            .Where(values => values.Count > 0)
            .Select(values => values.Max() - values.Min())
            .DefaultIfEmpty(1)
            .Max();
        double step = NiceStep(Math.Max(relief, 1) * 1.2, 4);
        int rowCount = 1 + Math.Max(1, def.Surfaces.Count) + (def.Surfaces.Count >= 2 ? 1 : 0);
        double differenceRow = def.Surfaces.Count >= 2 ? textHeight * 2.2 : 0;
        // Cell height is the grid height plus the table rows, the difference row and 8.8 text
        // heights for titles and margins. Relief 7.3 gives step 2.5 and a grid of (3 + 2) × 2.5 =
        // 12.5 before exaggeration.
        double height = (Math.Ceiling(relief / step) + 2) * step * exaggeration
            + rowCount * Sizing(def, textHeight).columnSpacing + differenceRow + textHeight * 8.8;
        return (relief, step, SectionColumnWidth(def, textHeight), height, Math.Max(1, def.Columns));
    }

    /// <summary>
    /// Draws every cross section into a grid of equal cells, left to right and then downward from
    /// the view origin. Each cell holds a grid, the surface lines, hatching, a table and an
    /// optional note.
    /// </summary>
    private static void DrawSections(
        Document d, Transaction tr, BlockDefinition block, TerrainViewDefinition def, Alignment axis, double textHeight)
    {
        Layer grid = TerrainContours.GetOrCreateLayer(d, tr, StringTable.bPa(), 8, 9);
        Layer frame = TerrainContours.GetOrCreateLayer(d, tr, StringTable.bPB(), 7, 35);
        Layer textLayer = TerrainContours.GetOrCreateLayer(d, tr, StringTable.bPb(), 7, 18);
        Layer hatchLayer = TerrainContours.GetOrCreateLayer(d, tr, StringTable.bPC(), 8, 0);
        Layer groundHatch = TerrainContours.GetOrCreateLayer(d, tr, StringTable.bPc(), 32, 13);
        Layer axisLayer = TerrainContours.GetOrCreateLayer(d, tr, StringTable.bPj(), 1, 25);
        TextStyle style = GetTableTextStyle(d);
        List<SectionData> sections = Sections(d, axis, def);
        double scale = def.Exaggeration > 0 ? def.Exaggeration : 1;
        (double relief, double step, double cellWidth, double cellHeight, int columns) = ComputeSectionGrid(sections, def, textHeight);
        (double interval, bool rotated, double rowHeight) = Sizing(def, textHeight);
        double labelHeight = textHeight * 0.8;
        IReadOnlyList<string> surfaces = def.Surfaces.Count > 0 ? def.Surfaces : ["TERRENO"];
        int rowCount = 1 + surfaces.Count + (surfaces.Count >= 2 ? 1 : 0);
        double differenceRow = surfaces.Count >= 2 ? textHeight * 2.2 : 0;
        double nameWidth = ComputeNameWidth(Surfaces(def), textHeight);

        for (int i = 0; i < sections.Count; i++)
        {
            SectionData section = sections[i];
            double cellX = def.OriginX + i % columns * cellWidth;
            double cellY = def.OriginY - i / columns * cellHeight - cellHeight;
            // Inside a cell, the plot starts after the name column, above the table and the
            // difference row.
            double originX = cellX + nameWidth + textHeight * 0.5;
            double originY = cellY + textHeight * 3.3 + differenceRow + rowCount * rowHeight;
            double firstElevation = 0;

            // MapX adds def.Left, so offset -Left lands at the plot's left edge. firstElevation is
            // set per section below, before either function is used for drawing.
            double MapX(double offset) => originX + def.Left + offset;
            double MapY(double z) => originY + (z - firstElevation) * scale;

            List<double> values = section.Ground.SelectMany(g => g).Select(p => p.Item2).Where(double.IsFinite).ToList();
            double frameHeight = (Math.Ceiling(relief / step) + 2) * step * scale;
            block.Entities.Add(Text(textLayer, StringTable.bPK() + Stationing.Format(section.Station, def.Format, 2),
                originX + def.Left, originY + frameHeight + textHeight * 1, textHeight * 1.3, MTextAttachment.BottomCenter, style));
            // A section with no data still gets its station title, an empty frame and a message.
            if (values.Count == 0)
            {
                block.Entities.Add(Rectangle(frame, originX, originY, originX + def.Left + def.Right, originY + frameHeight));
                block.Entities.Add(Text(textLayer, StringTable.bPk(), originX + def.Left, originY + frameHeight / 2,
                    textHeight, MTextAttachment.MiddleCenter, style));
                continue;
            }

            // Each section's grid starts one step below its own lowest elevation, while the height
            // comes from the shared relief. Every frame is therefore the same size.
            firstElevation = Math.Floor(values.Min() / step) * step - step;
            double top = firstElevation + (Math.Ceiling(relief / step) + 2) * step;
            for (double z = firstElevation; z <= top + 1e-9; z += step)
            {
                block.Entities.Add(Line(grid, MapX(-def.Left), MapY(z), MapX(def.Right), MapY(z)));
                block.Entities.Add(Text(textLayer, z.ToString(step < 1 ? "0.00" : StringTable.tN(), TextCulture),
                    MapX(-def.Left) - textHeight * 0.6, MapY(z), labelHeight, MTextAttachment.MiddleRight, style));
            }

            var offsets = new List<double>();
            // Offset labels start at the multiple of the interval nearest the left edge inside it.
            // Left 25 with interval 10 gives -20, -10, 0 and onward. Values within 1e-9 of zero
            // are stored as exactly 0.
            for (double x = -Math.Floor(def.Left / interval) * interval; x <= def.Right + 1e-9; x += interval)
            {
                offsets.Add(Math.Abs(x) < 1e-9 ? 0 : x);
                block.Entities.Add(Line(grid, MapX(x), MapY(firstElevation), MapX(x), MapY(top)));
            }

            List<IReadOnlyList<(double, double)>> ground = section.Ground
                .Select(g => (IReadOnlyList<(double, double)>)g.ToList())
                .ToList();
            if (ground.Count >= 2 && ground[0].Count >= 2 && ground[1].Count >= 2)
            {
                HatchCutFill(block, hatchLayer, ground[0], ground[1], MapX, MapY);
            }
            block.Entities.Add(Line(axisLayer, MapX(0), MapY(firstElevation), MapX(0), MapY(top)));
            for (int g = 0; g < section.Ground.Count; g++)
            {
                if (section.Ground[g].Count < 2)
                {
                    continue;
                }
                string layerName = g == 0 ? StringTable.bPE() : $"{StringTable.bPd()}{g + 1}";
                Layer layer = TerrainContours.GetOrCreateLayer(d, tr, layerName, GroundLayerColors[g % GroundLayerColors.Length], 50);
                List<(double, double)> points = section.Ground[g].Select(p => (MapX(p.Item1), MapY(p.Item2))).ToList();
                block.Entities.Add(Line(layer, points));
                if (g == 0)
                {
                    HatchGround(block, groundHatch, points, textHeight);
                }
            }
            block.Entities.Add(Rectangle(frame, MapX(-def.Left), MapY(firstElevation), MapX(def.Right), MapY(top)));

            var rows = new List<(string Name, Func<double, string> Value)>
            {
                ("Estaca", offset => offset.ToString("0.#", TextCulture))
            };
            for (int g = 0; g < surfaces.Count; g++)
            {
                // A surface with no ground data gets an empty line, so its row prints nothing.
                IReadOnlyList<(double, double)> line = g >= ground.Count ? [] : ground[g];
                rows.Add((SurfaceRow(surfaces[g], g), offset =>
                {
                    double z = InterpolateLine(line, offset);
                    return double.IsFinite(z) ? z.ToString("0.00", TextCulture) : null;
                }));
            }
            if (surfaces.Count >= 2)
            {
                rows.Add(("Corte / Aterro", offset =>
                {
                    if (ground.Count < 2)
                    {
                        return null;
                    }
                    double first = InterpolateLine(ground[0], offset);
                    double second = InterpolateLine(ground[1], offset);
                    return double.IsFinite(first) && double.IsFinite(second) ? SignedText(second - first, "0.00") : null;
                }));
            }

            double left = MapX(-def.Left) - nameWidth;
            double right = MapX(def.Right) + textHeight * 2.5;
            double tableTop = originY - textHeight * 1.8;
            double tableBottom = tableTop - rows.Count * rowHeight;
            for (int r = 0; r < rows.Count; r++)
            {
                double y = tableTop - (r + 0.5) * rowHeight;
                block.Entities.Add(Line(grid, left, tableTop - (r + 1) * rowHeight, right, tableTop - (r + 1) * rowHeight));
                block.Entities.Add(Text(textLayer, rows[r].Name, left + textHeight * 0.6, y, labelHeight, MTextAttachment.MiddleLeft, style));
                foreach (double offset in offsets)
                {
                    string value = rows[r].Value(offset);
                    if (value != null)
                    {
                        block.Entities.Add(Text(textLayer, value, MapX(offset), y, labelHeight, rotated, style));
                    }
                }
            }
            block.Entities.Add(Line(grid, MapX(-def.Left), tableTop, MapX(-def.Left), tableBottom));
            block.Entities.Add(Rectangle(frame, left, tableBottom, right, tableTop));
            foreach (double offset in offsets)
            {
                block.Entities.Add(Line(grid, MapX(offset), originY, MapX(offset), tableTop - textHeight * 0.4));
            }

            // Below the table, shows the last readout from BuildGroundLabels that starts with the
            // given table string, when there is one.
            string note = BuildGroundLabels(section, def)
                .LastOrDefault(t => t.StartsWith(StringTable.CachedString16494(), StringComparison.Ordinal));
            if (note != null)
            {
                block.Entities.Add(Text(textLayer, note, originX + def.Left, tableBottom - textHeight * 0.6,
                    labelHeight, MTextAttachment.TopCenter, style));
            }
        }
    }

    /// <summary>
    /// Uses the printable area from the sheet setup when pages exist. An InvalidOperationException
    /// while reading falls back to the fixed area.
    /// </summary>
    public static (double Width, double Height) SheetArea(Document d)
    {
        try
        {
            if (GeoSheet.Pages(d).Count > 0)
            {
                Rect2d area = GeoSheet.ReadSheetSetup(d).Item5;
                return (area.Width, area.Height);
            }
        }
        catch (InvalidOperationException)
        {
        }
        return (370, 380);
    }

    /// <summary>
    /// Tries scales in ascending order and returns the first where the estimated height fits the
    /// sheet and the width also fits. From 1:1000 up, width is ignored because Tiles can split a
    /// profile into strips. Without elevations it returns 1000.
    /// </summary>
    public static int FitProfileScale(Document d, TerrainViewDefinition def, Alignment axis)
    {
        List<(string Surface, IReadOnlyList<ProfileSample> Samples)> profiles = Profiles(d, axis, def.Surfaces);
        List<double> elevations = profiles.SelectMany(p => p.Samples).Select(p => p.Z).Where(double.IsFinite).ToList();
        if (elevations.Count == 0)
        {
            return 1000;
        }
        (double width, double height) = SheetArea(d);
        double exaggeration = def.Exaggeration > 0 ? def.Exaggeration : 10;
        double relief = elevations.Max() - elevations.Min();
        // Estimated graph height: relief plus four grid steps, times the exaggeration. The
        // row-height test uses a 20-unit mark spacing for the rotated-label check.
        double graphHeight = (relief + 4 * NiceStep(relief * 1.2, 8)) * exaggeration;
        int rowCount = 3 + profiles.Count + (profiles.Count >= 2 ? 1 : 0);
        double metersPerUnit = PaperUnits.MetersPerUnit(d);
        double unit = metersPerUnit > 0 ? metersPerUnit : 1;
        foreach (int scale in ScaleNumerators)
        {
            double textHeight = TextHeight(d, def with { SheetScale = scale });
            double mmPerUnit = 1000 * unit / scale;
            double rowHeight = 20 < textHeight * 5.5 ? textHeight * 5.4 : textHeight * 2.2;
            double neededHeight = graphHeight + rowCount * rowHeight + textHeight * 18;
            double neededWidth = axis.Length + textHeight * 30;
            if (neededHeight * mmPerUnit <= height - 12 && (neededWidth * mmPerUnit <= width - 12 || scale >= 1000))
            {
                return scale;
            }
        }
        return ScaleNumerators[^1];
    }

    /// <summary>
    /// Tries six section scales. The first at which one cell fits and all sections need at most 3
    /// sheets wins. Otherwise the last scale where a cell fits at all is returned, defaulting to
    /// 200. For example, 30 sections with 2 × 4 cells per sheet need 4 sheets, so the search
    /// continues.
    /// </summary>
    public static int FitSectionScale(Document d, TerrainViewDefinition def, Alignment axis)
    {
        List<SectionData> sections = Sections(d, axis, def);
        (double width, double height) = SheetArea(d);
        double metersPerUnit = PaperUnits.MetersPerUnit(d);
        double unit = metersPerUnit > 0 ? metersPerUnit : 1;
        int best = DefaultSectionScale;
        foreach (int scale in new[] { 100, DefaultSectionScale, 250, 500, 1000, 2000 })
        {
            double textHeight = TextHeight(d, def with { SheetScale = scale });
            double mmPerUnit = 1000 * unit / scale;
            (_, _, double cellWidth, double cellHeight, _) = ComputeSectionGrid(sections, def, textHeight);
            int columns = (int)Math.Floor((width - 12) / mmPerUnit / cellWidth);
            int rows = (int)Math.Floor((height / mmPerUnit - textHeight * 0.5) / cellHeight);
            if (columns >= 1 && rows >= 1)
            {
                best = scale;
                if (Math.Ceiling((double)sections.Count / (columns * rows)) <= 3)
                {
                    return scale;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Returns 0 when the project already has a scale above 1. Otherwise it takes the smallest
    /// listed scale that fits the extent into 350 paper millimetres: 1200 m at 1 m per unit needs
    /// at least 1:3428.6 and gets 5000.
    /// </summary>
    public static int PlanScale(Document d, double extent)
    {
        if (ProjectScale.Current(d) > 1)
        {
            return 0;
        }
        double metersPerUnit = PaperUnits.MetersPerUnit(d);
        double unit = metersPerUnit > 0 ? metersPerUnit : 1;
        double minScale = extent * unit * 1000 / 350;
        return ScaleNumerators.FirstOrDefault(s => s >= minScale, ScaleNumerators[^1]);
    }

    /// <summary>
    /// Marks stations along the alignment in plan with ticks perpendicular to the axis, labelled on
    /// the left side. It also draws the section lines when the view's method is sections.
    /// </summary>
    private static void DrawPlan(
        Document d, Transaction tr, BlockDefinition block, TerrainViewDefinition def, Alignment axis, double textHeight)
    {
        Layer station = TerrainContours.GetOrCreateLayer(d, tr, StringTable.bor(), 1, 18);
        Layer lines = TerrainContours.GetOrCreateLayer(d, tr, StringTable.bPL(), 8, 13);
        TextStyle style = GetTableTextStyle(d);
        double every = def.Format == StationFormat.Hashes ? 20 : 100;
        int tick = 1;
        // Every tick-th mark is major. Tick grows fivefold until major marks are at least 4 text
        // heights apart: spacing 20 with height 6 gives tick 5, so every 100.
        for (; every * tick < textHeight * 4; tick *= 5)
        {
        }
        double total = axis.Length;
        int seen = 0;
        for (double x = 0; x <= total + 1e-6; x += every, seen++)
        {
            (double cx, double cy, double a) = axis.At(x);
            // (nx, ny) is the left-hand normal of the heading angle. Major ticks extend 1.2 text
            // heights each side, minor ones 0.6.
            double nx = -Math.Sin(a);
            double ny = Math.Cos(a);
            bool major = seen % tick == 0;
            double half = textHeight * (major ? 1.2 : 0.6);
            block.Entities.Add(Line(station, cx - nx * half, cy - ny * half, cx + nx * half, cy + ny * half));
            if (!major)
            {
                continue;
            }
            string label = def.Format == StationFormat.Hashes
                ? Math.Round(x / 20).ToString("0", TextCulture)
                : Stationing.Format(x, def.Format, 0);
            block.Entities.Add(new MText(station, x == 0 ? "Estaca 0" : label,
                new Vector3d(cx + nx * textHeight * 2.4, cy + ny * textHeight * 2.4, 0), textHeight)
            {
                Attachment = MTextAttachment.MiddleCenter,
                Style = style
            });
        }
        // A final end mark is added when the distance past the last regular mark exceeds 2 text
        // heights, so it does not crowd that mark.
        double modulo = total - Math.Floor(total / every) * every;
        if (modulo > textHeight * 2)
        {
            (double cx, double cy, double a) = axis.At(total);
            double nx = -Math.Sin(a), ny = Math.Cos(a);
            block.Entities.Add(Line(station,
                cx - nx * textHeight * 1.2, cy - ny * textHeight * 1.2, cx + nx * textHeight * 1.2, cy + ny * textHeight * 1.2));
            block.Entities.Add(new MText(station, Plain("Estaca " + Stationing.Format(total, def.Format, 2) + " m"),
                new Vector3d(cx + nx * textHeight * 2.4, cy + ny * textHeight * 2.4, 0), textHeight)
            {
                Attachment = MTextAttachment.MiddleCenter,
                Style = style
            });
        }
        if (def.Method == TerrainViewDefinition.SectionKind && def.Interval > 0)
        {
            foreach (double st in axis.Stations(def.Interval))
            {
                (var left, var right) = axis.SectionLine(st, def.Left, def.Right);
                block.Entities.Add(Line(lines, left.Item1, left.Item2, right.Item1, right.Item2));
            }
        }
    }

    /// <summary>
    /// Result of a background build. Insert is null when the block was built before its insert
    /// existed, and Layers holds the pending layers Write must commit.
    /// </summary>
    internal sealed record TerrainProfileRecord(Insert Insert, BlockDefinition Block, TerrainContours.PendingLayers Layers);
}

using System.Globalization;
using System.Runtime.CompilerServices;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
namespace JalteTia.Assistant.Engineering.Terrain;
/// <summary>
/// Exibição da análise do terreno (cota ou declividade). Cada "classe" da análise vira um hatch sólido colorido,
/// com uma camada informativa opcional (setas de escoamento, na direção do fluxo, coloridas pela classe de
/// declividade) e uma legenda opcional com a área por classe.
/// </summary>
public static class TerrainAnalysisDisplay
{
    public const string ElevationLayer = "UMB-ANALISE-COTA";
    public const string SlopeLayer = "UMB-ANALISE-DECLIVIDADE";
    public const string LegendLayer = "UMB-ANALISE-LEGENDA";
    public const string ArrowLayer = "UMB-SETAS-ESCOAMENTO";

    public const int MaxArrows = 20000;

    /// <summary>Nós da grade rasterizada limitados a ~1,5 milhão (acima disso a grade é engrossada).</summary>
    public const long MaxAnalysisNodes = 1_500_000L;

    /// <summary>
    /// Cor CAD por tonalidade hexadecimal (#RRGGBB); tonalidade inválida cai no cinza de plano (8).
    /// </summary>
    public static CadColor Color(string hex)
    {
        // Only "#" plus six hex digits is accepted; anything else, null included, becomes color
        // index 8. Example: "#FF8000" gives R=255, G=128, B=0.
        return hex != null && hex.Length == 7 && hex[0] == '#'
            && int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb)
                ? CadColor.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8 & 0xFF), (byte)(rgb & 0xFF))
                : CadColor.FromIndex((short)8);
    }

    /// <summary>
    /// Regiões da análise sobre o modelo (cache por modelo: só recomputa se o tipo ou as faixas das classes mudarem).
    /// </summary>
    public static List<SurfaceRegion> Regions(TerrainAnalysis a, ISurfaceModel model)
    {
        if (model is not ITriangleMesh tri || a.Classes.Count == 0)
        {
            return []; // só superfícies malhadas (TIN/malha regular)
        }

        // The key covers the kind and every class range; colors are left out because they are
        // applied when the hatches are built, so changing only the palette reuses the cached
        // regions. "R" keeps the bounds exact.
        string key = $"{a.Kind}:{string.Join(';', a.Classes.Select(c => $"{c.Min.ToString("R", CultureInfo.InvariantCulture)}/{c.Max.ToString("R", CultureInfo.InvariantCulture)}"))}";
        if (Cache.TryGetValue(model, out CachedRegions hit) && hit.Key == key)
        {
            return hit.Regions;
        }

        ITriangleMesh work = tri;
        // The product is taken as long so that two large int dimensions cannot overflow before the
        // comparison.
        if (model is GridModel grid && (long)grid.Columns * grid.Rows > MaxAnalysisNodes)
        {
            // grade enorme: rasteriza num espelho grosseiro
            int k = (int)Math.Ceiling(Math.Sqrt((double)grid.Columns * grid.Rows / 1_500_000.0));
            work = grid.Coarsen(k);
        }

        List<SurfaceRegion> regions = a.Kind == TerrainAnalysisKind.Slope
            ? SurfaceRegions.SlopeClasses(work, a.Classes)
            : SurfaceRegions.ElevationBands(work, a.Classes);
        Cache.AddOrUpdate(model, new CachedRegions(key, regions));
        return regions;
    }

    /// <summary>Nome da classe na legenda: cota usa o nome da classe; declividade "x% – y%" (ou graus), "&gt;x%" na última, com o nome entre parênteses.</summary>
    public static string ClassLabel(TerrainAnalysis a, RegionClass c)
    {
        if (a.Kind != TerrainAnalysisKind.Slope)
        {
            return c.Name;
        }

        // An open upper bound (+∞) prints as ">min"; slope values are fractions, so 0.08 shows as
        // "8%" or, in degrees, atan(0.08) ≈ "4,6°".
        string hi = double.IsPositiveInfinity(c.Max) ? ">" + Pct(c.Min) : Pct(c.Min) + " – " + Pct(c.Max);
        return c.Name.Length > 0 ? $"{hi} ({c.Name})" : hi;
        // Numbers use pt-BR formatting, so the decimal separator is a comma.
        string Pct(double f) => a.Degrees
            ? (Math.Atan(f) * 180.0 / Math.PI).ToString("0.#", CurPt) + "°"
            : (f * 100.0).ToString("0.#", CurPt) + "%";
    }

    /// <summary>
    /// Preenche o bloco da definição com os hatches por classe (camada de cota ou de declividade), a camada de
    /// setas de escoamento e a legenda (área por classe), tudo na extensão das estatísticas da superfície.
    /// </summary>
    public static void Fill(EditorSession s, Transaction tr, BlockDefinition block, TerrainDefinition def, ISurfaceModel model)
    {
        Document doc = s.Document;
        TerrainAnalysis a = def.Analysis;
        List<SurfaceRegion> regions = Regions(a, model);
        // Regions are built before the layer, and an empty list still creates the layer but adds
        // no hatches.
        Layer layer = TerrainContours.GetOrCreateLayer(doc, tr, a.Kind == TerrainAnalysisKind.Slope ? SlopeLayer : ElevationLayer, 8, 0);
        foreach (SurfaceRegion r in regions)
        {
            Hatch h = new(layer)
            {
                IsSolid = true,
                PatternName = "SOLID",
                PatternType = HatchPatternType.Predefined,
                Color = Color(a.Colors.ElementAtOrDefault(r.Class)),
            };
            h.SetLoops(r.Loops.Select(l => CurvePath.FromPoints(l.Select(p => new Vector3d(p.Item1, p.Item2, 0)).ToList(), true)));
            block.Entities.Add(h);
        }
        // setas de escoamento (camada informativa): onde a superfície tem declividade

        double th = TerrainLabeler.TextHeight(s, def);

        SurfaceStatistics st = model.Statistics;
        // A non-positive text height skips both arrows and legend, because every arrow and legend
        // size is a multiple of it.
        if (a.Arrows && th > 0)
        {
            FillArrows(doc, tr, block, a, model, st, th);
        }

        if (a.Legend && regions.Count > 0 && th > 0)
        {
            FillLegend(doc, tr, block, a, regions, st, th);
        }
    }

    private static readonly CultureInfo CurPt = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The weak table keys on the model instance and lets an entry go when the model is collected;
    /// a new model object always recomputes.
    /// </summary>
    private static readonly ConditionalWeakTable<ISurfaceModel, CachedRegions> Cache = new();

    /// <summary>Setas no sentido do escoamento: a declividade máxima decide a DIREÇÃO; a cor, a CLASSE de declividade (paleta). Só nos pontos em que a superfície é válida.</summary>
    private static void FillArrows(Document doc, Transaction tr, BlockDefinition block, TerrainAnalysis a, ISurfaceModel model, SurfaceStatistics st, double th)
    {
        Layer layer = TerrainContours.GetOrCreateLayer(doc, tr, ArrowLayer, 5, 13);
        // Spacing is in millimetres of text scale: spacing 10 with text height 2 gives len =
        // 10/2·2 = 10 drawing units per cell.
        double len = a.ArrowSpacingMm / 2 * th;
        int n = (int)Math.Ceiling((st.MaxX - st.MinX) / len);
        int m = (int)Math.Ceiling((st.MaxY - st.MinY) / len);
        // If the grid would exceed MaxArrows, len grows by √(n·m/MaxArrows) so the count falls to
        // about the cap; for 80 000 cells len doubles and each side halves.
        if ((long)n * m > MaxArrows)
        {
            len *= Math.Sqrt((double)n * m / MaxArrows);
            n = (int)Math.Ceiling((st.MaxX - st.MinX) / len);
            m = (int)Math.Ceiling((st.MaxY - st.MinY) / len);
        }

        // An elevation analysis has no slope classes of its own, so its arrows are colored with
        // the fixed slope palette.
        IReadOnlyList<RegionClass> classes = a.Kind == TerrainAnalysisKind.Slope
            ? a.Classes
            : TerrainAnalysis.EmbrapaClasses; // escoamento da cota: pela paleta de dificuldade (declividade)
        IReadOnlyList<string> colors = a.Kind == TerrainAnalysisKind.Slope ? a.Colors : TerrainAnalysis.EmbrapaColors;
        double head = len * 0.7;
        for (int j = 0; j < m; j++)
        {
            for (int i = 0; i < n; i++)
            {
                double x = st.MinX + (i + 0.5) * len, y = st.MinY + (j + 0.5) * len;
                SlopeInfo? si = model.SlopeAt(x, y);
                // Points off the surface, and near-flat points where the downhill direction means
                // little, get no arrow.
                if (!si.HasValue || si.Value.Slope <= 1e-4)
                {
                    continue;
                }

                double z = model.ElevationAt(x, y);
                double c = Math.Cos(si.Value.DownhillDirection), sn = Math.Sin(si.Value.DownhillDirection);
                // A slope outside every class matches nothing, so FirstOrDefault yields the
                // default tuple and index 0; the arrow then takes the first class's color.
                int cls = classes.Select((k, i2) => (k, i2)).FirstOrDefault(t => si.Value.Slope >= t.k.Min && si.Value.Slope < t.k.Max).i2;
                CadColor color = Color(colors.ElementAtOrDefault(cls));
                // The shaft is centered on the cell center, half of head on each side, so the
                // arrows stay inside their cells.
                double xh = x - c * head / 2, yh = y - sn * head / 2; // haste começa antes do centro da célula
                double x2 = x + c * head / 2, y2 = y + sn * head / 2; // ponta da seta (direção do escoamento)
                block.Entities.Add(new Line(layer, new Vector3d(xh, yh, z), new Vector3d(x2, y2, z)) { Color = color });
                foreach (double sign in new[] { 1.0, -1.0 })
                {
                    // Each barb points back against the flow, turned ±0.45 rad (about 26°), with
                    // length 0.3·head.
                    double ang = si.Value.DownhillDirection + Math.PI - sign * 0.45; // seta com abertura
                    block.Entities.Add(new Line(layer, new Vector3d(x2, y2, z), new Vector3d(x2 + (Math.Cos(ang) * head * 0.3), y2 + (Math.Sin(ang) * head * 0.3), z)) { Color = color });
                }
            }
        }
    }

    /// <summary>Legenda à DIREITA do mapa: título, uma amostra (hachura) por classe com área (ha) e % da área, e a linha do total.</summary>
    private static void FillLegend(Document doc, Transaction tr, BlockDefinition block, TerrainAnalysis a, List<SurfaceRegion> regions, SurfaceStatistics st, double th)
    {
        Layer layer = TerrainContours.GetOrCreateLayer(doc, tr, LegendLayer, 7, 18);
        TextStyle style = doc.TextStyles[Resources.StringTable.GetString889()];
        // Percentages are over the summed class areas rather than the model extent, so the rows
        // add to 100 apart from rounding.
        double effective = regions.Sum(x => x.Area);
        // The legend starts six text heights to the right of the surface's maximum X, level with
        // its top.
        double x0 = st.MaxX + th * 6, y = st.MaxY;
        string title = a.Kind == TerrainAnalysisKind.Slope
            ? "ÁREA – " + (a.Classes.SequenceEqual(TerrainAnalysis.EmbrapaClasses) ? "SUITABILIDADE AGRÍCOLA" : string.Empty)
            : "CLASSES DE COTA";
        block.Entities.Add(new MText(layer, title, new Vector3d(x0, y, 0), th * 1.2) { Attachment = MTextAttachment.TopLeft, Style = style });
        y -= (th * 2.4);
        block.Entities.Add(new MText(layer, "CLASSIFICAÇÃO", new Vector3d(x0 + (th * 3), y, 0), th) { Attachment = MTextAttachment.TopLeft, Style = style });
        block.Entities.Add(new MText(layer, "ÁREA", new Vector3d(x0 + (th * 22), y, 0), th) { Attachment = MTextAttachment.TopRight, Style = style });
        block.Entities.Add(new MText(layer, "% ÁREA", new Vector3d(x0 + (th * 28), y, 0), th) { Attachment = MTextAttachment.TopRight, Style = style });
        y -= (th * 1.8);
        // Rows follow class order rather than region order; a class with no region gets no row.
        foreach (SurfaceRegion r in regions.OrderBy(r => r.Class))
        {
            // r.Class indexes a.Classes directly, so region class indices must lie within the
            // class list.
            RegionClass c = a.Classes[r.Class];
            Hatch swatch = new(layer) { IsSolid = true, PatternName = "SOLID", PatternType = HatchPatternType.Predefined, Color = Color(a.Colors.ElementAtOrDefault(r.Class)) };
            swatch.SetLoops([CurvePath.FromPoints([new Vector3d(x0, y, 0), new Vector3d(x0 + (th * 2), y, 0), new Vector3d(x0 + (th * 2), y - th, 0), new Vector3d(x0, y - th, 0)], true)]);
            block.Entities.Add(swatch);
            Polyline edge = new(layer, PolylineKind.Lightweight) { IsClosed = true };
            edge.Vertices.AddRange([new PolylineVertex(new Vector3d(x0, y, 0)), new PolylineVertex(new Vector3d(x0 + (th * 2), y, 0)), new PolylineVertex(new Vector3d(x0 + (th * 2), y - th, 0)), new PolylineVertex(new Vector3d(x0, y - th, 0))]);
            block.Entities.Add(edge);
            block.Entities.Add(new MText(layer, ClassLabel(a, c), new Vector3d(x0 + (th * 3), y, 0), th) { Attachment = MTextAttachment.TopLeft, Style = style });
            // Areas are in square drawing units and divided by 10 000, which gives hectares when
            // the units are metres.
            block.Entities.Add(new MText(layer, (r.Area / 10000).ToString("#,##0.##", CurPt), new Vector3d(x0 + (th * 22), y, 0), th) { Attachment = MTextAttachment.TopRight, Style = style });
            // A zero total prints 0% instead of dividing by zero.
            block.Entities.Add(new MText(layer, (effective > 0 ? r.Area / effective * 100 : 0).ToString("0.#", CurPt), new Vector3d(x0 + (th * 28), y, 0), th) { Attachment = MTextAttachment.TopRight, Style = style });
            y -= (th * 1.8);
        }

        block.Entities.Add(new MText(layer, "ÁREA TOTAL", new Vector3d(x0 + (th * 3), y, 0), th) { Attachment = MTextAttachment.TopLeft, Style = style });
        block.Entities.Add(new MText(layer, (effective / 10000).ToString("#,##0.##", CurPt), new Vector3d(x0 + (th * 22), y, 0), th) { Attachment = MTextAttachment.TopRight, Style = style });
        // The total row always shows 100, whatever the rounded rows add up to.
        block.Entities.Add(new MText(layer, "100", new Vector3d(x0 + (th * 28), y, 0), th) { Attachment = MTextAttachment.TopRight, Style = style });
    }

    private sealed record CachedRegions(string Key, List<SurfaceRegion> Regions);
}

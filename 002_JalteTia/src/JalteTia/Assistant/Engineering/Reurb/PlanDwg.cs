/*
 * Turns painted sheets into a CAD document with one layout per sheet. Each sheet is rendered to
 * SVG while a PlanTrace records its map windows, regions and fields, and the SVG is then parsed
 * back into clipped shapes. Shapes inside a map window are mapped to model coordinates and written
 * once per distinct window, on that window's own layer. Shapes outside the maps go to paper space,
 * either loose or grouped into one block per smallest containing region, with texts turned into
 * attributes. Window layers and the image cache are shared across all sheets, and everything runs
 * in one transaction that is committed before the first layout is activated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using AreaTracing;
using Localization;
using SkiaSharp;
using Subdivision2;
using JalteTia.Core.Colors;
using System.Text;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Export do frame desenhado pelo motor nativo para DWG/DXF: uma folha (LAYOUT) por
/// sheet, as formas do frame como entidades reais (POLYLINE/HATCH/TEXT/IMAGE), as janelas do
/// mapa como VIEWPORTs de papel travados e os textos dos quadros como ATTRIBUTEs de um bloco.</summary>
public static class PlanDwg
{
    /// <summary>Prefixo das camadas criadas pelo export.</summary>
    public const string LayerPrefix = "UMB-PLANTA-";
    /// <summary>
    /// Points per millimetre (≈2.8346); dividing a point value by it converts it, e.g. 595 pt →
    /// ≈209.9.
    /// </summary>
    private const double PointsPerMm = 72.0 / 25.4;
    /// <summary>
    /// Cap height per unit of font size for each bold/italic pair. It is static and shared across
    /// calls, which is why TextUnit reads and writes it under a lock.
    /// </summary>
    private static readonly Dictionary<(bool Bold, bool Italic), float> capHeights = new();

    /// <summary>Monta o documento DWG/DXF de um frame nativo (um layout por sheet).
    /// <paramref name="whole"/> falso mantém só as entidades de <paramref name="context"/> cuja
    /// extensão cruza alguma janela de mapa dos sheets.</summary>
    public static Document Build(Document source, IReadOnlyList<(SKSize Mm, Action<SKCanvas> Paint)> sheets,
        string title, IEnumerable<Entity> context, string imageFolder, bool whole = true)
    {
        // Um frame nativo por sheet (o rastro registra janelas de mapa, regiões e campos).
        var traces = new List<(SKSize Mm, PlanTrace Trace, List<ClippedElement> Runs)>();
        // Each sheet gets its own trace, active only while RenderToSvg runs inside the using
        // scope, so windows, regions and fields are recorded per sheet.
        foreach (var paint in sheets)
        {
            var trace = new PlanTrace();
            string svg;
            using (PlanTrace.Begin(trace))
                svg = SvgConverter.RenderToSvg(paint.Mm, paint.Paint);
            // The SVG text is parsed back into clipped shapes, which are kept alongside the sheet
            // size and its trace.
            traces.Add((paint.Mm, trace, SvgConverter.ParseShapes(svg)));
        }

        var entities = context.ToList();
        // Model window bounds are centre ± half the box divided by points per unit; e.g. a box 100
        // wide at 2 points per unit spans 25 units on each side of CenterX. Only map and real-map
        // windows take part in this filter.
        if (!whole)
        {
            // Janela de cada mapa em coordenadas do modelo: centro ± metade da caixa pelo PPU.
            var windows = traces.SelectMany(p => p.Trace.Windows)
                .Where(w => w.Kind == ReurbPlans.KindMap || w.Kind == ReurbPlans.KindRealMap)
                .Select(w => (l: w.CenterX - w.Box.Width / 2f / (double)w.PointsPerUnit,
                              b: w.CenterY - w.Box.Height / 2f / (double)w.PointsPerUnit,
                              r: w.CenterX + w.Box.Width / 2f / (double)w.PointsPerUnit,
                              t: w.CenterY + w.Box.Height / 2f / (double)w.PointsPerUnit))
                .ToList();
            // One geometry context is reused for every extents computation in the filter.
            var extents = new GeometryContext(source);
            entities = entities.Where(e =>
            {
                // Entities with empty extents are dropped, and the overlap test counts touching
                // edges as a hit.
                var box = source.ComputeExtents([e], extents);
                return !box.IsEmpty && windows.Any(v => box.Max.X >= v.l && box.Min.X <= v.r
                                                     && box.Max.Y >= v.b && box.Min.Y <= v.t);
            }).ToList();
        }
        // If no entity survives the filter, a fresh empty Document is used instead of extracting
        // one.
        var doc = entities.Count > 0 ? DrawingExtractor.Extract(source, entities, Vector3d.Zero) : new Document();
        doc.Settings.InsertionUnits = source.Settings.InsertionUnits;
        doc.Settings.Measurement = 1; // métrico
        doc.Settings.Geo = source.Settings.Geo; // georreferência do projeto fonte
        // Any app data left on the extracted model entities is cleared. The keys are copied with
        // ToList before SetAppData is called on each one.
        foreach (var entity in doc.ModelSpace.Entities) ClearAppData(entity);

        // Camadas já existentes ficam congeladas nos viewports de papel.
        var frozen = doc.Layers.ToList();
        // A single transaction covers every layer, style, layout and entity added below, and it is
        // committed only after all sheets are processed.
        using var transaction = doc.StartTransaction("PlanDwg");
        var textStyles = new TextStyleSet(doc, transaction);
        // Layer that holds the paper viewports themselves: colour index 8 and not plottable.
        var baseLayer = Layer(doc, transaction, ReurbPlans.KindMap, 8, false);
        // Plottable layer, colour index 7, for loose frame shapes that fall outside every map
        // window and region.
        var geoLayer = Layer(doc, transaction, ReurbPlans.KindText, 7, true);

        // One entry per distinct map window across all sheets, pairing the window with its content
        // layer; it drives layer reuse and the frozen-layer lists.
        var mapViewports = new List<(PlanWindow Window, Layer Layer)>();
        // Passed to Render as the image cache (content digest → file path), shared across all
        // sheets.
        var frameLayers = new Dictionary<string, string>(StringComparer.Ordinal);
        // Every paper viewport created, paired with the one map layer it must keep visible.
        var sheetViewports = new List<(PaperViewport Viewport, Layer Layer)>();
        // The first layout used, activated after the commit.
        Layout? first = null;
        for (var index = 0; index < traces.Count; index++)
        {
            var (mm, trace, runs) = traces[index];
            // A square sheet counts as portrait.
            var landscape = mm.Width > mm.Height;
            var pageHeight = mm.Height / PointsPerMm;
            // The Y axis is flipped because SVG points grow downward: a point with y = 0 lands at
            // the top edge, pageHeight, and y = mm.Height lands at 0.
            Func<SKPoint, Vector3d> toSheet = point => new Vector3d(point.X / PointsPerMm, pageHeight - point.Y / PointsPerMm, 0);

            // A primeira folha reaproveita o layout padrão se ele só tem o viewport de papel;
            // cada folha extra vira um layout novo.
            Layout layout;
            // The first sheet reuses the layout whose block has this name, but only if that block
            // holds nothing except paper-view viewports; otherwise a new layout is created.
            if (index == 0 && doc.Layouts.FirstOrDefault(l => string.Equals(l.Block.Name, StringTable.CachedString16577(), StringComparison.OrdinalIgnoreCase)) is { } existing
                && existing.Block.Entities.All(entity => entity is PaperViewport { IsPaperView: true }))
                layout = existing;
            else layout = LayoutEdits.Create(transaction, doc, LayoutName(title, index, traces.Count));
            // A reused layout is renamed as well, so every sheet ends up named from the title.
            if (layout.Name != LayoutName(title, index, traces.Count))
                LayoutEdits.Rename(transaction, doc, layout, LayoutName(title, index, traces.Count));
            // Only the first sheet's layout is stored.
            first ??= layout;
            // Creates or resizes the layout's paper view to this sheet's size before the viewports
            // are added.
            EnsurePaperView(doc, transaction, layout, mm.Width / PointsPerMm, pageHeight);

            // Folha ABNT do tamanho do sheet, escala 1:1, espessuras reais, sem stylesheet.
            var page = new PageSetup { Device = JalteTia.Core.Drawing.PnpInfo.SkiaPdfDevice, Area = PlotArea.Layout };
            (AbntSheet.Named(ReurbPlans.SheetName(mm)) ?? AbntSheet.Named(JalteTia.Core.Drawing.PnpInfo.FolhaNnnn))!
                .Apply(page, landscape);
            // The page plots at 1:1 with lineweights on and no style sheet, so the colours and
            // weights set on the entities are what gets printed.
            page.SetScale(1, 1);
            page.PlotLineWeights = true;
            page.PlotWithStyles = false;
            page.StyleSheet = string.Empty;
            layout.Page = page;
            // The limits span exactly the sheet, from the origin to its width and height.
            layout.LimitsMin = Vector3d.Zero;
            layout.LimitsMax = new Vector3d(mm.Width / PointsPerMm, pageHeight, 0);

            // Uma camada por janela de mapa distinta; a mesma janela repetida em outra folha
            // reusa a camada já criada (e não volta a exportar o conteúdo).
            var layouts = new List<(PlanWindow Window, Layer Layer, bool Fallback)>();
            // Within a sheet, windows with the same box collapse into one. Across sheets, a window
            // matching an earlier one by SameWindow reuses its layer with Fallback false, so its
            // content is not exported again.
            foreach (var window in trace.Windows)
            {
                if (!layouts.Any(x => SameBox(x.Window.Box, window.Box)))
                {
                    var existingLayer = mapViewports.FirstOrDefault(x => SameWindow(x.Window, window));
                    if (existingLayer.Layer is not null)
                    {
                        layouts.Add((window, existingLayer.Layer, false));
                        continue;
                    }
                    // The layer suffix counts earlier windows of the same kind: the first gets the
                    // bare prefix+kind, the second "_2", the third "_3".
                    var select = mapViewports.Count(x => x.Window.Kind == window.Kind);
                    var layer = Layer(doc, transaction, LayerPrefix + window.Kind + (select == 0 ? string.Empty : "_" + (select + 1).ToString(CultureInfo.InvariantCulture)), 7, plottable: true);
                    mapViewports.Add((window, layer));
                    layouts.Add((window, layer, true));
                }
            }
            foreach (var (window, layer, _) in layouts)
            {
                var bx = window.Box;
                // The viewport is centred on the window box's midpoint with the Y axis flipped,
                // and sized to the box in sheet units.
                var viewport = new PaperViewport(baseLayer, new Vector3d(bx.MidX / PointsPerMm, pageHeight - (bx.MidY / PointsPerMm), 0),
                    bx.Width / PointsPerMm, bx.Height / PointsPerMm) { Id = layout.NextViewportId() };
                // Scale is sheet units per model unit; e.g. 2.8346 points per unit gives a scale
                // of 1.
                viewport.Scale = window.PointsPerUnit / PointsPerMm;
                viewport.ModelCenter = new Vector3d(window.CenterX, window.CenterY, 0);
                // Locking the display keeps the map's framing fixed when someone zooms inside the
                // viewport.
                viewport.DisplayLocked = true;
                transaction.Add(viewport, layout.Block);
                // Every viewport is recorded, including repeats of a window, so each one gets its
                // own frozen list at the end.
                sheetViewports.Add((viewport, layer));
            }

            // Regions of the same kind whose boxes round to the same edges are treated as one.
            var regions = trace.Regions.DistinctBy(r => (r.Kind, Math.Round((double)r.Box.Left), Math.Round((double)r.Box.Top),
                    Math.Round((double)r.Box.Right), Math.Round((double)r.Box.Bottom)))
                .ToList();
            var matches = new Dictionary<PlanRegion, List<ClippedElement>>();
            var plain = new List<ClippedElement>();
            var fills = new List<Entity>();
            var lines = new List<Entity>();
            foreach (var run in runs)
            {
                // An opaque pure-white fill is skipped unless one of its clips coincides with a
                // map window, so white fills inside maps are kept.
                if (run is FilledPolygon { Color.Alpha: 255, Color.Red: 255, Color.Green: 255, Color.Blue: 255 }
                    && !run.Clips.Any(clip => layouts.Any(x => SameBox(x.Window.Box, clip.Bounds))))
                    continue; // fundo branco da folha

                // A forma pertence à janela de mapa do recorte mais interno que coincide com uma
                // janela; vai para o modelo só na primeira vez que a janela aparece.
                var windowIndex = -1;
                // Clips are searched from the innermost (last) outward, and the search stops at
                // the first clip that matches a window box.
                for (var k = run.Clips.Count - 1; k >= 0 && windowIndex < 0; k--)
                {
                    var clip = run.Clips[k];
                    windowIndex = layouts.FindIndex(x => SameBox(x.Window.Box, clip.Bounds));
                    // Only the window's first appearance (Fallback) exports its shapes to the
                    // model; on later sheets the matched shape is simply dropped.
                    if (windowIndex >= 0 && layouts[windowIndex].Fallback)
                    {
                        var target = layouts[windowIndex];
                        // Only the clips nested inside the matched window are applied; the
                        // window's own clip and any clip outside it are left out.
                        var inner = run.Clips.Skip(k + 1).ToList();
                        // Non-white fills are collected apart from the other shapes, so all fills
                        // are added to the model before lines and texts.
                        var isFill = run is FilledPolygon polygon && polygon.Color != SKColors.White;
                        // A text scale of 1/PointsPerUnit turns point-sized text into model units.
                        foreach (var entity in Render(run, inner, point => Mm(target.Window, point),
                                     1d / target.Window.PointsPerUnit, target.Layer, textStyles, imageFolder, frameLayers))
                            (isFill ? fills : lines).Add(entity);
                    }
                }
                // Any shape that matched a window ends here, whether it was exported or not.
                if (windowIndex >= 0) continue;

                // Fora dos mapas: a menor região que contém a âncora agrupa a forma num quadro.
                var anchor = run.Reference;
                // A clipped polyline is anchored at the bounds centre of its visible pieces, and
                // one that is fully clipped away is dropped.
                if (run is Polyline2 polyline && polyline.Clips.Count > 0)
                {
                    var points = PathClipping.ClipPathToShapes(polyline.Points, polyline.Closed, polyline.Clips)
                        .SelectMany(p => p.Points).ToList();
                    if (points.Count == 0) continue;
                    anchor = Polyline2.GetBoundsCenter(points);
                }
                // The anchor picks the smallest-area region containing it, using InWindow's 0.5
                // tolerance; shapes in no region stay loose.
                var region = regions.Where(r => InWindow(r.Box, anchor)).OrderBy(r => r.Box.Width * r.Box.Height).FirstOrDefault();
                if (region is null)
                {
                    plain.Add(run);
                    continue;
                }
                if (!matches.TryGetValue(region, out var bucket)) matches[region] = bucket = new List<ClippedElement>();
                bucket.Add(run);
            }
            // Model entities are added with no owner block given, fills first and then lines.
            foreach (var entity in fills.Concat(lines)) transaction.Add(entity, null);
            foreach (var run in plain)
            {
                // 0.3527… equals 25.4/72, which is 1/PointsPerMm, so point-sized text becomes
                // sheet units.
                foreach (var instance in Render(run, run.Clips, toSheet, 0.35277777777777775, geoLayer, textStyles, imageFolder, frameLayers))
                    transaction.Add(instance, layout.Block);
            }

            // Cada quadro vira um bloco inserido na folha; os textos viram atributos editáveis.
            var index2 = 0;
            foreach (var (region, regionRuns) in matches)
            {
                // Regions are numbered from 1 within each sheet, and that number goes into the
                // block name together with the sheet number.
                index2++;
                var layer = Layer(doc, transaction, LayerPrefix + Slug(region.Kind), 7, true);
                // The block name is built from the prefix, the region kind, a separator and the
                // sheet and region numbers, then made unique within the document.
                var definition = new BlockDefinition(UniqueBlockName(doc, $"{LayerPrefix}{region.Kind}{StringTable.bsa()}{index + 1}_{index2}"));
                ToolCatalog3.AddNamedItem(transaction, doc.Blocks, definition);
                // The insert sits at the origin because the block's entities are already in sheet
                // coordinates.
                var insert = new Insert(layer, definition, Vector3d.Zero);
                // Attribute tags must be unique per block, compared without regard to case.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var counter = 0;
                foreach (var run in regionRuns)
                    foreach (var instance in Render(run, run.Clips, toSheet, 0.35277777777777775, layer, textStyles, imageFolder, frameLayers))
                    {
                        // Only texts produced from text labels are candidates to become
                        // attributes.
                        if (instance is Text text && run is TextLabel label)
                        {
                            // A field matches when the label's anchor lies in the field box and
                            // the value is equal, or when the label ends in '…' and the field
                            // value starts with the label minus the ellipsis; e.g. "Lote 1…"
                            // matches "Lote 12".
                            var field = trace.Fields.FirstOrDefault(f => InWindow(f.Box, label.Anchor)
                                && (f.Value == label.Value || label.Value.EndsWith('…') && f.Value.StartsWith(label.Value.TrimEnd('…'), StringComparison.Ordinal)));
                            // Rótulo de um campo cujo valor foi alterado não vira atributo.
                            var changed = trace.Fields.Any(f => InWindow(f.Box, label.Anchor) && f.Tag == label.Value && f.Value != label.Value);
                            // A label that shows a field's tag while that field holds a different
                            // value stays a plain text.
                            if (!changed)
                            {
                                // The tag is the field's tag made ASCII, or else the slug's first
                                // letter plus a running counter. A tag already used gets
                                // underscores appended, e.g. "A", then "A_", then "A__".
                                var tag = field is null
                                    ? Slug(region.Kind)[..1] + (++counter).ToString(StringTable.BKS())
                                    : Ascii(field.Tag);
                                while (!names.Add(tag)) tag += "_";
                                var attribute = new AttributeDefinition(layer, tag, text.InsertPoint, text.Height)
                                {
                                    Prompt = field?.Tag ?? tag,
                                    DefaultValue = text.Value,
                                    Rotation = text.Rotation,
                                    Style = text.Style,
                                    Color = text.Color,
                                    LockPosition = true
                                };
                                // These entities go straight into the block definition rather than
                                // through the transaction, so each one gets its handle here.
                                attribute.Handle = doc.AllocateHandle();
                                definition.Entities.Add(attribute);
                                // The reference carries the same value with an identity transform;
                                // the continue that follows keeps the text from also being added
                                // as a plain entity.
                                var reference = AttributeReference.FromDefinition(attribute, text.Value, Matrix3d.Identity, layer);
                                reference.Handle = doc.AllocateHandle();
                                insert.Attributes.Add(reference);
                                continue;
                            }
                        }
                        // All remaining shapes in the region become ordinary block entities.
                        instance.Handle = doc.AllocateHandle();
                        definition.Entities.Add(instance);
                    }
                // The insert is added to the layout after its definition and attribute references
                // are complete.
                transaction.Add(insert, layout.Block);
            }
        }

        // Cada viewport de papel congela as camadas originais e as dos outros mapas.
        foreach (var (viewport, layer) in sheetViewports)
            viewport.FrozenLayers.AddRange(frozen
                .Concat(mapViewports.Select(x => x.Layer))
                .Where(l => !ReferenceEquals(l, layer))
                .Distinct());

        // A vista do modelo abre na primeira janela de mapa.
        var primary = mapViewports.FirstOrDefault(x => x.Window.Kind == ReurbPlans.KindMap || x.Window.Kind == ReurbPlans.KindRealMap).Window;
        // The model view opens on the first map window. The height adds 10%; e.g. a box 500 points
        // high at 2 points per unit gives 250 × 1.1 = 275.
        if (primary is not null)
        {
            doc.Settings.GridSnap.ViewCenter = new Vector3d(primary.CenterX, primary.CenterY, 0);
            doc.Settings.GridSnap.ViewHeight = primary.Box.Height / (double)primary.PointsPerUnit * 1.1;
        }
        // Nothing added above is committed until this point.
        transaction.Commit();
        // The active layout is set only after the commit, and only if some sheet produced a
        // layout.
        if (first is not null) doc.SetActiveLayout(first);
        return doc;
    }

    // Viewport de papel do layout: a página com 5% de folga.
    private static void EnsurePaperView(Document document, Transaction transaction, Layout layout,
        double width, double height)
    {
        // The centre sits at half the page width and height.
        var c = new Vector3d(width / 2, height / 2, 0);
        // A missing paper view is created with Id 1. Its geometry is reset every time, so a reused
        // layout fits the new sheet.
        if (layout.PaperView is not { } view)
        {
            view = new PaperViewport(document.DefaultLayer, c, width * 1.05, height * 1.05) { Id = 1 };
            transaction.Add(view, layout.Block);
        }
        view.Center = c;
        view.Width = width * 1.05;
        view.Height = height * 1.05;
        view.ViewCenter = c;
        view.ViewHeight = height * 1.05;
    }

    public static string LayoutName(string title, int index, int count)
    {
        // Each of the characters [ ] / \ ; : , . becomes '-', the result is trimmed and cut to 200
        // characters; e.g. "Quadra A.1" → "Quadra A-1".
        var name = new string(title.Select(c => @"[]/\;:,.".Contains(c) ? '-' : c).ToArray()).Trim();
        if (name.Length > 200) name = name[..200];
        // The sheet number is appended only when there is more than one sheet.
        return count > 1 ? $"{name}{StringTable.GetString1043()}{index + 1}{StringTable.GetString922()}" : name;
    }

    /// <summary>
    /// Three accepted kinds pass through unchanged, and every other kind maps to one fixed value.
    /// </summary>
    private static string Slug(string kind)
        => kind == StringTable.aAJ() || kind == StringTable.bsB() || kind == StringTable.bsb()
            ? kind
            : StringTable.bsC();

    // Identificador de atributo: sem acentos, maiúsculo, só letras, dígitos e '_'.
    private static string Ascii(string value)
    {
        // FormD splits accented letters into a base letter plus combining marks, and the marks are
        // removed; e.g. "Área do lote" → "AREA_DO_LOTE".
        var ascii = value.Normalize(NormalizationForm.FormD)
            .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                    != System.Globalization.UnicodeCategory.NonSpacingMark)
            .ToArray();
        // Anything that is not a letter or digit becomes '_', letters are uppercased, and
        // underscores at either end are trimmed.
        var cleaned = new string(ascii.Select(c => char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : '_').ToArray()).Trim('_');
        // Repeated underscores collapse into one until none remain.
        for (; cleaned.Contains("__", StringComparison.Ordinal); cleaned = cleaned.Replace("__", "_", StringComparison.Ordinal)) { }
        // An input with no letters or digits yields "X".
        return cleaned.Length == 0 ? "X" : cleaned;
    }

    private static string UniqueBlockName(Document document, string name)
    {
        // Suffixes start at 2: if "name" and "name_2" are taken, the result is "name_3".
        var candidate = name;
        var suffix = 2;
        while (document.Blocks[candidate] is not null) candidate = $"{name}_{suffix++}";
        return candidate;
    }

    /// <summary>
    /// Absolute tolerance of 1e-6 used to compare window centres.
    /// </summary>
    private static bool SameValue(double a, double b) => Math.Abs(a - b) < 0.000001;

    /// <summary>
    /// Boxes match when every edge is within 0.6 of the other's, which absorbs rounding from the
    /// SVG round trip.
    /// </summary>
    private static bool SameBox(SKRect a, SKRect b)
        => Math.Abs(a.Left - b.Left) < 0.6 && Math.Abs(a.Top - b.Top) < 0.6
            && Math.Abs(a.Right - b.Right) < 0.6 && Math.Abs(a.Bottom - b.Bottom) < 0.6;

    /// <summary>
    /// Inclusive containment with a 0.5 margin on every side.
    /// </summary>
    private static bool InWindow(SKRect window, SKPoint point)
        => point.X >= window.Left - 0.5 && point.X <= window.Right + 0.5
            && point.Y >= window.Top - 0.5 && point.Y <= window.Bottom + 0.5;

    // Ponto da janela de mapa (pontos do papel) → coordenada do modelo.
    private static Vector3d Mm(PlanWindow window, SKPoint px)
        => new(window.CenterX + ((px.X - window.Box.MidX) / window.PointsPerUnit),
               window.CenterY - ((px.Y - window.Box.MidY) / window.PointsPerUnit), 0);

    /// <summary>
    /// Entities with no app data are left untouched.
    /// </summary>
    private static void ClearAppData(Entity entity)
    {
        if (entity.AppData is not { } data) return;
        // The keys are snapshotted before clearing, so the collection is not enumerated while it
        // is being changed.
        foreach (var key in data.Keys.ToList()) entity.SetAppData(key, null);
    }

    /// <summary>
    /// An existing layer with this name is returned as it is, without applying the given colour or
    /// plottable flag.
    /// </summary>
    private static Layer Layer(Document document, Transaction transaction, string name, int index, bool plottable)
    {
        if (document.Layers[name] is { } existing) return existing;
        var layer = new Layer(name) { Color = CadColor.FromIndex(index), IsPlottable = plottable };
        ToolCatalog3.AddNamedItem(transaction, document.Layers, layer);
        return layer;
    }

    /// <summary>
    /// Holds four text styles indexed by bold (bit 0) and italic (bit 1), looked up by GetStyle.
    /// </summary>
    private sealed class TextStyleSet
    {
        private readonly TextStyle[] styles;

        public TextStyleSet(Document document, Transaction transaction)
        {
            styles = new TextStyle[4];
            // Style names in index order: regular, bold, italic, bold italic.
            var names = new[] { "FontePoppins", "FonteNablaBold", "FonteNablaItalic", "FonteNablaBoldItalic" };
            for (var i = 0; i < 4; i++)
            {
                // A style that already exists in the document is reused unchanged.
                if (document.TextStyles[names[i]] is { } existing)
                {
                    styles[i] = existing;
                    continue;
                }
                var files = new[]
                {
                    JalteTia.Core.Drawing.PnpInfo.FontRegularFileName,
                    JalteTia.Core.Drawing.PnpInfo.FontBoldFileName,
                    JalteTia.Core.Drawing.PnpInfo.FontItalicFileName,
                    JalteTia.Core.Drawing.PnpInfo.FontBoldItalicFileName,
                };
                // Bold and Italic follow from the index bits, so each style matches the slot
                // GetStyle reads.
                var style = new TextStyle(names[i])
                {
                    FontFile = files[i],
                    TrueTypeFamily = "Poppins",
                    Bold = (i & 1) == 1,
                    Italic = i >= 2
                };
                ToolCatalog3.AddNamedItem(transaction, document.TextStyles, style);
                styles[i] = style;
            }
        }

        /// <summary>
        /// Index = bold + 2·italic; e.g. bold italic → 3.
        /// </summary>
        public TextStyle GetStyle(bool bold, bool italic) => styles[(bold ? 1 : 0) + (italic ? 2 : 0)];
    }

    // Converte uma forma do frame em entidades CAD, recortada pelos clips dados.
    private static IEnumerable<Entity> Render(ClippedElement element, IReadOnlyList<ClipRegion> clips,
        Func<SKPoint, Vector3d> map, double textScale, Layer layer, TextStyleSet textStyles, string imageFolder,
        Dictionary<string, string> imageCache)
    {
        // The method is a lazy iterator, so clipping and image files are written only as the
        // caller enumerates the results.
        switch (element)
        {
            case Polyline2 polyline:
            {
                // Each chain left after clipping becomes its own 2D polyline.
                foreach (var chain in PathClipping.ClipPathToShapes(polyline.Points, polyline.Closed, clips))
                {
                    var poly = new Polyline(layer, PolylineKind.Polyline2D)
                    {
                        IsClosed = chain.Closed,
                        Color = Cor(polyline.Color),
                        LineWeight = Weight(polyline.Width)
                    };
                    poly.Vertices.AddRange(chain.Points.Select(x => new PolylineVertex(map(x), 0, 0, 0)));
                    // Chains with fewer than two vertices are dropped.
                    if (poly.Vertices.Count >= 2) yield return poly;
                }
                break;
            }
            case FilledPolygon path:
            {
                // A hatch is produced only when some loop survives clipping and the colour is not
                // fully transparent.
                var loops = PathClipping.ClipLoopsToShapes(path.Loops, clips);
                if (loops.Count > 0 && path.Color.Alpha > 0)
                {
                    var hatch = new Hatch(layer) { IsSolid = true, PatternName = JalteTia.Core.Drawing.PnpInfo.PatternSolid, PatternType = HatchPatternType.Predefined, Color = Cor(path.Color) };
                    // Loops with fewer than three points are dropped, and a hatch with no loops
                    // left is not returned.
                    hatch.SetLoops(loops.Where(loop => loop.Count >= 3).Select(loop => CurvePath.FromPoints([.. loop.Select(map)], true)));
                    if (hatch.Loops.Count > 0) yield return hatch;
                }
                break;
            }
            case TextLabel text:
            {
                // Text is kept whole or dropped by where its anchor falls; it is never partially
                // clipped.
                if (!PathClipping.ContainsPoint(text.Anchor, clips)) break;
                // Height = size × cap height per unit × scale; e.g. 10 × 0.7 × 0.3528 ≈ 2.47.
                var height = (double)text.Size * TextUnit(text.Bold, text.Italic) * textScale;
                var insert = map(text.Anchor);
                // The angle is taken from the mapped unit direction, so the Y flip reverses its
                // sign: 30° in SVG becomes −30° (≈ −0.5236 rad).
                var direction = map(new SKPoint(text.Anchor.X + MathF.Cos(text.Angle * MathF.PI / 180),
                                                text.Anchor.Y + MathF.Sin(text.Angle * MathF.PI / 180))) - insert;
                yield return new Text(layer, text.Value, insert, height)
                {
                    Rotation = Math.Atan2(direction.Y, direction.X),
                    Style = textStyles.GetStyle(text.Bold, text.Italic),
                    Color = Cor(text.Color)
                };
                break;
            }
            case SvgImage image:
            {
                // Images are skipped when there is no folder or either pixel dimension is zero or
                // less.
                if (imageFolder is null || image.PixelWidth <= 0 || image.PixelHeight <= 0) break;
                // Uma imagem por conteúdo: o hash dos bytes nomeia o arquivo gravado na pasta.
                var digest = Convert.ToHexString(SHA256.HashData(image.Bytes)).Substring(0, 12);
                if (!imageCache.TryGetValue(digest, out var file))
                {
                    System.IO.Directory.CreateDirectory(imageFolder);
                    file = System.IO.Path.Combine(imageFolder, "frame-screen-" + digest.ToLowerInvariant() + ".bmp");
                    if (!System.IO.File.Exists(file)) System.IO.File.WriteAllBytes(file, image.Bytes);
                    imageCache[digest] = file;
                }
                // The origin is the mapped bottom-left corner. ux is one pixel's step along the
                // top edge and vy is one pixel's step from bottom to top.
                var origin = map(image.BottomLeft);
                var ux = (map(image.TopRight) - map(image.TopLeft)) * (1d / image.PixelWidth);
                var vy = (map(image.TopLeft) - map(image.BottomLeft)) * (1d / image.PixelHeight);
                yield return new RasterImage(layer, file, origin, ux, vy, image.PixelWidth, image.PixelHeight)
                { Transparent = true };
                break;
            }
        }
    }

    /// <summary>
    /// Windows are the same when kind, model centre and scale match within 1e-6 and the box size
    /// within 0.6; the box position may differ.
    /// </summary>
    private static bool SameWindow(PlanWindow a, PlanWindow b)
        => a.Kind == b.Kind
            && SameValue(a.CenterX, b.CenterX) && SameValue(a.CenterY, b.CenterY)
            && Math.Abs(a.PointsPerUnit - b.PointsPerUnit) < 0.000001
            && Math.Abs(a.Box.Width - b.Box.Width) < 0.6 && Math.Abs(a.Box.Height - b.Box.Height) < 0.6;

    // Altura de maiúscula da fonte do frame por unidade de tamanho.
    private static float TextUnit(bool bold, bool italic)
    {
        // The lock guards the static cache against concurrent exports.
        lock (capHeights)
        {
            if (!capHeights.TryGetValue((bold, italic), out var unit))
            {
                // Measured at size 100 so the cap height divided by 100 gives the value per unit
                // of size.
                using var paint = new SKFont(DocLayout.Face(JalteTia.Core.Drawing.PnpInfo.FontFamilyName, bold, italic), 100, 1, 0);
                // A fixed fallback is used when the metrics report no positive cap height.
                unit = paint.Metrics.CapHeight > 0 ? paint.Metrics.CapHeight / 100 : 0.716f;
                capHeights[(bold, italic)] = unit;
            }
            return unit;
        }
    }

    // Compõe a cor sobre o branco do papel pelo alfa.
    private static CadColor Cor(SKColor paint)
    {
        // Compositing over white: for red 255 at alpha 128, the green channel becomes 0·0.502 +
        // 255·0.498 ≈ 127.
        var alpha = paint.Alpha / 255d;
        byte Blend(byte channel) => (byte)Math.Round(channel * alpha + 255d * (1d - alpha));
        var r = Blend(paint.Red);
        var g = Blend(paint.Green);
        var b = Blend(paint.Blue);
        return r != 0 || g != 0 || b != 0 ? CadColor.FromRgb(r, g, b) : CadColor.FromRgb(0, 0, 0);
    }

    // Espessura em pontos → lineweight padrão mais próximo (centésimos de mm).
    private static LineWeight Weight(float width)
    {
        // Points are converted to hundredths of a millimetre; e.g. 1 pt ≈ 35.28, which is then
        // snapped to the nearest positive value in LineWeight.Standard.
        var value = width / PointsPerMm * 100;
        var kind = LineWeight.Standard.Where(k => k > 0).MinBy(w => Math.Abs(w - value));
        return new(kind);
    }
}

using System.Globalization;
using System.Text.Json.Nodes;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Overlay;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Areas;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>
/// Traz as áreas do CAR para o desenho, reaproveitando o motor SIGEF: cada área vira um polígono fechado
/// com o seu registo em AppData, em dois caminhos:
///
/// <list type="bullet">
///   <item><see cref="AreaImportMode.Reference"/> desenha cada área numa camada solta da sua classe, com
///     contorno, vazios e rótulo próprios.</item>
///   <item><see cref="AreaImportMode.Confrontante"/> / <see cref="AreaImportMode.Imovel"/> passam as áreas,
///     agrupadas por classe, pela importação SIGEF.</item>
/// </list>
/// </summary>
public static class AreaImport
{
    /// <summary>Nome do AppData com o registo de cada entidade importada.</summary>
    public const string RecordName = "UMB_AREA_CAMADA";

    /// <summary>Key of the EPSG the area was placed with, when the import asked for the UTM zone.</summary>
    public const string KeyEpsg = "epsg";

    public const string ContourRole = "contorno";
    public const string HoleRole = "vazio";
    public const string LabelRole = "rotulo";
    // Camada temática, desenhada por cima da camada da classe, com papéis próprios.
    public const string ThemeRole = "tema";
    public const string ThemeHoleRole = "vazio_tema";
    public const string ThemeLabelRole = "rotulo_tema";

    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Brazilian grouping and decimal marks, with at most two decimals: 1234.5 becomes "1.234,5".
    /// </summary>
    public static string Hectares(double ha) => ha.ToString("#,0.##", Pt);

    /// <summary>Uma linha da lista: «APP topo de morro — 162,7 ha» (a área que serve ao cálculo, com fração).</summary>
    public static string RowText(AreaFeature f, AreaLayer layer)
    {
        // Empty parts are dropped, so a feature with no short code or name does not show doubled
        // separators.
        string[] parts = [layer.Name, f.ShortCode, f.Name, Hectares(f.ServiceAreaHa ?? f.ComputedAreaHa) + " ha"];
        return string.Join(" — ", parts.Where(static p => p.Length > 0));
    }

    /// <summary>As importadas com a contagem por classe, os temas, as ignoradas e as notas.</summary>
    public static string Summary(
        IReadOnlyList<AreaPlanned> imported, IReadOnlyList<AreaPlanned> skipped,
        IReadOnlyList<string>? notes = null, IReadOnlyList<AreaPlannedTheme>? themes = null)
    {
        // Classes are ordered by their position in the catalogue. An id missing from it gets index
        // -1 and sorts first.
        string byClass = string.Join(", ", imported
            .GroupBy(static s => s.Layer.Id).OrderBy(static g => AreaCatalog.Original.ToList().FindIndex(l => l.Id == g.Key))
            .Select(static g => g.Count().ToString(Pt) + " " + g.First().Layer.Name));
        string summary = imported.Count == 0
            ? "Nada a importar"
            : SigefParcelImport.Count(imported.Count, "área", "áreas") + " importadas: " + byClass;
        if (themes is { Count: > 0 })
        {
            summary += ".  Temas: " + string.Join(", ", themes.GroupBy(static t => t.Theme.Id)
                .Select(static g => DecapitalizeFirst(g.First().Theme.Name) + " " + Hectares(g.Sum(static x => x.Feature.ComputedAreaHa)) + " ha"));
        }
        if (skipped.Count > 0) summary += ".  " + SigefParcelImport.Count(skipped.Count, "ignorada", "ignoradas");
        foreach (string note in notes ?? [])
        {
            summary += ".  " + note.TrimEnd('.');
        }

        return summary;
    }

    /// <summary>Põe a 1.ª letra em minúscula, sem mexer numa SIGLA («APP»).</summary>
    internal static string DecapitalizeFirst(string s) =>
        (s.Length > 1 && char.IsUpper(s[1])) ? s : char.ToLower(s[0], Pt) + s[1..];

    /// <summary>O registo desta área em <paramref name="e"/>.</summary>
    public static JsonObject? RecordOf(Entity e)
    {
        string? json = e.GetAppData(RecordName);
        // A record that parses to something other than a JSON object yields null. Malformed JSON
        // throws JsonException.
        return json is null ? null : JsonNode.Parse(json) as JsonObject;
    }

    /// <summary>As áreas já no desenho: chave → modo.</summary>
    public static Dictionary<string, string> InDrawing(Document d)
    {
        // Keys compare case-insensitively, matching every other key lookup in this class.
        Dictionary<string, string> found = new(StringComparer.OrdinalIgnoreCase);
        foreach (Entity entity in d.ModelSpace.Entities)
        {
            JsonObject? json = RecordOf(entity);
            if (json is not null && (string?)json["recordKind"] == ContourRole && (string?)json["carKey"] is string ca && ca.Length > 0)
            {
                found[ca] = (string?)json["caMode"] ?? AreaCaMode.Contour;
                continue;
            }

            JsonObject? sigef = SigefParcelImport.RecordOf(entity);
            // Only parcel keys that parse as a GUID in "D" format are reported, prefixed with the
            // parcel kind so they cannot collide with CAR keys.
            if (sigef is not null && (string?)sigef["parcelKey"] is { Length: > 0 } k
                && ((string?)sigef["recordKind"] == ContourRole || (string?)sigef["recordKind"] == SigefParcelImport.Target)
                && Guid.TryParseExact(k, "D", out _))
            {
                // TryAdd keeps the first entry for a parcel key, while CAR contours overwrite. A
                // CAR record therefore wins over a parcel record for the same key.
                found.TryAdd(AreaKind.Parcel + k, (string?)sigef["recordKind"] == SigefParcelImport.Target ? SigefParcelImport.Target : AreaCaMode.Allotment);
            }
        }

        return found;
    }

    /// <summary>Os polígonos do CAR como <see cref="SigefParcelFile"/>, o maior primeiro.</summary>
    private static SigefParcelFile AreasToParcels(IReadOnlyList<AreaFeature> features)
    {
        List<SigefParcel> parcels = [];
        foreach (AreaFeature f in features)
        {
            AreaLayer layer = AreaCatalog.Get(f.LayerId);
            // Polygons are sorted by absolute ring area, largest first, so the bare code always
            // goes to the largest part.
            IReadOnlyList<AreaPolygon> polys = [.. f.Polygons.OrderByDescending(static p => Math.Abs(RingArea(p.Outer)))];
            for (int i = 0; i < polys.Count; i++)
            {
                // The first parcel of each feature keeps the bare code and the declared service
                // area. Later parts get "#n" suffixes and no declared area, so the service area is
                // counted once per feature.
                parcels.Add(new SigefParcel
                {
                    Code = i == 0 ? f.Code : f.Code + "#" + (i + 1).ToString(Inv),
                    Denominacao = f.Name.Length > 0 ? f.Name : layer.Name + " " + f.ShortCode,
                    Municipio = f.Municipality,
                    DeclaredAreaHa = i == 0 ? f.ServiceAreaHa : null,
                    Situacao = f.Status,
                    Vertices = [.. polys[i].Outer.Select(static v => new SigefParcelVertex { Lat = v.Lat, Lon = v.Lon })],
                    Holes = [.. polys[i].Holes.Select(static h => (IReadOnlyList<SigefParcelVertex>)[.. h.Select(static v => new SigefParcelVertex { Lat = v.Lat, Lon = v.Lon })])],
                    Crs = "WGS 84 (EPSG:4326), graus decimais",
                });
            }
        }

        return new SigefParcelFile
        {
            FileName = "CAR (camada do Ambiental)",
            Format = SigefParcelFormat.Kml,
            Parcels = parcels,
        };
    }

    /// <summary>Área com sinal de um anel, em grau², só para ordenar os polígonos.</summary>
    private static double RingArea(IReadOnlyList<LonLat> r)
    {
        double s = 0;
        // This is the shoelace sum over consecutive vertex pairs, with j trailing i and wrapping
        // from the last vertex to the first. For the unit square (0,0),(1,0),(1,1),(0,1) it gives
        // ±1, with the sign set by ring orientation. Callers only compare magnitudes.
        for (int i = 0, j = r.Count - 1; i < r.Count; j = i++) s += r[j].Lon * r[i].Lat - r[i].Lon * r[j].Lat;
        return s / 2;
    }

    /// <summary>O plano destas áreas, para a pré-visualização.</summary>
    public static AreaImportPlan Analyze(Document d, IReadOnlyList<AreaFeature> features, int? epsg = null,
        IReadOnlyList<AreaThemeFeature>? themes = null, IReadOnlyList<string>? themeNotes = null)
    {
        // Uma feição por chave.
        List<AreaFeature> fs = [.. features.GroupBy(static f => f.Key, StringComparer.OrdinalIgnoreCase).Select(static g => g.First())];
        SigefParcelFile file = AreasToParcels(fs);
        SigefParcelPlan sigef = SigefParcelImport.Analyze(d, [file], epsg);
        Dictionary<string, SigefPlannedParcel> parts = sigef.Parcels.ToDictionary(static p => p.Key, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> drawing = InDrawing(d);

        List<AreaPlanned> planned = [];
        foreach (AreaFeature f in fs)
        {
            List<(IReadOnlyList<Vector3d> Outer, IReadOnlyList<IReadOnlyList<Vector3d>> Holes)> ps = [];
            for (int i = 0; i < f.Polygons.Count; i++)
            {
                // The key must be built exactly as the parcel code in AreasToParcels ("code", then
                // "code#2", "code#3"…), or the part finds no projected parcel and is silently left
                // out of the plan.
                if (parts.TryGetValue((i == 0 ? f.Code : f.Code + "#" + (i + 1).ToString(Inv)).ToLowerInvariant(), out SigefPlannedParcel? s))
                {
                    ps.Add((s.Positions, s.Holes));
                }
            }

            planned.Add(new AreaPlanned(f, AreaCatalog.Get(f.LayerId), ps) { Existing = drawing.ContainsKey(f.Key) });
        }

        // Os temas das áreas da classe, projetados como as próprias áreas.
        List<AreaPlannedTheme> planTheme = [];
        if (sigef.Place is { } place)
        {
            // Themes are planned only for areas of the Arl class, and only when the parcel
            // analysis produced a projection. Without a projection no themes are drawn.
            HashSet<string> byKey = fs.Where(static f => f.LayerId == AreaCatalog.Sigef).Select(static f => f.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (AreaThemeFeature feat in themes ?? [])
            {
                // Themes for a key not in this import, or with an unknown theme id, are dropped.
                if (!byKey.Contains(feat.CarKey) || AreaCatalog.Theme(feat.ThemeId) is not { } theme) continue;
                planTheme.Add(new AreaPlannedTheme(feat, theme, [.. feat.Polygons.Select(p => ProjectPolygon(p, place))]));
            }
        }

        string system;
        // A named projection is reported only when a zone was needed and its EPSG code is in the
        // catalogue. Otherwise the parcel analysis note is used, with one phrase reworded.
        if (sigef.NeedsZone && sigef.Epsg is int code && CoordinateSystems.Find(code) is { } c)
        {
            system = "Projeção " + c.Name + ".";
        }
        else
        {
            system = sigef.SystemNote.Replace("em informar o sistema de projeção", "informando o sistema de projeção da sua parceria", StringComparison.Ordinal);
        }

        return new AreaImportPlan
        {
            Areas = planned, Themes = planTheme, ThemeNotes = themeNotes ?? [],
            SystemNote = system, NeedsZone = sigef.NeedsZone, Epsg = sigef.Epsg,
            HasPerimeter = sigef.HasPerimeter, MetersPerUnit = sigef.MetersPerUnit, Sigef = sigef,
        };
    }

    /// <summary>Um polígono em graus projetado no desenho: contorno e vazios.</summary>
    private static (IReadOnlyList<Vector3d> Outer, IReadOnlyList<IReadOnlyList<Vector3d>> Holes) ProjectPolygon(AreaPolygon p, LatLongToGeo place) =>
        ([.. p.Outer.Select(v => place(v.Lat, v.Lon))], [.. p.Holes.Select(h => (IReadOnlyList<Vector3d>)[.. h.Select(v => place(v.Lat, v.Lon))])]);

    // ════════════════════════════════════════════════════════════ o «Apply» ════════════════════════
    /// <summary>Importa as <paramref name="plan"/>.<see cref="AreaImportPlan.Areas"/> → <see cref="AreaImportResult"/>.</summary>
    public static AreaImportResult Apply(EditorSession s, Transaction tr, AreaImportPlan plan, AreaImportOptions options)
    {
        // Imported and skipped are complementary. An area is skipped only when it is already in
        // the drawing and its key is in Skip; new areas are always imported.
        List<AreaPlanned> imported = [.. plan.Areas.Where(a => !a.Existing || !options.Skip.Contains(a.Feature.Key))];
        List<AreaPlanned> skipped = [.. plan.Areas.Where(a => a.Existing && options.Skip.Contains(a.Feature.Key))];
        // «Imovel» recebe uma única área.
        if (options.Mode == AreaImportMode.Imovel && imported.Count > 1)
        {
            // This check runs before anything is erased or created, so a rejected Imovel import
            // leaves the drawing untouched.
            throw new InvalidOperationException("Imovel helds a single area; import each one separately.");
        }

        Document d = s.Document;
        List<string> notes = [];
        List<Entity> created = [];

        // A escala provisória dos rótulos, pelas áreas a importar e pelos contornos já no desenho.
        List<Polyline> canvasPolys = [.. d.ModelSpace.Entities.OfType<Polyline>().Where(static p => AreaImport.RecordOf(p) is { } r && (string?)r["recordKind"] == ContourRole)];
        int provisional;
        bool adopted;
        provisional = AreaLabels.ScaleFor(d, imported.Select(static a => a.Parts.SelectMany(static p => p.Outer))
            .Concat(canvasPolys.Select(static c => c.Vertices.Select(static v => v.Location))), plan.MetersPerUnit, out adopted);
        List<AreaPlannedTheme> planTheme;

        // Reimportar apaga o que a área já tem no desenho.
        foreach (AreaPlanned a in imported.Where(static a => a.Existing))
        {
            // Everything tagged with this area's key is erased (contour, holes, labels, themes),
            // matched case-insensitively. The redraw below then never duplicates an area.
            tr.Erase([.. d.ModelSpace.Entities.Where(e => AreaImport.RecordOf(e) is { } r && string.Equals((string?)r["carKey"], a.Feature.Key, StringComparison.OrdinalIgnoreCase))]);
        }

        switch (options.Mode)
        {
            case AreaImportMode.Reference:
                // Uma camada solta por classe.
                foreach (AreaPlanned a in imported)
                {
                    created.AddRange(DrawArea(s, tr, plan, a, provisional));
                }

                break;

            case AreaImportMode.Confrontante:
            case AreaImportMode.Imovel:
                foreach (IGrouping<string, AreaPlanned> group in imported.GroupBy(static a => a.Layer.Id))
                {
                    AreaLayer layer = group.First().Layer;
                    bool allId = layer.Id == AreaCatalog.Car;
                    // In Confrontante mode each class gets its own layer first. The CAR class
                    // instead goes to the parcel mapper's fixed CAR layer.
                    if (!allId && options.Mode == AreaImportMode.Confrontante)
                    {
                        EnsureLayer(d, tr, layer); // a camada de cada classe do CAR (v. EnsureLayer)
                    }

                    HashSet<string> keys = group.Select(static a => a.ParcelKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    SigefParcelResult result = SigefParcelImport.Apply(s, tr, plan.Sigef, new SigefParcelOptions
                    {
                        Mode = options.Mode == AreaImportMode.Imovel ? SigefParcelMode.Imovel : SigefParcelMode.Confrontante,
                        Perimeter = options.Perimeter,
                        Selected = keys,
                        ConfrontanteLayer = allId ? SigefParcelMapper.CaCarLayer : layer.DrawingLayer,
                        CodeCaption = Caption(layer),
                        CodeField = layer.Id switch
                        { AreaCatalog.Car => SigefParcelMapper.CarAreaCodeField, AreaCatalog.Sigef => SigefParcelMapper.ArlCodeField, _ => string.Empty },
                    });
                    notes.AddRange(result.Notes);

                    // Cada contorno leva o registo da área da sua parcela; sem parcela, o da primeira área do grupo.
                    foreach (Entity outline in result.Outlines)
                    {
                        string? parcelKey = (string?)SigefParcelImport.RecordOf(outline)?["parcelKey"];
                        // Outlines whose parcel key matches no area in the group fall back to the
                        // group's first area. Every outline therefore still gets a record.
                        AreaPlanned owner = group.FirstOrDefault(a => string.Equals(a.ParcelKey, parcelKey, StringComparison.OrdinalIgnoreCase)) ?? group.First();
                        outline.SetAppData(RecordName, BuildRecord(owner, plan, options.Mode, outline).ToJsonString(AssistantJson.Options));
                        created.Add(outline);
                    }

                    if (group.Any(static a => a.Parts.Count > 1))
                    {
                        notes.Add(options.Mode == AreaImportMode.Imovel
                            ? "MERGE geometrically the confrontante with its Reserva Legal (one closed loop, no join polyline), without changing its class."
                            : "Each part of a multipolygon is a different area — the closing edges (buracos) are not drawn.");
                    }
                }

                break;
        }

        // Os temas das áreas importadas, por cima da camada de cada classe.
        HashSet<string> importedKeys = imported.Select(static a => a.Feature.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        planTheme = [.. plan.Themes.Where(t => importedKeys.Contains(t.Feature.CarKey))];
        foreach (AreaPlannedTheme theme in planTheme)
        {
            DrawTheme(s, tr, plan, theme, planTheme, provisional);
        }

        // Existing labels are rescaled only when a new scale was adopted and there were contours
        // to relabel.
        if (adopted && canvasPolys.Count > 0)
        {
            RescaleLabels(s, tr, provisional);
        }

        notes.AddRange(plan.ThemeNotes);

        // In Reference mode the provisional scale is reported when areas were drawn. In the other
        // modes the areas' labels come from the parcel import, so it counts only if themes were
        // drawn here.
        bool erects = options.Mode == AreaImportMode.Reference ? imported.Count > 0 : planTheme.Count > 0;
        return new AreaImportResult(options.Mode, imported, skipped, created, notes)
        {
            Themes = planTheme, ProvisionalScale = adopted && erects ? provisional : 0,
        };
    }

    /// <summary>A legenda do código de uma classe.</summary>
    public static string Caption(AreaLayer layer) => layer.Id == AreaCatalog.Car ? "Ambiental rural" : layer.Name;

    /// <summary>Garante a camada da classe, com a cor de índice da classe ou, sem ela, a sua cor RGB.</summary>
    public static Layer EnsureLayer(Document d, Transaction tr, AreaLayer source)
    {
        (byte r, byte g, byte b) = AreaLayer.Rgb(source.Color);
        return EnsureLayer(d, tr, source.DrawingLayer, source.DrawingColorIndex is int i ? CadColor.FromIndex(i) : CadColor.FromRgb(r, g, b));
    }

    /// <summary>Uma camada do <b>tema</b>: cor própria e visível, não <c>byblock</c>.</summary>
    public static Layer EnsureLayer(Document d, Transaction tr, AreaTheme theme)
    {
        (byte r, byte g, byte b) = AreaLayer.Rgb(theme.Color);
        return EnsureLayer(d, tr, theme.DrawingLayer, CadColor.FromRgb(r, g, b));
    }

    /// <summary>Devolve a camada com este nome, ou cria-a com a cor dada, de forma a poder ser desfeita.</summary>
    private static Layer EnsureLayer(Document d, Transaction tr, string name, CadColor color)
    {
        if (d.Layers[name] is { } existing)
        {
            return existing;
        }

        Layer lay = new(name) { Color = color };
        d.Layers.Add(lay);
        // Recording the add lets undo remove the layer and redo add it again. An existing layer is
        // returned untouched, so its colour is never changed.
        tr.Record(() => d.Layers.Remove(lay), () => d.Layers.Add(lay), false);
        return lay;
    }

    /// <summary>Uma área na sua camada solta: contorno, vazios e rótulo.</summary>
    private static List<Entity> DrawArea(EditorSession s, Transaction tr, AreaImportPlan plan, AreaPlanned area, double provisionalScale)
    {
        Document d = s.Document;
        Layer layer = EnsureLayer(d, tr, area.Layer);
        List<Entity> created = [];
        foreach ((IReadOnlyList<Vector3d> outer, IReadOnlyList<IReadOnlyList<Vector3d>> holes) in area.Parts)
        {
            // Rings with fewer than 3 vertices cannot close a polygon and are skipped, as are such
            // holes.
            if (outer.Count < 3) continue;
            Polyline line = new(layer, PolylineKind.Lightweight) { IsClosed = true };
            line.Vertices.AddRange(outer.Select(static v => new PolylineVertex(v, 0, 0, 0)));
            line.SetAppData(RecordName, BuildRecord(area, plan, AreaImportMode.Reference, line, outer, holes).ToJsonString(AssistantJson.Options));
            tr.Add(line); created.Add(line);
            foreach (IReadOnlyList<Vector3d> hole in holes.Where(static h => h.Count >= 3))
            {
                Polyline h = new(layer, PolylineKind.Lightweight) { IsClosed = true };
                h.Vertices.AddRange(hole.Select(static v => new PolylineVertex(v, 0, 0, 0)));
                tr.Add(Tag(h, area.Feature.Key, HoleRole));
            }
        }

        // O rótulo fica no maior polígono, fora dos temas desta área quando couber.
        var (biggest, biggestHoles) = area.Parts.Where(static p => p.Outer.Count >= 3)
            .OrderByDescending(static p => Math.Abs(GeometryOps.Polygon(p.Outer).Area)).FirstOrDefault();
        if (biggest is not null)
        {
            List<Geometry> themes = [.. plan.Themes.Where(t => string.Equals(t.Feature.CarKey, area.Feature.Key, StringComparison.OrdinalIgnoreCase))
                .SelectMany(static t => t.Parts).Where(static p => p.Outer.Count >= 3).Select(static p => (Geometry)GeometryOps.Polygon(p.Outer))];
            LabelText(s, tr, layer, area.Feature.Key, GeometryOps.Polygon(biggest, biggestHoles.Where(static h => h.Count >= 3)),
                LabelTexts(area.Feature, area.Layer), plan.MetersPerUnit, provisionalScale, themes);
        }

        return created;
    }

    /// <summary>Os textos do rótulo de uma área: nome, legenda com o código, área e a forma compacta.</summary>
    public static AreaLabelTexts LabelTexts(AreaFeature f, AreaLayer layer) =>
        Texts(Caption(layer), layer.Id, f.Name, f.Code, f.ServiceAreaHa ?? f.ComputedAreaHa);

    private static AreaLabelTexts Texts(string caption, string layerId, string name, string code, double ha) =>
        new(name.Trim(), caption + " " + code, Hectares(ha) + " ha", caption + " " + ShortCode(layerId, code));

    /// <summary>O código encurtado para o rótulo compacto.</summary>
    public static string ShortCode(string layerId, string code) => layerId switch
    {
        AreaCatalog.Car when code.Length > 8 => code[..8],
        AreaCatalog.Sigef when code.Length > 12 => "…" + code[^8..],
        _ => code,
    };

    /// <summary>As linhas do rótulo de uma área: nome (se houver), código e área.</summary>
    public static List<string> LabelLines(AreaFeature f, AreaLayer layer)
    {
        AreaLabelTexts texts = LabelTexts(f, layer);
        List<string> lines = [];
        // The name line is left out when the trimmed name is empty. Code and area are always
        // present.
        if (texts.Name.Length > 0) lines.Add(texts.Name);
        lines.Add(texts.Code);
        lines.Add(texts.Area);
        return lines;
    }

    /// <summary>Rótulo da área no polo do polígono; primeiro fora de <paramref name="avoid"/>, e se aí não couber,
    /// no polígono inteiro.</summary>
    private static void LabelText(EditorSession s, Transaction tr, Layer layer, string key, Geometry poly,
        AreaLabelTexts texts, double mpp, double provisionalScale, IReadOnlyList<Geometry>? avoid = null)
    {
        (double lineHeight, double textHeight) = AreaLabels.Heights(provisionalScale, mpp);
        Geometry target = Avoiding(poly, avoid ?? []);
        IReadOnlyList<AreaLabelLine> lines = Layout(target, out Vector3d at, out bool fits);
        // If the text does not fit in the reduced polygon, it is laid out again in the whole
        // polygon, and the fit result of that second try is ignored.
        if (!fits && !ReferenceEquals(target, poly))
        {
            lines = Layout(poly, out at, out _);
        }

        AreaLabels.Draw(tr, layer, lines, at, s.TextMeasurer, e => Tag(e, key, LabelRole));

        IReadOnlyList<AreaLabelLine> Layout(Geometry g, out Vector3d p, out bool ok)
        {
            // The pole search tolerance is a quarter of the text height. Finer precision would not
            // change where the text visibly sits.
            p = GeometryOps.Pole(g, textHeight * 0.25).Item1;
            return AreaLabels.Layout(g, p, texts.Name, texts.Code, texts.Area, texts.Compact, lineHeight, textHeight, s.TextMeasurer, out ok);
        }
    }

    /// <summary>A maior parte de <paramref name="poly"/> fora de <paramref name="avoid"/>, se passar de 5 % da
    /// área; senão o próprio polígono.</summary>
    private static Geometry Avoiding(Geometry poly, IReadOnlyList<Geometry> avoid)
    {
        if (avoid.Count == 0)
        {
            return poly;
        }

        try
        {
            Geometry rest = GeometryOps.Overlay(poly, GeometryOps.Union(avoid), SpatialFunction.Difference);
            Polygon? biggest = Enumerable.Range(0, rest.NumGeometries).Select(rest.GetGeometryN).OfType<Polygon>()
                .OrderByDescending(static p => p.Area).FirstOrDefault();
            // The label avoids the themes only if the largest leftover piece is more than 5 % of
            // the whole area. For a 100 ha area, a 4 ha leftover falls back to the full polygon
            // and a 6 ha one is used.
            return biggest is not null && biggest.Area > poly.Area * 0.05 ? biggest : poly;
        }
        catch (TopologyException)
        {
            return poly;
        }
    }

    /// <summary>Um tema por cima da camada da classe: contorno, vazios e rótulo de cada polígono.</summary>
    private static void DrawTheme(EditorSession s, Transaction tr, AreaImportPlan plan, AreaPlannedTheme theme,
        IReadOnlyList<AreaPlannedTheme> all, double provisionalScale)
    {
        Document d = s.Document;
        Layer layer = EnsureLayer(d, tr, theme.Theme);
        double mpp = plan.MetersPerUnit;
        // A área do mesmo tema em todo o CAR.
        double themeTotal = all.Where(t => t.Theme.Id == theme.Theme.Id && t.Feature.CarKey == theme.Feature.CarKey).Sum(static t => t.Feature.ComputedAreaHa);
        // Both bounds are needed because Parts and Polygons are indexed together. Polygons[i]
        // gives the geodesic hectares for the i-th projected part.
        for (int i = 0; i < theme.Parts.Count && i < theme.Feature.Polygons.Count; i++)
        {
            (IReadOnlyList<Vector3d> outer, IReadOnlyList<IReadOnlyList<Vector3d>> holes) = theme.Parts[i];
            if (outer.Count < 3) continue;
            double ha = AreaMath.SglHectares([theme.Feature.Polygons[i]]); // a área deste polígono do tema

            Polyline line = new(layer, PolylineKind.Lightweight) { IsClosed = true };
            line.Vertices.AddRange(outer.Select(static v => new PolylineVertex(v, 0, 0, 0)));
            double netArea = Math.Abs(GeometryOps.Polygon(outer).Area) - holes.Where(static h => h.Count >= 3).Sum(static h => Math.Abs(GeometryOps.Polygon(h).Area));
            line.SetAppData(RecordName, new JsonObject
            {
                ["carKey"] = theme.Feature.CarKey, ["recordKind"] = ThemeRole,
                [ThemeRole] = theme.Theme.Id, ["themaName"] = theme.Theme.Name, ["themaTag"] = theme.Theme.Short,
                ["class"] = theme.Feature.TypeLabel, ["carCode"] = theme.Feature.CarCode,
                ["serviceAreaHa"] = Math.Round(ha, 4),
                ["aCar"] = Math.Round(themeTotal, 4),
                ["percentSqm"] = Math.Round(netArea * mpp * mpp / 10_000, 4),
                ["collectedAt"] = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm", Inv),
            }.ToJsonString(AssistantJson.Options));
            tr.Add(line);

            // Os vazios levam o papel do tema, para a reimportação temática os encontrar.
            foreach (IReadOnlyList<Vector3d> hlist in holes.Where(static h => h.Count >= 3))
            {
                Polyline h = new(layer, PolylineKind.Lightweight) { IsClosed = true };
                h.Vertices.AddRange(hlist.Select(static v => new PolylineVertex(v, 0, 0, 0)));
                tr.Add(Tag(h, theme.Feature.CarKey, ThemeHoleRole));
            }

            LabelTheme(s, tr, layer, theme.Feature.CarKey,
                GeometryOps.Polygon(outer, holes.Where(static h => h.Count >= 3)), theme.Theme.Short, ha,
                mpp, provisionalScale);
        }
    }

    /// <summary>Rótulo do tema: a sigla e a área numa linha, ou em duas, na primeira forma que couber; se nenhuma
    /// couber, o polígono fica sem rótulo.</summary>
    private static void LabelTheme(EditorSession s, Transaction tr, Layer layer, string key,
        Geometry poly, string theme, double ha, double mpp, double provisionalScale)
    {
        (_, double textHeight) = AreaLabels.Heights(provisionalScale, mpp);
        Vector3d p = GeometryOps.Pole(poly, textHeight * 0.25).Item1;
        IReadOnlyList<AreaLabelLine>[] options =
        [
            [new(theme + " " + Hectares(ha) + " ha", textHeight)],
            [new(theme, textHeight), new(Hectares(ha) + " ha", textHeight)],
        ];
        // Options are tried in order: one line first, then sigla and hectares on two lines. If
        // neither fits, the polygon gets no label.
        IReadOnlyList<AreaLabelLine>? lines = options.FirstOrDefault(o => AreaLabels.Fits(poly, p, o, s.TextMeasurer));
        if (lines is null) return;
        AreaLabels.Draw(tr, layer, lines, p, s.TextMeasurer, e => Tag(e, key, ThemeLabelRole));
    }

    /// <summary>Refaz os rótulos das áreas e dos temas já no desenho à escala <paramref name="toScale"/> ou à do
    /// projeto; devolve quantas áreas foram rotuladas.</summary>
    public static int RescaleLabels(EditorSession s, Transaction tr, double? toScale = null)
    {
        Document d = s.Document;
        double mpp = PaperUnits.MetersPerUnit(d);
        double scale = toScale ?? ProjectScale.Current(d);
        // The null-forgiving cast is only to satisfy the tuple type. The null records are dropped
        // in the next filter.
        List<(Entity Entity, JsonObject Record)> tagged = [.. d.ModelSpace.Entities
            .Select(static e => (Entity: e, Record: RecordOf(e)!))
            .Where(static x => x.Record is not null && (string?)x.Record["carKey"] is { Length: > 0 })];
        int count = 0;
        foreach (IGrouping<string, (Entity Entity, JsonObject Record)> group in tagged.GroupBy(static x => (string)x.Record["carKey"]!, StringComparer.OrdinalIgnoreCase))
        {
            List<(Polyline Line, JsonObject Record)> contours = [.. group
                .Where(static x => RecordKindOf(x.Record) == ContourRole
                    && ((string?)x.Record["caMode"] ?? AreaCaMode.Contour) == AreaCaMode.Contour
                    && x.Entity is Polyline { Vertices.Count: >= 3 })
                .Select(static x => ((Polyline)x.Entity, x.Record))];
            if (contours.Count > 0)
            {
                // Old area labels are erased only when a contour exists to put the new ones on. A
                // key with no contour keeps its labels.
                tr.Erase([.. group.Where(static x => RecordKindOf(x.Record) == LabelRole).Select(static x => x.Entity)]);
                (Polyline outline, JsonObject record) = contours.OrderByDescending(static c => Math.Abs(GeometryOps.Polygon(PolylineVertices(c.Line)).Area)).First();
                string layerId = (string?)record["layerId"] ?? string.Empty;
                string caption = AreaCatalog.Find(layerId) is { } layer ? Caption(layer) : (string?)record["layerName"] ?? string.Empty;
                AreaLabelTexts texts = Texts(caption, layerId, (string?)record["name"] ?? string.Empty, (string?)record["carCode"] ?? string.Empty,
                    NumberOf(record, "caAreaServ") ?? NumberOf(record, "caArea").GetValueOrDefault());
                List<Geometry> themes = [.. group
                    .Where(static x => RecordKindOf(x.Record) == ThemeRole && x.Entity is Polyline { Vertices.Count: >= 3 })
                    .Select(static x => (Geometry)GeometryOps.Polygon(PolylineVertices(x.Entity)))];
                LabelText(s, tr, outline.Layer, group.Key, WithHoles(outline, HoleRole, group), texts, mpp, scale, themes);
                count++;
            }

            List<(Entity Entity, JsonObject Record)> themeLines = [.. group
                .Where(static x => RecordKindOf(x.Record) == ThemeRole && x.Entity is Polyline { Vertices.Count: >= 3 })];
            if (themeLines.Count > 0)
            {
                tr.Erase([.. group.Where(static x => RecordKindOf(x.Record) == ThemeLabelRole).Select(static x => x.Entity)]);
                foreach ((Entity entity, JsonObject record) in themeLines)
                {
                    Polyline line = (Polyline)entity;
                    double ha = record["serviceAreaHa"] is JsonValue v && v.TryGetValue(out double value) ? value : 0;
                    LabelTheme(s, tr, line.Layer, group.Key, WithHoles(line, ThemeHoleRole, group),
                        (string?)record["themaTag"] ?? (string?)record["themaName"] ?? string.Empty, ha, mpp, scale);
                }
            }
        }

        return count;
    }

    /// <summary>Marca uma entidade auxiliar com a chave da área e o seu papel.</summary>
    private static Entity Tag(Entity e, string key, string role)
    {
        e.SetAppData(RecordName, new JsonObject { ["carKey"] = key, ["recordKind"] = role }.ToJsonString());
        return e;
    }

    // ════════════════════════════════════════════════════════════ a marca ══════════════════════════
    /// <summary>O registo de uma área importada: origem, classe, modo, áreas, sistema e temas.</summary>
    internal static JsonObject BuildRecord(AreaPlanned a, AreaImportPlan plan, AreaImportMode mode, Entity entity,
        IReadOnlyList<Vector3d>? outer = null, IReadOnlyList<IReadOnlyList<Vector3d>>? holes = null)
    {
        AreaFeature f = a.Feature;
        double mpp = plan.MetersPerUnit, area;
        // With no outer ring given, the area is measured on the entity itself. Only a polyline
        // with 3 or more vertices counts; anything else records 0.
        if (outer is null)
        {
            area = entity is Polyline p && p.Vertices.Count >= 3
                ? Math.Abs(GeometryOps.Polygon([.. p.Vertices.Select(static v => v.Location)]).Area)
                    - (holes ?? []).Where(static h => h.Count >= 3).Sum(static h => Math.Abs(GeometryOps.Polygon(h).Area))
                : 0;
        }
        else if (outer.Count >= 3)
        {
            area = Math.Abs(GeometryOps.Polygon(outer).Area) - (holes ?? []).Where(static h => h.Count >= 3).Sum(static h => Math.Abs(GeometryOps.Polygon(h).Area));
        }
        else
        {
            area = 0;
        }

        JsonObject json = new JsonObject
        {
            ["carKey"] = f.Key, ["recordKind"] = ContourRole,
            ["layerId"] = a.Layer.Id, ["layerName"] = a.Layer.Name,
            ["carCode"] = f.Code, ["name"] = f.Name,
            ["municipality"] = f.Municipality, ["status"] = f.Status,
            // O modo com que a área foi importada.
            ["caMode"] = mode switch
            {
                AreaImportMode.Confrontante => AreaCaMode.Allotment,
                AreaImportMode.Imovel => SigefParcelImport.Target,
                _ => AreaCaMode.Contour,
            },
            ["caArea"] = Math.Round(f.ComputedAreaHa, 4),
            ["percentSqm"] = Math.Round(area * mpp * mpp / 10_000, 4),
            ["summa"] = f.Polygons.Count, ["systemNote"] = plan.SystemNote,
            ["collectedAt"] = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm", Inv),
            ["sourceFields"] = new JsonArray([.. f.Fields.Select(static x => (JsonNode)new JsonObject
            {
                ["field"] = x.Field, [LabelRole] = x.Label, ["value"] = x.Value,
            })]),
        };
        if (f.ServiceAreaHa is double serviceAreaHa) json["caAreaServ"] = Math.Round(serviceAreaHa, 4);
        if (plan.NeedsZone && plan.Epsg is int epsg) json["epsg"] = epsg;
        // The themes of this area are summed per theme id, giving hectares and polygon counts for
        // the record.
        List<AreaPlannedTheme> themes = [.. plan.Themes.Where(t => string.Equals(t.Feature.CarKey, f.Key, StringComparison.OrdinalIgnoreCase))];
        if (themes.Count > 0)
            json["themas"] = new JsonArray([.. themes.GroupBy(static t => t.Theme.Id).Select(static g => (JsonNode)new JsonObject { [ThemeRole] = g.Key, ["name"] = g.First().Theme.Name, ["serviceAreaHa"] = Math.Round(g.Sum(static x => x.Feature.ComputedAreaHa), 4), ["summa"] = g.Sum(static x => x.Feature.Polygons.Count) })]);
        return json;
    }

    /// <summary>
    /// This is null when there is no positive service area. With 100 ha served and 110 ha computed,
    /// it gives 10.
    /// </summary>
    public static double? DifferencePercent(AreaFeature f) => f.ServiceAreaHa is double a and > 0
        ? (f.ComputedAreaHa - a) / a * 100 : null;

    /// <summary>O papel (<c>recordKind</c>) gravado num registo.</summary>
    internal static string? RecordKindOf(JsonObject? record) => (string?)record?["recordKind"];

    /// <summary>Os vértices de uma polilinha, na ordem em que estão; vazio para outra entidade.</summary>
    internal static IReadOnlyList<Vector3d> PolylineVertices(Entity e) => e is Polyline p
        ? [.. p.Vertices.Select(static v => v.Location)]
        : [];

    /// <summary>O polígono de um contorno com os vazios do papel dado que ele cobre, na mesma camada.</summary>
    private static Geometry WithHoles(Polyline outline, string holeRole, IEnumerable<(Entity Entity, JsonObject Record)> group)
    {
        Polygon footprint = GeometryOps.Polygon(PolylineVertices(outline));
        List<IReadOnlyList<Vector3d>> holes = [.. group
            .Where(x => RecordKindOf(x.Record) == holeRole && x.Entity is Polyline { Vertices.Count: >= 3 } p
                && ReferenceEquals(p.Layer, outline.Layer)
                && footprint.Covers(GeometryOps.Polygon(PolylineVertices(p))))
            .Select(static x => PolylineVertices(x.Entity))];
        return holes.Count != 0 ? GeometryOps.Polygon(PolylineVertices(outline), holes) : footprint;
    }

    /// <summary>Um número do registo, ou nada se faltar ou não for número.</summary>
    private static double? NumberOf(JsonObject record, string name) =>
        record[name] is JsonValue v && v.TryGetValue(out double value) ? value : null;

    /// <summary>Os textos do rótulo de uma área: o nome, a legenda com o código, a área em hectares e a forma
    /// compacta com o código encurtado.</summary>
    public sealed record AreaLabelTexts(string Name, string Code, string Area, string Compact);
}

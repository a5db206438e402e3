using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AreaTracing;
using Localization;
using Subdivision2;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Sgl;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Assistant.Engineering;

/// <summary>Informações do imóvel do levantamento (SIG-SC).</summary>
public static class GeoPropertyInfo
{
    /// <summary>Nome do grupamento de dados que marca uma informação (um desenho pode ter mais de uma, conforme as glebas do perímetro).</summary>
    public const string DataName = "UMB_IMOVEL_INFO";

    /// <summary>Prefixo dos blocos da informação (um bloco por gleba do levantamento).</summary>
    public const string BlockPrefix = "UMB_IMOVEL_INFO_";

    /// <summary>Cor do texto da informação, enquanto não definida.</summary>
    public const string DefaultColor = "vermelho";

    /// <summary>
    /// Texto padrão da informação: o título, a área, o perímetro, o sistema e a escala.
    /// </summary>
    public const string DefaultModel =
        """
        {imovel}
        Área (Sistema Geodésico Local): {area} ha
        Perímetro: {perimetro} m
        Sistema Geodésico: SIRGAS 2000
        Sistema de Coordenadas: Lat./Long. (não projetado)
        Escala: 1:{escala}
        """;

    /// <summary>Parte de informação do imóvel: o bloco com o texto.</summary>
    public const string PartBlock = "bloco";

    /// <summary>Parte de informação do imóvel: o segmento que liga o bloco ao ponto observado.</summary>
    public const string PartLeader = "chamada";

    /// <summary>Parte de informação do imóvel: a etiqueta ao lado de uma tabela analítica.</summary>
    public const string PartTag = "etiqueta";

    /// <summary>Um bloco desenhado e seu tamanho, em milímetros do papel.</summary>
    private sealed record BlockExtent(BlockDefinition Block, double Width, double Height);

    /// <summary>Variáveis do texto do modelo.</summary>
    public static readonly IReadOnlyList<string> Variables = ["imovel", "parcela", "id", "parcelas", "area", "area_ha", "perimetro", "escala"];

    /// <summary>Cultura dos números nos textos: ponto decimal.</summary>
    static readonly CultureInfo Inv = CultureInfo.GetCultureInfo("en-US");

    /// <summary>Folga, em milímetros do papel.</summary>
    const double Gap = 2;

    /// <summary>Distância mínima, em milímetros do papel, entre a informação e o ponto observado.</summary>
    const double MinLeader = 8;

    /// <summary>Distância máxima, em milímetros do papel, entre a informação e o ponto observado.</summary>
    const double MaxLeader = 60;

    /// <summary>Branco do texto sobre a faixa colorida.</summary>
    static readonly CadColor White = CadColor.FromRgb(255, 255, 255);

    /// <summary>As linhas do texto, com as variáveis já trocadas.</summary>
    public static List<string> Lines(GeoGleba gleba, int glebas, int scale, string model)
    {
        var property = gleba.State.Settings.Property?.Denominacao?.Trim() ?? string.Empty;
        // The label falls back to the parcel name when there is no denomination. With a single
        // parcel the denomination alone is used. Otherwise the parcel name is kept when it already
        // contains the denomination, ignoring case, and "denomination: name" is used when it does
        // not.
        var parcela = property.Length == 0 ? gleba.Name : glebas <= 1 ? property : gleba.Name.Contains(property, StringComparison.OrdinalIgnoreCase) ? gleba.Name : property + ": " + gleba.Name;
        // The official perimeter wins over the plane length traced from the state when one is
        // present.
        var perimeter = gleba.Official?.Perimeter ?? gleba.State.PlaneLength;
        // Keys are matched ignoring case, so {AREA} and {area} both resolve.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["imovel"] = parcela.ToUpper(Inv),
            ["parcela"] = property,
            ["id"] = gleba.Name,
            ["parcelas"] = gleba.Parcela,
            ["area"] = SglMath.RoundHectares(gleba.Area / 10000).ToString("F2", Inv),
            ["area_ha"] = (gleba.Area / 10000).ToString("F4", Inv),
            ["perimetro"] = (perimeter).ToString("F4", Inv),
            ["escala"] = scale > 0 ? ProjectScale.Format(scale) : "4000",
        };
        // A null, empty or whitespace-only model falls back to the default text.
        var text = string.IsNullOrWhiteSpace(model) ? DefaultModel : model;
        // Both line breaks and '|' split the model into lines, so a one-line model such as
        // "{titulo}|Área: {area} ha" gives two lines. An unknown placeholder, like {titulo}, is left
        // as written, braces included, and each line is trimmed after substitution.
        return [.. text.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n', '|').Select(line => Regex.Replace(line, @"\{(\w+)\}", match => values.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value).Trim())];
    }

    /// <summary>A cor dos textos da informação; uma cor inválida sai como vermelho.</summary>
    /// <remarks>
    /// Um método só de leitura não pode propagar um erro de validação: quem grava na configuração valida antes ao gravar,
    /// e quem lê na abertura de um desenho já recebe a cor como foi gravada.
    /// </remarks>
    public static CadColor BandColor(string? text)
    {
        try
        {
            var value = string.IsNullOrWhiteSpace(text) ? DefaultColor : text!;
            var color = ToolArgs.ParseColor(value);
            return color.IsByLayer || color.IsByBlock ? CadColor.FromIndex(1) : color;
        }
        catch (ToolArgumentException)
        {
            return CadColor.FromIndex(1);
        }
    }

    /// <summary>Valida uma cor da informação como texto da configuração, pelo mesmo contrato do comando.</summary>
    public static string CheckColor(string text)
    {
        try
        {
            ToolArgs.ParseColor(text);
            return text.Trim();
        }
        catch (ToolArgumentException error)
        {
            throw new ArgumentException(error.Message);
        }
    }

    /// <summary>O bloco da informação de uma gleba, desenhado uma vez por cor e conteúdo.</summary>
    /// <remarks>
    /// O bloco é reaproveitado quando já existe um com o mesmo texto, cor e estilo. A primeira linha vai em negrito sobre uma
    /// faixa da cor da banda (cinza no modo monocromático), e as demais linhas seguem abaixo dela.
    /// </remarks>
    static BlockExtent BuildInfoBlock(EditorSession session, Transaction tr, IReadOnlyList<string> lines, CadColor color, bool gray)
    {
        var document = session.Document;
        var style = GeoTextStyles.Style(document, tr, GeoTextKind.Imovel);
        var bold = GeoTextStyles.BoldOf(document, tr, style);
        var spec = GeoTextStyles.Spec(document, GeoTextKind.Imovel);
        var height = spec.HeightMm;
        var widthFactor = GeoTextStyles.WidthOf(style);
        double WidthOf(string text, double h, TextStyle? with = null) => text.Length == 0 ? 0 : session.TextMeasurer.MeasureWidth(text, with ?? style, h, widthFactor);
        var variation = lines.Count > 0 ? lines[0] : string.Empty;
        var rest = lines.Skip(1).ToList();
        // Trailing empty lines are dropped so they add no height. Empty lines in the middle still
        // take a row.
        while (rest.Count > 0 && rest[^1].Length == 0)
        {
            rest.RemoveAt(rest.Count - 1);
        }
        var margin = height * 0.5;
        var lineHeight = height * 1.6;
        var variationHeight = height * 1.5;
        // The title row is 1.6 title heights tall, or nothing without a title. For example, a 2 mm
        // text gives a 3 mm title and a 4.8 mm row.
        var variationRow = variation.Length > 0 ? variationHeight * 1.6 : 0;
        var width = Math.Max(WidthOf(variation, variationHeight, bold), rest.Count == 0 ? 0 : rest.Max(line => WidthOf(line, height))) + 2 * margin;
        // The body is one line height per line plus one margin. For example, five lines of 2 mm
        // text give 5 × 3.2 + 1 = 17 mm, and the title band sits above that at y = 17.
        var rowsHeight = rest.Count == 0 ? 0 : rest.Count * lineHeight + margin;
        var height2 = rowsHeight + variationRow;
        var textColor = GeoTextStyles.ColorOf(spec) ?? CadColor.ByBlock;
        var frame = GeoSheetBlocks.Options(document);
        // The key hashes everything that changes the drawing: the lines, the band colour, the grey
        // flag, the style signature, the fonts and the frame background. Two parcels with
        // identical text and looks therefore share one block definition, while a change in any of
        // these gives a new name.
        var key = BlockPrefix + GeoSheetBlocks.Fnv1aHash(string.Join("\n", lines) + "\x1f" + color + "\x1f" + gray + "\x1f" + GeoTextStyles.Signature(document, GeoTextKind.Imovel) + "\x1f" + style.TrueTypeFamily + style.Name + "\x1f" + bold.Name + "\x1f" + frame.BackgroundColor + ";" + frame.BackgroundTransparency);
        if (document.Blocks[key] is { } shared)
        {
            // A reused block returns the width and height measured just now, not values stored
            // with the block. Those match only while the measurer gives the same result for the
            // same text and style.
            return new BlockExtent(shared, width, height2);
        }
        var layer = document.Layers[StringTable.GetString17()] ?? document.DefaultLayer;
        var block = new BlockDefinition(key) { Description = "Informação do imóvel · SIG-SC", Units = 4 };
        // The frame and its rounded corners are drawn only when the sheet background has a colour
        // index above zero.
        if (frame.BackgroundColor > 0)
        {
            var entities = new List<Entity>();
            GeoSheetRenderer.A(layer, entities, new Rect2d(0, 0, width, height2), frame, 2);
            entities.Add(GeoStamp.CornerPolyline(layer, new Rect2d(0, 0, width, height2), 2, 0, 25, null, GeoStampCorners.All));
            foreach (var entity in entities)
            {
                block.Entities.Add(entity);
            }
        }
        if (variationRow > 0)
        {
            var band = new Hatch(layer) { IsSolid = true, PatternName = "SOLID", PatternType = HatchPatternType.Predefined, LineWeight = new LineWeight(0), Color = gray ? CadColor.FromIndex(8) : color };
            if (gray)
            {
                band.Transparency = CadTransparency.FromPercent(70);
            }
            band.SetLoops([RectPath(0, rowsHeight, width, height2)]);
            block.Entities.Add(band);
            block.Entities.Add(new Text(layer, variation, new Vector3d(margin, rowsHeight + (variationRow - variationHeight) / 2, 0), variationHeight) { Style = bold, WidthFactor = widthFactor, Color = gray ? CadColor.ByBlock : White });
        }
        for (int index = 0; index < rest.Count; index++)
        {
            if (rest[index].Length > 0)
            {
                // Row i has its baseline band counted down from the bottom of the title band, and
                // the text is centred vertically in the row. Empty lines are skipped but still
                // keep their slot.
                block.Entities.Add(new Text(layer, rest[index], new Vector3d(margin, rowsHeight - (index + 1) * lineHeight + (lineHeight - height) / 2, 0), height) { Style = style, WidthFactor = widthFactor, Color = textColor });
            }
        }
        // Handles are given only to a new block's entities. A shared block returned earlier
        // already holds its own.
        foreach (var entity in block.Entities)
        {
            entity.Handle = document.AllocateHandle();
        }
        ToolCatalog3.AddNamedItem(tr, document.Blocks, block);
        return new BlockExtent(block, width, height2);
    }

    /// <summary>O bloco do par de textos do ponto observado, um bloco por par de textos.</summary>
    /// <remarks>O primeiro texto sobre preto, o segundo sobre cinza; no modo monocromático as faixas ficam transparentes e o texto segue o bloco.</remarks>
    static BlockExtent BuildPairBlock(EditorSession session, Transaction tr, string first, string second, bool gray)
    {
        var document = session.Document;
        var style = GeoTextStyles.Style(document, tr, GeoTextKind.Quadro);
        var spec = GeoTextStyles.Spec(document, GeoTextKind.Quadro);
        var height = spec.HeightMm * 1.1;
        var widthFactor = GeoTextStyles.WidthOf(style);
        var margin = height * 0.6;
        var rowHeight = height * 2.2;
        var firstWidth = first.Length == 0 ? 0 : session.TextMeasurer.MeasureWidth(first, style, height, widthFactor) + 2 * margin;
        // The second text is always measured and drawn, even when empty. Only an empty first text
        // gets no strip.
        var secondWidth = session.TextMeasurer.MeasureWidth(second, style, height, widthFactor) + 2 * margin;
        // The key folds in the texts, the grey flag, the style signature and the font family, so
        // the same pair with the same look reuses one definition.
        var key = "UMB_OBS_INFO_" + GeoSheetBlocks.Fnv1aHash(first + "\n" + second + "\x1f" + gray + "\x1f" + GeoTextStyles.Signature(document, GeoTextKind.Quadro) + style.TrueTypeFamily);
        if (document.Blocks[key] is { } shared)
        {
            return new BlockExtent(shared, firstWidth + secondWidth, rowHeight);
        }
        var layer = document.Layers[StringTable.GetString17()] ?? document.DefaultLayer;
        var block = new BlockDefinition(key) { Description = "Par de textos do ponto observado · SIG-SC", Units = 4 };
        if (firstWidth > 0)
        {
            // In grey mode the first strip is grey at 50% transparency; otherwise it is opaque
            // black. The second strip is grey, and 75% transparent in grey mode.
            Strip(0, firstWidth, first, gray ? 8 : 0, gray ? 50 : 0);
        }
        Strip(firstWidth, firstWidth + secondWidth, second, 8, gray ? 75 : 0);
        foreach (var entity in block.Entities)
        {
            entity.Handle = document.AllocateHandle();
        }
        ToolCatalog3.AddNamedItem(tr, document.Blocks, block);
        return new BlockExtent(block, firstWidth + secondWidth, rowHeight);

        /// <summary>Uma faixa colorida e seu texto, entre as abscissas do par.</summary>
        void Strip(double left, double right, string text, int fill, int transparency)
        {
            // Fill 0 stands for solid black. Any other value is an ACI index, with 8 used for
            // grey.
            var band = new Hatch(layer) { IsSolid = true, PatternName = "SOLID", PatternType = HatchPatternType.Predefined, LineWeight = new LineWeight(0), Color = fill == 0 ? CadColor.FromRgb(0, 0, 0) : CadColor.FromIndex(fill) };
            if (transparency > 0)
            {
                band.Transparency = CadTransparency.FromPercent(transparency);
            }
            band.SetLoops([RectPath(left, 0, right, rowHeight)]);
            block.Entities.Add(band);
            block.Entities.Add(new Text(layer, text, new Vector3d(left + margin, (rowHeight - height) / 2, 0), height) { Style = style, WidthFactor = widthFactor, Color = gray ? CadColor.ByBlock : White });
        }
    }

    /// <summary>O contorno fechado do retângulo entre os cantos dados.</summary>
    static CurvePath RectPath(double left, double bottom, double right, double top)
    {
        return CurvePath.FromPoints([new Vector3d(left, bottom, 0), new Vector3d(right, bottom, 0), new Vector3d(right, top, 0), new Vector3d(left, top, 0)], true);
    }

    /// <summary>A camada das informações do imóvel, criada quando o desenho ainda não a tem.</summary>
    static Layer LayerOf(Document d, Transaction t)
    {
        var existing = d.Layers[StringTable.aAJ()];
        if (existing != null)
        {
            return existing;
        }
        var layer = new Layer(StringTable.aAJ()) { Color = CadColor.FromIndex(7) };
        ToolCatalog3.AddNamedItem(t, d.Layers, layer);
        return layer;
    }

    /// <summary>Os dados de um grupamento de informação do imóvel, se a entidade o leva de fato.</summary>
    public static GeoInfoData? Read(Entity e)
    {
        var raw = e.GetAppData(DataName);
        if (raw is null)
        {
            return null;
        }
        try
        {
            // Without both "id" and "part" the data is not treated as an information entity.
            if (JsonNode.Parse(raw) is not JsonObject obj || (string?)obj["id"] is not { } gleba || (string?)obj["part"] is not { } part)
            {
                return null;
            }
            var auto = obj["auto"] as JsonArray;
            // "auto" is read only when it holds exactly two numbers; otherwise it becomes the
            // origin, and a missing coordinate counts as 0.
            var point = auto is not null && auto.Count == 2 ? new Vector3d((double?)auto[0] ?? 0, (double?)auto[1] ?? 0, 0) : Vector3d.Zero;
            // "manual" is true only when stored as true. Absent or null means false.
            return new GeoInfoData(gleba, part, point, obj["manual"]?.GetValue<bool>() == true, (string?)obj["table"] ?? string.Empty);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            // dado corrompido: trata como desenho sem o grupamento.
            return null;
        }
    }

    /// <summary>A serialização do grupamento <see cref="DataName"/> da <paramref name="data"/>.</summary>
    static string Serialize(GeoInfoData data)
    {
        return new JsonObject
        {
            ["id"] = data.Gleba,
            ["part"] = data.Part,
            ["auto"] = data.Part == PartLeader ? null : new JsonArray([Math.Round(data.Auto.X, 4), Math.Round(data.Auto.Y, 4)]),
            ["manual"] = data.Manual ? true : null,
            ["table"] = data.Table.Length > 0 ? data.Table : null,
        }.ToJsonString();
    }

    /// <summary>Todas as informações do imóvel do <paramref name="d"/>, na folha (com os dados lidos).</summary>
    public static List<(Entity Entity, GeoInfoData Data)> Placed(Document d)
    {
        var page = GeoSheet.Pages(d).FirstOrDefault();
        return page is null
            ? []
            : [.. page.Layout.Block.Entities.Select(entity => (entity, Data: Read(entity)!)).Where(x => x.Data is not null).Select(x => (x.entity, x.Data))];
    }

    /// <summary>A inserção da informação de uma <paramref name="gleba"/> (ou <c>null</c>).</summary>
    public static Insert? BlockOf(Document d, string gleba)
    {
        return Placed(d).Where(x => x.Data.Part == PartBlock && x.Data.Gleba == gleba).Select(x => x.Entity).OfType<Insert>().FirstOrDefault();
    }

    /// <summary>O segmento da <c>chamada</c> de uma <paramref name="gleba"/> (ou <c>null</c>).</summary>
    public static Line? LeaderOf(Document d, string gleba)
    {
        return Placed(d).Where(x => x.Data.Part == PartLeader && x.Data.Gleba == gleba).Select(x => x.Entity).OfType<Line>().FirstOrDefault();
    }

    /// <summary>Os textos de uma informação, na ordem em que foram desenhados.</summary>
    public static List<string> Texts(Insert insert)
    {
        return [.. insert.Block.Entities.OfType<Text>().Select(text => text.Value)];
    }

    /// <summary>
    /// Reposiciona, recalcula e recria as informações da folha conforme as opções.
    /// </summary>
    /// <remarks>
    /// Cada gleba mostrada recebe um bloco com o texto da informação, num lugar livre do papel perto do seu interior, e uma
    /// <c>chamada</c> que liga o bloco a esse ponto quando ele não o cobre. Ao lado de cada tabela analítica vai uma etiqueta
    /// com o imóvel e a gleba. Uma informação movida à mão fica onde está. O que não é mais usado é apagado, e o retorno é o
    /// número de entidades apagadas e criadas.
    /// </remarks>
    public static int Refresh(EditorSession s, Transaction tr)
    {
        var d = s.Document;
        var pages = GeoSheet.Pages(d);
        if (pages.Count == 0)
        {
            return 0;
        }
        var layout = pages[0].Layout;
        var block = layout.Block;
        var existing = block.Entities.Where(e => Read(e) is not null).ToList();
        var options = GeoSheet.Current(d);
        var viewport = GeoSheet.MainViewport(d);
        var glebas = GeoGlebas.All(d);
        // When the information is off, the sheet is incomplete or there are no parcels, every
        // existing information entity is erased, and the count of erased ones is returned.
        if (options is null || !options.Info || viewport is null || glebas.Count == 0)
        {
            if (existing.Count > 0)
            {
                tr.Erase(existing, block);
                RemoveOrphanBlocks(d, tr);
            }
            return existing.Count;
        }
        var scale = GeoSheet.Chosen(d)?.Item3 ?? 0;
        var shown = GeoSheet.SelectGlebas(glebas, options.Glebas, false).Where(g => !g.Internal).ToList();
        var color = BandColor(options.InfoColor);
        var mono = options.Monochrome;
        var width = viewport.Bounds;
        var sheetArea = GeoSheetMasks.Area(d) ?? width;
        var context = new GeometryContext(d, null);
        // The extents of our own inserts are taken out of the obstacles collected from the
        // viewport, so an existing block does not block its own spot. The match uses SameRect's
        // 0.01 tolerance.
        var existingBounds = existing.Where(e => e is Insert).Select(e => d.ComputeExtents([e], context)).Where(b => !b.IsEmpty).Select(b => new Rect2d(b.Min.X, b.Min.Y, b.Max.X, b.Max.Y)).ToList();
        var occupied = GeoSheetBlocks.CollectViewportEntities(d, layout, new ViewportSettings(width, viewport.ModelCenter, viewport.Scale, viewport.FrozenLayers)).Where(r => !existingBounds.Any(b => SameRect(b, r))).ToList();
        // The outlines of the detail polylines of that kind also count as occupied paper.
        foreach (var polyline in block.Entities.OfType<Polyline>().Where(p => GeoSheetDetails.Read(p) is { } detail && detail.Item2 == StringTable.BRF()))
        {
            var box = d.ComputeExtents([polyline], context);
            if (!box.IsEmpty)
            {
                occupied.Add(new Rect2d(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
            }
        }
        var borders = new List<(Vector3d Start, Vector3d End)>();
        var rings = new List<List<Vector3d>>();
        // Borders and rings come from every parcel, shown or not, so no block is placed over or
        // across any parcel.
        foreach (var gleba in glebas)
        {
            var ring = gleba.State.Vertices.Select(v => viewport.ModelToPaper(v.Position)).ToList();
            rings.Add(ring);
            for (var index = 0; index < ring.Count; index++)
            {
                borders.Add((ring[index], ring[(index + 1) % ring.Count]));
            }
        }
        var leaderLayer = LayerOf(d, tr);
        var keep = new HashSet<Entity>();
        var added = 0;
        // Tags are placed before the info blocks, so the rectangles they claim already block the
        // info placement.
        foreach (var placed in GeoAnalyticTable.Tables(d).Where(p => p.Owner == block && p.Data.Part == default))
        {
            var gleba = glebas.FirstOrDefault(g => g.State.Settings.Id == placed.Data.Gleba);
            if (gleba is null)
            {
                continue;
            }
            var measureBox = d.ComputeExtents([placed.Insert], context);
            if (measureBox.IsEmpty)
            {
                continue;
            }
            var parcel = gleba.State.Settings.Property?.Denominacao?.Trim() ?? string.Empty;
            var pair = BuildPairBlock(s, tr, parcel.ToUpper(Inv), gleba.Name.ToUpper(Inv), mono);
            // Dois pontos: à esquerda da tabela, centrado na sua altura, e logo acima dela; vale o primeiro que cabe no papel
            // sem cobrir outro bloco.
            Vector3d[] candidates = [new Vector3d(measureBox.Min.X - 2 - pair.Width, (measureBox.Min.Y + measureBox.Max.Y) / 2 - pair.Height / 2, 0), new Vector3d(measureBox.Min.X, measureBox.Max.Y + 1, 0)];
            // The test checks only the left and top sheet edges, because those are the sides the
            // two candidates move toward.
            var favorites = candidates.Where(c =>
            {
                var box = RectAt(c, pair);
                return box.MinX >= sheetArea.MinX && box.MaxY <= sheetArea.MaxY && !occupied.Any(other => Overlaps(other, box, 0.5));
            }).ToList();
            // A table with no free spot gets no tag. Its old tag is not kept, so it is erased as
            // stale.
            if (favorites.Count == 0)
            {
                continue;
            }
            var anchor = favorites[0];
            var rect = RectAt(anchor, pair);
            occupied.Add(rect);
            PlaceInsert(FindInsert(StringTable.ame(), gleba.State.Settings.Id, placed.Data.Id), pair, anchor, new GeoInfoData(gleba.State.Settings.Id, StringTable.ame(), anchor, false, placed.Data.Id));
        }
        foreach (var gleba in shown)
        {
            var id = gleba.State.Settings.Id;
            var info = BuildInfoBlock(s, tr, Lines(gleba, shown.Count, scale, options.InfoModel), color, mono);
            var target = viewport.ModelToPaper(Inside(gleba.State.Vertices.Select(v => v.Position).ToList()));
            var old = FindInsert(PartBlock, id, StringTable.os());
            var data = old is null ? null : Read(old);
            // A block counts as manual when it was flagged so, or when it was moved more than 0.5
            // mm from the automatic point recorded for it.
            var manual = data is not null && (data.Manual || !old!.InsertPoint.IsAlmostEqualTo(data.Auto, 0.5));
            Vector3d point;
            if (manual)
            {
                // A manual block stays where the user put it, moved only enough to keep it wholly
                // inside the viewport.
                point = ClampInside(old!.InsertPoint, info.Width, info.Height, width);
            }
            else if (old is not null && IsGoodSpot(RectAt(old.InsertPoint, info), target, width, occupied, borders, rings))
            {
                point = old.InsertPoint;
            }
            else
            {
                point = FindSpot(width, target, info.Width, info.Height, occupied, borders, rings);
            }
            var rect = RectAt(point, info);
            occupied.Add(rect);
            // For a manual block, the automatic point saved earlier is written back so the manual
            // move can still be detected next time.
            PlaceInsert(old, info, point, new GeoInfoData(id, PartBlock, manual ? data!.Auto : point, manual, string.Empty));
            // The leader starts at the point of the block rectangle closest to the target. When
            // the block covers the target, within 0.5 mm, no leader is drawn.
            var start = new Vector3d(Math.Clamp(target.X, rect.MinX, rect.MaxX), Math.Clamp(target.Y, rect.MinY, rect.MaxY), 0);
            if ((start - target).Length < 0.5)
            {
                continue;
            }
            var leaderColor = mono ? CadColor.ByBlock : color;
            // Each leader entity is reused only once, because of the keep set.
            var leader = existing.OfType<Line>().FirstOrDefault(l => Read(l) is { } found && found.Part == PartLeader && found.Gleba == id && !keep.Contains(l));
            if (leader is not null && leader.Start.IsAlmostEqualTo(start, 1e-6) && leader.End.IsAlmostEqualTo(target, 1e-6) && leader.Color == leaderColor)
            {
                keep.Add(leader);
                continue;
            }
            var line = new Line(leaderLayer, start, target) { LineWeight = new LineWeight(13), Color = leaderColor };
            line.SetAppData(DataName, Serialize(new GeoInfoData(id, PartLeader, Vector3d.Zero, false, string.Empty)));
            tr.Add(line, block);
            keep.Add(line);
            added++;
        }
        // Anything read as information but not kept in this pass is erased. That includes blocks
        // that were replaced by a new insert.
        var stale = existing.Where(e => !keep.Contains(e)).ToList();
        if (stale.Count > 0)
        {
            tr.Erase(stale, block);
        }
        if (stale.Count + added > 0)
        {
            RemoveOrphanBlocks(d, tr);
        }
        return stale.Count + added;

        Insert? FindInsert(string part, string glebaId, string table = "")
        {
            return existing.OfType<Insert>().FirstOrDefault(i => Read(i) is { } found && found.Part == part && found.Gleba == glebaId && found.Table == table && !keep.Contains(i));
        }

        void PlaceInsert(Insert? current, BlockExtent extent, Vector3d at, GeoInfoData wanted)
        {
            // The insert is left untouched only when its block, point and every stored field
            // already match. Otherwise a new insert is added, and the old one is erased later as
            // stale.
            if (current is not null && current.Block == extent.Block && current.InsertPoint.IsAlmostEqualTo(at, 1e-6) && Read(current) is { } found && found.Part == wanted.Part && found.Gleba == wanted.Gleba && found.Table == wanted.Table && found.Manual == wanted.Manual && found.Auto.IsAlmostEqualTo(wanted.Auto, 0.001))
            {
                keep.Add(current);
                return;
            }
            var insert = new Insert(leaderLayer, extent.Block, at);
            insert.SetAppData(DataName, Serialize(wanted));
            tr.Add(insert, block);
            keep.Add(insert);
            added++;
        }
    }

    /// <summary>O retângulo de inserção de uma informação com o <paramref name="point"/> e o <paramref name="info"/> dados.</summary>
    static Rect2d RectAt(Vector3d point, BlockExtent info)
    {
        return new Rect2d(point.X, point.Y, point.X + info.Width, point.Y + info.Height);
    }

    /// <summary>Se o <paramref name="a"/> e o <paramref name="b"/> têm o mesmo retângulo, tolerado o erro de decimais (0,01 m).</summary>
    static bool SameRect(Rect2d a, Rect2d b)
    {
        return Math.Abs(a.MinX - b.MinX) < 0.01 && Math.Abs(a.MinY - b.MinY) < 0.01 && Math.Abs(a.MaxX - b.MaxX) < 0.01 && Math.Abs(a.MaxY - b.MaxY) < 0.01;
    }

    /// <summary>Se os retângulos <paramref name="box"/> e <paramref name="other"/>, afastados <paramref name="gap"/>, se interceptam.</summary>
    static bool Overlaps(Rect2d box, Rect2d other, double gap)
    {
        return box.MinX < other.MaxX + gap && box.MaxX > other.MinX - gap && box.MinY < other.MaxY + gap && box.MaxY > other.MinY - gap;
    }

    /// <summary>A distância do vértice ao retângulo (zero dentro dele).</summary>
    static double DistanceTo(Rect2d box, Vector3d point)
    {
        var dx = Math.Max(Math.Max(box.MinX - point.X, 0), point.X - box.MaxX); var dy = Math.Max(Math.Max(box.MinY - point.Y, 0), point.Y - box.MaxY);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>O ponto de inserção: o do <paramref name="point"/>, encaixado no papel do <paramref name="bounds"/>, com o bloco inteiro dentro.</summary>
    /// <remarks>
    /// O canto inferior esquerdo do bloco é tomado como referência.
    /// </remarks>
    static Vector3d ClampInside(Vector3d point, double width, double height, Rect2d bounds)
    {
        // The upper bound never drops below the lower one, so a block larger than the bounds is
        // pinned to the minimum corner.
        return new Vector3d(Math.Clamp(point.X, bounds.MinX, Math.Max(bounds.MinX, bounds.MaxX - width)), Math.Clamp(point.Y, bounds.MinY, Math.Max(bounds.MinY, bounds.MaxY - height)), 0);
    }

    /// <summary>Se o retângulo <paramref name="box"/> fica certo: dentro do papel, à distância certa do <paramref name="point"/>, longe dos outros blocos, sem cruzar as divisas e fora das glebas.</summary>
    static bool IsGoodSpot(Rect2d box, Vector3d point, Rect2d bounds, List<Rect2d> occupied, List<(Vector3d Start, Vector3d End)> edges, List<List<Vector3d>> rings)
    {
        var distance = DistanceTo(box, point);
        var c = new Vector3d((box.MinX + box.MaxX) / 2, (box.MinY + box.MaxY) / 2, 0);
        // A spot is valid only if it is inside the bounds, between 8 and 60 mm from the target, at
        // least 2 mm from other rectangles, crossed by no border, and with its centre outside
        // every parcel.
        return box.MinX >= bounds.MinX && box.MaxX <= bounds.MaxX && box.MinY >= bounds.MinY && box.MaxY <= bounds.MaxY && distance >= MinLeader && distance <= MaxLeader && !occupied.Any(other => Overlaps(other, box, 2)) && !edges.Any(e => SegmentHitsRect(e.Start, e.End, box)) && !rings.Any(ring => InRing(ring, c));
    }

    /// <summary>A inserção livre mais próxima do <paramref name="point"/>, numa grade sobre o papel; na falta, uma que cai dentro de uma gleba, depois uma que cruza uma divisa, e por fim um ponto ao lado do observado.</summary>
    static Vector3d FindSpot(Rect2d bounds, Vector3d point, double width, double height, List<Rect2d> occupiedRects, List<(Vector3d Start, Vector3d End)> borderEdges, List<List<Vector3d>> rings)
    {
        var candidates = new List<(double X, double Y, double Distance)>();
        // The grid steps every 3 mm with a 2 mm margin from the edges. Spots nearer than 8 mm to
        // the target are skipped, but the 60 mm maximum is not applied here.
        for (var x = bounds.MinX + 2; x + width <= bounds.MaxX - 2; x += 3)
        {
            for (var y = bounds.MinY + 2; y + height <= bounds.MaxY - 2; y += 3)
            {
                var distance = DistanceTo(new Rect2d(x, y, x + width, y + height), point);
                if (distance >= 8)
                {
                    candidates.Add((x, y, distance));
                }
            }
        }
        // Obstacles and border edges are bucketed into 25-unit cells, so each candidate tests only
        // its neighbours instead of every rectangle and edge.
        var occupied = new Dictionary<(int X, int Y), List<int>>();
        var borders = new Dictionary<(int X, int Y), List<int>>();
        for (var index = 0; index < occupiedRects.Count; index++)
        {
            // Occupied rectangles are grown by 2 when indexed, to match the 2 mm gap used in
            // Overlaps.
            IndexRect(occupied, index, occupiedRects[index].MinX - 2, occupiedRects[index].MinY - 2, occupiedRects[index].MaxX + 2, occupiedRects[index].MaxY + 2);
        }
        for (var index = 0; index < borderEdges.Count; index++)
        {
            IndexRect(borders, index, Math.Min(borderEdges[index].Start.X, borderEdges[index].End.X), Math.Min(borderEdges[index].Start.Y, borderEdges[index].End.Y), Math.Max(borderEdges[index].Start.X, borderEdges[index].End.X), Math.Max(borderEdges[index].Start.Y, borderEdges[index].End.Y));
        }
        Vector3d? inside = null, border = null;
        // Candidates are tried nearest first. The first clean one wins, and the first one inside a
        // parcel and the first one crossing a border are kept as fallbacks, in that order of
        // preference.
        foreach (var candidate in candidates.OrderBy(c => c.Distance))
        {
            var box = new Rect2d(candidate.X, candidate.Y, candidate.X + width, candidate.Y + height);
            if (AnyIndexed(occupied, box, index => Overlaps(occupiedRects[index], box, 2)))
            {
                continue;
            }
            if (AnyIndexed(borders, box, index => SegmentHitsRect(borderEdges[index].Start, borderEdges[index].End, box)))
            {
                border ??= new Vector3d(candidate.X, candidate.Y, 0);
                continue;
            }
            if (rings.Any(ring => InRing(ring, new Vector3d((candidate.X + candidate.X + width) / 2, (candidate.Y + candidate.Y + height) / 2, 0))))
            {
                inside ??= new Vector3d(candidate.X, candidate.Y, 0);
                continue;
            }
            return new Vector3d(candidate.X, candidate.Y, 0);
        }
        // When there is no grid spot at all, the block goes 8 mm up and right of the target,
        // clamped to the bounds.
        return inside ?? border ?? ClampInside(new Vector3d(point.X + 8, point.Y + 8, 0), width, height, bounds);
    }

    /// <summary>Registra o <paramref name="index"/> em cada célula de 25 unidades que o retângulo dado toca.</summary>
    internal static void IndexRect(Dictionary<(int X, int Y), List<int>> map, int index, double minX, double minY, double maxX, double maxY)
    {
        // Math.Floor keeps negative coordinates in the right cell; a plain cast would round toward
        // zero and fold -1 and 0 into one cell.
        for (var cellX = (int)Math.Floor(minX / 25); cellX <= (int)Math.Floor(maxX / 25); cellX++)
        {
            for (var cellY = (int)Math.Floor(minY / 25); cellY <= (int)Math.Floor(maxY / 25); cellY++)
            {
                if (!map.TryGetValue((cellX, cellY), out var list))
                {
                    map[(cellX, cellY)] = list = new List<int>();
                }
                list.Add(index);
            }
        }
    }

    /// <summary>Se algum índice registrado nas células que o <paramref name="rect"/> toca passa no <paramref name="test"/>.</summary>
    internal static bool AnyIndexed(Dictionary<(int X, int Y), List<int>> map, Rect2d rect, Func<int, bool> test)
    {
        for (var cellX = (int)Math.Floor(rect.MinX / 25); cellX <= (int)Math.Floor(rect.MaxX / 25); cellX++)
        {
            for (var cellY = (int)Math.Floor(rect.MinY / 25); cellY <= (int)Math.Floor(rect.MaxY / 25); cellY++)
            {
                if (map.TryGetValue((cellX, cellY), out var list) && list.Any(test))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Se o <paramref name="point"/> está dentro do anel <paramref name="pts"/> (traçado por vértices, em papel).</summary>
    static bool InRing(IReadOnlyList<Vector3d> pts, Vector3d point)
    {
        var inside = false;
        for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
        {
            // This is an even-odd crossing test. The strict inequality on Y keeps the division
            // away from horizontal edges.
            if (((pts[i].Y > point.Y) != (pts[j].Y > point.Y)) && (point.X < (pts[i].X + (((point.Y - pts[i].Y) * (pts[j].X - pts[i].X)) / (pts[j].Y - pts[i].Y)))))
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>Se o segmento <paramref name="a"/>–<paramref name="b"/>, no papel, atravessa (ou termina dentro de) <paramref name="rect"/>.</summary>
    static bool SegmentHitsRect(Vector3d a, Vector3d b, Rect2d rect)
    {
        bool Contains(Vector3d p) => p.X >= rect.MinX && p.X <= rect.MaxX && p.Y >= rect.MinY && p.Y <= rect.MaxY;
        // A segment with an end point inside, or on the edge, always counts as a hit. The
        // bounding-box test then rejects far segments cheaply before the edge crossing tests.
        if (Contains(a) || Contains(b)) { return true; }
        if (Math.Max(a.X, b.X) < rect.MinX || Math.Min(a.X, b.X) > rect.MaxX || Math.Max(a.Y, b.Y) < rect.MinY || Math.Min(a.Y, b.Y) > rect.MaxY) { return false; }
        Vector3d[] corners = [new(rect.MinX, rect.MinY, 0), new(rect.MaxX, rect.MinY, 0), new(rect.MaxX, rect.MaxY, 0), new(rect.MinX, rect.MaxY, 0)];
        return Enumerable.Range(0, 4).Any(i => SegmentsCross(a, b, corners[i], corners[(i + 1) % 4]));
    }

    /// <summary>Se os segmentos <paramref name="a"/>–<paramref name="b"/> e <paramref name="c"/>–<paramref name="d"/> se cruzam propriamente (cada um separa as extremidades do outro).</summary>
    static bool SegmentsCross(Vector3d a, Vector3d b, Vector3d c, Vector3d d)
    {
        // Only proper crossings count. Touching or collinear cases give a zero and are not hits,
        // which the endpoint test above partly covers.
        var value = Cross(c, d, a); var a2 = Cross(c, d, b); var b2 = Cross(a, b, c); var d2 = Cross(a, b, d); return ((value > 0 && a2 < 0) || (value < 0 && a2 > 0)) && ((b2 > 0 && d2 < 0) || (b2 < 0 && d2 > 0));
    }

    /// <summary>O produto vetorial de <paramref name="origin"/>→<paramref name="first"/> por <paramref name="origin"/>→<paramref name="second"/>, no plano.</summary>
    internal static double Cross(Vector3d origin, Vector3d first, Vector3d second)
    {
        return (first.X - origin.X) * (second.Y - origin.Y) - (first.Y - origin.Y) * (second.X - origin.X);
    }

    /// <summary>O centro de gravidade da região do <paramref name="pts"/>; se ele cai fora dela, o meio do trecho interior mais largo na sua altura.</summary>
    public static Vector3d Inside(IReadOnlyList<Vector3d> pts)
    {
        if (pts.Count == 0)
        {
            return Vector3d.Zero;
        }
        double area = 0, x = 0, y = 0;
        for (var index = 0; index < pts.Count; index++)
        {
            // This is the shoelace sum for twice the signed area and the centroid moments. Closing
            // the ring through the modulo makes the vertex order irrelevant.
            var point = pts[index]; var next = pts[(index + 1) % pts.Count]; var (Item1, Item2) = (point, next); var cross = (Item1.X * Item2.Y) - (Item2.X * Item1.Y); area += cross; x += (Item1.X + Item2.X) * cross; y += (Item1.Y + Item2.Y) * cross;
        }
        // A degenerate ring with about zero area falls back to the average of its vertices.
        var center = Math.Abs(area) > 1e-12 ? new Vector3d(x / (3 * area), y / (3 * area), 0) : new Vector3d(pts.Average(p => p.X), pts.Average(p => p.Y), 0);
        List<double> intersections = [];
        for (var index = 0; index < pts.Count; index++)
        {
            var point = pts[index];
            var next = pts[(index + 1) % pts.Count];
            var (Item1, Item2) = (point, next);
            if ((Item1.Y > center.Y) != (Item2.Y > center.Y))
            {
                intersections.Add(Item1.X + ((center.Y - Item1.Y) * (Item2.X - Item1.X) / (Item2.Y - Item1.Y)));
            }
        }
        intersections.Sort();
        // Fewer than two crossings at the centroid's height means there is no span to test, so the
        // centroid is returned as is.
        if (intersections.Count < 2)
        {
            return center;
        }
        for (var index = 0; index + 1 < intersections.Count; index += 2)
        {
            if (center.X >= intersections[index] && center.X <= intersections[index + 1])
            {
                return center;
            }
        }
        // For a concave shape whose centroid falls outside, the midpoint of the widest inside span
        // at that height is used. For example, spans [0,2] and [5,11] give x = 8.
        var widest = Enumerable.Range(0, intersections.Count / 2).MaxBy(i => intersections[(2 * i) + 1] - intersections[2 * i]);
        return new Vector3d((intersections[2 * widest] + intersections[(2 * widest) + 1]) / 2, center.Y, 0);
    }

    /// <summary>Apaga os blocos da informação que nenhuma inserção do modelo ou das folhas usa mais, e registra o apagamento.</summary>
    internal static void RemoveOrphanBlocks(Document d, Transaction tr)
    {
        // Inserts in the model space and in every layout are counted, not only the sheet, before a
        // block is judged orphaned.
        var names = new[] { d.ModelSpace }.Concat(d.Layouts.Select(l => l.Block)).SelectMany(b => b.Entities).OfType<Insert>().Select(i => i.Block).ToHashSet();
        // Only blocks with the info prefix are removed. Pair blocks carry another prefix and are
        // never removed here.
        foreach (var block in d.Blocks.Where(b => b.Name.StartsWith(BlockPrefix, StringComparison.Ordinal) && !names.Contains(b)).ToList())
        {
            d.Blocks.Remove(block);
            // Recording the removal lets the transaction undo it by adding the block back, and
            // redo it by removing it again.
            tr.Record(() => d.Blocks.Add(block), () => d.Blocks.Remove(block), false);
        }
    }

    /// <summary>Refaz as informações depois de uma transação que mexeu no desenho do <paramref name="s"/>.</summary>
    /// <remarks>
    /// Nada faz quando o desenho não tem folha, ou quando a transação só mexeu em máscaras e em chamadas da informação.
    /// </remarks>
    public static void Follow(Transaction tr, EditorSession s)
    {
        var d = s.Document;
        if (d.Layouts.All(layout => !GeoSheet.IsSheet(layout)))
        {
            return;
        }
        var touched = tr.TouchedEntities.Concat(tr.AddedEntities).ToList();
        // A change made only to masks or to the leaders themselves does not trigger a refresh.
        // This keeps a refresh from re-triggering itself through its own leaders.
        if (touched.Count == 0 || touched.All(e => GeoSheetMasks.IsMask(e) || e is Line && Read(e) is not null))
        {
            return;
        }
        Refresh(s, tr);
    }

    /// <summary>
    /// Aplica sobre as opções as operações do <paramref name="text"/>, separadas por <c>;</c>.
    /// </summary>
    /// <remarks>
    /// Cada operação liga ou desliga a informação, volta ao padrão, ou define a cor ou o modelo do texto (estas duas pedem um
    /// valor depois de <c>=</c> e também ligam a informação).
    /// </remarks>
    public static GeoSheetOptions Apply(GeoSheetOptions o, string text)
    {
        foreach (var op in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var sep = op.IndexOf('=', StringComparison.Ordinal);
            // Operation names are folded before matching, so differences in accents or case do not
            // matter. Only the name is folded, never the value.
            var value = JalteTia.Geo.Projections.CoordinateSystems.Fold((sep > 0 ? op[..sep].Trim() : op));
            var param = sep > 0 ? op[(sep + 1)..].Trim() : string.Empty;
            o = value switch
            {
                _ when value == StringTable.SX() || value == StringTable.aVR() || value == StringTable.GetString210() || value == StringTable.BnQ() => o with { Info = true },
                _ when value == StringTable.Bnq() || value == StringTable.wx() || value == StringTable.Bfq() || value == StringTable.aVZ() => o with { Info = false },
                "padrao" => o with { InfoColor = string.Empty, InfoModel = null },
                "cor" when sep > 0 => o with { Info = true, InfoColor = param.Length == 0 ? string.Empty : CheckColor(param) },
                _ when sep > 0 && value == StringTable.GetString1042() => o with { Info = true, InfoModel = param.Length == 0 ? null : param.Replace(@"\n", "\n", StringComparison.Ordinal) },
                _ => throw new ArgumentException("Opção de informação desconhecida: '" + op + "'. Use --info, info, texto=… ou cor=…."),
            };
        }
        return o;
    }

    /// <summary>
    /// O JSON da informação de um documento: a existência e as opções (os valores padrão quando o documento não tem uma folha).
    /// </summary>
    public static JsonObject Describe(Document d)
    {
        var o = GeoSheet.Current(d);
        return new JsonObject
        {
            ["info"] = o?.Info ?? true,
            ["cor"] = o?.InfoColor is { Length: > 0 } color ? color : DefaultColor,
            [StringTable.GetString1042()] = o?.InfoModel ?? DefaultModel,
            ["pilares"] = new JsonArray(Placed(d).Where(x => x.Data.Part == PartBlock && x.Entity is Insert).Select(x => (JsonNode)new JsonObject { ["id"] = x.Data.Gleba, ["manual"] = x.Data.Manual, ["textos"] = new JsonArray(Texts((Insert)x.Entity).Select(t => (JsonNode)t).ToArray()) }).ToArray()),
        };
    }
}

/*
 * Builds, measures, stores and places the cards that show each neighbouring owner along a parcel
 * perimeter. Attributes turns a side and a style into tag/value pairs, MeasureCard sizes them and
 * may split the name over two lines, and CardBlock draws a matching block definition that is
 * reused by a hashed name; LookOf bundles block, values and size. Draw walks every group of a
 * perimeter state, chooses a scale and layer per stretch, finds free spots with AutoPosition, and
 * rewrites or creates inserts, erasing card inserts it did not reach. Per-card settings live as
 * JSON app data on each insert, through Read and Write; the Set* editors change them in a
 * transaction through Update, which then re-arranges the labels.
 */
namespace JalteTia.Assistant.Engineering;

using System.Globalization;
using System.Text.Json.Nodes;
using global::Localization;
using global::JalteTia.Assistant.Mcp;
using global::JalteTia.Core.Colors;
using global::JalteTia.Core.Entities;
using global::JalteTia.Core.Geometry;
using global::JalteTia.Core.Hatching;
using global::JalteTia.Core.Model;
using global::JalteTia.Core.Model.Editing;
using global::JalteTia.Core.Text;
using global::JalteTia.Editor;
using global::JalteTia.Editor.Input;
using global::JalteTia.Editor.Scripting;

/// <summary>Cartão de confrontante do assistente: parcela - matrícula - CNS.</summary>
public static partial class GeoConfrontanteCard
{
    public const string RecordName = "UMB_GEO_CARTAO";
    public const string BlockPrefix = "UMB_CONFRONTANTE_";
    /// <summary>
    /// Card width used by layouts that WidthOf does not list, and the fallback width when a
    /// registered block has no measurable extents.
    /// </summary>
    public const double Width = 70.0;

    /// <summary>
    /// Text height of the label and value attributes in table rows.
    /// </summary>
    private const double Row = 2.0;
    private const double TitleRow = 2.8;          // passo entre as linhas de campo
    /// <summary>
    /// BuildTarja adds the name-split shift to this to get the height of the name band.
    /// </summary>
    private const double Heading = 4.2;           // faixa do nome na tarja
    internal const double ColumnPadding = 4.0;
    /// <summary>
    /// Initial value of MaxWidthMm; it is in paper units and is divided by the body text ratio
    /// before it is compared with block widths.
    /// </summary>
    public const double DefaultMaxWidthMm = 90.0;
    /// <summary>
    /// Tag of the second name line, which MeasureCard inserts right after the name when it splits a
    /// long name.
    /// </summary>
    public const string SecondNameTag = "CONFRONTANTE_2";
    /// <summary>
    /// In the table layout, the offset from the card top to the first row line, and the first term
    /// of the table height in CardHeight.
    /// </summary>
    private const double Gap = 5.2;               // vão entre título e campos
    /// <summary>
    /// Rounds up to the next multiple of 0.5, e.g. 61.2 gives Ceiling(122.4)/2 = 61.5, while 61.5
    /// stays 61.5.
    /// </summary>
    internal static double RoundToHalf(double v) => Math.Ceiling(v * 2.0) / 2.0;
    private const double MetaGap = 4.0;
    /// <summary>
    /// X of the table's vertical rule, between the label column at 1.2 and the value column at
    /// 29.2.
    /// </summary>
    private const double Divide = 28;             // separador da tabela
    /// <summary>
    /// SetFactor rejects factors outside MinFactor..MaxFactor.
    /// </summary>
    public const double MinFactor = 0.25;
    public const double MaxFactor = 4.0;
    public const string UndoName = "CARTAOCONFRONTANTE";
    /// <summary>
    /// Grey is used for the tarja rules and the role line, DimGrey for the solid tarja band, and
    /// White for the name over that band.
    /// </summary>
    private static readonly CadColor Grey = CadColor.FromIndex(8);
    private static readonly CadColor DimGrey = CadColor.FromIndex(250);
    private static readonly CadColor White = CadColor.FromRgb(255, 255, 255);
    /// <summary>
    /// Fictitious side that Sample uses when no side is given; its fields use ordinal ordering.
    /// </summary>
    public static readonly GeoSide SampleSide = new()
    {
        Name = "DESPERSA SC 12.2",
        Kind = GeoPerimeter.KindKeys[0],
        Matricula = "12.345",
        Cns = "123456",
        Fields = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["TIPO"] = "RESIDENCIAL",
            ["FRAÇÃO"] = "6,2664 ALQUEIRES",
            ["CÓD. CR"] = "1.543-16-05-2005-03-00207-035",
            [StringTable.kI()] = StringTable.BKh()
        }
    };

    /// <summary>
    /// Tag/value pairs for one card, always starting with the name. Each style row gives an id, a
    /// label and a value; the tag is the id in upper case. Table layouts keep the label on its own
    /// tag (tag plus LabelSuffix) so it can sit in the left column, while other layouts join label
    /// and value with InlineSeparator, or show the value alone when the label is empty. Only tarja
    /// layouts add the subject lines and the signature caption.
    /// </summary>
    public static List<(string Tag, string Value)> Attributes(GeoSide side, GeoCardStyle style)
    {
        var result = new List<(string Tag, string Value)> { (GeoConfrontanteFields.Nome, side.Name) };
        foreach (var (id, label, correction) in GeoCardStyles.Rows(side, style))
        {
            var tag = id.ToUpperInvariant();
            if (style.Layout == GeoCardLayout.Tabela)
            {
                result.Add((tag + GeoConfrontanteFields.LabelSuffix, label));
                result.Add((tag, correction));
            }
            else
            {
                result.Add((tag, label.Length > 0 ? label + GeoConfrontanteFields.InlineSeparator + correction : correction));
            }
        }
        // The subject and signature tags below are drawn only by BuildTarja, so other layouts stop
        // here.
        if (!GeoCardStyles.IsTarja(style.Layout)) return result;
        var (name, surname) = ConfrontanteFields.Subject(side);
        if (name.Length > 0) result.Add((GeoConfrontanteFields.Para, name));
        if (surname.Length > 0) result.Add((GeoConfrontanteFields.Para2, surname));
        // The signature caption appears only when the Indefinido field has a value, and it uses
        // the AverbarParaPara text or else the tarja placeholder.
        if (ConfrontanteFields.Get(side, GeoConfrontanteFields.Indefinido).Length > 0)
            result.Add((GeoConfrontanteFields.Averbar, ConfrontanteFields.Get(side, GeoConfrontanteFields.AverbarParaPara) is { Length: > 0 } t ? t : GeoTarja.Placeholder));
        return result;
    }

    /// <summary>
    /// Card ready to insert. Width and Height are in unscaled block units, and Corner is the
    /// top-left of the drawing relative to the block base point. Draw inserts at anchor minus
    /// Corner times the scale so that the top-left lands on the anchor.
    /// </summary>
    public sealed record Look(BlockDefinition Block, IReadOnlyDictionary<string, string> Values,
        double Width, double Height, Vector3d Corner);

    /// Cartão de cada confrontante, antes de virar bloco.
    public static Look LookOf(EditorSession s, Transaction? tr, GeoSide side, GeoCardStyle style)
    {
        // Registered-block styles take the user's drawing as is; built styles are measured and
        // drawn from the side's texts.
        var d = s.Document;
        if (style.Layout == GeoCardLayout.Bloco && d.Blocks[style.Block] is { } registered)
        {
            // Every variable attribute of the registered block gets a value: the side value for
            // the key that style.Map gives that tag, or an empty string when the tag is not
            // mapped.
            var values = registered.VariableAttributes
                .ToDictionary(a => a.Tag, a => style.Map.TryGetValue(a.Tag, out var key) ? GeoCardStyles.Value(side, key) : string.Empty, StringComparer.Ordinal);
            // Extents leave out attribute definitions so that their placeholder text does not set
            // the card size; they are only used when the block holds nothing else.
            var ext = d.ComputeExtents(registered.Entities.Where(e => e is not AttributeDefinition));
            if (ext.IsEmpty) ext = d.ComputeExtents(registered.Entities);
            // Corner is (min X minus base X, max Y minus base Y), which is the top-left of the
            // drawing measured from the insertion base.
            if (!ext.IsEmpty)
                return new(registered, values, ext.Max.X - ext.Min.X, ext.Max.Y - ext.Min.Y,
                           new(ext.Min.X - registered.BasePoint.X, ext.Max.Y - registered.BasePoint.Y, 0));
            // A block with no extents gets a Width by 10 box anchored at its base point.
            return new(registered, values, Width, 10, Vector3d.Zero);
        }
        // O cartão construído não resolve a chave nativa: vira a predefinição.
        if (style.Layout == GeoCardLayout.Bloco) style = GeoCardStyles.Factory[0];
        // MeasureCard may split the name and insert SecondNameTag into texts, so tags and values
        // must be read from texts after the measuring, never before.
        var texts = Attributes(side, style);
        var size = MeasureCard(d, s.TextMeasurer, GeoTextStyles.Style(d, tr, GeoTextKind.ConfrontanteTitulo),
            GeoTextStyles.Style(d, tr, GeoTextKind.Confrontante), style.Layout, texts);
        var tags = texts.Select(t => t.Tag).ToList();
        var block = CardBlock(s, tr, style, tags, size);
        return new(block, texts.ToDictionary(t => t.Tag, t => t.Value, StringComparer.Ordinal),
                   size.Width, CardHeight(style.Layout, tags, size.Extra), Vector3d.Zero);
    }

    /// <summary>
    /// Shared static setting read by every MeasureCard call; it holds paper units, not block units.
    /// </summary>
    public static double MaxWidthMm { get; set; } = DefaultMaxWidthMm;

    /// Recuo, altura e folga do nome em cada disposição.
    private static (double Left, double Height, double Right) Metrics(GeoCardLayout r) => r switch
    {
        GeoCardLayout.Simples => (10.0, 2.6, 1.0),
        GeoCardLayout.Compacto => (0.0, 2.2, 1.0),
        GeoCardLayout.Tabela => (1.4, 2.4, 1.4),
        _ => (2.96, 2.4, 2.4)
    };

    /// <summary>
    /// Left inset and text height of the body rows per layout; the table inset 29.2 matches the
    /// value column that Build uses.
    /// </summary>
    private static (double Left, double Height) Inset(GeoCardLayout r) => r switch
    {
        GeoCardLayout.Simples => (10.0, 2.0),
        GeoCardLayout.Compacto => (0.0, 1.8),
        GeoCardLayout.Tabela => (29.2, 2.0),
        _ => (1.2, 2.0)
    };

    /// Mede o cartão antes de virar bloco. Quebra o nome em duas linhas quando
    /// passa de <see cref="MaxWidthMm"/>.
    private static CardSize MeasureCard(Document d, ITextMeasurer measure, TextStyle? title, TextStyle? body,
        GeoCardLayout layout, List<(string Tag, string Value)> attributes)
    {
        // Block units are paper units divided by the body text ratio; head scales title heights by
        // the title-to-body ratio.
        var ratio = GeoTextStyles.Ratio(d, GeoTextKind.Confrontante);
        var head = GeoTextStyles.Ratio(d, GeoTextKind.ConfrontanteTitulo) / ratio;
        var baseWidth = WidthOf(layout);
        // The width limit never falls below the layout's base width, e.g. a 90 limit at ratio 1.5
        // gives 60, so a Simples card keeps 60 and a tarja card keeps 70.
        var maxWidth = Math.Max(baseWidth, MaxWidthMm / ratio);
        var (nameLeft, nameHeight, nameRight) = Metrics(layout);
        var (left, bodyHeight) = Inset(layout);
        // Empty text measures as zero; a missing style is measured with width factor 1.
        double Title(string text, double height) =>
            text.Length == 0 ? 0 : measure.MeasureWidth(text, title, height * head, title is null ? 1 : GeoTextStyles.WidthOf(title));
        double Body(string text, double height) =>
            text.Length == 0 ? 0 : measure.MeasureWidth(text, body, height, body is null ? 1 : GeoTextStyles.WidthOf(body));
        // Each attribute can only widen the card beyond its base width. Name width is handled
        // below. The subject line adds a 1.7 left and 1.2 right margin around title text at height
        // 2.6, the role line does the same with body text at 2.0, and the centred signature
        // caption and the table labels (which sit in a fixed left column) add nothing. Every other
        // row adds the layout inset plus 1.2.
        var width = baseWidth;
        foreach (var (tag, value) in attributes)
            width = Math.Max(width,
                tag == GeoConfrontanteFields.Nome ? 0
                : tag == GeoConfrontanteFields.Para ? 1.7 + Title(value, 2.6) + 1.2
                : tag == GeoConfrontanteFields.Para2 ? 1.7 + Body(value, 2.0) + 1.2
                : tag == GeoConfrontanteFields.Averbar ? 0
                : layout == GeoCardLayout.Tabela && tag.EndsWith(GeoConfrontanteFields.LabelSuffix, StringComparison.Ordinal) ? 0
                : left + Body(value, bodyHeight) + 1.2);
        // When there is no name attribute the name text is empty and measures as zero.
        var subject = attributes.FindIndex(t => t.Tag == GeoConfrontanteFields.Nome);
        var subjectText = subject < 0 ? string.Empty : attributes[subject].Value;
        var single = nameLeft + Title(subjectText, nameHeight) + nameRight;
        // A name that fits on one line sets no extra height. The result is capped at maxWidth, so
        // a row wider than the limit is cut back, e.g. rows at 72, name at 65 and limit 90 give
        // 72.
        if (single <= maxWidth) return new(RoundToHalf(Math.Min(maxWidth, Math.Max(width, single))), 0);

        // Quebra no espaço que deixa a linha mais longa o mais curta possível.
        var spaces = Enumerable.Range(1, Math.Max(0, subjectText.Length - 2)).Where(i => subjectText[i] == ' ').ToList();
        // A long name with no usable space stays on one line, and the width is still capped at
        // maxWidth.
        if (spaces.Count == 0) return new(RoundToHalf(Math.Min(maxWidth, Math.Max(width, single))), 0);
        // OrderBy is stable, so when two cuts give the same longest half, the earlier space wins.
        var cut = spaces.OrderBy(i => Math.Max(Title(subjectText[..i].TrimEnd(), nameHeight),
            Title(subjectText[(i + 1)..].TrimStart(), nameHeight))).First();
        var upper = subjectText[..cut].TrimEnd();
        var lower = subjectText[(cut + 1)..].TrimStart();
        // The caller's list changes here: the name becomes the upper half and the lower half
        // follows it under SecondNameTag.
        attributes[subject] = (GeoConfrontanteFields.Nome, upper);
        attributes.Insert(subject + 1, (SecondNameTag, lower));
        var broken = nameLeft + Math.Max(Title(upper, nameHeight), Title(lower, nameHeight)) + nameRight;
        // Extra is the spacing of the second name line, 1.45 times the scaled name height; for a
        // tarja at head 1 that is 2.4 × 1.45 = 3.48. Every later row is moved down by this amount.
        return new(RoundToHalf(Math.Min(maxWidth, Math.Max(width, broken))), nameHeight * head * 1.45);
    }

    /// <summary>
    /// Card size in paper units, scaled by the body text ratio. No session or transaction is needed
    /// because the text is measured with ApproximateTextMeasurer and the document's existing text
    /// styles.
    /// </summary>
    public static (double Width, double Height) SizeOf(Document d, GeoSide side, GeoCardStyle style)
    {
        var ratio = GeoTextStyles.Ratio(d, GeoTextKind.Confrontante);
        // Bloco da cartela: tamanho do próprio desenho.
        if (style.Layout == GeoCardLayout.Bloco && d.Blocks[style.Block] is { } registered)
        {
            // Registered blocks are sized from their non-attribute entities only, with a Width by
            // 10 fallback.
            var ext = d.ComputeExtents(registered.Entities.Where(e => e is not AttributeDefinition));
            if (!ext.IsEmpty) return ((ext.Max.X - ext.Min.X) * ratio, (ext.Max.Y - ext.Min.Y) * ratio);
            return (Width * ratio, 10.0 * ratio);
        }
        // A Bloco style whose block is not in the document is measured as the first factory style,
        // just as LookOf draws it.
        if (style.Layout == GeoCardLayout.Bloco) style = GeoCardStyles.Factory[0];
        var texts = Attributes(side, style);
        var size = MeasureCard(d, ApproximateTextMeasurer.Instance, d.TextStyles[GeoTextStyles.NameOf(GeoTextKind.ConfrontanteTitulo)],
            d.TextStyles[GeoTextStyles.NameOf(GeoTextKind.Confrontante)], style.Layout, texts);
        var widthMeasured = size.Width * ratio;
        var layout = style.Layout;
        var tags = new List<string>();
        // Tags are collected after MeasureCard, so a split name's second line counts toward the
        // height.
        foreach (var (tag, _) in texts) tags.Add(tag);
        return (widthMeasured, CardHeight(layout, tags, size.Extra) * ratio);
    }

    /// Altura do cartão no papel: da borda alta até a baixa.
    private static double CardHeight(GeoCardLayout layout, IReadOnlyList<string> attributes, double extra)
    {
        // Simples and Compacto heights run from the top edge to the last row baseline plus a
        // bottom margin. For 3 rows, Simples gives 1.2 − (−6.6 − 2 × 2.8) = 13.4 and Compacto
        // gives 0.9 − (−5.0 − 2 × 2.5) = 10.9. Table gives 5.2 + 3 × 4 = 17.2. Tarja layouts take
        // the height from DividerLayoutOf. The name-split extra is added on top in every layout.
        var shown = Rows(layout, attributes).Count;
        var subject = extra;
        return subject + layout switch
        {
            GeoCardLayout.Simples => shown == 0 ? 4.0 : 1.2 - SimpleRowY(shown - 1),
            GeoCardLayout.Compacto => shown == 0 ? 3.2 : 0.9 - CompactRowY(shown - 1),
            GeoCardLayout.Tabela => Gap + shown * 4.0,
            _ => DividerLayoutOf(shown, attributes, 0).Height
        };
    }

    // --- bloco ---

    /// Importa um desenho como bloco; desfazer remove as camadas, estilos,
    /// tipos de linha e blocos que a importação trouxe.
    public static BlockDefinition ImportBlock(Transaction tr, Document d, Document source, string name)
    {
        // Snapshots of the layers, text styles, line types and blocks are taken before the import,
        // so after it the new items can be found by set difference.
        var before = new HashSet<Layer>(d.Layers);
        var beforeText = new HashSet<TextStyle>(d.TextStyles);
        var beforeLineType = new HashSet<LineType>(d.LineTypes);
        var beforeBlock = new HashSet<BlockDefinition>(d.Blocks);
        var block = DrawingExtractor.ImportAsBlock(d, source, name);
        var layers = d.Layers.Where(x => !before.Contains(x)).ToList();
        var texts = d.TextStyles.Where(x => !beforeText.Contains(x)).ToList();
        var lines = d.LineTypes.Where(x => !beforeLineType.Contains(x)).ToList();
        var blocks = d.Blocks.Where(x => !beforeBlock.Contains(x)).ToList();
        // The captured lists are fixed here, so repeated undo and redo remove and re-add the same
        // objects.
        tr.Record(() => { layers.ForEach(x => d.Layers.Remove(x)); texts.ForEach(x => d.TextStyles.Remove(x)); lines.ForEach(x => d.LineTypes.Remove(x)); blocks.ForEach(x => d.Blocks.Remove(x)); },
            () => { layers.ForEach(x => d.Layers.Add(x)); texts.ForEach(x => d.TextStyles.Add(x)); lines.ForEach(x => d.LineTypes.Add(x)); blocks.ForEach(x => d.Blocks.Add(x)); });
        return block;
    }

    /// Espaço de desenho para a mostra: cartão com valores fictícios.
    public static Document Sample(GeoCardStyle style, Document? source = null, GeoSide? side = null)
    {
        // The preview document is new. A registered block is copied into it first, with its
        // entities imported from the source, so that LookOf can find it by name.
        var d = new Document();
        if (style.Layout == GeoCardLayout.Bloco && source?.Blocks[style.Block] is { } registered)
        {
            var copy = new BlockDefinition(registered.Name) { BasePoint = registered.BasePoint, Units = registered.Units };
            foreach (var e in DrawingExtractor.ImportEntities(d, source, registered.Entities)) copy.Entities.Add(e);
            d.Blocks.Add(copy);
        }
        // The session from ScriptRunner has no transaction, so CardBlock adds its block straight
        // to the document.
        using var ss = new ScriptRunner(d);
        var card = LookOf(ss.Session, null, side ?? SampleSide, style);
        var layer = d.Layers[LayerName] ?? d.DefaultLayer;
        // The insert goes at minus Corner, which puts the card's top-left at the origin;
        // attributes without values get an empty string.
        var ins = Subdivision2.BlockTools.CreateBlockInsert(ss.Session, layer, card.Block, -card.Corner, 1, 0, a => card.Values.GetValueOrDefault(a, string.Empty));
        // The insert is not added through a transaction here, so its handle is allocated directly.
        ins.Handle = d.AllocateHandle();
        d.ModelSpace.Entities.Add(ins);
        return d;
    }

    /// <summary>
    /// Minimum card width per layout in block units; every other layout, the tarjas included, uses
    /// Width.
    /// </summary>
    public static double WidthOf(GeoCardLayout layout) => layout switch
    {
        GeoCardLayout.Simples => 60,
        GeoCardLayout.Compacto => 45,
        GeoCardLayout.Tabela => 80,
        _ => Width
    };

    /// <summary>
    /// Simples row baselines step down by TitleRow from −6.6: rows 0, 1 and 2 sit at −6.6, −9.4 and
    /// −12.2.
    /// </summary>
    private static double SimpleRowY(int i) => -6.6 - i * TitleRow;

    /// <summary>
    /// Compacto row baselines step down by 2.5 from −5.0.
    /// </summary>
    private static double CompactRowY(int i) => -5.0 - i * 2.5;

    /// Campos que viram linhas: sem nome, assunto, assinatura e, na tabela, sem rótulos.
    private static List<string> Rows(GeoCardLayout layout, IEnumerable<string> tags) => tags.Where(t =>
        !(t == GeoConfrontanteFields.Nome || t == SecondNameTag || t == GeoConfrontanteFields.Para
          || t == GeoConfrontanteFields.Para2 || t == GeoConfrontanteFields.Averbar)
        && (layout != GeoCardLayout.Tabela || !t.EndsWith(GeoConfrontanteFields.LabelSuffix, StringComparison.Ordinal))).ToList();

    /// <summary>
    /// Yields every model-space insert that Read accepts, lazily, along with its stored name.
    /// </summary>
    public static IEnumerable<(Insert Card, string Name)> Cards(Document d)
    {
        foreach (var insert in d.ModelSpace.Entities.OfType<Insert>())
            if (Read(insert) is { } data)
                yield return (insert, data.Name);
    }

    /// <summary>
    /// Read cannot return null here, because Cards yields only inserts that Read accepted; cards
    /// are kept when their gleba id equals the state's settings id.
    /// </summary>
    public static IEnumerable<(Insert Card, string Name)> Cards(Document d, GeoState state) =>
        Cards(d).Where(c => Read(c.Card)!.Gleba == state.Settings.Id);

    /// <summary>
    /// Uses the first perimeter polyline whose settings id matches the card's gleba, and otherwise
    /// whatever GeoPerimeter.Read gives for a null polyline.
    /// </summary>
    public static GeoState? StateOf(Document d, CardData card) =>
        GeoGlebas.Polylines(d).Select(p => GeoPerimeter.Read(d, p)).FirstOrDefault(s => s?.Settings.Id == card.Gleba)
        ?? GeoPerimeter.Read(d, null);

    /// <summary>
    /// Returns null when the entity is not an insert, has no card app data, holds JSON that is not
    /// an object, or has no name. Text that is not valid JSON makes JsonNode.Parse throw.
    /// </summary>
    public static CardData? Read(Entity e)
    {
        if (e is not Insert || e.GetAppData(StringTable.Bjw()) is not { } json
            || JsonNode.Parse(json) is not JsonObject o || (string?)o[StringTable.lT()] is not { } name)
            return null;
        // The factor defaults to 1.0 when it is absent, not a number, or not positive.
        var factor = o[StringTable.BjX()] is JsonValue f && f.TryGetValue<double>(out var value) && value > 0 ? value : 1.0;
        // The automatic position is read only from a two-element array, with Z set to 0.
        Vector3d? auto = o[StringTable.Xk()] is JsonArray { Count: 2 } point ? new Vector3d((double)point[0]!, (double)point[1]!, 0) : null;
        // A missing stretch stays null, and callers then treat the card as belonging to the
        // group's longest stretch.
        int? stretch = o[StringTable.Wp()] is JsonValue sv && sv.TryGetValue<int>(out var st) ? st : null;
        // Copy is true only for a JSON boolean true.
        var copy = o[StringTable.aBP()] is JsonValue cv && cv.TryGetValue<bool>(out var isCopy) && isCopy;
        // An empty style string is turned into null, which means the default style.
        var style = (string?)o[StringTable.nI()];
        return new CardData(name, stretch, copy, factor, auto, (string?)o[StringTable.GetString1031()] ?? string.Empty,
            style is { Length: > 0 } ? style : null)
        {
            // JSON null values among the free texts become empty strings.
            Free = o[StringTable.Bjx()] is JsonObject free
                ? free.ToDictionary(p => p.Key, p => (string?)p.Value ?? string.Empty, StringComparer.Ordinal)
                : null
        };
    }

    /// <summary>
    /// The whole JSON is rebuilt from data and the group colour, so any key that CardData does not
    /// carry is dropped. Default values are left out: an empty gleba, a null stretch, copy false, a
    /// factor within 1e-9 of 1, a null auto point, a null style and empty free texts. The factor is
    /// rounded to 4 decimals and the auto point to 6.
    /// </summary>
    public static void Write(Insert insert, CardData data, int color)
    {
        var json = new JsonObject { [StringTable.lT()] = data.Name, [StringTable.sa()] = color };
        if (data.Gleba.Length > 0) json[StringTable.GetString1031()] = data.Gleba;
        if (data.Stretch is { } stretch) json[StringTable.Wp()] = stretch;
        if (data.Copy) json[StringTable.aBP()] = true;
        if (Math.Abs(data.Factor - 1) > 1e-9) json[StringTable.BjX()] = Math.Round(data.Factor, 4);
        if (data.Auto is { } auto) json[StringTable.Xk()] = new JsonArray(Math.Round(auto.X, 6), Math.Round(auto.Y, 6));
        if (data.Style is { } style) json[StringTable.nI()] = style;
        if (data.Free is { Count: > 0 } free)
            json[StringTable.Bjx()] = new JsonObject(free.Select(p => KeyValuePair.Create<string, JsonNode?>(p.Key, p.Value)));
        insert.SetAppData(StringTable.Bjw(), json.ToJsonString(AssistantJson.Options));
    }

    /// <summary>
    /// Groups are matched to the card by name, ignoring case.
    /// </summary>
    public static GeoConfrontanteGroup? GroupOf(GeoState state, CardData card) =>
        GeoPerimeter.Groups(state).FirstOrDefault(g => string.Equals(g.Name, card.Name, StringComparison.OrdinalIgnoreCase));

    public static string? SetFactor(EditorSession s, Insert card, double factor, string undoName = UndoName)
    {
        // The check also rejects NaN, which passes both comparisons. The error text prints the
        // bounds in the culture and format that StringTable gives.
        if (factor < MinFactor || factor > MaxFactor || double.IsNaN(factor))
        {
            var culture = CultureInfo.GetCultureInfo(StringTable.kc());
            return StringTable.BjY() + MinFactor.ToString(StringTable.kB(), culture) + StringTable.KP()
                + MaxFactor.ToString(StringTable.kB(), culture) + StringTable.GetString165();
        }
        // Update returns null on success or an error message; group.Color is written so the card
        // keeps its group colour.
        return Update(s, card, undoName, (tr, _, group, data) =>
        {
            tr.Modify(card);
            Write(card, data with { Factor = factor }, group.Color);
        });
    }

    /// Move o cartão para outro trecho; o cartão que ocupava o trecho troca de lugar com ele.
    public static string? SetStretch(EditorSession s, Insert card, int stretch, string undoName = UndoName) =>
        Update(s, card, undoName, (tr, state, group, data) =>
        {
            // The FormatException is caught by Update, which aborts the transaction and returns
            // the message; the text differs when the group has exactly one stretch.
            if (stretch < 0 || stretch >= group.Stretches.Count)
                throw new FormatException(group.Stretches.Count != 1
                    ? $"{StringTable.GetString103()}{group.Name}{StringTable.ti()}{group.Stretches.Count}{StringTable.cUO()}{group.Stretches.Count}{StringTable.GetString165()}"
                    : StringTable.GetString103() + group.Name + StringTable.cUo());
            // A card with no stretch stored counts as sitting on the longest stretch.
            var longest = LongestStretch(state, group);
            var current = data.Stretch.GetValueOrDefault(longest);
            // Only originals swap places. A copy moves alone and leaves the original on the target
            // stretch where it is.
            if (!data.Copy)
            {
                // Another original of the same group already on the target stretch gets this
                // card's old stretch, so each stretch keeps a single original.
                var other = Cards(s.Document, state).Select(c => (c.Card, Data: Read(c.Card)!))
                    .FirstOrDefault(c => !ReferenceEquals(c.Card, card) && !c.Data.Copy
                        && string.Equals(c.Data.Name, group.Name, StringComparison.OrdinalIgnoreCase)
                        && c.Data.Stretch.GetValueOrDefault(longest) == stretch);
                if (other.Card is not null && other.Data is not null)
                {
                    tr.Modify(other.Card);
                    // Auto is cleared on both cards, so Draw keeps no earlier manual offset and
                    // places them at their new automatic positions.
                    Write(other.Card, other.Data with { Stretch = current, Auto = null }, group.Color);
                }
            }
            tr.Modify(card);
            Write(card, data with { Stretch = stretch, Auto = null }, group.Color);
        });

    public static string? SetData(EditorSession s, string name, GeoSide data, string undoName = UndoName, GeoState? gleba = null)
    {
        // A blank name is rejected with a message; the stored name is trimmed.
        if (data.Name.Trim().Length == 0) return StringTable.BjZ();
        // Without an explicit gleba the default perimeter is edited; otherwise the given state's
        // polyline is read again.
        var state = gleba is null ? GeoPerimeter.Read(s.Document, null) : GeoPerimeter.Read(s.Document, gleba.Polyline);
        if (state is null) return StringTable.BjD();
        using var tr = s.StartTransaction(undoName);
        // Renaming the group to the edited side applies the change to every card of that group,
        // not only one insert.
        GeoPerimeter.Rename(s, tr, state, name, data with { Name = data.Name.Trim() });
        tr.Commit();
        return null;
    }

    /// <summary>
    /// Editable properties of one card. Anything that is not a card, or has no perimeter state or
    /// matching group, gives an empty list. Each setter returns null on success or an error
    /// message.
    /// </summary>
    public static IEnumerable<EditableProperty> Properties(EditorSession s, Entity e)
    {
        if (e is not Insert insert || Read(insert) is not { } card || StateOf(s.Document, card) is not { } state
            || GroupOf(state, card) is not { } group)
            return Array.Empty<EditableProperty>();
        var undoName = StringTable.Bjz();
        var side = group.Data;
        var category = StringTable.aRl();
        // The kind is shown by its display label; an unknown key shows as empty text.
        var kind = GeoPerimeter.Kinds.FirstOrDefault(k => k.Item1 == side.Kind).Item2 ?? string.Empty;
        var list = new List<EditableProperty>
        {
            new(category, StringTable.GetString247(), group.Name, v => SetData(s, group.Name, side with { Name = v }, undoName, state)),
            new(category, StringTable.BKA(), kind, v => GeoPerimeter.KindKey(v) is { } key
                ? SetData(s, group.Name, side with { Kind = key }, undoName, state)
                : StringTable.cUP() + string.Join(StringTable.GetString205(), GeoPerimeter.Kinds.Select(k => k.Item2)) + StringTable.GetString165())
        };
        // One property per field of the side's kind. The input is normalised first, and a
        // FormatException from normalising or applying it comes back as the message.
        foreach (var field in ConfrontanteFields.For(side.Kind))
            list.Add(new(category, field.LabelFor(side.Kind), ConfrontanteFields.Get(side, field.Key), v =>
            {
                try
                {
                    return SetData(s, group.Name, ConfrontanteFields.With(side, [new KeyValuePair<string, string>(field.Key, ConfrontanteFields.Normalize(field, v))]), undoName, state);
                }
                catch (FormatException ex)
                {
                    return ex.Message;
                }
            }));
        var invariant = CultureInfo.InvariantCulture;
        // The stretch is shown 1-based and parsed back with invariant culture, so typing "3"
        // selects stretch index 2.
        var stretch = card.Stretch ?? LongestStretch(state, group);
        list.Add(new(category, StringTable.BKa(), (stretch + 1).ToString(invariant), v =>
            int.TryParse(v.Trim(), NumberStyles.Integer, invariant, out var n) ? SetStretch(s, insert, n - 1, undoName) : StringTable.cUp()));
        // The factor is shown in invariant culture and parsed with InputParser before SetFactor
        // checks its range.
        list.Add(new(category, StringTable.BKB(), card.Factor.ToString(StringTable.kB(), invariant), v =>
            InputParser.TryParseNumber(v.Trim(), out var f) ? SetFactor(s, insert, f, undoName) : StringTable.cUQ()));
        // The style is matched by name among the state's styles and applied to this one insert
        // only.
        list.Add(new(category, StringTable.GetString267(), GeoCardStyles.Resolve(state, card.Style).Name, v =>
            GeoCardStyles.Match(v, state) is { } style
                ? SetStyle(s, style, [insert], false, undoName, null)
                : StringTable.cUq() + string.Join(StringTable.GetString205(), GeoCardStyles.Available(state).Select(x => x.Name)) + StringTable.GetString165()));
        return list;
    }

    /// <summary>
    /// An empty dictionary is stored as null, so Write leaves the free texts out.
    /// </summary>
    public static string? SetFree(EditorSession s, Insert card, IReadOnlyDictionary<string, string>? free, string undoName = UndoName) =>
        Update(s, card, undoName, (tr, _, group, data) =>
        {
            tr.Modify(card);
            Write(card, data with { Free = free is { Count: > 0 } ? free : null }, group.Color);
        });

    /// <summary>
    /// Only attributes that are not hidden are returned, in their insert order.
    /// </summary>
    public static List<(string Tag, string Value)> Texts(Insert card) =>
        card.Attributes.Where(a => !a.IsHidden).Select(a => (a.Tag, a.Value)).ToList();

    /// <summary>
    /// Shared wrapper for single-card edits. It resolves the card data, its state and its group, or
    /// returns a message. It runs the change in a new transaction, aborts and returns the text of a
    /// FormatException, and otherwise re-arranges the state's cards without resizing before it
    /// commits. The result is null on success.
    /// </summary>
    private static string? Update(EditorSession s, Insert card, string undoName, Action<Transaction, GeoState, GeoConfrontanteGroup, CardData> change)
    {
        if (Read(card) is not { } data || StateOf(s.Document, data) is not { } state || GroupOf(state, data) is not { } group)
            return StringTable.BKb();
        using var tr = s.StartTransaction(undoName);
        try
        {
            change(tr, state, group, data);
        }
        catch (FormatException ex)
        {
            tr.Abort();
            return ex.Message;
        }
        PointLabels.Arrange(s, tr, new LabelArrangeOptions { Resize = false, Cards = true, State = state });
        tr.Commit();
        return null;
    }

    /// <summary>
    /// Each side of each stretch is the segment from its vertex to the next one, modulo n. The
    /// stretch with the closest side wins, and because the test is a strict less-than, ties keep
    /// the earlier stretch. A group with no stretches gives 0.
    /// </summary>
    public static int NearestStretch(GeoState state, GeoConfrontanteGroup group, Vector3d p)
    {
        var n = state.Vertices.Count;
        var best = 0;
        var distance = double.MaxValue;
        for (var i = 0; i < group.Stretches.Count; i++)
            foreach (var side in group.Stretches[i].Sides(n))
            {
                var dist = SegmentDistance(p, state.Vertices[side].Position, state.Vertices[(side + 1) % n].Position);
                if (dist < distance)
                {
                    distance = dist;
                    best = i;
                }
            }
        return best;
    }

    /// <summary>
    /// OrderByDescending is stable, so among stretches of equal length the lowest index wins; a
    /// group with no stretches makes First throw.
    /// </summary>
    public static int LongestStretch(GeoState state, GeoConfrontanteGroup group) =>
        Enumerable.Range(0, group.Stretches.Count).OrderByDescending(i => GeoPerimeter.StretchLength(state, group.Stretches[i])).First();

    /// <summary>
    /// Uses the midpoint of the stretch's longest side; with no regions or fewer than two vertices
    /// there is no detail scale.
    /// </summary>
    public static int? DetailScale(GeoState state, GeoConfrontanteGroup group, int stretch, IReadOnlyList<(string, Rect2d, int)> regions)
    {
        var n = state.Vertices.Count;
        if (regions.Count == 0 || n < 2) return null;
        var side = group.Stretches[stretch].Sides(n).OrderByDescending(state.SideLength).First();
        var a = state.Vertices[side].Position;
        var b = state.Vertices[(side + 1) % n].Position;
        return GeoSheetDetails.ScaleAt(regions, new Vector3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0));
    }

    /// Cartões colados na transação viram cópias ligadas ao trecho mais próximo.
    public static int LinkCopies(Transaction tr, Document d, GeoState state)
    {
        // New card inserts from this transaction, compared by reference.
        var added = new HashSet<Insert>(tr.AddedEntities.OfType<Insert>().Where(i => Read(i) is not null), ReferenceEqualityComparer.Instance);
        // Nothing is linked when the transaction also changed an existing card, so edits that
        // touch cards do not turn their own inserts into copies.
        if (added.Count == 0 || tr.TouchedEntities.Any(e => Read(e) is not null)) return 0;
        // The cards already in the drawing, without the newly added ones.
        var existing = Cards(d, state).Where(c => !added.Contains(c.Card)).Select(c => (c.Card, Data: Read(c.Card)!)).ToList();
        var groups = GeoPerimeter.Groups(state);
        var linked = 0;
        foreach (var insert in added)
        {
            var data = Read(insert)!;
            var same = existing.Where(c => string.Equals(c.Data.Name, data.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            // A pasted original is linked only when an existing original already holds its
            // stretch. Otherwise it stays as it is.
            if (!data.Copy && !same.Any(c => !c.Data.Copy && c.Data.Stretch == data.Stretch)) continue;
            var group = groups.FirstOrDefault(g => string.Equals(g.Name, data.Name, StringComparison.OrdinalIgnoreCase));
            if (group is null) continue;
            var stretch = NearestStretch(state, group, insert.InsertPoint);
            // The copy takes the automatic position of the original on its new stretch when there
            // is one, and otherwise its own insertion point. Draw then moves it by its offset from
            // that point.
            var original = same.FirstOrDefault(c => !c.Data.Copy && c.Data.Stretch == stretch);
            // The group's own name spelling and the state's id are written so later lookups match
            // this perimeter.
            Write(insert, data with
            {
                Name = group.Name,
                Stretch = stretch,
                Copy = true,
                Auto = original.Data?.Auto ?? insert.InsertPoint,
                Gleba = state.Settings.Id
            }, group.Color);
            linked++;
        }
        return linked;
    }

    /// Desenha os cartões de cada confrontante e devolve as caixas ocupadas.
    public static List<(Vector3d Min, Vector3d Max)> Draw(EditorSession s, Transaction tr, GeoState state, Layer layer,
        Func<Vector3d, Vector3d, bool>? blocked = null, IReadOnlySet<Insert>? keep = null)
    {
        // Lays out every card of the state. Existing inserts are matched to stretches and
        // rewritten in place, missing ones are created, and inserts left unmatched are erased.
        var d = s.Document;
        var cards = Cards(d, state).Select(c => (c.Card, Data: Read(c.Card)!)).ToList();
        // Base card scale: project scale / 1000 / metres per drawing unit × body text ratio, e.g.
        // scale 500, 1 metre per unit and ratio 1 give 0.5.
        var scale = PointSurvey.ProjectScale(d) / 1000.0 / PaperUnits.MetersPerUnit(d) * GeoTextStyles.Ratio(d, GeoTextKind.Confrontante);
        var regions = GeoSheetDetails.Regions(d);
        // The detail layer is only ensured when detail regions exist.
        var detailLayer = regions.Count > 0 ? GeoSheetDetails.EnsureDetailLayer(d, tr) : null;
        var created = new List<Insert>();
        // Inserts that Draw reused; any card not in this set at the end is erased.
        var updated = new HashSet<Insert>(ReferenceEqualityComparer.Instance);
        // Boxes already reserved by AutoPosition for every group, so cards of different groups
        // avoid each other.
        var taken = new List<(Vector3d, Vector3d)>();
        var placed = new List<(Vector3d Min, Vector3d Max)>();
        foreach (var group in GeoPerimeter.Groups(state))
        {
            // Looks are cached per style id within one group, because their values come from that
            // group's side data.
            var looks = new Dictionary<string, Look>(StringComparer.Ordinal);
            var longest = LongestStretch(state, group);
            var mine = cards.Where(c => string.Equals(c.Data.Name, group.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            var anchors = new Vector3d[group.Stretches.Count];
            var scales = new double[group.Stretches.Count];
            var layers = new Layer[group.Stretches.Count];

            Look LookFor(string? styleId)
            {
                var style = GeoCardStyles.Resolve(state, styleId);
                if (!looks.TryGetValue(style.Id, out var look))
                {
                    look = LookOf(s, tr, group.Data, style);
                    looks[style.Id] = look;
                }
                return look;
            }

            // Places or re-places one card at the anchor of its stretch, scaled by that stretch's
            // scale times the card factor.
            void Place(CardData data, Vector3d anchor, Insert? previous)
            {
                var look = LookFor(data.Style);
                var stretch = data.Stretch.GetValueOrDefault(longest);
                var target = layers[stretch];
                var size = scales[stretch] * data.Factor;
                // The automatic insertion point puts the card's top-left corner exactly on the
                // anchor.
                var auto = anchor - look.Corner * size;
                Vector3d position;
                // A new card goes to the automatic point and a kept insert stays where it is. A
                // reused insert keeps its offset from its last automatic point: last auto (10,10),
                // insert at (12,9) and new auto (20,20) give (22,19).
                if (previous is null)
                    position = auto;
                else if (keep?.Contains(previous) ?? false)
                    position = previous.InsertPoint;
                else
                    position = cards.First(c => ReferenceEquals(c.Card, previous)).Data.Auto is { } lastAuto
                        ? auto + (previous.InsertPoint - lastAuto)
                        : auto;
                // The occupied box runs from the top-left corner down by the scaled height and
                // right by the scaled width.
                var corner = position + look.Corner * size;
                placed.Add((new Vector3d(corner.X, corner.Y - look.Height * size, 0), new Vector3d(corner.X + look.Width * size, corner.Y, 0)));
                var values = look.Values;
                var free = data.Free;
                // A free text set on the card overrides the look's value for that tag.
                var insert = Subdivision2.BlockTools.CreateBlockInsert(s, target, look.Block, position, size, 0,
                    tag => free is not null && free.TryGetValue(tag, out var v) ? v : values.GetValueOrDefault(tag, string.Empty));
                // The existing insert is updated rather than replaced, with tr.Modify first so the
                // change can be undone. It takes the block, layer, position, scale, rotation and
                // attributes of the freshly built insert.
                if (previous is not null)
                {
                    tr.Modify(previous);
                    previous.Layer = target;
                    previous.Block = look.Block;
                    previous.InsertPoint = insert.InsertPoint;
                    previous.Scale = insert.Scale;
                    previous.Rotation = insert.Rotation;
                    previous.Attributes.Clear();
                    previous.Attributes.AddRange(insert.Attributes);
                    updated.Add(previous);
                    insert = previous;
                }
                else
                {
                    created.Add(insert);
                }
                // The new automatic point is stored, so the next Draw can recover any manual
                // offset.
                Write(insert, data with { Name = group.Name, Auto = auto, Gleba = state.Settings.Id }, group.Color);
            }

            // Escala por trecho: a do detalhe quando o cartão cabe inteiro numa região de detalhe.
            for (var i = 0; i < group.Stretches.Count; i++)
            {
                // The trial at the detail scale uses the default style and reserves nothing,
                // because no taken list is passed to AutoPosition.
                var detail = detailLayer is not null ? DetailScale(state, group, i, regions) : null;
                if (detail is { } detailScale)
                {
                    var unit = detailScale / 1000.0 / PaperUnits.MetersPerUnit(d) * GeoTextStyles.Ratio(d, GeoTextKind.Confrontante);
                    var look = LookFor(null);
                    var w = look.Width * unit;
                    var h = look.Height * unit;
                    var at = AutoPosition(state, group, w, h, 4 * unit, null, null, i);
                    // The card plus a margin of three card heights and four gaps on every side
                    // must lie wholly inside a region of the same scale; otherwise the stretch
                    // uses the base scale and layer.
                    var margin = 3 * h + 4 * unit;
                    var box = new Rect2d(at.X - margin, at.Y - h - margin, at.X + w + margin, at.Y + margin);
                    if (!regions.Any(r => r.Item3 == detailScale && r.Item2.MinX <= box.MinX && r.Item2.MinY <= box.MinY
                                          && r.Item2.MaxX >= box.MaxX && r.Item2.MaxY >= box.MaxY))
                        detail = null;
                }
                if (detail is { } kept)
                {
                    scales[i] = kept / 1000.0 / PaperUnits.MetersPerUnit(d) * GeoTextStyles.Ratio(d, GeoTextKind.Confrontante);
                    layers[i] = detailLayer!;
                }
                else
                {
                    scales[i] = scale;
                    layers[i] = layer;
                }
            }

            // Each stretch gets one original card, reusing the first existing original found on it
            // with its factor, style and free texts. Any further originals on that stretch are
            // never updated and end up erased as stale.
            for (var i = 0; i < group.Stretches.Count; i++)
            {
                var current = mine.FirstOrDefault(c => !c.Data.Copy && c.Data.Stretch.GetValueOrDefault(longest) == i);
                var factor = current.Data?.Factor ?? 1.0;
                var style = current.Data?.Style;
                var look = LookFor(style);
                var size = scales[i] * factor;
                // AutoPosition reserves this box in taken and avoids areas the blocked callback
                // rejects.
                anchors[i] = AutoPosition(state, group, look.Width * size, look.Height * size, 4 * size, taken, blocked, i);
                // The gleba given here is replaced by the state's id in Place's Write.
                Place(new CardData(group.Name, i, false, factor, null, StringTable.os(), style) { Free = current.Data?.Free },
                    anchors[i], current.Card);
            }

            // Copies are clamped to a valid stretch, e.g. a stored 5 with 3 stretches gives 2.
            // They share that stretch's anchor and reserve no space of their own.
            foreach (var (card, data) in mine.Where(c => c.Data.Copy))
            {
                var stretch = Math.Clamp(data.Stretch.GetValueOrDefault(longest), 0, group.Stretches.Count - 1);
                Place(data with { Stretch = stretch }, anchors[stretch], card);
            }
        }
        // Stale cards are those of names with no group, extra originals on the same stretch, or
        // anything else Place never reused.
        var stale = cards.Where(c => !updated.Contains(c.Card)).Select(c => c.Card).ToList();
        if (stale.Count > 0) tr.Erase(stale);
        // Newly created inserts go to model space only after the stale ones are erased.
        foreach (var insert in created) tr.Add(insert, d.ModelSpace);
        LabelLeaders.UpdateCards(s, tr, [.. updated, .. created], stale);
        return placed;
    }

    /// <summary>
    /// Distance from p to the segment a–b: the projection parameter is clamped to 0..1, and a
    /// degenerate segment measures to a. For p (5,5), a (0,0) and b (10,0), t is 0.5 and the
    /// distance is 5.
    /// </summary>
    private static double SegmentDistance(Vector3d p, Vector3d a, Vector3d b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var length2 = dx * dx + dy * dy;
        var t = length2 < 1e-24 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length2, 0, 1);
        var ex = a.X + t * dx - p.X;
        var ey = a.Y + t * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// Faixas da tarja abaixo dos campos: divisor, assunto, papel, assinatura e altura total.
    private static DividerLayout DividerLayoutOf(int rows, IReadOnlyList<string> tags, double extra)
    {
        // Worked case with 2 rows, extra 0 and both subject lines: top = −8.8 − 2.8 − 1.6 = −13.2,
        // main −17.4, role −20.4, bottom −21.6, signature −27.1, and height 23.2 + 9.5 = 32.7 with
        // a signature.
        var top = TarjaRowsBottom(rows) - extra;
        var hasMain = tags.Contains(GeoConfrontanteFields.Para);
        var hasRole = tags.Contains(GeoConfrontanteFields.Para2);
        double? main = null, role = null;
        double bottom;
        if (hasMain || hasRole)
        {
            var start = top - 1.6;
            main = hasMain ? start - 2.6 : null;
            role = hasRole ? (main is { } above ? above - 3.0 : start - 2.2) : null;
            // main cannot be null here when role is null, because hasMain or hasRole holds.
            bottom = (role ?? main!.Value) - 1.2;
        }
        else
        {
            // Without subject lines the bottom moves up 1.6 above top, which closes the gap below
            // the rows.
            bottom = top + 1.6;
        }
        double? signature = tags.Contains(GeoConfrontanteFields.Averbar) ? bottom - 5.5 : null;
        double? divider = hasMain || hasRole ? top : null;
        return new(divider, main, role, bottom, signature, -(bottom - 1.6) + (signature is null ? 0 : 9.5));
    }

    /// Posição livre para o cartão, do lado de fora do trecho mais longo.
    public static Vector3d AutoPosition(GeoState state, GeoConfrontanteGroup group, double width, double height, double gap,
        List<(Vector3d, Vector3d)>? taken = null, Func<Vector3d, Vector3d, bool>? blocked = null, int? stretchIndex = null)
    {
        // Finds the first free box outside the perimeter next to the longest side of the stretch,
        // and returns its top-left corner.
        var n = state.Vertices.Count;
        var stretch = group.Stretches[stretchIndex ?? LongestStretch(state, group)];
        var side = stretch.Sides(n).OrderByDescending(state.SideLength).First();
        var a = state.Vertices[side].Position;
        var b = state.Vertices[(side + 1) % n].Position;
        var mid = new Vector3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0);
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // Shoelace sum, twice the signed area: positive for counter-clockwise vertices, negative
        // for clockwise.
        var area = 0.0;
        for (var i = 0; i < n; i++)
        {
            var p = state.Vertices[i].Position;
            var q = state.Vertices[(i + 1) % n].Position;
            area += p.X * q.Y - q.X * p.Y;
        }
        // The normal is chosen from the winding so that it always points outward, and a
        // zero-length side falls back to straight up. For a counter-clockwise edge from (0,0) to
        // (10,0), the normal is (0,−1), below the edge.
        double nx, ny;
        if (length < 1e-12)
        {
            nx = 0;
            ny = 1;
        }
        else if (area < 0)
        {
            nx = -dy / length;
            ny = dx / length;
        }
        else
        {
            nx = dy / length;
            ny = -dx / length;
        }
        // Half of the box's extent along the normal, so at distance gap + depth the near edge of
        // the box sits one gap from the side.
        var depth = Math.Abs(nx) * width / 2 + Math.Abs(ny) * height / 2;
        var step = 2 * depth + gap;
        double tx, ty;
        if (length < 1e-12)
        {
            tx = 1;
            ty = 0;
        }
        else
        {
            tx = dx / length;
            ty = dy / length;
        }
        // Sideways step along the side: half the box extent along the tangent plus the gap.
        // Offsets try the centre first, then one step each way, then two.
        var slide = (Math.Abs(tx) * width + Math.Abs(ty) * height) / 2 + gap;
        var offsets = new[] { 0.0, 1, -1, 2, -2 };
        // Each ring moves one full box depth plus a gap further out. Ring 20 takes its first
        // candidate without checks, so the loop always ends.
        for (var ring = 0; ; ring++)
        {
            var distance = gap + depth + ring * step;
            foreach (var offset in offsets)
            {
                // Example: side (0,0)–(10,0), counter-clockwise, box 20×6, gap 2. Depth is 3, the
                // first distance 5, centre (5,−5), and the returned corner (−5,−2).
                var center = new Vector3d(mid.X + nx * distance + tx * slide * offset, mid.Y + ny * distance + ty * slide * offset, 0);
                var min = new Vector3d(center.X - width / 2, center.Y - height / 2, 0);
                var max = new Vector3d(center.X + width / 2, center.Y + height / 2, 0);
                if (ring != 20)
                {
                    if (taken is not null && taken.Any(o => min.X < o.Item2.X && max.X > o.Item1.X && min.Y < o.Item2.Y && max.Y > o.Item1.Y))
                        continue;
                    if (blocked is not null && blocked(min, max))
                        continue;
                }
                // The chosen box is reserved, so later calls that share the same taken list avoid
                // it.
                taken?.Add((min, max));
                return new Vector3d(min.X, max.Y, 0);
            }
        }
    }

    /// <summary>
    /// Tarja row baselines step down by TitleRow from −8.8.
    /// </summary>
    private static double TarjaRowY(int i) => -8.8 - i * TitleRow;

    /// <summary>
    /// Bottom of the row area, 1.6 below the last baseline; with no rows it is measured as if there
    /// were one.
    /// </summary>
    private static double TarjaRowsBottom(int rows) => TarjaRowY(Math.Max(rows, 1) - 1) - 1.6;

    /// Bloco do cartão, reaproveitado pelo nome derivado da disposição, dos campos e das medidas.
    private static BlockDefinition CardBlock(EditorSession s, Transaction? tr, GeoCardStyle style, IReadOnlyList<string> tags, CardSize size)
    {
        // The block name hashes the layout, tags, font signatures, width, extra height, background
        // colour and transparency. Cards that match in all of these share one block, and attribute
        // values stay on each insert.
        var d = s.Document;
        var layout = style.Layout;
        var fonts = GeoTextStyles.Signature(d, GeoTextKind.ConfrontanteTitulo) + GeoTextStyles.Signature(d, GeoTextKind.Confrontante);
        var separator = StringTable.BCm();
        var invariant = CultureInfo.InvariantCulture;
        var measures = separator + size.Width.ToString(StringTable.kB(), invariant)
            + separator + size.Extra.ToString(StringTable.aJH(), invariant)
            + separator + style.BackgroundColor.ToString(invariant)
            + separator + style.BackgroundTransparency.ToString(invariant);
        var name = StringTable.BKC() + Hash((layout == 0 ? StringTable.BKc() : layout + separator)
            + string.Join(separator, tags) + separator + fonts + measures);
        if (d.Blocks[name] is { } existing) return existing;
        var layer = d.Layers[LayerName] ?? d.DefaultLayer;
        var block = new BlockDefinition(name) { Description = StringTable.BKD() };
        var builder = new BlockBuilder(layer, block);
        var rows = Rows(layout, tags);
        // A background colour index of 0 or less means no fill; the fill covers the whole card,
        // with transparency clamped to 0–90 percent.
        if (style.BackgroundColor > 0)
        {
            var height = CardHeight(layout, tags, size.Extra);
            var fill = builder.AddHatch(0, 0, size.Width, -height, CadColor.FromIndex(style.BackgroundColor));
            fill.Transparency = CadTransparency.FromPercent(Math.Clamp(style.BackgroundTransparency, 0, 90));
        }
        if (GeoCardStyles.IsTarja(layout))
            BuildTarja(builder, tags, rows, size, layout == GeoCardLayout.TarjaSolida);
        else
            Build(builder, layout, rows, size, tags.Contains(SecondNameTag));
        var titleStyle = GeoTextStyles.Style(d, tr, GeoTextKind.ConfrontanteTitulo);
        var bodyStyle = GeoTextStyles.Style(d, tr, GeoTextKind.Confrontante);
        var head = GeoTextStyles.Ratio(d, GeoTextKind.ConfrontanteTitulo) / GeoTextStyles.Ratio(d, GeoTextKind.Confrontante);
        var titleColor = GeoTextStyles.ColorOf(GeoTextStyles.Spec(d, GeoTextKind.ConfrontanteTitulo));
        var bodyColor = GeoTextStyles.ColorOf(GeoTextStyles.Spec(d, GeoTextKind.Confrontante));
        // After drawing, the name lines and the subject line take the title style and are scaled
        // by head, and the other attributes take the body style. The name turns white over the
        // solid tarja band; otherwise the text kind's colour is applied when it has one.
        foreach (var attribute in block.Entities.OfType<AttributeDefinition>())
        {
            var isName = attribute.Tag == GeoConfrontanteFields.Nome || attribute.Tag == SecondNameTag;
            var isTitle = isName || attribute.Tag == GeoConfrontanteFields.Para;
            attribute.Style = isTitle ? titleStyle : bodyStyle;
            attribute.WidthFactor = GeoTextStyles.WidthOf(attribute.Style);
            if (isTitle) attribute.Height *= head;
            if (isName && layout == GeoCardLayout.TarjaSolida)
                attribute.Color = White;
            else if ((isTitle ? titleColor : bodyColor) is { } color)
                attribute.Color = color;
        }
        // Every entity of the block gets a document handle before the block is added.
        foreach (var e in block.Entities) e.Handle = d.AllocateHandle();
        // Without a transaction, as in Sample, the block goes straight into the document.
        if (tr is null)
            d.Blocks.Add(block);
        else
            Subdivision2.ToolCatalog3.AddNamedItem(tr, d.Blocks, block);
        return block;
    }

    /// Simples, compacto e tabela: nome no topo e uma linha por campo.
    private static void Build(BlockBuilder r, GeoCardLayout layout, List<string> rows, CardSize size, bool twoLines)
    {
        var extra = size.Extra;
        void Names(double x, double y, double height)
        {
            r.AddAttribute(GeoConfrontanteFields.Nome, x, y, height, CadColor.ByBlock, StringTable.aRl());
            // The second name line sits extra below the first; the rows are moved down by the same
            // extra.
            if (twoLines) r.AddAttribute(SecondNameTag, x, y - extra, height, CadColor.ByBlock, StringTable.BKE());
        }
        switch (layout)
        {
        case GeoCardLayout.Simples:
            // Simples: a short heavy rule on the left, the name at x 10, and the rows below it at
            // the same inset.
            r.AddLine(0, -2.1, 8, -2.1, CadColor.ByBlock).LineWeight = new LineWeight(50);
            Names(10, -3, 2.6);
            for (var i = 0; i < rows.Count; i++)
                r.AddAttribute(rows[i], 10, SimpleRowY(i) - extra, 2, CadColor.ByLayer, rows[i].ToLowerInvariant());
            return;
        case GeoCardLayout.Compacto:
            Names(0, -2.4, 2.2);
            for (var i = 0; i < rows.Count; i++)
                r.AddAttribute(rows[i], 0, CompactRowY(i) - extra, 1.8, CadColor.ByLayer, rows[i].ToLowerInvariant());
            return;
        default:
            // Table: a frame of the full card height, the name above the first rule, and for each
            // row a rule at its top edge with the label at x 1.2 and the value at x 29.2, 2.8
            // below the rule. With extra 0 and 2 rows, the rules sit at −5.2 and −9.2 and the
            // frame ends at −13.2.
            var w = size.Width;
            var top = Gap + extra;
            var bottom = -(top + rows.Count * 4.0);
            r.AddFrame(0, 0, w, bottom, 0.35);
            Names(1.4, 1.4 - Gap, 2.4);
            for (var i = 0; i < rows.Count; i++)
            {
                var y = -top - i * 4.0;
                r.AddLine(0, y, w, y, CadColor.ByBlock);
                r.AddAttribute(rows[i] + GeoConfrontanteFields.LabelSuffix, 1.2, y - 4.0 + 1.2, Row, CadColor.ByLayer, StringTable.BKd());
                r.AddAttribute(rows[i], 29.2, y - 4.0 + 1.2, Row, CadColor.ByLayer, rows[i].ToLowerInvariant());
            }
            // Divisor vertical: rótulo à esquerda, valor à direita.
            if (rows.Count > 0)
                r.AddLine(Divide, -top, Divide, bottom, CadColor.ByBlock);
            return;
        }
    }

    /// Tarja (vazada ou sólida): faixa do nome com bordas duplas, campos, assunto e assinatura.
    private static void BuildTarja(BlockBuilder r, IReadOnlyList<string> tags, List<string> rows, CardSize size, bool solid)
    {
        // The name band is Heading high plus the extra of a split name, and everything below it
        // moves down by extra.
        var w = size.Width;
        var extra = size.Extra;
        var band = Heading + extra;
        // Two heavy vertical rules at x 0 and 0.56 run along the left of the name band.
        r.AddLine(0, -0.2, 0, -band + 0.2, CadColor.ByBlock).LineWeight = new LineWeight(50);
        r.AddLine(0.56, -0.2, 0.56, -band + 0.2, CadColor.ByBlock).LineWeight = new LineWeight(50);
        // The solid variant fills the band with dim grey, and the hollow variant outlines it with
        // a 0.4-wide frame.
        if (solid)
            r.AddHatch(1.76, -0.2, w - 1.2, -band + 0.2, DimGrey);
        else
            r.AddFrame(1.76, -0.2, w - 1.2, -band + 0.2, 0.4);
        r.AddAttribute(GeoConfrontanteFields.Nome, 2.96, -3, 2.4, CadColor.ByBlock, StringTable.aRl());
        if (tags.Contains(SecondNameTag))
            r.AddAttribute(SecondNameTag, 2.96, -3 - extra, 2.4, CadColor.ByBlock, StringTable.BKE());
        // A grey rule separates the name band from the field rows.
        r.AddLine(1.2, -5.4 - extra, w - 1.2, -5.4 - extra, Grey);
        for (var i = 0; i < rows.Count; i++)
            r.AddAttribute(rows[i], 1.2, TarjaRowY(i) - extra, 2, CadColor.ByLayer, rows[i].ToLowerInvariant());
        // The divider layout gets extra, so the subject and signature positions follow a split
        // name.
        var layout = DividerLayoutOf(rows.Count, tags, extra);
        if (layout.Divider is { } divider)
        {
            r.AddLine(1.2, divider, w - 1.2, divider, Grey);
            // Two L-shaped marks bracket the subject area, one opening at its top-left and one at
            // its bottom-right.
            var corner = divider - 1.6;
            if (layout.Main is { } main)
                r.AddAttribute(GeoConfrontanteFields.Para, 1.7, main, 2.6, CadColor.ByLayer, StringTable.BjT());
            if (layout.Role is { } role)
                r.AddAttribute(GeoConfrontanteFields.Para2, 1.7, role, 2, Grey, StringTable.Bjt());
            r.AddLine(0.2, corner + 0.8, 2, corner + 0.8, CadColor.ByBlock);
            r.AddLine(0.2, corner + 0.8, 0.2, corner + 0.8 - 1.8, CadColor.ByBlock);
            r.AddLine(w - 0.2, layout.Bottom, w - 0.2 - 1.8, layout.Bottom, CadColor.ByBlock);
            r.AddLine(w - 0.2, layout.Bottom, w - 0.2, layout.Bottom + 1.8, CadColor.ByBlock);
        }
        if (layout.Signature is { } signature)
        {
            // The signature rule is inset 8 from each side, with its caption centred one TitleRow
            // below it.
            r.AddLine(8, signature, w - 8, signature, CadColor.ByLayer);
            var caption = r.AddAttribute(GeoConfrontanteFields.Averbar, w / 2, signature - TitleRow, 2, CadColor.ByLayer, StringTable.awI());
            caption.HorizontalAlignment = TextHorizontalAlignment.Center;
            // A centred attribute is placed by its alignment point, so that point is set as well.
            caption.AlignmentPoint = new Vector3d(w / 2, signature - TitleRow, 0);
        }
    }

    /// <summary>
    /// 32-bit FNV-1a over the UTF-16 characters, with uint multiplication wrapping. Equal texts
    /// always give equal names.
    /// </summary>
    private static string Hash(string text)
    {
        var hash = 2166136261u;
        foreach (var c in text)
            hash = (hash ^ c) * 16777619u;
        return hash.ToString(StringTable.BKe(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Width is in block units; Extra is the shift from a split name, 0 when the name fits on one
    /// line.
    /// </summary>
    private sealed record CardSize(double Width, double Extra);

    /// <summary>
    /// Card settings stored on the insert. A null Stretch means the longest stretch, Auto is the
    /// last automatic insertion point used to keep manual offsets, and Free overrides attribute
    /// values per tag.
    /// </summary>
    public sealed record CardData(string Name, int? Stretch, bool Copy, double Factor, Vector3d? Auto, string Gleba = "", string? Style = null)
    {
        public IReadOnlyDictionary<string, string>? Free { get; init; }
    }

    /// <summary>
    /// Y positions of the tarja's lower parts, each null when that part is absent, plus the total
    /// card height without extra.
    /// </summary>
    private sealed record DividerLayout(double? Divider, double? Main, double? Role, double Bottom, double? Signature, double Height);

    /// <summary>
    /// Creates entities on one layer and adds them to the block in call order.
    /// </summary>
    private sealed class BlockBuilder(Layer layer, BlockDefinition block)
    {
        public T Add<T>(T entity, CadColor color) where T : Entity
        {
            entity.Color = color;
            block.Entities.Add(entity);
            return entity;
        }

        public Line AddLine(double x1, double y1, double x2, double y2, CadColor color) =>
            Add(new Line(layer, new Vector3d(x1, y1, 0), new Vector3d(x2, y2, 0)), color);

        /// <summary>
        /// Attribute definitions start with an empty default value; each insert supplies the real
        /// text.
        /// </summary>
        public AttributeDefinition AddAttribute(string tag, double x, double y, double height, CadColor color, string prompt) =>
            Add(new AttributeDefinition(layer, tag, new Vector3d(x, y, 0), height) { Prompt = prompt, DefaultValue = string.Empty }, color);

        /// <summary>
        /// A closed lightweight polyline with constant width, coloured ByBlock.
        /// </summary>
        public void AddFrame(double x1, double y1, double x2, double y2, double width)
        {
            var polyline = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = true, ConstantWidth = width };
            polyline.Vertices.AddRange(
            [
                new PolylineVertex(new Vector3d(x1, y1, 0), 0, 0, 0),
                new PolylineVertex(new Vector3d(x2, y1, 0), 0, 0, 0),
                new PolylineVertex(new Vector3d(x2, y2, 0), 0, 0, 0),
                new PolylineVertex(new Vector3d(x1, y2, 0), 0, 0, 0)
            ]);
            Add(polyline, CadColor.ByBlock);
        }

        /// <summary>
        /// A solid rectangular fill with a single closed loop.
        /// </summary>
        public Hatch AddHatch(double x1, double y1, double x2, double y2, CadColor color)
        {
            var hatch = new Hatch(layer) { IsSolid = true, PatternName = StringTable.Kz(), PatternType = HatchPatternType.Predefined };
            hatch.SetLoops(
            [
                CurvePath.FromPoints(
                [
                    new Vector3d(x1, y1, 0),
                    new Vector3d(x2, y1, 0),
                    new Vector3d(x2, y2, 0),
                    new Vector3d(x1, y2, 0)
                ], true)
            ]);
            return Add(hatch, color);
        }
    }
}

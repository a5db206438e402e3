/*
 * Builds a catalog of title-block drawings in millimetres. Each entry pairs attribute specs with a
 * delegate that adds vector geometry. CreateBlock turns an entry into a BlockDefinition for a
 * Document in three steps: it runs the drawing, adds one AttributeDefinition per spec, then gives
 * every entity a handle. The Rows table drives three things for the grid stamp: its attribute
 * positions, its cell dividers and captions, and GetHeight's field widths. FindDefinition looks up
 * entries by trimmed, case-insensitive name.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace AreaTracing;

/// <summary>One attribute of a title block: its tag, prompt and default, where it sits (mm), its
/// height and alignment, and whether it is hidden.</summary>
internal sealed record TextPromptSpec(string Tag, string Prompt, string Default, double X, double Y, double Height,
    TextHorizontalAlignment Align, bool Invisible);

/// <summary>
/// Draw receives the new block, the layer and the text style, and adds only geometry and fixed
/// text. CreateBlock appends the attributes afterwards.
/// </summary>
internal sealed record TitleBlockDefinition(
    string Name, string Description,
    IReadOnlyList<TextPromptSpec> Attributes,
    Action<BlockDefinition, Layer, TextStyle> Draw);

/// <summary>
/// Biblioteca de carimbos de prancha. Cada entrada desenha a arte vetorial no
/// bloco (linhas do bloco + atributos) em milimetros.
/// </summary>
internal static class TitleBlockCatalog
{
    /// <summary>
    /// This is the name of the grid stamp entry, and it is the block name GetHeight matches to
    /// measure fields from Rows.
    /// </summary>
    public const string StampBlockName = "UMB-CARIMBO-PRANCHA";

    // Carimbo: 180 mm de largura e 60 mm de altura.
    public const double FrameWidth = 180.0;
    public const double FrameHeight = 60.0;

    /// <summary>
    /// Each tuple is one cell of the grid stamp. X is the cell's left edge. Y0 and Y1 are the
    /// bottom and top of its band. Height is the attribute's text height. A cell runs right to the
    /// next X in the same band, or to the frame's right edge at x = 0. The key A2 appears three
    /// times, so lookups by key resolve to its first row.
    /// </summary>
    private static readonly (string Key, string Label, double X, double Y0, double Y1, double Height)[] Rows =
    [
        ("A3", "A3", -180.0, 44.0, 60.0, 3.0),
        ("CARGO", "CARGO", -130.0, 44.0, 60.0, 3.5),
        ("NOME_ASSINANTE", "NOME_ASSINANTE", -180.0, 33.0, 44.0, 2.5),
        ("NIP", "NIP", -90.0, 33.0, 44.0, 2.5),
        ("A2", "NBR 8158", -40.0, 33.0, 44.0, 2.5),
        ("LOTACAO", "LOTACAO", -180.0, 22.0, 33.0, 2.5),
        ("A4", "NBR 8158", -90.0, 22.0, 33.0, 2.5),
        ("A2", "NBR 8158", -40.0, 22.0, 33.0, 2.5),
        ("A1", "A1", -180.0, 11.0, 22.0, 2.5),
        ("TELEFONE", "TELEFONE", -180.0, 0.0, 11.0, 2.5),
        ("EMAIL", "EMAIL", -120.0, 0.0, 11.0, 2.5),
        ("A2", "NBR 8158", -60.0, 0.0, 11.0, 2.5),
        ("RESPONSAVEL", "RESPONSAVEL", -30.0, 0.0, 11.0, 3.0)
    ];

    /// <summary>
    /// In the grid entry, each attribute sits 2 mm right of its cell edge. Bands taller than 12 mm
    /// centre it lower by 1 mm, and other bands put it 3.6 mm above the bottom. For example, A3
    /// (44..60) gives y = 52 - 1 = 51, and NIP (33..44) gives y = 36.6. Only RESPONSAVEL gets a
    /// default value.
    /// </summary>
    public static readonly IReadOnlyList<TitleBlockDefinition> Definitions =
    [
        new TitleBlockDefinition("UMB-CARIMBO-CABECALHO", "Carimbo padrao com logotipo, projeto, desenho e revisao",
            [
                new TextPromptSpec("POLICIA_MILITAR_DE_LORMEVIA", "Polícia Militar de Lormevia", "TITULO1", 0.0, 3.6, 1.6, TextHorizontalAlignment.Middle, true),
                new TextPromptSpec("SOLBENO_CARTOGRAFIA_DIGITAL", "Lluminé Cartografia Digital", "TITULO2", 0.0, 1.0, 2.0, TextHorizontalAlignment.Middle, false),
                new TextPromptSpec("PROJETO", "Projeto", "ARQUEIRO_PROJETO", 0.0, -1.3, 1.6, TextHorizontalAlignment.Middle, false),
                new TextPromptSpec("NOME_DO_PROJETO", "Nome do projeto", "NOME_DO_PROJETO", 0.0, -3.4, 1.6, TextHorizontalAlignment.Middle, true)
            ],
            static (_, _, _) => { }),
        new TitleBlockDefinition("UMB-CARIMBO-LOGO", "Bloco somente do logotipo",
            [
                new TextPromptSpec("LOGOTIPO_IMAGEM", "Imagem do logotipo", "LOGOTIPO", 2.5, 2.5, 2.0, TextHorizontalAlignment.Left, false)
            ],
            static (block, layer, _) =>
            {
                // A circle of radius 1.5 with a crosshair 4 mm across, centred on the insertion
                // point.
                block.Entities.Add(new Circle(layer, Vector3d.Zero, 1.5));
                block.Entities.Add(new Line(layer, new Vector3d(-2, 0, 0), new Vector3d(2, 0, 0)));
                block.Entities.Add(new Line(layer, new Vector3d(0, -2, 0), new Vector3d(0, 2, 0)));
            }),
        new TitleBlockDefinition("UMB-CARIMBO-REVISAO", "Bloco somente da revisao",
            [
                new TextPromptSpec("REVISAO", "Revisao", "REV_ATUAL", 1.8, 1.8, 2.0, TextHorizontalAlignment.Left, false)
            ],
            static (block, layer, _) =>
            {
                block.Entities.Add(new Circle(layer, Vector3d.Zero, 1.0));
            }),
        new TitleBlockDefinition("UMB-CARIMBO-NORTE", "Bloco somente da seta de norte",
            Array.Empty<TextPromptSpec>(),
            static (block, layer, style) =>
            {
                // Arrowhead with its tip at (0, 8) and a notch at (0, -1). The shaft joins tip and
                // notch, and the "N" is created at the origin, then moved to (0, 11) by WithAlign.
                block.Entities.Add(CreateClosedPolyline(layer, (0, 8), (-3, -4), (0, -1), (3, -4)));
                block.Entities.Add(new Line(layer, new Vector3d(0, 8, 0), new Vector3d(0, -1, 0)));
                block.Entities.Add(WithAlign(
                    new Text(layer, "N", Vector3d.Zero, 3.5) { Style = style },
                    0.0, 11.0, TextHorizontalAlignment.Middle));
            }),
        new TitleBlockDefinition("UMB-CARIMBO-MARCADOR", "Bloco somente do marcador triangular",
            [
                new TextPromptSpec("MARCADOR_TEXTO", "Texto do marcador", "MARCADOR_TEXTO", 3.2, 1.2, 2.0, TextHorizontalAlignment.Left, false)
            ],
            static (block, layer, _) =>
            {
                // A downward triangle with its apex at the insertion point and its base at y =
                // 2.6. The line extends from the base's left corner to x = 12 to underline the
                // marker text.
                block.Entities.Add(CreateClosedPolyline(layer, (0, 0), (-1.5, 2.6), (1.5, 2.6)));
                block.Entities.Add(new Line(layer, new Vector3d(-1.5, 2.6, 0), new Vector3d(12, 2.6, 0)));
            }),
        new TitleBlockDefinition("UMB-CARIMBO-LEGENDA", "Bloco somente da legenda/convencoes",
            [
                new TextPromptSpec("LEGENDA_TEXTO", "Texto da legenda", "LEGENDA_TEXTO", 0.0, 1.2, 3.0, TextHorizontalAlignment.Middle, false),
                new TextPromptSpec("LINHA_ADIC", "Linha adicional", "", 0.0, -2.6, 2.0, TextHorizontalAlignment.Middle, false)
            ],
            static (block, layer, _) =>
            {
                block.Entities.Add(new Circle(layer, Vector3d.Zero, 5.0));
                block.Entities.Add(new Line(layer, new Vector3d(-5, 0, 0), new Vector3d(5, 0, 0)));
                // The triangle's base corners lie on the radius-5 circle, since 2.5² + 4.33² ≈ 25.
                // Its apex at (0, 9) stands above the circle.
                block.Entities.Add(CreateClosedPolyline(layer, (-2.5, 4.33), (0, 9), (2.5, 4.33)));
            }),
        new TitleBlockDefinition("UMB-CARIMBO-ASSINATURA", "Apenas o bloco da assinatura do responsavel",
            [
                new TextPromptSpec("CARGO", "Cargo do assinante", "CARGO", -118.0, 33.0, 3.0, TextHorizontalAlignment.Left, false),
                new TextPromptSpec("NOME_ASSINANTE", "Nome do assinante", "NOME_ASSINANTE", -118.0, 25.0, 2.2, TextHorizontalAlignment.Left, false),
                new TextPromptSpec("NIP", "NIP/CPF", "NIP", -118.0, 18.0, 2.2, TextHorizontalAlignment.Left, false),
                new TextPromptSpec("LOTACAO", "Lotacao", "LOTACAO", -118.0, 6.0, 2.2, TextHorizontalAlignment.Left, false),
                new TextPromptSpec("TELEFONE", "Telefone", "TELEFONE", -38.0, 18.0, 2.2, TextHorizontalAlignment.Left, false),
                new TextPromptSpec("EMAIL", "E-mail", "EMAIL", -38.0, 10.0, 2.2, TextHorizontalAlignment.Left, false),
                new TextPromptSpec("RESPONSAVEL", "Assinatura", "RESPONSAVEL", -38.0, 4.0, 2.2, TextHorizontalAlignment.Left, false)
            ],
            static (block, layer, _) =>
            {
                // The 120 × 40 box ends at x = 0, so the insertion point is its bottom-right
                // corner. Rules at y = 30 and 14 and a divider at x = -40 form the cells that
                // GetHeight's fixed widths match.
                block.Entities.Add(CreateClosedPolyline(layer, (-120, 0), (0, 0), (0, 40), (-120, 40)));
                block.Entities.Add(new Line(layer, new Vector3d(-120, 30, 0), new Vector3d(0, 30, 0)));
                block.Entities.Add(new Line(layer, new Vector3d(-120, 14, 0), new Vector3d(0, 14, 0)));
                block.Entities.Add(new Line(layer, new Vector3d(-40, 0, 0), new Vector3d(-40, 30, 0)));
            }),
        new TitleBlockDefinition(StampBlockName, "Caixa de texto/metadados (grade de celulas)",
            [.. Rows.Select(static row => new TextPromptSpec(
                row.Key, row.Label, row.Key == "RESPONSAVEL" ? "RESPONSAVEL" : string.Empty,
                row.X + 2.0,
                row.Y1 - row.Y0 > 12.0 ? (row.Y0 + row.Y1) / 2.0 - 1.0 : row.Y0 + 3.6,
                row.Height, TextHorizontalAlignment.Left, false))],
            static (block, layer, style) =>
            {
                // The frame spans x -180..0, so the stamp, too, is inserted at its bottom-right
                // corner.
                block.Entities.Add(CreateClosedPolyline(layer, (-180, 0), (0, 0), (0, FrameHeight), (-180, FrameHeight)));
                // Band boundaries are drawn across the whole width, even where a band has only one
                // or two cells.
                foreach (var y in new[] { 11.0, 22.0, 33.0, 44.0 })
                {
                    block.Entities.Add(new Line(layer, new Vector3d(-180, y, 0), new Vector3d(0, y, 0)));
                }
                // Cells starting at x = -180 are skipped because the frame already draws that
                // edge.
                foreach (var row in Rows.Where(static r => r.X > -180.0))
                {
                    block.Entities.Add(new Line(layer, new Vector3d(row.X, row.Y0, 0), new Vector3d(row.X, row.Y1, 0)));
                }
                foreach (var row in Rows)
                {
                    // Each caption sits 1.5 mm in from the cell's left edge and 2.4 mm below its
                    // top, so it clears the attribute below.
                    var text = new Text(layer, row.Label, new Vector3d(row.X + 1.5, row.Y1 - 2.4, 0), 1.5) { Style = style };
                    block.Entities.Add(text);
                }
            })
    ];

    /// <summary>
    /// This returns a horizontal span, not a text height: the usable width of a field in
    /// millimetres, or null when the block or field is unknown. The grid stamp computes it from
    /// Rows, and the signature block uses fixed values.
    /// </summary>
    public static double? GetHeight(string block, string field)
    {
        if (string.Equals(block, StampBlockName, StringComparison.OrdinalIgnoreCase))
        {
            var p = Rows.FirstOrDefault(r => string.Equals(r.Key, field, StringComparison.OrdinalIgnoreCase));
            // When no row matches, FirstOrDefault yields the default tuple, whose Key is null.
            if (p.Key == null) return null;
            // The width runs to the nearest cell edge to the right in the same band, or to 0, less
            // 4 mm of margin. For example, NIP at -90 gives -40 + 90 - 4 = 46, and CARGO at -130
            // gives 0 + 130 - 4 = 126.
            var dvx = Rows.Where(r => r.Y0 == p.Y0 && r.X > p.X).Select(r => r.X).DefaultIfEmpty(0.0).Min();
            return dvx - p.X - 4.0;
        }
        if (string.Equals(block, "UMB-CARIMBO-ASSINATURA", StringComparison.OrdinalIgnoreCase))
        {
            // The fixed values match the box in the signature Draw. For example, CARGO runs from
            // -118 to 2 mm short of the right edge: 116. Fields left of the divider at -40 get 76,
            // and those right of it get 36.
            var p = field.ToUpperInvariant();
            return p switch
            {
                "CARGO" => 116.0,
                "NOME_ASSINANTE" or "LOTACAO" or "NIP" => 76.0,
                "TELEFONE" or "EMAIL" or "RESPONSAVEL" => 36.0,
                _ => null
            };
        }
        return null;
    }

    /// <summary>
    /// Only the query is trimmed, not the catalog names. The result is null when no entry matches.
    /// </summary>
    public static TitleBlockDefinition? FindDefinition(string name)
        => Definitions.FirstOrDefault(entry => string.Equals(entry.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Cria o <see cref="BlockDefinition"/> do carimbo para o documento com os atributos do template.</summary>
    public static BlockDefinition CreateBlock(Document document, TitleBlockDefinition drawing, TextStyle style)
    {
        // The standard layer is used when present, and the document's default layer otherwise.
        var layer = document.Layers[Layer.StandardLayerName] ?? document.DefaultLayer;
        var block = new BlockDefinition(drawing.Name) { Description = drawing.Description, Units = 4 }; // insertion units 4: millimetres
        // Geometry is added first, so attribute definitions follow it in the block's entity order.
        drawing.Draw(block, layer, style);
        foreach (var attribute in drawing.Attributes)
        {
            // Value is also set to the default, so the definition shows that text until an insert
            // supplies its own.
            var attributeDefinition = new AttributeDefinition(layer, attribute.Tag, new Vector3d(attribute.X, attribute.Y, 0), attribute.Height)
            {
                Prompt = attribute.Prompt,
                DefaultValue = attribute.Default,
                Value = attribute.Default,
                Style = style,
                Modes = attribute.Invisible ? AttributeModes.Invisible : AttributeModes.None
            };
            // This re-anchors the attribute so the chosen alignment takes effect at the spec's
            // position.
            WithAlign(attributeDefinition, attribute.X, attribute.Y, attribute.Align);
            block.Entities.Add(attributeDefinition);
        }
        // Handles are allocated only after the drawing and attribute entities are all in place, so
        // each of them receives one.
        foreach (var entity in block.Entities)
        {
            entity.Handle = document.AllocateHandle();
        }
        return block;
    }

    /// <summary>
    /// Both InsertPoint and AlignmentPoint are set to the same point with a baseline, so the text
    /// anchors at (x, y) whatever the horizontal alignment. The entity is returned with its own
    /// type so it can be passed straight to Add.
    /// </summary>
    private static T WithAlign<T>(T entity, double x, double y, TextHorizontalAlignment align = TextHorizontalAlignment.Middle)
        where T : Text
    {
        var point = new Vector3d(x, y, 0);
        entity.HorizontalAlignment = align;
        entity.VerticalAlignment = TextVerticalAlignment.Baseline;
        entity.InsertPoint = point;
        entity.AlignmentPoint = point;
        return entity;
    }

    /// <summary>
    /// The polyline is marked closed, so callers list each corner once and the last vertex joins
    /// back to the first.
    /// </summary>
    private static Polyline CreateClosedPolyline(Layer layer, params (double X, double Y)[] points)
    {
        var polyline = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = true };
        foreach (var point in points)
        {
            polyline.Vertices.Add(new PolylineVertex(new Vector3d(point.X, point.Y, 0), 0, 0, 0));
        }
        return polyline;
    }
}

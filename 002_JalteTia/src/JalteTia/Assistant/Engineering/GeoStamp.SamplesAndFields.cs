/*
 * Supplies the geometry helpers, sample-drawing builders and fixed lookup tables for the partial
 * GeoStamp class. CornerOutline and TextToCurves turn a rectangle and a text string into point
 * lists and closed polylines. SampleWithLayout builds a preview in a new document: it resolves a
 * style, computes a layout and places it inside one committed transaction. AddColumnSketch draws
 * outlined cells into an existing document. The stamp-block prefix "St" is shared by
 * RemoveStampBlocks and IsStamp, so the two agree on which blocks count as stamps.
 */
using System.Globalization;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;
using JalteTia.Rendering.Text;
using EntityText = JalteTia.Core.Entities.Text;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoStamp
{
    /// <summary>
    /// Walks the corners counter-clockwise from top-right (TR, TL, BL, BR) and returns an open
    /// point list; closing it is left to the caller. A square corner adds 1 point and a rounded
    /// corner adds 7, so the list holds 4 to 28 points. Every point is shifted right by gap.
    /// </summary>
    internal static List<Vector3d> CornerOutline(Rect2d r, double round, double gap,
        GeoStampCorners corners = GeoStampCorners.All)
    {
        var pts = new List<Vector3d>();
        (double X, double Y, double R, double Dx, double Dy, double start)[] visits =
        {
            (r.MaxX, r.MaxY, CornerSize(GeoStampCorners.TopRight), -1, -1, 0),
            (r.MinX, r.MaxY, CornerSize(GeoStampCorners.TopLeft), 1, -1, 90),
            (r.MinX, r.MinY, CornerSize(GeoStampCorners.BottomLeft), 1, 1, 180),
            (r.MaxX, r.MinY, CornerSize(GeoStampCorners.BottomRight), -1, 1, 270)
        };
        foreach (var (cx, cy, r1, dx, dy, start) in visits)
        {
            // A radius of zero comes from CornerSize when round is at most 1e-6 or the corner's
            // flag is not set in corners. That corner then contributes just its own vertex.
            if (r1 <= 0)
            {
                pts.Add(new(cx + gap, cy, 0));
                continue;
            }
            // dx and dy point inward, so the arc centre sits r1 inside both edges. For top-right
            // with r1 = 5, the centre is (MaxX-5, MaxY-5), and angles 0..90 run from (MaxX,
            // MaxY-5) to (MaxX-5, MaxY).
            var ox = cx + dx * r1;
            var oy = cy + dy * r1;
            // Samples the 90-degree arc in seven 15-degree steps, with both ends included.
            for (var s = 0; s <= 6; s++)
            {
                var a = (start + s * 15.0) * Math.PI / 180.0;
                pts.Add(new(ox + gap + r1 * Math.Cos(a),
                    oy + r1 * Math.Sin(a), 0));
            }
        }
        return pts;

        double CornerSize(GeoStampCorners corner) =>
            round > 1e-6 && (corners & corner) != 0 ? round : 0.0;
    }

    /// <summary>
    /// Lays the text out as a Skia path and flattens each contour into a closed CurvePath. Lines
    /// keep their end points, and every curve segment becomes 6 sampled points.
    /// </summary>
    internal static IEnumerable<CurvePath> TextToCurves(SkiaTextEngine engine,
        TextStyle style, GeoStampText t, double offset)
    {
        using var path = new SkiaSharp.SKPath();
        // For centred text, X is the centre, so the glyph run starts half the width to the left.
        // With X = 100 and Width = 40, drawing starts at 80, before offset is added.
        var x = t.Align == TextHorizontalAlignment.Center ? t.X - t.Width / 2 : t.X;
        // A WidthFactor of zero or less falls back to 1, which keeps the glyph width unscaled.
        engine.AppendText(path, new(t.Value, Matrix3d.Identity, t.Height,
            style.WidthFactor > 0 ? style.WidthFactor : 1, 0, style), SkiaSharp.SKMatrix.CreateTranslation(
                (float)(x + offset), (float)t.Y));
        var paths = new List<CurvePath>();
        var points = new List<Vector3d>();
        void FlushContour()
        {
            // Contours with fewer than 3 points cannot enclose an area and are dropped.
            if (points.Count >= 3)
                paths.Add(CurvePath.FromPoints(points.ToArray(), true));
            points.Clear();
        }
        // Starts at u = 1/6, because the segment's start point is already the last point added.
        // Stops at u = 1 so that the segment's end is included.
        void SampleCurve(Func<double, SkiaSharp.SKPoint> sample)
        {
            for (var s = 1; s <= 6; s++)
                points.Add(ToVector3d(sample(s / 6.0)));
        }
        // Passing true force-closes open contours, so each one ends in a Close verb and gets
        // flushed.
        using var it = path.CreateIterator(true);
        var pts = new SkiaSharp.SKPoint[4];
        SkiaSharp.SKPathVerb verb;
        while ((verb = it.Next(pts)) != SkiaSharp.SKPathVerb.Done)
        {
            // The values are copied out of pts, which the iterator overwrites on every Next call.
            // The local evaluators below capture these per-iteration copies.
            var (startPoint, firstControl, secondControl, endPoint) = (pts[0], pts[1], pts[2], pts[3]);

            // Quadratic Bezier on pts[0..2], written as (1-u)^2*P0 + 2(1-u)u*P1 + u^2*P2.
            SkiaSharp.SKPoint EvaluateQuadratic(double u)
            {
                var v = 1 - u;
                return new((float)(v * v * startPoint.X + 2 * v * u * firstControl.X + u * u * secondControl.X),
                    (float)(v * v * startPoint.Y + 2 * v * u * firstControl.Y + u * u * secondControl.Y));
            }

            // Cubic Bezier on all four points, written as (1-u)^3*P0 + 3(1-u)^2u*P1 + 3(1-u)u^2*P2
            // + u^3*P3.
            SkiaSharp.SKPoint EvaluateCubic(double u)
            {
                var v = 1 - u;
                return new((float)(v * v * v * startPoint.X + 3 * v * v * u * firstControl.X
                        + 3 * v * u * u * secondControl.X + u * u * u * endPoint.X),
                    (float)(v * v * v * startPoint.Y + 3 * v * v * u * firstControl.Y
                        + 3 * v * u * u * secondControl.Y + u * u * u * endPoint.Y));
            }

            switch (verb)
            {
                // Each Move begins a new contour, so any points already collected are emitted
                // first.
                case SkiaSharp.SKPathVerb.Move:
                    FlushContour();
                    points.Add(ToVector3d(startPoint));
                    break;
                case SkiaSharp.SKPathVerb.Line:
                    // For a Line, pts[1] holds the end point, and pts[0] already repeats the
                    // previous point.
                    points.Add(ToVector3d(firstControl));
                    break;
                // Conics are sampled with the quadratic formula on their three points.
                case SkiaSharp.SKPathVerb.Conic:
                case SkiaSharp.SKPathVerb.Quad:
                    SampleCurve(EvaluateQuadratic);
                    break;
                case SkiaSharp.SKPathVerb.Cubic:
                    SampleCurve(EvaluateCubic);
                    break;
                case SkiaSharp.SKPathVerb.Close:
                    FlushContour();
                    break;
            }
        }
        // Emits whatever contour is still open when the path ends.
        FlushContour();
        return paths;
    }

    internal static Vector3d ToVector3d(SkiaSharp.SKPoint p) => new(p.X, p.Y, 0);

    /// <summary>
    /// Deletes "St"-prefixed blocks that no Insert in model space or a layout block references
    /// directly. Only those top-level inserts are checked, not inserts nested inside other blocks.
    /// Each removal is recorded on tx with Remove as redo and Add as undo.
    /// </summary>
    internal static void RemoveStampBlocks(Document doc, Transaction tx)
    {
        var excludedBlocks = new[] { doc.ModelSpace }.Concat(doc.Layouts.Select(l => l.Block))
            .SelectMany(b => b.Entities)
            .OfType<Insert>().Select(i => i.Block!).ToHashSet();
        // ToList snapshots the matches so that doc.Blocks is not changed while it is being
        // enumerated.
        foreach (var b in doc.Blocks.Where(b => b.Name.StartsWith("St", StringComparison.Ordinal) && !excludedBlocks.Contains(b)).ToList())
        {
            doc.Blocks.Remove(b);
            tx.Record(() => doc.Blocks.Remove(b), () => doc.Blocks.Add(b), false);
        }
    }

    /// <summary>
    /// An RGB true colour, when present, takes precedence over the indexed colour.
    /// </summary>
    private static CadColor ToCadColor(GeoStampFill f)
    {
        return f.TrueColor is { } rgb
            ? CadColor.FromRgb(rgb.Item1, rgb.Item2, rgb.Item3)
            : CadColor.FromIndex(f.Color);
    }

    /// <summary>
    /// Same as SampleWithLayout, but only the document is returned.
    /// </summary>
    public static Document Sample(GeoStampModel model, GeoStampContext? context = null,
        double frameWidth = 400) =>
        SampleWithLayout(model, context, frameWidth).Document;

    /// <summary>
    /// Builds a fresh document holding one sample stamp, placed into model space at scale 1. The
    /// whole build runs in a single transaction that commits before returning.
    /// </summary>
    public static (Document Document, GeoStampLayout Layout) SampleWithLayout(GeoStampModel model,
        GeoStampContext? context = null, double frameWidth = 400)
    {
        var doc = new Document();
        using var runner = new ScriptRunner(doc);
        var session = runner.Session;
        using var tx = session.StartTransaction("geostamp:sample");
        var style = StyleFor(doc, tx, model, session.TextMeasurer);
        // Lateral schemes always use a fixed width of 180, and frameWidth is ignored for them.
        var width = GeoSheetSchemes.IsLateral(model) ? 180 : frameWidth;
        var layout = Layout(model, width, context ?? SampleContext(), session.TextMeasurer, style);
        // Uses the "model" layer when it exists, otherwise the document's default layer. The
        // insertion point is (width, 0, 0).
        Place(session, tx, doc.ModelSpace, doc.Layers["model"] ?? doc.DefaultLayer,
            layout, new(width, 0, 0), 1, style);
        tx.Commit();
        return (doc, layout);
    }

    /// <summary>
    /// Draws labelled cell outlines (colour index 8) and an outline of the whole layout (colour
    /// index 5) into model space. It then returns the scheme's column rectangle mapped into layout
    /// coordinates. It returns null, drawing nothing, unless the scheme is a column with a text
    /// rectangle and has positive sizes.
    /// </summary>
    public static Rect2d? AddColumnSketch(Document doc, GeoStampModel model, GeoStampLayout layout,
        AbntSheet format, bool landscape)
    {
        var scheme = GeoSheetSchemes.Of(model, format.Frame(landscape), true);
        if (!scheme.IsColumn || scheme.Text is not { } column || layout.Width <= 0 || layout.Height <= 0
            || scheme.Stamp.Height <= 0)
            return null;

        // X and Y are scaled separately: scale maps stamp width to layout width, and padding maps
        // stamp height to layout height.
        var scale = layout.Width / scheme.Stamp.Width;
        var padding = layout.Height / scheme.Stamp.Height;
        var band = scheme.Band;
        // The band is stacked from the bottom. First comes a title-height row split into Telefone
        // (41% of the band width) and Login (the rest after the gap), then a 3-unit gap, then the
        // Responsavel row.
        var (responsibleHeight, titleHeight) = GeoSheetSchemes.BandHeights(scheme);
        var rowGap = 3;
        var halfWidth = band.Width * 0.41;
        var cells = new List<(Rect2d Rect, string Label)>
        {
            (column, "Texto"),
            (new(band.MinX, band.MinY + titleHeight + rowGap, band.MaxX,
                band.MinY + titleHeight + rowGap + responsibleHeight), "Responsavel"),
            (new(band.MinX, band.MinY, band.MinX + halfWidth, band.MinY + titleHeight), "Telefone"),
            (new(band.MinX + halfWidth + rowGap, band.MinY, band.MaxX, band.MinY + titleHeight), "Login")
        };
        using var runner = new ScriptRunner(doc);
        using var tx = runner.Session.StartTransaction("geostamp:column-sketch");
        var layer = doc.Layers["model"] ?? doc.DefaultLayer;
        foreach (var (rect, label) in cells)
        {
            var cell = ScaleToColumn(rect);
            var frame = CornerPolyline(layer, cell, 0, 0, 18);
            frame.Color = CadColor.FromIndex(8);
            tx.Add(frame, doc.ModelSpace);
            // The label height is 8% of the cell height, kept within [2.5, 5]. For example, a
            // 40-high cell gives 3.2, and a 100-high cell gives 8, which is clamped to 5.
            var height = Math.Clamp(cell.Height * 0.08, 2.5, 5);
            tx.Add(new EntityText(layer, label, new Vector3d(cell.MinX + 2,
                cell.MaxY - 2 - height, 0), height) { Color = CadColor.FromIndex(8) }, doc.ModelSpace);
        }
        var split = CornerPolyline(layer, new(0, 0, layout.Width, layout.Height), 0, 0, 70);
        split.Color = CadColor.FromIndex(5);
        tx.Add(split, doc.ModelSpace);
        tx.Commit();
        return ScaleToColumn(scheme.Column);

        // Moves the stamp's minimum corner to the origin, then scales. With Stamp.MinX = 10, stamp
        // width 100 and layout width 200, x = 60 maps to (60 - 10) * 2 = 100.
        Rect2d ScaleToColumn(Rect2d r) => new(
            (r.MinX - scheme.Stamp.MinX) * scale,
            (r.MinY - scheme.Stamp.MinY) * padding,
            (r.MaxX - scheme.Stamp.MinX) * scale,
            (r.MaxY - scheme.Stamp.MinY) * padding);
    }

    /// <summary>
    /// Fixed example data used when SampleWithLayout is given no context.
    /// </summary>
    public static GeoStampContext SampleContext() => new(
        new ProjectData
        {
            ["ProjectName"] = "Parcelamento Serra do Mar",
            ["ClientName"] = "Fulano de Tal",
            ["Address"] = "Rua Exemplo, 100",
            ["Neighborhood"] = "Centro",
            ["City"] = "Cacador",
            ["UF"] = "SC",
            ["EngineerName"] = "Beltrano de Souza",
            ["EngineerDocument"] = "CREA-SC 000000-0",
            ["Company"] = "Exemplo Engenharia e Topografia Ltda",
            ["Field"] = "urb",
            ["TopographyType"] = "georef"
        },
        SigefProperty.Empty with
        {
            Denominacao = "Fazenda Serra do Mar e Area Remanescente",
            Situacao = "Certificada",
            Matricula = "18.250",
            Sncr = "SC-4204202-2026-17",
            Cns = "12.345-0",
            Municipios = "Cacador (SC)",
            CpfCnpj = "123.456.789-00"
        },
        new[]
        {
            ("Fazenda Serra do Mar", 125432.18, 1301.88),
            ("Area Remanescente", 18250.40, 572.44)
        },
        143682.58,
        1874.32,
        true,
        "NBR 13133/LADM-BR",
        "SC-4204202-2026-17",
        2000, 1, 1,
        "4f7f8c0a9d2b1e33c6a1d2b9e8f07a6c", new DateTime(2026, 1, 15, 9, 30, 0, DateTimeKind.Local))
    {
        Projection = "SIRGAS 2000 / UTM fuso 22S"
    };

    /// <summary>
    /// Uses the same ordinal "St" prefix test as RemoveStampBlocks. Only Insert entities whose
    /// block is set can match.
    /// </summary>
    public static bool IsStamp(Entity e) =>
        e is Insert { Block: { } block } && block.Name.StartsWith("St", StringComparison.Ordinal);

    /// <summary>
    /// Applies the 64-bit FNV-1a scheme to each UTF-16 char rather than each byte, with
    /// multiplication wrapping modulo 2^64. The result is always 16 lowercase hex digits,
    /// zero-padded.
    /// </summary>
    private static string ComputeHash(string value)
    {
        var hash = 14695981039346656037UL;
        foreach (var c in value)
            hash = (hash ^ c) * 1099511628211UL;
        return hash.ToString("x16", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// pt-BR formats numbers with a comma decimal separator and dot grouping, as in "125.432,18".
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Each entry holds a dotted key, a Portuguese label, a string value, a GeoStampSource and a
    /// GeoStampKind.
    /// </summary>
    private static readonly IReadOnlyList<GeoStampField> FieldDefinitions = new GeoStampField[]
    {
        new("Project.Title", "Titulo do projeto/planta", string.Empty, GeoStampSource.Planta, GeoStampKind.Title),
        new("Product", "Produto / descricao da planta", string.Empty, GeoStampSource.Planta, GeoStampKind.Title),
        new("Property.Name", "Nome do imovel", string.Empty, GeoStampSource.Imovel, GeoStampKind.Title),
        new("Project.Scale", "Escala", "1:1000", GeoStampSource.Planta, GeoStampKind.Value),
        new("Property.Address", "Endereco", "Centro, Porto Alegre - RS", GeoStampSource.Imovel, GeoStampKind.Value),
        new("SigefProperty.CpfCnpj", "CPF / CNPJ", "123.456.789-00", GeoStampSource.Sgl, GeoStampKind.Value),
        new("SigefProperty.Sncr", "SNCR", "RS-2112209-2026-17", GeoStampSource.Sgl, GeoStampKind.Value),
        new("Project.CrsProjection", "Sistema de referencia", "UTM-SIRGAS2000-22S", GeoStampSource.Projeto, GeoStampKind.Value),
        new("SigefProperty.OnAreaHa", "Area (Ha)", "125.432,18", GeoStampSource.Sgl, GeoStampKind.Value),
        new("SigefProperty.PerimeterM", "Perimetro", "1.301,88", GeoStampSource.Sgl, GeoStampKind.Value),
        new("Quantities.TotalArea", "Area Projeto (Ha)", "127.225,67", GeoStampSource.Sgl, GeoStampKind.Value),
        new("Quantities.TotalPerimeter", "Perimetro Projeto (m)", "125.432,18", GeoStampSource.Sgl, GeoStampKind.Value),
        new("Property.Registration", "Matricula", string.Empty, GeoStampSource.Imovel, GeoStampKind.Value),
        new("Property.District", "Bairro", string.Empty, GeoStampSource.Imovel, GeoStampKind.Value),
        new("Company.Name", "Firma legal (Ltda)", string.Empty, GeoStampSource.Projeto, GeoStampKind.Value),
        new("Responsible.Name", "Responsavel tecnico", string.Empty, GeoStampSource.Imovel, GeoStampKind.Value),
        new("SigefProperty.Cns", "CNS", "12.345-0", GeoStampSource.Sgl, GeoStampKind.Value),
        new("Company.Address", "Endereco comercial", string.Empty, GeoStampSource.Imovel, GeoStampKind.Value),
        new("Company.AddressState", "Cidade", string.Empty, GeoStampSource.Imovel, GeoStampKind.Value),
        new("File.Name", "Nome do arquivo", "planta.dwg", GeoStampSource.Arquivo, GeoStampKind.Value),
        new("Company.Phone", "Telefone comercial", "(41) 4000-0000", GeoStampSource.Projeto, GeoStampKind.Value),
        new("Project.Sheet", "Folha", "01/01", GeoStampSource.Planta, GeoStampKind.Value),
        new("Company.Cnpj", "CNPJ", "00.000.000/0000-00", GeoStampSource.Projeto, GeoStampKind.Value),
        new("Company.Email", "Email coorporativo", string.Empty, GeoStampSource.Projeto, GeoStampKind.Value),
        new("SigefProperty.Glebas", "Quadro de areas", "Gleba 1", GeoStampSource.Sgl, GeoStampKind.Areas),
        new("Company.Website", "Site coorporativo", string.Empty, GeoStampSource.Projeto, GeoStampKind.Value),
        new("Project.Revision", "Revisao", "R00", GeoStampSource.Planta, GeoStampKind.Value),
        new("Project.Format", "Formato", "A1", GeoStampSource.Planta, GeoStampKind.Value),
        new("Project.Drawn", "Desenho", "Desenhista", GeoStampSource.Planta, GeoStampKind.Value),
        new("Project.Checked", "Verificacao", "Revisor", GeoStampSource.Planta, GeoStampKind.Value),
        new("Project.Notes", "Observacoes", "Sem observacoes", GeoStampSource.Planta, GeoStampKind.Value),
        new("Engineering.Drawing", "Responsavel projeto", string.Empty, GeoStampSource.Projeto, GeoStampKind.Signatures),
        new("Engineering.Drawing.Name", "Nome projetista", string.Empty, GeoStampSource.Projeto, GeoStampKind.Signature),
        new("Engineering.Drawing.Registration", "Projetista - CREA/RNP", string.Empty, GeoStampSource.Projeto, GeoStampKind.Signature),
        new("Engineering.Drawing.Phone", "Projetista - Telefone", string.Empty, GeoStampSource.Projeto, GeoStampKind.Signature),
        new("Engineering.Drawing.SignedBy", "Nome assinante Gov.Br", string.Empty, GeoStampSource.Projeto, GeoStampKind.GovBr),
        new("Engineering.Drawing.Image", "Imagem do logotipo do projetista", string.Empty, GeoStampSource.Projeto, GeoStampKind.Image),
        new("Project.Logo", "Logo da empresa do projeto", string.Empty, GeoStampSource.Projeto, GeoStampKind.Image),
        new("Engineering.Drawing.Logo", "Logo pessoal de Assinatura do Projetista", string.Empty, GeoStampSource.Projeto, GeoStampKind.Image),
        new("Geostamp.Dataset", "Codigo do Dataset", string.Empty, GeoStampSource.Modelo, GeoStampKind.Text),
    };

    /// <summary>
    /// Lookups are case-sensitive because of the ordinal comparer, so keys must match exactly in
    /// lowercase. Two keys share the same label text.
    /// </summary>
    private static readonly Dictionary<string, string> LabelTranslations = new(StringComparer.Ordinal)
    {
        ["seal-manual"] = "Inserir placa manual",
        ["seal-gov"] = "Inserir placa gov.br",
        ["seal-manual-inline"] = "Inserir placa manual inline",
        ["seal-gov-inline"] = "Inserir placa gov.br inline",
        ["line"] = "Inserir linha",
        ["engineering.drawing.val"] = "Inserir nome projetista",
        ["engineering.drawing.registration.val"] = "Inserir projetista - CREA/RNP",
        ["engineering.drawing.phone.val"] = "Inserir projetista - Telefone",
        ["engineering.drawing.signedby.val"] = "Inserir codigo de autenticacao",
        ["engineering.drawing.gov.val"] = "Inserir codigo de autenticacao",
        ["engineering.drawing.logo"] = "Inserir logo do projetista",
        ["project.logo"] = "Inserir logo",
        ["val-1line"] = "Inserir texto do campo",
        ["val-2line"] = "Inserir texto fracionado",
        ["val-3line"] = "Inserir texto fracionado",
        ["val-sigef"] = "Inserir placa SIGEF",
        ["val-sigef-column"] = "Inserir placa SIGEF em coluna",
        ["val-sncr"] = "Inserir placa SNCR",
        ["val-sncr-column"] = "Inserir placa SNCR em coluna",
        ["val-cns"] = "Inserir placa CNS",
        ["val-cns-column"] = "Inserir placa CNS em coluna",
        ["val-car"] = "Inserir placa CAR",
        ["val-car-column"] = "Inserir placa CAR em coluna",
        ["val-georef-pt"] = "Inserir georeferencia",
        ["val-georef-en"] = "Inserir georreferenciamento",
        ["val-title"] = "Inserir titulo",
        ["val-columnsketch"] = "Inserir bloco A4/A3 com coluna SGL",
    };

    /// <summary>
    /// Drops only zero-length strings; strings of only whitespace are kept. A null element would
    /// throw when Length is read. The caller always gets a new list, which may be empty.
    /// </summary>
    internal static IReadOnlyList<string> NonBlankLines(params string[] lines)
    {
        var result = new List<string>();
        result.AddRange(lines.Where(v => v.Length > 0));
        return result;
    }
}

/*
 * Builds the subdivision's documents from the open drawing: a description of the whole tract, one
 * description per labeled lot, and the area table. Each is first built as a ReurbPiece, and
 * ReurbDocModel.Compose turns the piece into Word bytes plus vector data. GlebaPiece, LotPiece and
 * TablePiece read the tract boundary, lot outlines, streets and project settings from the Document
 * and convert drawing units to meters. When the geometry they need is missing they return null,
 * and callers then skip that document. Write saves the chosen documents as Word and/or PDF with
 * progress reports, while PreviewPages and PreviewPng render one document to pages and a PNG
 * thumbnail.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Localization;
using Subdivision2;
using SkiaSharp;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>Monta os documentos do loteamento — memorial da gleba, memorial por lote e quadro de áreas — em Word e PDF.</summary>
public static class LoteamentoDocuments
{
    /// <summary>Página em visualização: o memorial da gleba.</summary>
    public const string PreviewMemorial = "memorial";
    /// <summary>Página em visualização: o memorial do primeiro lote rotulado.</summary>
    public const string PreviewLot = "lote";
    /// <summary>Página em visualização: o quadro de áreas.</summary>
    public const string PreviewTable = "quadro";

    /// <summary>
    /// Culture taken from the localization table and used for every number and date this class
    /// formats, so documents follow the interface language.
    /// </summary>
    private static readonly CultureInfo Cv = CultureInfo.GetCultureInfo(StringTable.CultureName());

    /// <summary>Pasta sugerida para os documentos: <c>Memoriais-&lt;obra&gt;</c> ao lado do arquivo, ou em Documentos quando ainda não foi salvo.</summary>
    public static string DefaultFolder(Document d)
    {
        // A blank project name falls back to the default name, so the folder name always has a
        // project part after the prefix.
        string project = d.Settings.Project[StringTable.ProjectNameKey()].Trim();
        string project2 = project.Length > 0 ? project : StringTable.DefaultProjectName();
        // An unsaved document has no FilePath, so its folder goes under
        // MyDocuments/Loteamento/<default project name> instead of beside the file.
        string base2 = string.IsNullOrEmpty(d.FilePath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Loteamento", StringTable.DefaultProjectName())
            : Path.GetDirectoryName(d.FilePath)!;
        // Slug replaces file-name-invalid characters with '-', e.g. a project named "A/B" gives
        // the folder "Memoriais-A-B".
        return Path.Combine(base2, "Memoriais-" + Slug(project2));
    }

    /// <summary>As páginas de visualização do documento escolhido.</summary>
    /// <remarks><para><paramref name="which"/> escolhe o documento: o primeiro lote rotulado, o quadro de áreas
    /// ou, por padrão, o memorial da gleba.</para></remarks>
    public static IReadOnlyList<DocPage> PreviewPages(Document d, string? which)
    {
        ReurbPiece? piece;
        switch (which)
        {
            case PreviewLot:
                // Select and FirstOrDefault run lazily in label order, so pieces are built only
                // until the first lot whose outline converts; if none converts, piece stays null.
                piece = LotLabeling.Labeled(d).Select(l => LotPiece(d, l)).FirstOrDefault(p => p != null);
                break;
            case PreviewTable:
                piece = TablePiece(d);
                break;
            default:
                piece = GlebaPiece(d);
                break;
        }
        // No tract boundary, no usable lot, or no area table gives an empty page list rather than
        // an exception.
        if (piece == null)
        {
            return Array.Empty<DocPage>();
        }

        // Uses the same Compose call, brand and image bytes as Add, so the preview pages come from
        // the same composition the saved files use.
        var com = ReurbDocModel.Compose(piece, DocBrand.Of(d), ReurbDocModel.Bytes(d.FilePath));
        return DocxRender.Pages(com.Bytes, null, com.Vectors);
    }

    /// <summary>A página renderizada como PNG.</summary>
    /// <remarks><para><paramref name="page"/> nulo é o escopo sem conteúdo: desenha só a mensagem <paramref
    /// name="missing"/>.</para></remarks>
    public static byte[] PreviewPng(DocPage? page, FormPictureSpace space, string missing)
    {
        // Density turns the space's units into pixels and is clamped to 0.5–4, e.g. a 300×200
        // space at scale 2 gives a 600×400 bitmap, and scale 10 is treated as 4.
        float density = (float)Math.Clamp(space.Scale, 0.5, 4);
        float w = (float)space.Width;
        float h = (float)space.Height;
        // Math.Max keeps the bitmap at least 1×1 when a tiny space rounds to zero pixels.
        using var bitmap = new SKBitmap(Math.Max(1, (int)MathF.Round(w * density)), Math.Max(1, (int)MathF.Round(h * density)));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(new SKColor(space.Dark ? 0xFF2A2A2A : 0xFFE4E6E9));
            // From here on all drawing is in the space's own units, not in pixels.
            canvas.Scale(density);
            if (page == null)
            {
                using var dim = new SKPaint { Color = new SKColor(space.Dim), IsAntialias = true, TextSize = 13, TextAlign = SKTextAlign.Center };
                canvas.DrawText(missing, w / 2, h / 2, dim);
                return Encode(bitmap);
            }

            // Fit keeps the page aspect ratio inside a 12-unit margin on each side, e.g. a 600×400
            // space and a 612×792 page give min(576/612, 376/792) ≈ 0.475, so the height limits
            // the size.
            var fit = Math.Min((w - 24) / page.Width, (h - 24) / page.Height);
            // Left and top center the fitted page in the space before the view offset is applied.
            float left = (w - page.Width * fit) / 2;
            float top = (h - page.Height * fit) / 2;
            // A miniatura segue o enquadramento (pan/zoom) da janela de documento.
            var view = space.View;
            var (dx, dy) = view.Map(w, h, left, top);
            // Z combines the fit with the view zoom, so after Translate and Scale everything can
            // be drawn in page units.
            float z = (float)(fit * view.Scale);
            canvas.Translate((float)dx, (float)dy);
            canvas.Scale(z);
            using (var shadow = new SKPaint { Color = new SKColor(0x30000000), Style = SKPaintStyle.Fill })
            {
                // The shadow offset is divided by z so it stays about 2 space units whatever the
                // zoom.
                canvas.DrawRect(2f / z, 2f / z, page.Width, page.Height, shadow);
            }

            using (var sheet = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill })
            {
                canvas.DrawRect(0, 0, page.Width, page.Height, sheet);
                // Clips to the sheet so content drawn by DocLayout cannot spill past the page edge
                // onto the background.
                canvas.ClipRect(new SKRect(0, 0, page.Width, page.Height));
                DocLayout.Draw(canvas, page, null);
            }
        }

        return Encode(bitmap);
    }

    private static byte[] Encode(SKBitmap bitmap)
    {
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    /// <summary>Grava os documentos escolhidos; devolve os caminhos.</summary>
    public static IReadOnlyList<string> Write(Document d, string folder, bool memorial, bool perLot, bool quadro, bool docx, bool pdf, Action<int, int, string>? progress = null)
    {
        DocBrand brand = DocBrand.Of(d);
        byte[] image = ReurbDocModel.Bytes(d.FilePath);
        var paths = new List<string>();
        // Creates the output folder before anything is written; CreateDirectory does nothing if it
        // already exists.
        Directory.CreateDirectory(folder);
        // The labeled lots are listed once and only when per-lot output is asked, so the progress
        // total and the loop use the same list.
        var labeled = perLot ? LotLabeling.Labeled(d).ToList() : new List<(Polyline, LotRecord)>();
        // One progress step per requested document, e.g. memorial plus 12 lots plus table gives
        // 14; step++ passes the old value, so reports run from 0 to 13 before each document.
        int total = (memorial ? 1 : 0) + labeled.Count + (quadro ? 1 : 0);
        int step = 0;
        if (memorial)
        {
            progress?.Invoke(step++, total, "Memorial da gleba…");
            // A missing tract boundary skips the memorial silently, though its progress step was
            // already reported.
            ReurbPiece? glebaPiece = GlebaPiece(d);
            if (glebaPiece != null)
            {
                Add(paths, folder, "Memorial do loteamento", glebaPiece, brand, image, docx, pdf);
            }
        }

        if (perLot)
        {
            // Per-lot files go to a "Por lote" subfolder so they stay apart from the tract
            // memorial and the table.
            string sub = Path.Combine(folder, "Por lote");
            Directory.CreateDirectory(sub);
            foreach ((Polyline outline, LotRecord record) in labeled)
            {
                progress?.Invoke(step++, total, "Lote " + Name(record).ToLowerInvariant());
                ReurbPiece? piece = LotPiece(d, (outline, record));
                if (piece != null)
                {
                    // FileName builds on Name, so the file name includes the lot number and, when
                    // present, the block.
                    string file = FileName(record);
                    Add(paths, sub, file, piece, brand, image, docx, pdf);
                }
            }
        }

        if (quadro)
        {
            progress?.Invoke(step++, total, "Quadro de áreas…");
            ReurbPiece? piece = TablePiece(d);
            if (piece != null)
            {
                Add(paths, folder, "Quadro de áreas", piece, brand, image, docx, pdf);
            }
        }

        // Holds only files actually written; with both docx and pdf false it is empty, though the
        // folders were still created.
        return paths;
    }

    /// <summary>Peça do memorial da gleba — o perímetro onde o loteamento nasce.</summary>
    private static ReurbPiece? GlebaPiece(Document d)
    {
        Polyline? glebaBoundary = LoteamentoStore.Gleba(d);
        // FromPolyline may return null for a boundary it cannot use, and a missing boundary or
        // outline both end the piece with null.
        LotOutline? outline = glebaBoundary == null ? null : LotOutline.FromPolyline(glebaBoundary, 0.01);
        if (glebaBoundary == null || outline == null)
        {
            return null;
        }

        PlanningParameters? parameters = BlockSubdivisionTool.ReadLotParameters(d);
        string project = d.Settings.Project[StringTable.ProjectNameKey()].Trim().Length > 0
            ? d.Settings.Project[StringTable.ProjectNameKey()].Trim() : StringTable.DefaultProjectName();
        string municipality = parameters?.Municipality.Trim() ?? string.Empty;
        // Scale is meters per drawing unit: lengths are multiplied once and areas twice, e.g. 0.5
        // m per unit and 400 square units give 100 m².
        double scale = PaperUnits.MetersPerUnit(d);
        List<LotStreet> streets = LotStreets.Collect(d);
        // The clockwise outline drives vertices, courses and neighbors, so index i refers to the
        // same side in all three lists.
        LotOutline clockwise = outline.Clockwise();
        List<ReurbVertex> vertices = ReurbMemorial.VerticesOf(clockwise, scale, StringTable.GlebaVertexPrefix());
        List<string> neighbors = GlebaNeighbors(clockwise, d, streets);
        // Sides are named prefix plus a 1-based index (side 0 becomes prefix + "1"); the neighbor
        // lambda guards the index and falls back to the no-neighbor text.
        List<ReurbCourse> courses = ReurbMemorial.CoursesOf(clockwise, scale,
            i => StringTable.SidePrefix() + (i + 1),
            i => i < neighbors.Count ? neighbors[i] : StringTable.NoNeighbor());
        double area = outline.Area * scale * scale;
        double perimeter = outline.Perimeter * scale;
        // A missing Geo section or a blank coordinate system falls back to the default system
        // name.
        string? crs = d.Settings.Geo?.CoordinateSystem.Trim();
        string system = crs != null && crs.Length > 0 ? crs : StringTable.DefaultCoordinateSystem();
        // The tract has no single front street, so an empty front text is passed, unlike LotPiece,
        // which passes the frontage neighbor; the notes are appended after the generated text.
        var description = new List<string>(ReurbMemorial.Describe(vertices, courses, area, perimeter, system, string.Empty, false));
        description.AddRange(GlebaNotes(d, glebaBoundary));
        string date = DateTime.Today.ToString("O", Cv);
        string place = municipality.Length > 0 ? municipality : StringTable.MunicipalityFallback();
        return new ReurbPiece
        {
            Title = StringTable.GlebaTitle(),
            Identification = new[]
            {
                StringTable.ProjectLabel() + project,
                StringTable.MunicipalityLabel() + place,
                StringTable.GlebaAreaLabel() + ReurbMemorial.Meters(area) + StringTable.GlebaPerimeterLabel() + ReurbMemorial.Meters(perimeter) + StringTable.MetersSuffix(),
                StringTable.LotCountLabel() + LoteamentoStore.LotCount(d) + StringTable.BlockCountLabel() + LoteamentoStore.QuadraCount(d)
            },
            DescriptionTitle = StringTable.GlebaDescriptionTitle(),
            Description = description,
            TableTitle = vertices.Count > 0 ? StringTable.VertexTableTitle() : string.Empty,
            Rows = vertices.Count > 0 ? ReurbMemorial.Rows(MemorialData(vertices, courses)) : new List<IReadOnlyList<string>>(),
            PlaceDate = place + StringTable.GetString205() + date + StringTable.GetString165(),
            Technician = CompanyBlock(d),
            FileTitle = "Memorial do loteamento",
            Footer = StringTable.GlebaFooter(),
            Nucleus = project
        };
    }

    /// <summary>Peça do memorial — uma página própria por lote.</summary>
    private static ReurbPiece? LotPiece(Document d, (Polyline, LotRecord) labeled)
    {
        LotOutline? outline = LotOutline.FromPolyline(labeled.Item1, 0.01);
        if (outline == null)
        {
            return null;
        }

        double scale = PaperUnits.MetersPerUnit(d);
        List<LotStreet> streets = LotStreets.Collect(d);
        // The clockwise outline is oriented by the front index FrontIndex picks from the streets,
        // with no other lots passed; sides, neighbors, vertices and courses all come from this
        // oriented outline so their indexes agree.
        LotOutline oriented = LotSides.Oriented(outline.Clockwise(),
            LotSides.FrontIndex(outline.Clockwise(), streets, Array.Empty<LotOutline>(), null, null));
        IReadOnlyList<LotSide> sides = LotSides.Of(oriented);
        // Indexed directly by i below, so it needs one entry per side; LotNeighbors uses the lot's
        // recorded sides only when their count matches.
        List<string> neighbors = LotNeighbors(d, labeled, oriented, streets, sides);
        List<ReurbVertex> vertices = ReurbMemorial.VerticesOf(oriented, scale, StringTable.LotVertexPrefix());
        List<ReurbCourse> courses = ReurbMemorial.CoursesOf(oriented, scale, i => sides[i].Name, i => neighbors[i]);
        double area = oriented.Area * scale * scale;
        double perimeter = oriented.Perimeter * scale;
        string? crs = d.Settings.Geo?.CoordinateSystem.Trim();
        string system = crs != null && crs.Length > 0 ? crs : StringTable.DefaultCoordinateSystem();
        string name = Name(labeled.Item2);
        // Front is the first neighbor text containing either frontage keyword, ignoring case, or
        // empty when none does.
        string front = neighbors.FirstOrDefault(n => n.Contains(StringTable.FrontageKeyword(), StringComparison.OrdinalIgnoreCase)
            || n.Contains(StringTable.FrontageKeywordAlt(), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        List<string> description = ReurbMemorial.Describe(vertices, courses, area, perimeter, system, front, true);
        string date = DateTime.Today.ToString("O", Cv);
        // Without lot parameters the place falls back to a fixed municipality wording.
        string municipality = BlockSubdivisionTool.ReadLotParameters(d)?.Municipality.Trim() ?? "o município";
        return new ReurbPiece
        {
            Title = StringTable.LotTitlePrefix() + name,
            Identification = new[]
            {
                StringTable.LotIdentificationPrefix() + name,
                StringTable.LotAreaLabel() + ReurbMemorial.Meters(area) + StringTable.LotPerimeterLabel() + ReurbMemorial.Meters(perimeter) + StringTable.MetersSuffix()
            },
            DescriptionTitle = StringTable.LotDescriptionTitle(),
            Description = description,
            TableTitle = StringTable.LotTableTitle(),
            Rows = ReurbMemorial.Rows(MemorialData(vertices, courses)),
            PlaceDate = municipality + StringTable.GetString205() + date + StringTable.GetString165(),
            Technician = CompanyBlock(d),
            FileTitle = "Imóvel " + name,
            Footer = StringTable.LotFooterPrefix() + name,
            Nucleus = d.Settings.Project[StringTable.ProjectNameKey()].Trim().Length > 0
                ? d.Settings.Project[StringTable.ProjectNameKey()].Trim() : StringTable.DefaultProjectName()
        };
    }

    /// <summary>Peça do quadro de áreas do loteamento — os vértices e o perímetro da gleba.</summary>
    private static ReurbPiece? TablePiece(Document d)
    {
        Polyline? glebaBoundary = LoteamentoStore.Gleba(d);
        if (glebaBoundary == null)
        {
            return null;
        }

        // The tract report comes back as JSON; vertices, distances, azimuths and perimeter are
        // read by keys from the string table.
        JsonObject block = BlockSubdivisionTool.BuildReport(d, glebaBoundary);
        // The first row holds the column headers; each later row is one vertex.
        var columns = new List<IReadOnlyList<string>>
        {
            new[] { "Vértice", "Distância (m)", "Azimute (°)" }
        };
        if (block[StringTable.VerticesKey()] is JsonArray jvs)
        {
            // OfType skips non-object entries, and a missing name, distance or azimuth becomes an
            // empty text or 0.
            foreach (JsonObject jv in jvs.OfType<JsonObject>())
            {
                columns.Add(
                [
                    (string?)jv[StringTable.VertexNameKey()] ?? string.Empty,
                    ReurbMemorial.Meters((double?)jv[StringTable.GetString32()] ?? 0),
                    ((double?)jv[StringTable.AzimuthKey()] ?? 0).ToString("F2", Cv)
                ]);
            }
        }

        // A closing row puts the perimeter in the distance column and "Início" in the azimuth
        // column.
        columns.Add([StringTable.PerimeterRowLabel(), ReurbMemorial.Meters((double?)block[StringTable.PerimeterKey()] ?? 0), "Início"]);
        string project = d.Settings.Project[StringTable.ProjectNameKey()].Trim().Length > 0
            ? d.Settings.Project[StringTable.ProjectNameKey()].Trim() : StringTable.DefaultProjectName();
        string municipality = BlockSubdivisionTool.ReadLotParameters(d)?.Municipality.Trim() ?? "o município";
        string date = DateTime.Today.ToString("O", Cv);
        return new ReurbPiece
        {
            Title = StringTable.QuadroTitle(),
            Identification = new[] { StringTable.ProjectLabel() + project, StringTable.MunicipalityLabel() + municipality },
            TableTitle = StringTable.QuadroTableTitle(),
            Rows = columns,
            DescriptionTitle = StringTable.QuadroDescriptionTitle(),
            Description = new[] { StringTable.QuadroDescription() },
            PlaceDate = municipality + StringTable.GetString205() + date + StringTable.GetString165(),
            Technician = CompanyBlock(d),
            FileTitle = "Quadro de áreas",
            Footer = "Quadro de áreas",
            Nucleus = project
        };
    }

    /// <summary>Notas do memorial da gleba: contagens, parâmetros urbanísticos, camadas auxiliares e logradouros.</summary>
    private static IEnumerable<string> GlebaNotes(Document d, Polyline glebaBoundary)
    {
        PlanningParameters? parameters = BlockSubdivisionTool.ReadLotParameters(d);
        var lines = new List<string>
        {
            StringTable.NotesLotsLabel() + LoteamentoStore.LotCount(d) + StringTable.NotesBlocksLabel() + LoteamentoStore.QuadraCount(d)
                + StringTable.NotesSourceLabel() + StringTable.NotesSource() + StringTable.GetString165()
        };
        if (parameters != null)
        {
            // Front, area and street width come from the lot parameters and appear only when they
            // exist, formatted with the table's decimal format.
            lines.Add(StringTable.MinimumFrontLabel() + parameters.FrontMin.ToString(StringTable.DecimalFormat(), Cv)
                + StringTable.MinimumAreaLabel() + parameters.AreaMin.ToString(StringTable.DecimalFormat(), Cv)
                + StringTable.StreetWidthLabel() + parameters.StreetWidth.ToString(StringTable.DecimalFormat(), Cv)
                + StringTable.ParametersSuffix());
        }

        // Adds one line per auxiliary layer holding at least one polyline; empty layers are left
        // out.
        foreach (var (key, layer) in BlockSubdivisionTool.LayerNames)
        {
            int qty = BlockSubdivisionTool.PolylinesOnLayer(d, layer).Count();
            if (qty > 0)
            {
                // Plural turns known layer keys into plural labels; any other key is printed as it
                // is.
                lines.Add(Plural(key) + StringTable.GetString167() + qty + StringTable.OnLayerLabel() + layer + StringTable.GetString165());
            }
        }

        foreach (LotStreet s in LotStreets.Collect(d))
        {
            // Unnamed streets are left out of the notes.
            if (s.Name.Length > 0)
            {
                lines.Add("Logradouro: " + s.Name + ".");
            }
        }

        return lines;
    }

    /// <summary>Confrontante de cada lado da gleba: a rua defronte, os lotes ou, sem nenhum, o texto padrão.</summary>
    private static List<string> GlebaNeighbors(LotOutline gleba, Document d, IReadOnlyList<LotStreet> streets)
    {
        // Lot outlines that fail to convert are dropped by OfType; the rest are made clockwise
        // like the tract.
        List<LotOutline> lots = LotLabeling.Labeled(d)
            .Select(l => LotOutline.FromPolyline(l.Item1, 0.01))
            .OfType<LotOutline>()
            .Select(o => o.Clockwise())
            .ToList();
        var result = new List<string>();
        foreach (LotEdge edge in gleba.Edges())
        {
            double covered = 0;
            foreach (LotOutline lot in lots)
            {
                // Overlap is summed over every edge of a lot, and a lot counts only above 0.5
                // drawing units of shared length, before any conversion to meters.
                double overlap = lot.Edges().Sum(e => LotSides.Overlap(edge, e));
                if (overlap > 0.5)
                {
                    covered += overlap;
                }
            }

            // A street is looked up only when lots cover under 90% of the edge, e.g. a 100-unit
            // edge with 95 covered is treated as bordered by lots, while 60 covered tries
            // StreetFacing.
            string? street = covered < edge.Length * 0.9 ? LotSides.StreetFacing(edge, streets, lots, 20) : null;
            // A facing street wins; otherwise any coverage gives the lots text, and no coverage at
            // all gives the no-neighbor text.
            string text = street ?? (covered > 0 ? StringTable.LotsNeighbor() : string.Empty);
            result.Add(text.Length > 0 ? text : StringTable.NoNeighbor());
        }

        return result;
    }

    /// <summary>Confrontante de cada lado do lote: o informado no lote, se cobre todos os lados, ou o calculado pelos vizinhos.</summary>
    private static List<string> LotNeighbors(Document d, (Polyline, LotRecord) labeled, LotOutline outline, IReadOnlyList<LotStreet> streets, IReadOnlyList<LotSide> sides)
    {
        // Recorded sides are used only when their count equals the computed sides; a blank
        // recorded neighbor becomes the no-neighbor text.
        if (labeled.Item2.Sides.Count == sides.Count)
        {
            return labeled.Item2.Sides.Select(s => s.Neighbor.Trim().Length > 0 ? s.Neighbor.Trim() : StringTable.NoNeighbor()).ToList();
        }

        // Unconvertible lots are filtered before both lists are built, so found and lots keep the
        // same order and an index into found is valid for lots.
        List<(LotOutline?, LotRecord)> found = LotLabeling.Labeled(d)
            .Select(x => (LotOutline.FromPolyline(x.Item1, 0.01)?.Clockwise(), x.Item2))
            .Where(x => x.Item1 != null)
            .ToList();
        List<(LotOutline, string)> lots = found
            .Select(x => (x.Item1!, x.Item2.Number))
            .ToList();
        // Lots are matched by number and block, so equal numbers in different blocks stay apart.
        int index = found.FindIndex(x => x.Item2.Number == labeled.Item2.Number && x.Item2.Quadra == labeled.Item2.Quadra);
        // With no match, the first lot in the list is used as the lot being described.
        if (index < 0)
        {
            index = 0;
        }

        IReadOnlyList<LotNeighbor> neighbors = LotSides.Neighbors(lots, index, streets);
        return neighbors.Select(n => n.Text.Length > 0 ? n.Text : StringTable.NoNeighbor()).ToList();
    }

    private static ReurbMemorialData MemorialData(IReadOnlyList<ReurbVertex> vertices, IReadOnlyList<ReurbCourse> courses)
    {
        // Only vertices and courses are filled, since Rows reads just those two lists here.
        return new ReurbMemorialData
        {
            Title = string.Empty,
            Subject = string.Empty,
            Identification = Array.Empty<string>(),
            Vertices = vertices,
            Courses = courses,
            Area = 0,
            Perimeter = 0,
            System = string.Empty,
            Description = Array.Empty<string>()
        };
    }

    /// <summary>Linha do responsável técnico; sem nome, um texto padrão.</summary>
    private static string CompanyBlock(Document d)
    {
        string name = d.Settings.Project["project.company.name"].Trim();
        string reg = d.Settings.Project[StringTable.CompanyRegistrationKey()].Trim();
        // Without a company name the default technician text is returned even if a registration is
        // set.
        if (name.Length == 0)
        {
            return StringTable.BlankTechnician();
        }

        return reg.Length > 0 ? name + StringTable.RegistrationSeparator() + reg : name;
    }

    private static string Name(LotRecord r)
    {
        // Prefix plus lot number, then the block separator and block only when the block is
        // non-empty, e.g. number 5 in block B or number 5 with no block.
        return StringTable.LotNamePrefix() + r.Number + (r.Quadra is { Length: > 0 } q ? StringTable.BlockSeparator() + q : string.Empty);
    }

    private static string FileName(LotRecord r)
    {
        return "Imóvel " + Name(r);
    }

    /// <summary>Grava as variantes escolhidas (Word e/ou PDF) com a extensão de cada uma.</summary>
    private static void Add(List<string> paths, string folder, string name, ReurbPiece piece, DocBrand brand, byte[] image, bool word, bool pdf)
    {
        // Both variants share one slugged base path and differ only by extension.
        string basePath = Path.Combine(folder, Slug(name));
        // Composed once and reused, so the PDF is made from the same Word bytes and vectors that
        // the Word file gets.
        ReurbComposed outputs = ReurbDocModel.Compose(piece, brand, image);
        if (word)
        {
            File.WriteAllBytes(basePath + StringTable.DocxExtension(), outputs.Bytes);
            paths.Add(basePath + StringTable.DocxExtension());
        }

        if (pdf)
        {
            File.WriteAllBytes(basePath + StringTable.PdfExtension(), ReurbDocModel.Pdf(outputs.Bytes, piece.FileTitle, outputs.Vectors));
            paths.Add(basePath + StringTable.PdfExtension());
        }
    }

    private static string Plural(string key) => key switch
    {
        _ when key == StringTable.GreenAreaKey() => "Áreas verdes",
        _ when key == StringTable.InstitutionalAreaKey() => "Áreas institucionais e de equipamentos",
        _ when key == StringTable.EnvironmentalKey() => "Afetações ambientais",
        _ when key == StringTable.LegalReserveKey() => "Reservas legais e áreas remanescentes de vegetação",
        _ when key == StringTable.ConservationKey() => "Reservas conservacionais",
        _ => key
    };

    /// <summary>Nome de arquivo seguro para um título.</summary>
    private static string Slug(string title)
    {
        string s = title.Trim();
        // Each character invalid in file names on this platform is replaced with '-'.
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            s = s.Replace(c, '-');
        }

        // A title that is empty after trimming becomes "documento", so a file always gets a name.
        return s.Length > 0 ? s : "documento";
    }
}

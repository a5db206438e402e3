/*
 * Builds the REURB document set for a drawing. Prepare gathers the lot selection, brand, Word
 * model bytes, sheet info, date and occupants into a Job. Run then follows the request flags in a
 * fixed order: per-lot folders, perimeter, street and equipment memorials, the plans, and the
 * area, occupant and conference tables. RunSingle writes one chosen document to a caller-given
 * path. The piece builders produce ReurbPiece values, which Write composes with the brand and
 * model into .docx and/or .pdf; plans go straight to PDF through ReurbPlans. Anything that can't
 * be produced becomes a message in the skipped list instead of stopping the run.
 */
using System.Globalization;
using SkiaSharp;
using JalteTia.Core.Work;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Orquestração: junta contexto + marca + planta, monta os pacotes (<see cref="ReurbPiece"/>) e grava os
/// arquivos.
/// </summary>
public static class ReurbDocuments
{
    /// <summary>Recuo das tabelas de perímetro/áreas públicas dentro da sua descrição (seis espaços não separáveis).</summary>
    public const string TableIndent = "\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0";

    /// <summary>
    /// pt-BR culture for the long date in Prepare, the dd/MM/yyyy place-date line and the N2
    /// percentages, so decimals use a comma: 7.5 becomes "7,50".
    /// </summary>
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Colunas da planilha do quadro de ocupantes.</summary>
    private static readonly IReadOnlyList<ReurbColumn> OccupantColumns =
    [
        new("Quadra", 9), new("Lote", 8), new("Endereço", 28), new("Área (m²)", 10), new("Modalidade", 11),
        new("Ocupantes", 28), new("Profissão", 14), new("CPF", 15), new("RG", 16), new("Estado civil", 14),
        new("Filiação", 28), new("CÔNJUGE/COMPANHEIRO(A)", 28), new("CPF DO CÔNJUGE/COMPANHEIRO(A)", 15),
    ];

    /// <summary>Prepara a geração dos documentos.</summary>
    /// <param name="d">Documento.</param>
    /// <param name="request">Pedido.</param>
    /// <param name="occupants">Ocupantes de cada imóvel, se a migração desses quadros foi feita.</param>
    /// <param name="today">Data do pacote — injetável.</param>
    public static Job Prepare(JalteTia.Core.Model.Document d, ReurbDocRequest request,
        IReadOnlyDictionary<string, List<ReurbOccupant>>? occupants, DateTime? today = null)
    {
        // The context is read once here and shared through the Job, so every later step works on
        // the same lots and areas.
        var context = ReurbContext.Of(d);
        // A null Lots list in the request selects every lot. Otherwise only lots whose polyline
        // handle is listed are kept, still in the context's Ordered() sequence, and a handle
        // repeated in the request does not duplicate a lot.
        var lots = context.Ordered().Where(i => request.Lots is null
            || request.Lots.Contains(i.Polyline.Handle)).ToList();
        // The brand is computed once and kept on the Job, because Write composes every piece with
        // it.
        var brand = DocBrand.Of(d);
        // The injected date is used for tests or reproducible output; without it the local current
        // date is used, and Today later feeds every PlaceDate line.
        var date = today ?? DateTime.Today;
        // Occupants are kept only when the occupant list, the occupant part of memorials or the
        // conference report is requested. Otherwise the Job holds null, and RunSingle reads the
        // same property, so its occupant-based kinds also depend on these flags.
        return new Job
        {
            Request = request,
            Context = context,
            Lots = lots,
            Brand = brand,
            Model = ReurbDocModel.Bytes(d.FilePath),
            Info = ReurbSheetInfo.Of(brand, date.ToString("dddd, d 'de' MMMM 'de' yyyy", Pt)),
            Today = date,
            Occupants = request.OccupantList || request.OccupantInMemorial || request.Crf ? occupants : null,
        };
    }

    /// <summary>Caminho do arquivo de um imóvel: quadra (se houver) e, dentro dela, uma pasta por imóvel.</summary>
    public static string LotFolder(string root, ReurbLot lot)
    {
        // Drops the first five characters of the title that LotTitle returns; a title shorter than
        // five characters makes the range slice throw ArgumentOutOfRangeException.
        var lotName = ReurbStore.LotTitle(null, lot.Number)[5..];
        // With an empty quadra the lot folder sits directly under root. With quadra "A" and a
        // sliced title "12" the result is root/Quadra A/Lote 12.
        var quadra = lot.Quadra.Length > 0 ? Path.Combine(root, "Quadra " + Safe(lot.Quadra)) : root;
        return Path.Combine(quadra, "Lote " + Safe(lotName));
    }

    static string Safe(string name)
    {
        // Trims the name and replaces each character that Path.GetInvalidFileNameChars reports
        // with '-', so "3/4" becomes "3-4". The invalid set depends on the operating system.
        var t = new string([.. name.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)]);
        // A name that is empty after trimming becomes "S-N", so no path segment or file name is
        // ever empty.
        return t.Length > 0 ? t : "S-N";
    }

    /// <summary>Nome dos arquivos de um imóvel (sua numeração completa, com a quadra).</summary>
    static string LotName(ReurbLot lot)
        => Safe(lot.Quadra.Length > 0 ? "Lote " + ReurbStore.LotTitle(null, lot.Number)[5..] + " - " + lot.Quadra : ReurbStore.LotTitle(null, lot.Number));

    /// <summary>Nome base de um imóvel para os documentos avulsos.</summary>
    internal static string LotFileBase(ReurbLot lot)
    {
        // Unlike LotName, this puts the quadra first ("Quadra A - Lote 12"); SingleName uses it
        // for the standalone memorial and plan names.
        var number = ReurbStore.LotTitle(null, lot.Number)[5..];
        return Safe(lot.Quadra.Length > 0 ? "Quadra " + lot.Quadra + " - Lote " + number : "Lote " + number);
    }

    /// <summary>
    /// Gera os documentos pedidos: um pacote por imóvel (memorial + planta + desenho), o do perímetro e o das
    /// áreas públicas, a planta geral, a de parcelamentos registrados e os quadros.
    /// </summary>
    /// <param name="work">Progresso, cancelamento e em que etapa se está; <c>null</c> não acompanha.</param>
    public static ReurbDocResult Run(Job job, WorkItem? work = null)
    {
        // The DWG seal is checked before any folder is created, even when LotDwg is not requested.
        EngineeringSeal.Require(EngineeringPlan.Dwg);
        var request = job.Request;
        var files = new List<string>();
        var skipped = new List<string>();
        // Counter captured by Enter, advanced once for each step that Run enters.
        var step = 0;
        Directory.CreateDirectory(request.Folder);

        // Every output that Run counts in Job.Steps opens with one Enter call. Adding an output
        // means adding a term to Steps, or the reported progress will drift.
        void Enter(string what)
        {
            // Cancellation is checked at the start of each step, so a cancel stops before the next
            // file and leaves the files already written.
            work?.ThrowIfCancelled();
            work?.Step(what, double.NaN);
            if (work is null) return;
            // The post-increment reports 0 for the first step. Math.Max keeps the denominator at
            // least 1 when Steps is zero.
            work.Report(step++, Math.Max(1, job.Steps));
        }

        foreach (var lot in job.Lots)
        {
            // The lot's memorial is built once and reused by the memorial, the plan and the DWG. A
            // null result skips the whole lot, and no folder is created for it.
            var memorial = ReurbMemorial.Lot(job.Context, lot);
            if (memorial is null)
            {
                skipped.Add(lot.Title + ": sem a área");
                continue;
            }
            var folder = LotFolder(request.Folder, lot);
            Directory.CreateDirectory(folder);
            var name = LotName(lot);

            if (request.LotMemorials)
            {
                Enter("Memorial descritivo " + lot.Title);
                // Occupants are looked up by lot key. A missing key gives null, which adds a
                // skipped note, but the memorial is still written without the occupant section.
                var occupant = request.OccupantInMemorial ? job.Occupants?.GetValueOrDefault(lot.Key) : null;
                if (request.OccupantInMemorial && occupant is null)
                    skipped.Add(lot.Title + ": ocupantes não migrados — o memorial segue sem essa parte");
                Write(files, Path.Combine(folder, "Memorial descritivo - " + name),
                    LotPiece(job, lot, memorial, occupant), job, request);
            }
            if (request.LotPlans)
            {
                Enter("Planta " + lot.Title);
                var path = Path.Combine(folder, "Planta - " + name + ".pdf");
                // The skipped list is passed in so the plan builder can add its own notes to the
                // same result.
                File.WriteAllBytes(path, ReurbPlans.Pdf(ReurbPlans.LotSheets(job.Context, lot, memorial, job.Info, skipped),
                    "Planta - " + lot.Title));
                files.Add(path);
            }
            if (request.LotDwg)
            {
                Enter("Desenho " + lot.Title);
                // A new empty set is passed on each call, so no name deduplication happens across
                // lots; the per-lot folder keeps the paths apart.
                var path = Path.Combine(folder, PlanDwgFiles.FileName(PlanDwgFiles.LotName(lot), new HashSet<string>()));
                var document = PlanDwgFiles.ReurbLot(job.Context, lot, memorial, job.Info, request.Dwg,
                    PlanDwgFiles.ImageFolder(request.Folder));
                // A second cancellation check sits between building the drawing and saving it, so
                // a cancel during the build writes no DWG.
                work?.ThrowIfCancelled();
                PlanDwgFiles.Save(document, path, request.Dwg.Version);
                files.Add(path);
            }
        }

        // The perimeter is computed even when its memorial is not requested, because the general
        // plan below reuses it, possibly as null.
        var perimeter = ReurbMemorial.Perimeter(job.Context);
        if (request.PerimeterMemorial)
        {
            Enter("Memorial do perímetro");
            if (perimeter is null) skipped.Add("Perímetro do núcleo sem a área");
            else Write(files, Path.Combine(request.Folder, "Memorial descritivo - perímetro do núcleo"),
                PerimeterPiece(job, perimeter), job, request);
        }

        // The area documents come from the Job's cached list, the same one Steps counts, so the
        // progress total matches the iterations.
        if (request.StreetMemorials || request.PublicAreaMemorials)
        foreach (var doc in job.AreaDocs)
        {
            // Streets run only with StreetMemorials and equipment only with PublicAreaMemorials.
            // Skipped kinds do not call Enter, matching how Steps counts them.
            if (doc.Street ? !request.StreetMemorials : !request.PublicAreaMemorials) continue;
            Enter((doc.Street ? "Rua " : "Equipamento ") + doc.Title);
            // Each area document builds its memorial on demand through its stored delegate; null
            // means the area can't be described.
            var m = doc.Memorial();
            if (m is null) { skipped.Add(doc.Title + ": sem a área"); continue; }
            // Streets and equipment go to separate subfolders. AreaDocs deduplicates names within
            // each kind, so two files in one folder never share a name.
            var sub = doc.Street ? "Ruas" : "Equipamentos públicos";
            var folder = Path.Combine(request.Folder, sub);
            Directory.CreateDirectory(folder);
            Write(files, Path.Combine(folder, doc.FileName), AreaPiece(job, doc, m), job, request);
        }

        if (request.GeneralPlan)
        {
            Enter("Planta geral");
            var path = Path.Combine(request.Folder, "Planta geral.pdf");
            File.WriteAllBytes(path, ReurbPlans.Pdf(ReurbPlans.GeneralSheets(job.Context, perimeter, job.Info, skipped),
                "Planta geral"));
            files.Add(path);
        }

        if (request.RegistrationPlan)
        {
            Enter("Parcelamentos registrados");
            var path = Path.Combine(request.Folder, "Parcelamentos registrados.pdf");
            File.WriteAllBytes(path, ReurbPlans.Pdf(ReurbPlans.RegistrationSheets(job.Context, job.Info, skipped),
                "Planta de parcelamentos registrados"));
            files.Add(path);
        }

        const string tableTitle = "Quadro de áreas públicas";
        // The area table is built only when a Word or PDF output is on, since Write would produce
        // nothing otherwise.
        if (request.AreaTable && (request.Docx || request.Pdf))
        {
            Enter(tableTitle);
            // A missing nucleus is replaced by a fresh ReurbNucleus so OfficeLine and the piece
            // builder can read its fields.
            var nucleus = job.Context.Nucleus ?? new ReurbNucleus();
            Write(files, Path.Combine(request.Folder, "Quadro de áreas públicas"),
                AreaTablePiece(job.Context, PlaceDate(job, OfficeLine(nucleus))), job, request);
        }

        const string occupantHeading = "Quadro de ocupantes";
        if (request.OccupantList)
        {
            Enter(occupantHeading);
            if (job.Occupants is null) skipped.Add("Quadro de ocupantes não migrado");
            else
            {
                // The rows feed the spreadsheet, which is written whenever the list is requested,
                // whatever the Docx and Pdf flags say.
                var rows = OccupantRows(job);
                var path = Path.Combine(request.Folder, "Quadro de ocupantes.xlsx");
                ReurbSheets.Write(path, occupantHeading, OccupantColumns, rows);
                files.Add(path);
                // The Word/PDF version of the list is added only when one of those formats is
                // requested.
                if (request.Pdf || request.Docx)
                    Write(files, Path.Combine(request.Folder, occupantHeading),
                        OccupantPiece(job, rows), job, request);
            }
        }

        if (request.Crf)
        {
            Enter("Relatório de conferência");
            // The conference report needs migrated occupants; without them it is skipped with a
            // note instead of being printed with empty rows.
            if (job.Occupants is null) skipped.Add("Relatório de conferência do fundiário não migrado");
            else Write(files, Path.Combine(request.Folder, "Relatório de conferência"),
                CrfPiece(job), job, request);
        }

        // The final report marks completion even if some counted steps were skipped.
        work?.Report(1d);
        // The lot count is the number of selected lots, including those skipped for lacking an
        // area.
        return new(files, job.Lots.Count, skipped);
    }

    /// <summary>Nome base sem extensão de um documento avulso.</summary>
    public static string? SingleName(ReurbContext c, ReurbSingle one)
    {
        // The lot is found by polyline handle. No match leaves it null, and the lot-based kinds
        // then return null.
        var lot = c.Lots.FirstOrDefault(i => i.Polyline.Handle == one.Lot);
        // The area lookup runs only for the area kind. It matches any of a document's handles, so
        // any segment handle of a whole via finds that via.
        var area = one.Kind == DocKind.ReurbAreas ? AreaDocs(c).FirstOrDefault(i => i.Handles.Contains(one.Area)) : null;
        // Declared outside the switch so the notice arm can assign it inside its condition and
        // reuse it in the name.
        ReurbNoticeItem? notice;
        return one.Kind switch
        {
            DocKind.ReurbLotMemorial => lot is null ? null : "Memorial descritivo - " + LotFileBase(lot),
            DocKind.ReurbLotPlan => lot is null ? null : "Planta - " + LotFileBase(lot),
            DocKind.ReurbPerimeter => "Memorial descritivo - perímetro do núcleo",
            DocKind.ReurbAreas => area?.FileName,
            DocKind.ReurbGeneralPlan => "Planta geral",
            DocKind.ReurbRegistrations => "Planta de parcelamentos registrados",
            DocKind.ReurbAreaTable => "Quadro de áreas públicas",
            DocKind.ReurbOccupants => "Quadro de ocupantes",
            DocKind.ReurbCrf => "Relatório de conferência",
            DocKind.ReurbNotices => (notice = ReurbNotices.List(c, null).ElementAtOrDefault(one.Notice)) is not null
                ? "Notificação - " + Safe(notice.Confrontant.Name.Trim().Length > 0 ? notice.Confrontant.Name.Trim() : notice.Span) : null,
            _ => null,
        };
    }

    /// <summary>É uma planta (PDF renderizado), e não um documento de marca?</summary>
    public static bool SingleIsPlan(DocKind kind)
        => kind == DocKind.ReurbLotPlan || kind is >= DocKind.ReurbGeneralPlan and <= DocKind.ReurbRegistrations;

    /// <summary>Precisa dos ocupantes migrados.</summary>
    public static bool SingleNeedsOccupants(DocKind kind) => kind is DocKind.ReurbOccupants or DocKind.ReurbCrf;

    /// <summary>
    /// Gera UM documento, em caminho escolhido pelo usuário.
    /// </summary>
    /// <param name="pathNoExt">Caminho de saída, sem extensão (o formato vem do pedido).</param>
    public static ReurbDocResult RunSingle(Job job, ReurbSingle one, string pathNoExt)
    {
        var request = job.Request;
        var files = new List<string>();
        var skipped = new List<string>();
        var context = job.Context;
        // Creates the output directory first, so every branch below can write straight to
        // pathNoExt.
        Directory.CreateDirectory(Path.GetDirectoryName(pathNoExt)!);
        // The lot lookup runs for every kind because the returned count depends on it, not only
        // the lot branches.
        var lot = context.Lots.FirstOrDefault(i => i.Polyline.Handle == one.Lot);

        switch (one.Kind)
        {
            // Both lot kinds share the lookup and the memorial check; the kind then chooses a
            // rendered plan or a composed memorial.
            case DocKind.ReurbLotMemorial or DocKind.ReurbLotPlan:
                if (lot is null)
                {
                    skipped.Add("Imóvel não encontrado no documento ativo");
                    break;
                }
                var lotMemorial = ReurbMemorial.Lot(context, lot);
                if (lotMemorial is null)
                    skipped.Add(lot.Title + ": sem a área");
                else if (one.Kind == DocKind.ReurbLotPlan)
                    Rendered(ReurbPlans.LotSheets(context, lot, lotMemorial, job.Info, skipped), "Planta - " + lot.Title);
                else
                    Write(files, pathNoExt, LotPiece(job, lot, lotMemorial,
                        request.OccupantInMemorial ? job.Occupants?.GetValueOrDefault(lot.Key) : null), job, request);
                break;
            // The guard computes the perimeter and binds it. When it is null, matching falls
            // through to the next case, which records the skip.
            case DocKind.ReurbPerimeter when ReurbMemorial.Perimeter(context) is { } perimeter:
                Write(files, pathNoExt, PerimeterPiece(job, perimeter), job, request);
                break;
            case DocKind.ReurbPerimeter:
                skipped.Add("Perímetro do núcleo sem a área");
                break;
            // Matches when an area document holds the requested handle and its memorial can be
            // built. Either failure falls to the next case with one shared message.
            case DocKind.ReurbAreas when job.AreaDocs.FirstOrDefault(i => i.Handles.Contains(one.Area)) is { } area
                && area.Memorial() is { } memorial:
                Write(files, pathNoExt, AreaPiece(job, area, memorial), job, request);
                break;
            case DocKind.ReurbAreas:
                skipped.Add("Área pública não encontrada no documento ativo");
                break;
            case DocKind.ReurbGeneralPlan:
                // Runs without a perimeter memorial: the general plan receives the perimeter,
                // possibly null, and reports its own issues into skipped.
                Rendered(ReurbPlans.GeneralSheets(context, ReurbMemorial.Perimeter(context), job.Info, skipped), "Planta geral");
                break;
            case DocKind.ReurbRegistrations:
                Rendered(ReurbPlans.RegistrationSheets(context, job.Info, skipped), "Planta de parcelamentos registrados");
                break;
            case DocKind.ReurbAreaTable:
                Write(files, pathNoExt, AreaTablePiece(context, PlaceDate(job, OfficeLine(context.Nucleus ?? new ReurbNucleus()))), job, request);
                break;
            // This null case must stay above the general occupant case. Otherwise OccupantRows and
            // CrfPiece would run with no migrated data.
            case DocKind.ReurbOccupants or DocKind.ReurbCrf when job.Occupants is null:
                skipped.Add("Quadro de ocupantes não migrado");
                break;
            case DocKind.ReurbOccupants or DocKind.ReurbCrf:
            {
                // OccupantRows also yields placeholder rows for lots with no entry, so every
                // selected lot appears in the table.
                var piece = one.Kind == DocKind.ReurbCrf
                    ? CrfPiece(job) : OccupantPiece(job, OccupantRows(job));
                Write(files, pathNoExt, piece, job, request);
                break;
            }
            // Notices are listed again from the context and picked by the index in the request. An
            // out-of-range index gives null and a skipped note.
            case DocKind.ReurbNotices:
            {
                var notice = ReurbNotices.List(context, null).ElementAtOrDefault(one.Notice);
                if (notice is not null)
                    Write(files, pathNoExt, ReurbNotices.Letter(context, notice, job.Today, request.Sketch), job, request);
                else
                    skipped.Add("Notificação não encontrada no documento ativo");
                break;
            }
            // Any other kind ends here, with a skipped note and no file.
            default:
                skipped.Add("Documento de um boletim antigo — este núcleo é baseado em objeto de lote");
                break;
        }

        // The count is 1 whenever the request's lot handle matched a lot, whatever kind was
        // produced.
        return new(files, lot is null ? 0 : 1, skipped);

        // Plans always go to PDF here; the Docx and Pdf flags are not read.
        void Rendered(IReadOnlyList<(SKSize Size, Action<SKCanvas> Draw)> sheets, string plan)
        {
            File.WriteAllBytes(pathNoExt + ".pdf", ReurbPlans.Pdf(sheets, plan));
            files.Add(pathNoExt + ".pdf");
        }
    }

    /// <summary>Compõe o pacote e grava o .docx e/ou o .pdf pedidos.</summary>
    static void Write(List<string> into, string pathNoExt, ReurbPiece piece, Job job, ReurbDocRequest request)
    {
        // The piece is composed once and its bytes are reused. The PDF is converted from the same
        // Word bytes plus the composed vectors, so both formats show the same content.
        var doc = ReurbDocModel.Compose(piece, job.Brand, job.Model);
        if (request.Docx) { File.WriteAllBytes(pathNoExt + ".docx", doc.Bytes); into.Add(pathNoExt + ".docx"); }
        if (request.Pdf)
        {
            File.WriteAllBytes(pathNoExt + ".pdf", ReurbDocModel.Pdf(doc.Bytes, piece.FileTitle, doc.Vectors));
            into.Add(pathNoExt + ".pdf");
        }
    }

    /// <summary>
    /// An empty place gives just the date and a period, "dd/MM/yyyy."; otherwise the place and ", "
    /// come first.
    /// </summary>
    static string PlaceDate(Job i, string place)
        => (place.Length > 0 ? place + ", " : string.Empty) + i.Today.ToString("dd'/'MM'/'yyyy", Pt) + ".";

    /// <summary>
    /// Signature line for the technician. With the name set, the title set and the registry blank,
    /// it reads "name; title; ART" followed by the ART, or "ART não informada" when the ART is
    /// blank.
    /// </summary>
    static string Right(ReurbNucleus n)
    {
        var parts = new List<string> { n.Technician.Trim().Length > 0 ? n.Technician.Trim() : "Responsável técnico" };
        // Title and registry are trimmed and joined with ", ", and blank ones are dropped. If both
        // are blank the credentials part is left out entirely.
        var credentials = string.Join(", ", new[] { n.TechnicianTitle, n.TechnicianRegistry }
            .Where(i => i.Trim().Length > 0).Select(i => i.Trim()));
        if (credentials.Length > 0) parts.Add(credentials);
        parts.Add(n.Art.Trim().Length > 0 ? n.Art.Trim() : "ART não informada");
        return string.Join("; ", parts);
    }

    /// <summary>Pacote do memorial de um imóvel.</summary>
    public static ReurbPiece LotPiece(Job job, ReurbLot lot, ReurbMemorialData m, IReadOnlyList<ReurbOccupant>? occupants)
        => MemorialPiece(job.Context, m, "Memorial descritivo - " + lot.Title, "Parte do memorial descritivo do " + lot.Title,
            PlaceDate(job, m.Place), job.Request.Sketch ? ReurbSketch.Lot(job.Context, lot) : null,
            occupants is { Count: > 0 } ? OccupantLines(occupants, true) : null, null);

    /// <summary>Pacote do memorial do perímetro do núcleo.</summary>
    public static ReurbPiece PerimeterPiece(Job job, ReurbMemorialData m)
        => MemorialPiece(job.Context, m, "Memorial descritivo - " + m.Subject, "Memorial descritivo - perímetro do núcleo",
            PlaceDate(job, m.Place), job.Request.Sketch ? ReurbSketch.Perimeter(job.Context) : null,
            null, Applicant(job.Context.Nucleus));

    /// <summary>Pacote do memorial de uma área pública — a rua e o equipamento seguem o mesmo layout.</summary>
    public static ReurbPiece AreaPiece(Job job, ReurbAreaDoc doc, ReurbMemorialData m)
        => MemorialPiece(job.Context, m, "Memorial descritivo - " + doc.Title, "Parte do memorial descritivo do " + doc.Title,
            PlaceDate(job, m.Place), job.Request.Sketch ? doc.Sketch() : null, null, null);

    /// <summary>Os memoriais de área pública do núcleo: as vias (inteiras ou por segmento), as ruas cruzadas ou
    /// sem nome e os equipamentos públicos, cada um com nome de arquivo único.</summary>
    public static List<ReurbAreaDoc> AreaDocs(ReurbContext c)
    {
        // One memorial descriptor per street or equipment area. The final pass renames entries
        // until each (kind, file name) pair is unique.
        var docs = new List<ReurbAreaDoc>();
        var map = ReurbStreets.Map(c);
        // With no nucleus, per-segment memorials are off.
        var segmented = c.Nucleus?.MemorialPerSegment ?? false;
        foreach (var via in map.Vias)
        {
            // A via gets one document per segment when segmentation is on or it has a single
            // segment. Otherwise it gets one document for the whole via, keyed by its first
            // segment handle and holding every segment handle.
            if (segmented || via.Segments.Count == 1)
            {
                foreach (var segment in via.Segments)
                {
                    var segmentInfo = segment.Segment;
                    // Com mais de um segmento o nome do arquivo leva a posição.
                    var file = segmentInfo is { Count: > 1 } ? via.Name + " - " + segmentInfo.Short : via.Name;
                    // The memorial and sketch are stored as delegates, so the geometry is computed
                    // only when a document is actually written.
                    docs.Add(new(segment.Polyline.Handle, [segment.Polyline.Handle], segment.Title, file, true,
                        () => ReurbMemorial.Area(c, segment), () => ReurbSketch.Area(c, segment)));
                }
                continue;
            }
            docs.Add(new(via.Segments[0].Polyline.Handle, [.. via.Segments.Select(i => i.Polyline.Handle)], via.Name, via.Name, true,
                () => ReurbMemorial.Via(c, via), () => ReurbSketch.Via(c, via)));
        }
        // Adds street areas that are crossings or are listed as unnamed in the street map, in
        // natural title order (so "2" comes before "10").
        foreach (var i in c.Areas.Where(i => i.IsStreet && (i.IsCrossing || map.Unnamed.Any(j => j.Polyline.Handle == i.Polyline.Handle)))
                     .OrderBy(i => i.Title, NaturalComparer.Instance))
            docs.Add(new(i.Polyline.Handle, [i.Polyline.Handle], i.Title, i.Title, true,
                () => ReurbMemorial.Area(c, i), () => ReurbSketch.Area(c, i)));
        // Every non-street area becomes an equipment document with Street false, also in natural
        // title order.
        foreach (var i in c.Areas.Where(i => !i.IsStreet).OrderBy(i => i.Title, NaturalComparer.Instance))
            docs.Add(new(i.Polyline.Handle, [i.Polyline.Handle], i.Title, i.Title, false,
                () => ReurbMemorial.Area(c, i), () => ReurbSketch.Area(c, i)));
        // Nomes repetidos recebem um número.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each FileName is replaced with its full base name, prefix included. The uniqueness key
        // adds the kind, so a street and an equipment with the same name keep it because they go
        // to different folders.
        for (var i = 0; i < docs.Count; i++)
        {
            var stem = "Memorial descritivo - " + Safe(docs[i].FileName);
            var name = stem;
            // Case-insensitive: the first "X" stays as is, a second becomes "X (2)", a third "X
            // (3)".
            for (var n = 2; !used.Add((docs[i].Street ? "Rua " : "Equipamento ") + name); n++)
                name = stem + " (" + n.ToString(CultureInfo.InvariantCulture) + ")";
            docs[i] = docs[i] with { FileName = name };
        }
        return docs;
    }

    /// <summary>Pacote base do memorial: identificação, descrição, o quadro de confrontantes, o croqui, o lugar
    /// e a data.</summary>
    public static ReurbPiece MemorialPiece(ReurbContext ctx, ReurbMemorialData m, string fileTitle, string footer,
        string placeDate, DocSketchData? sketch, IReadOnlyList<string>? occupant = null, IReadOnlyList<string>? signers = null)
    {
        // A missing nucleus is replaced by an empty one, so Right and the name fields read
        // defaults instead of null.
        var n = ctx.Nucleus ?? new ReurbNucleus();
        return new()
        {
            Title = m.Title,
            Identification = m.Identification,
            DescriptionTitle = "Descrição",
            Description = m.Description,
            TableTitle = "Confrontantes",
            Rows = ReurbMemorial.Rows(m),
            Occupant = occupant,
            PlaceDate = placeDate, Technician = Right(n), Signers = signers ?? [],
            FileTitle = fileTitle, Sketch = sketch, Footer = footer, Nucleus = n.Name.Trim(),
        };
    }

    /// <summary>Pacote do quadro de áreas públicas.</summary>
    public static ReurbPiece AreaTablePiece(ReurbContext ctx, string placeDate)
    {
        // The first row is the header; each area-table entry adds one four-column row.
        var n = ctx.Nucleus ?? new ReurbNucleus();
        var rows = new List<IReadOnlyList<string>> { new[] { "Descrição", "Quantidade", "Área (m²)", "%" } };
        foreach (var i in ctx.AreaTable(true))
        {
            // Green areas are quoted. Ruas entries get "Sistema Viário" when Level is above zero
            // and "Área reserva" at level zero. Other groups, except empty and "Área pública", are
            // prefixed with the group name and an en dash.
            var verde = i.Label.StartsWith("Área verde - matrícula", StringComparison.Ordinal) || i.Group == "Área verde";
            string label = verde ? "\"" + i.Label + "\""
                : i.Group == "Ruas" ? (i.Level > 0
                    ? "Sistema Viário — " + i.Label
                    : "Área reserva — " + i.Label)
                : i.Group.Length > 0 && i.Group != "Área pública" ? i.Group + " – " + i.Label : i.Label;
            // A zero count shows "—". The area goes through Meters and the percent is formatted N2
            // in pt-BR.
            rows.Add(
            [
                label,
                i.Count > 0 ? ReurbText.Number(i.Count) : "—",
                ReurbMemorial.Meters(ReurbText.Zero(i.Area)), ReurbText.Zero(i.Percent).ToString("N2", Pt),
            ]);
        }
        // The totals line counts lots, quadras (from ReurbQuadras.List) and areas in the context,
        // not only the selected lots.
        return new()
        {
            Title = "Quadro de áreas públicas",
            Identification =
            [
                "Núcleo: " + Or(n.Name, "(informe o nome do núcleo)"),
                "Município: " + Or(OfficeLine(n), "(informe o nome do núcleo)"),
                "Modalidade: " + ReurbLists.Label(ReurbLists.Modalities, n.Modality),
                "Total: " + ReurbText.Lots(ctx.Lots.Count) + ", " + ReurbText.Quadras(ReurbQuadras.List(ctx.Lots).Count)
                + ", " + ReurbText.PublicAreas(ctx.Areas.Count),
            ],
            TableTitle = "Quadro de áreas públicas",
            Rows = rows,
            PlaceDate = placeDate, Technician = Right(n),
            FileTitle = "Quadro de áreas públicas - " + Or(n.Name, "Núcleo"),
            Footer = "Quadro de áreas públicas", Nucleus = n.Name.Trim(),
        };
    }

    /// <summary>Quem assina um memorial do perímetro do núcleo — o requerente.</summary>
    public static IReadOnlyList<string> Applicant(ReurbNucleus? n)
        => n is { Applicant: var a } && a.Trim().Length > 0 ? [a.Trim() + ", requerente"] : [];

    /// <summary>
    /// A single occupant gets the singular heading; zero or several get the plural one.
    /// </summary>
    public static string OccupantHeading(int count) => count == 1 ? "Quadro de ocupantes" : "Quadro de ocupantes dos lotes";

    /// <summary>
    /// One line per occupant, and only the first carries the heading. Two occupants give "Quadro de
    /// ocupantes dos lotes — …" followed by a second line without the heading.
    /// </summary>
    public static IReadOnlyList<string> OccupantLines(IReadOnlyList<ReurbOccupant> occupants, bool showPersonal = true)
    {
        var lines = new List<string>();
        // The heading count is the full list size, so the first line shows the plural heading
        // whenever more than one occupant follows.
        lines.AddRange(occupants.Select((i, n) => (n == 0 ? OccupantHeading(occupants.Count) + " — " : string.Empty) + Qualification(i, showPersonal)));
        return lines;
    }

    /// <summary>Trecho único de qualificação de um ocupante.</summary>
    public static string Qualification(ReurbOccupant o) => Qualification(o, true);

    /// <summary>
    /// Idem, com os dados pessoais (CPF) mascarados quando <paramref name="showPersonal"/> é falso.
    /// </summary>
    public static string Qualification(ReurbOccupant o, bool showPersonal)
    {
        // The quoted name comes first. Each other field is added only when non-blank, so empty
        // data leaves no ", ," gaps.
        var bits = new List<string> { "\"" + o.Name.Trim() + "\"" };
        AddIfNotBlank(bits, o.Nationality);
        AddIfNotBlank(bits, ReurbLists.Label(ReurbLists.MaritalStatus, o.MaritalStatus));
        // The property regime appears only for occupants with a partner and a non-blank regime, as
        // its list label in lower case.
        if (o.HasPartner && o.PropertyRegime.Trim().Length > 0)
            bits.Add("sob o regime de " + ReurbLists.Label(ReurbLists.PropertyRegimes, o.PropertyRegime).ToLowerInvariant());
        AddIfNotBlank(bits, o.Profession);
        // RG, CPF (masked when showPersonal is false) and parents come from the shared helper, in
        // the same order for the occupant and the spouse.
        AddPersonLines(bits, o, showPersonal);
        var text = string.Join(", ", bits);
        // The spouse clause is added only when HasPartner is set and the spouse is non-empty. Its
        // name is not quoted.
        if (o.HasPartner && o.Spouse is { IsEmpty: false } spouse)
        {
            var spouseBits = new List<string> { spouse.Name.Trim() };
            AddIfNotBlank(spouseBits, spouse.Nationality);
            AddIfNotBlank(spouseBits, spouse.Profession);
            AddPersonLines(spouseBits, spouse, showPersonal);
            text += ", e sua esposa/companheira/cônjuge, " + string.Join(", ", spouseBits);
        }
        return text + '.';
    }

    /// <summary>Linhas da planilha do quadro de ocupantes — uma por ocupante.</summary>
    static List<IReadOnlyList<string>> OccupantRows(Job job)
    {
        // Every row has 13 cells, matching OccupantColumns: five lot cells, then eight occupant
        // cells.
        var rows = new List<IReadOnlyList<string>>();
        foreach (var lot in job.Lots)
        {
            // A lot missing from the dictionary is treated as having no occupants and gets the
            // "(sem ocupantes cadastrados)" row.
            var occupants = job.Occupants?.GetValueOrDefault(lot.Key) ?? new List<ReurbOccupant>();
            var area = ReurbMemorial.Meters(job.Context.LotArea(lot));
            var modality = ReurbLists.Label(ReurbLists.LotModalities, lot.Data.Modality);
            // The five lot cells are shared by every occupant row of the lot, so each row stands
            // alone when the sheet is sorted or filtered.
            var head = new[] { lot.Quadra, ReurbStore.LotTitle(null, lot.Number)[5..], lot.Data.Address(), area, modality };
            if (occupants.Count == 0)
            {
                // Placeholder plus seven blanks keeps the row at 13 cells.
                rows.Add([..head, "(sem ocupantes cadastrados)", "", "", "", "", "", "", ""]);
                continue;
            }
            foreach (var o in occupants)
            {
                // Spouse cells are filled only when HasPartner is set. In this spreadsheet the
                // CPFs are always formatted, never masked.
                var spouse = o.HasPartner ? o.Spouse : null;
                rows.Add([..head,
                    o.Name.Trim(),
                    o.Profession.Trim(),
                    ReurbPrivacy.FormatCpf(o.Cpf), Rg(o),
                    ReurbLists.Label(ReurbLists.MaritalStatus, o.MaritalStatus),
                    Filiation(o),
                    spouse?.Name.Trim() ?? string.Empty,
                    spouse is null ? string.Empty : ReurbPrivacy.FormatCpf(spouse.Cpf)]);
            }
        }

        return rows;
    }

    /// <summary>
    /// "RG — issuer" when both are set, the RG alone when the issuer is blank, empty when there is
    /// no RG.
    /// </summary>
    static string Rg(ReurbPerson p)
        => p.Rg.Trim().Length == 0 ? string.Empty : p.Rg.Trim() + (p.RgIssuer.Trim().Length > 0 ? " — " + p.RgIssuer.Trim() : string.Empty);

    /// <summary>
    /// Mother before father, joined with " e "; empty when both are blank.
    /// </summary>
    static string Filiation(ReurbPerson p)
    {
        var parents = new[] { p.Mother, p.Father }.Where(i => i.Trim().Length > 0).Select(i => i.Trim()).ToList();
        return parents.Count == 0 ? string.Empty : string.Join(" e ", parents);
    }

    /// <summary>Quadro de ocupantes do pacote (Word/PDF).</summary>
    static ReurbPiece OccupantPiece(Job job, List<IReadOnlyList<string>> rows)
    {
        // Missing keys map to an empty list here, so the null "not migrated" branch of the public
        // overload is never reached from a Job, and CPFs are shown.
        var place = OfficeLine(job.Context.Nucleus ?? new ReurbNucleus());
        return OccupantPiece(job.Context, job.Lots, i => job.Occupants?.GetValueOrDefault(i.Key) ?? new List<ReurbOccupant>(),
            true, PlaceDate(job, place),
            "Dados pessoais por ocupante: CPF, RG, filiação, profissão e regime de bens, acima — com dados fictícios, puros. (Apenas para prova de conceito; nas informações reais, CPFs e nomes fictícios.)");
    }

    /// <summary>Quadro de ocupantes dos lotes: uma linha por ocupante.</summary>
    /// <param name="occupants">Ocupantes de cada lote — <c>null</c> = levantamento não migrado.</param>
    public static ReurbPiece OccupantPiece(ReurbContext ctx, IReadOnlyList<ReurbLot> lots, Func<ReurbLot, IReadOnlyList<ReurbOccupant>?> occupants,
        bool showPersonal, string placeDate, string privacyNote)
    {
        // Builds an eight-column table with one row per occupant, or one placeholder row for a lot
        // with no list or an empty list.
        var n = ctx.Nucleus ?? new ReurbNucleus();
        var rows = new List<IReadOnlyList<string>>
        {
            new[] { "Quadra", "Lote", "Ocupantes", "Qualificação", "CPF", "RG", "Filiação", "CÔNJUGE/COMPANHEIRO(A)" },
        };
        // Set when any lot's list is null; adds a note to the totals line. The count covers
        // occupants only, not placeholder rows.
        var missing = false;
        var count = 0;
        foreach (var lot in lots)
        {
            var lotLabel = ReurbStore.LotTitle(null, lot.Number)[5..];
            var list = occupants(lot);
            // The delegate returns null for a lot whose survey was not migrated. Such a lot still
            // gets a row, so the table lists every lot.
            if (list is null)
            {
                missing = true;
                rows.Add([lot.Quadra, lotLabel, "(queda sem alegações_posse)", "", "", "", "", ""]);
            }
            else if (list.Count == 0)
                rows.Add([lot.Quadra, lotLabel, "(sem ocupantes cadastrados)", "", "", "", "", ""]);
            else
                foreach (var o in list)
                {
                    count++;
                    var spouse = o.HasPartner ? o.Spouse : null;
                    // The qualification cell joins the marital label and the profession. The
                    // spouse cell gets ", CPF …" only when the spouse has CPF digits.
                    rows.Add([lot.Quadra, lotLabel, o.Name.Trim(),
                        ReurbText.Join(", ", [ReurbLists.Label(ReurbLists.MaritalStatus, o.MaritalStatus), o.Profession]),
                        Cpf(o.Cpf, showPersonal), Rg(o), Filiation(o),
                        spouse is null || spouse.Name.Trim().Length == 0 ? string.Empty
                            : spouse.Name.Trim() + (spouse.CpfDigits.Length > 0 ? ", CPF " + Cpf(spouse.Cpf, showPersonal) : string.Empty)]);
                }
        }
        return new()
        {
            Title = "Quadro de ocupantes",
            Identification =
            [
                "Núcleo: " + Or(n.Name, "(informe o nome do núcleo)"),
                "Município: " + Or(OfficeLine(n), "(informe o nome do núcleo)"),
                "Modalidade: " + ReurbLists.Label(ReurbLists.Modalities, n.Modality),
                $"Total de lotes: {lots.Count}; ocupantes: {count}" + (missing ? " (há lotes sem levantamento)" : string.Empty),
            ],
            DescriptionTitle = "Observação",
            Description = [privacyNote],
            TableTitle = "Quadro de ocupantes dos lotes",
            Rows = rows,
            PlaceDate = placeDate, Technician = Right(n),
            FileTitle = "Quadro de ocupantes - " + Or(n.Name, "Núcleo"),
            Footer = "Quadro de ocupantes",
            Nucleus = n.Name.Trim(),
        };
    }

    /// <summary>Relatório de conferência com os ocupantes migrados.</summary>
    public static ReurbPiece CrfPiece(Job job)
        => CrfPiece(job.Context, job.Lots, i => job.Occupants?.GetValueOrDefault(i.Key) ?? new List<ReurbOccupant>(),
            true, PlaceDate(job, OfficeLine(job.Context.Nucleus ?? new ReurbNucleus())),
            "Dados pessoais por ocupante: CPF, RG, filiação, profissão e regime de bens, acima — com dados fictícios, puros. (Apenas para prova de conceito; nas informações reais, CPFs e nomes fictícios.)");

    /// <summary>
    /// Relatório de conferência: dados do processo no cabeçalho e, no quadro, a qualificação de cada ocupante
    /// com o direito real do lote.
    /// </summary>
    /// <param name="showPersonal">Falso mascara os CPFs.</param>
    /// <param name="occupantsOf">Ocupantes de cada lote — <c>null</c> = levantamento não migrado.</param>
    public static ReurbPiece CrfPiece(ReurbContext ctx, IReadOnlyList<ReurbLot> lots, Func<ReurbLot, IReadOnlyList<ReurbOccupant>?> occupantsOf,
        bool showPersonal, string placeDate, string privacyNote)
    {
        // One row per occupant, or a placeholder per lot, each repeating the lot's real right
        // text.
        var n = ctx.Nucleus ?? new ReurbNucleus();
        var office = OfficeLine(n);
        var rows = new List<IReadOnlyList<string>> { new[] { "Quadra", "Lote", "Posse", "Qualificação" } };
        var count = 0;
        foreach (var lot in lots)
        {
            var occupants = occupantsOf(lot);
            var lotLabel = ReurbStore.LotTitle(null, lot.Number)[5..];
            // Computed once per lot and repeated on all of its occupant rows.
            var right = ReurbLists.RealRightText(lot.Data);
            if (occupants is null)
                rows.Add([lot.Quadra, lotLabel, right, "(queda sem alegações_posse)"]);
            else if (occupants.Count == 0)
                rows.Add([lot.Quadra, lotLabel, right, "(sem ocupantes cadastrados)"]);
            else
                foreach (var o in occupants)
                {
                    count++;
                    // The full qualification sentence is used here, with the CPF masked when
                    // showPersonal is false.
                    rows.Add([lot.Quadra, lotLabel, right, Qualification(o, showPersonal)]);
                }
        }
        var legitimate = ReurbLists.Label(ReurbLists.Legitimates, n.Legitimate);
        // With no applicant entered, the legitimate's label stands in, so the line always names
        // someone.
        var applicant = n.Applicant.Trim().Length > 0 ? n.Applicant.Trim() : legitimate;
        // The same authority text fills the identification, the description and the signature
        // line.
        var authority = n.ApprovalAuthority.Trim().Length > 0 ? n.ApprovalAuthority.Trim() : "(autoridade não informada)";
        var description = new List<string>
        {
            "Privacidade: " + privacyNote,
            "Processo " + Or(n.Process, "(informe o nome do núcleo)") + ", aprovado em " + Or(n.ApprovalDate, "(informe o nome do núcleo)")
                + " por " + authority + ".",
            "Requerente: " + applicant + " (legitimado: " + legitimate + "); levantamento em "
                + Or(n.SurveyDate, "(informe o nome do núcleo)") + ".",
            "As alegações de posse constam do quadro abaixo.",
        };
        return new()
        {
            Title = "Relatório de conferência",
            Identification =
            [
                "Núcleo: " + Or(n.Name, "(informe o nome do núcleo)"),
                "Município: " + Or(office, "(informe o nome do núcleo)"),
                "Modalidade: " + ReurbLists.Label(ReurbLists.Modalities, n.Modality),
                "Processo: " + Or(n.Process, "(informe o nome do núcleo)"),
                "Data de aprovação: " + Or(n.ApprovalDate, "(informe o nome do núcleo)"),
                "Autoridade: " + authority,
                "Cartório: " + Or(n.Office, "(informe o nome do núcleo)") + (n.District.Trim().Length > 0 ? ", " + n.District.Trim() : string.Empty),
                $"Total: {ReurbText.Lots(lots.Count)}; ocupantes: {count}",
            ],
            DescriptionTitle = "Observação",
            Description = description,
            TableTitle = "Quadro de ocupantes dos lotes",
            Rows = rows,
            PlaceDate = placeDate, Technician = authority + ", autoridade aprovadora",
            FileTitle = "Relatório de conferência - " + Or(n.Name, "Núcleo"),
            Footer = "Relatório de conferência",
            Nucleus = n.Name.Trim(),
        };
    }

    /// <summary>
    /// Formatted CPF when personal data is shown, masked otherwise; every CPF output in the table
    /// and qualification paths goes through this switch.
    /// </summary>
    static string Cpf(string cpf, bool showPersonal)
        => showPersonal ? ReurbPrivacy.FormatCpf(cpf) : ReurbPrivacy.MaskCpf(cpf);

    /// <summary>Município e UF por extenso — o que vai na caixa de identificação do núcleo.</summary>
    static string OfficeLine(ReurbNucleus n)
        => n.Municipality.Trim().Length == 0 ? string.Empty
            : n.Municipality.Trim() + (n.State.Trim().Length > 0 ? "/" + n.State.Trim().ToUpperInvariant() : string.Empty);

    /// <summary>
    /// Returns the trimmed value, or the fallback when the value is blank or only whitespace.
    /// </summary>
    static string Or(string value, string fallback = "(não informado)") => value.Trim().Length > 0 ? value.Trim() : fallback;

    /// <summary>
    /// Stores the trimmed value, so stray spaces never reach the joined text.
    /// </summary>
    internal static void AddIfNotBlank(List<string> into, string value)
    {
        if (value.Trim().Length > 0) into.Add(value.Trim());
    }

    /// <summary>
    /// The RG uses the same "RG — issuer" layout as Rg, but with the "RG " label for running text.
    /// </summary>
    internal static void AddPersonLines(List<string> into, ReurbPerson p, bool showPersonal)
    {
        if (p.Rg.Trim().Length > 0)
            into.Add("RG " + p.Rg.Trim() + (p.RgIssuer.Trim().Length > 0 ? " — " + p.RgIssuer.Trim() : string.Empty));
        // The CPF is added only when there are CPF digits, so a field holding only punctuation
        // adds nothing.
        if (p.CpfDigits.Length > 0)
            into.Add("CPF " + Cpf(p.Cpf, showPersonal));
        // Same mother-then-father order as Filiation, phrased as "filho(a) de …".
        var parents = new[] { p.Mother, p.Father }.Where(i => i.Trim().Length > 0).Select(i => i.Trim()).ToList();
        if (parents.Count > 0)
            into.Add("filho(a) de " + string.Join(" e ", parents));
    }

    /// <summary>Tudo o que a geração precisa, montado uma vez por <see cref="Prepare"/>.</summary>
    public sealed class Job
    {
        /// <summary>
        /// Cache behind AreaDocs, filled on first access.
        /// </summary>
        List<ReurbAreaDoc>? areaDocs;

        public required ReurbDocRequest Request { get; init; }
        public required ReurbContext Context { get; init; }
        public required IReadOnlyList<ReurbLot> Lots { get; init; }
        public required DocBrand Brand { get; init; }
        public required byte[] Model { get; init; }
        public required ReurbSheetInfo Info { get; init; }
        public required DateTime Today { get; init; }
        /// <summary>
        /// Optional: null means occupants were not migrated or none of the outputs that read them
        /// was requested.
        /// </summary>
        public IReadOnlyDictionary<string, List<ReurbOccupant>>? Occupants { get; init; }

        /// <summary>Número de etapas de <see cref="Run"/>, para o acompanhamento.</summary>
        public int Steps => Lots.Count * ((Request.LotMemorials ? 1 : 0) + (Request.LotPlans ? 1 : 0) + (Request.LotDwg ? 1 : 0))
            + (Request.PerimeterMemorial ? 1 : 0)
            + (Request.GeneralPlan ? 1 : 0) + (Request.RegistrationPlan ? 1 : 0)
            + (Request.AreaTable ? 1 : 0) + (Request.OccupantList ? 1 : 0) + (Request.Crf ? 1 : 0)
            + (Request.StreetMemorials ? AreaDocs.Count(i => i.Street) : 0)
            + (Request.PublicAreaMemorials ? AreaDocs.Count(i => !i.Street) : 0);

        /// <summary>
        /// Built on first access and reused, so Steps and Run's loop see the same list and its
        /// deduplicated names.
        /// </summary>
        public IReadOnlyList<ReurbAreaDoc> AreaDocs => areaDocs ??= ReurbDocuments.AreaDocs(Context);
    }
}

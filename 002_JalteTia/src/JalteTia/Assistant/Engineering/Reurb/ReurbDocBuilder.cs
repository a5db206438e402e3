/*
 * Builds the set of Reurb documents for a drawing: lot, perimeter and area memorials, rendered
 * plan sheets, area and occupant tables, CRF and notice letters, together with warnings. Build
 * reads the saved DocState, resolves a ReurbContext and picks one lot. It then adds each document
 * kind that the Options allow, using FromPiece for text pieces and PlanDoc or PlanSheetsDoc for
 * rendered images. Each document is passed through DocStructure.Arrange, and saved edits are
 * overlaid last with Apply. Edits are matched by paragraph id, which is the document id plus a
 * suffix, so those ids must stay stable between builds.
 */
namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbDocBuilder
{
    /// <summary>
    /// Fixed culture used for every date string produced here, both the sheet info date and
    /// PlaceDate.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.GetCultureInfo(Localization.StringTable.GetString1097());
    /// <summary>
    /// LotHandle picks which lot gets the lot memorial and lot plan. VisibleKind limits text kinds
    /// to one tab, or allows all of them when null. Plan kinds are built only when IncludePlans is
    /// set or VisibleKind names that plan kind, so a default Options yields no plans.
    /// </summary>
    public sealed record Options(
        ulong? LotHandle = null,
        ulong? AreaHandle = null,
        bool ShowPersonal = false,
        System.DateTime? Today = null,
        bool IncludePlans = false,
        DocKind? VisibleKind = null);
    /// <summary>
    /// Keys of the ordinal Fields dictionary that FromPiece fills on every text document.
    /// </summary>
    public const string FooterField = "reurb:rodape", NucleusField = "reurb:nucleo", SignersField = "reurb:assinantes";
    public static DocSet Build(JalteTia.Core.Model.Document d, Options? options = null, DocState? state = null)
    {
        // A null options argument behaves like all defaults.
        options ??= new();
        // A caller-supplied state is reused as is; otherwise it is read from the document, and
        // that same state drives both Arrange and the final edit overlay.
        var state0 = state ?? DocState.Read(d, Localization.StringTable.GetString5867());
        // Date precedence is options.Today, then the date saved in the state, then the machine's
        // current date.
        var today = options.Today ?? state0.Options.Date ?? System.DateTime.Today;
        // Without a stored nucleus nothing else is built, and the result is an empty document list
        // with one warning.
        if (ReurbStore.Nucleus(d) is null) return new DocSet([], [new DocWarning(Localization.StringTable.GetString10341())]);
        var ctx = ReurbContext.Of(d);
        // Falls back to an empty nucleus so the occupant lookups and NucleusPlace below still get
        // an object.
        var nucleus = ctx.Nucleus ?? new ReurbNucleus();
        var brand = DocBrand.Of(d);
        var info = ReurbSheetInfo.Of(brand, today.ToString(Localization.StringTable.GetString1846(), Culture));
        var docs = new System.Collections.Generic.List<GeoDoc>();
        var warns = new System.Collections.Generic.List<DocWarning>();
        // Materialised once because it is reused for lot choice, the occupant and CRF tables, and
        // the 80-lot threshold near the end.
        var ordered = ctx.Ordered().ToList();
        // A LotHandle that matches no lot falls back to the first ordered lot, and an empty list
        // gives null. Example: handle 5 with lots 3 and 7 selects lot 3.
        var lot = options.LotHandle is { } h ? ordered.FirstOrDefault(x => x.Polyline.Handle == h) ?? ordered.FirstOrDefault() : ordered.FirstOrDefault();
        // Whether sketches are embedded in memorials and notices comes from the saved state, not
        // from options.IncludePlans.
        var withPlans = state0.Options.SketchMemorial;
        if (TabVisible(options, DocKind.ReurbLotMemorial))
        {
            if (lot is null)
            {
                warns.Add(new DocWarning(Localization.StringTable.GetString10347()));
            }
            else if (ReurbMemorial.Lot(ctx, lot) is { } memorial)
            {
                var occupants = ReurbStore.Occupants(nucleus, lot.Polyline);
                // A null occupant result becomes a single placeholder line, an empty list becomes
                // null so no occupant paragraphs are added, and a non-empty list is formatted with
                // personal data shown or hidden.
                System.Collections.Generic.IReadOnlyList<string>? occupantLines = occupants is null ? [Localization.StringTable.GetString10342()] : occupants.Count > 0 ? ReurbDocuments.OccupantLines(occupants, options.ShowPersonal) : null;
                // The id is a table prefix plus the lot handle; Owner rebuilds this same id to
                // attach check issues to the lot memorial.
                docs.Add(FromPiece(Localization.StringTable.GetString10343() + lot.Polyline.Handle.ToString(), DocKind.ReurbLotMemorial, lot.Title,
                    ReurbDocuments.MemorialPiece(ctx, memorial, Localization.StringTable.GetString8797() + lot.Title, Localization.StringTable.GetString10344() + lot.Title, PlaceDate(memorial.Place, today),
                        withPlans ? ReurbSketch.Lot(ctx, lot) : null, occupantLines), Localization.StringTable.GetString10345() + lot.Polyline.Handle.ToString()));
            }
            else warns.Add(new DocWarning(lot.Title + Localization.StringTable.GetString10346(), Localization.StringTable.GetString10345() + lot.Polyline.Handle.ToString()));
        }
        // The lot plan needs a lot memorial as well, which is computed again here. When the
        // memorial fails the plan is skipped without a warning of its own.
        if (IncludesKind(options, DocKind.ReurbLotPlan) && lot is not null && ReurbMemorial.Lot(ctx, lot) is { } lmem)
        {
            var docId = Localization.StringTable.GetString10348() + lot.Polyline.Handle.ToString();
            var planWarnings = new System.Collections.Generic.List<string>();
            var sheets = ReurbPlans.LotSheets(ctx, lot, lmem, info, planWarnings);
            // A single sheet whose size equals LotPage becomes one image 420 mm wide. Anything
            // else becomes a multi-sheet document whose widths come from each sheet's page size.
            docs.Add(sheets.Count == 1 && sheets[0].Page == ReurbPlans.LotPage
                ? PlanDoc(docId, DocKind.ReurbLotPlan, Localization.StringTable.GetString8804() + lot.Title, Localization.StringTable.GetString10349() + lot.Title, ReurbPlans.LotPage, 420d, sheets[0].Draw)
                : PlanSheetsDoc(docId, DocKind.ReurbLotPlan, Localization.StringTable.GetString8804() + lot.Title, Localization.StringTable.GetString10349() + lot.Title, sheets));
            // Plan warnings carry the lot as their source and the plan document id as their owner.
            warns.AddRange(planWarnings.Select(e => new DocWarning(e, Localization.StringTable.GetString10345() + lot.Polyline.Handle.ToString(), docId)));
        }
        // The perimeter memorial is skipped silently when no perimeter memorial can be built.
        if (TabVisible(options, DocKind.ReurbPerimeter) && ReurbMemorial.Perimeter(ctx) is { } pmem)
            docs.Add(FromPiece(Localization.StringTable.GetString10350(), DocKind.ReurbPerimeter, Localization.StringTable.GetString10351(),
                ReurbDocuments.MemorialPiece(ctx, pmem, Localization.StringTable.GetString10352() + pmem.Subject, Localization.StringTable.GetString10353(), PlaceDate(pmem.Place, today),
                    withPlans ? ReurbSketch.Perimeter(ctx) : null, null, ReurbDocuments.Applicant(nucleus)), Localization.StringTable.GetString3157()));
        if (TabVisible(options, DocKind.ReurbAreas))
            foreach (var area in ReurbDocuments.AreaDocs(ctx))
            {
                // Areas that yield no memorial are skipped without a warning.
                if (area.Memorial() is { } amem)
                    docs.Add(FromPiece(Localization.StringTable.GetString10354() + area.Handle.ToString(), DocKind.ReurbAreas, area.Title,
                        ReurbDocuments.MemorialPiece(ctx, amem, Localization.StringTable.GetString8797() + area.Title, Localization.StringTable.GetString10344() + area.Title, PlaceDate(amem.Place, today),
                            withPlans ? area.Sketch() : null), Localization.StringTable.GetString10355() + area.Handle.ToString()));
            }
        if (IncludesKind(options, DocKind.ReurbGeneralPlan))
        {
            // The general plan is built even when there is no perimeter; the possibly null
            // memorial is passed on to GeneralSheets.
            var perim = ReurbMemorial.Perimeter(ctx);
            var generalWarnings = new System.Collections.Generic.List<string>();
            var gsheets = ReurbPlans.GeneralSheets(ctx, perim, info, generalWarnings);
            docs.Add(gsheets.Count == 1 && gsheets[0].Page == ReurbPlans.GeneralPage
                ? PlanDoc(Localization.StringTable.GetString10356(), DocKind.ReurbGeneralPlan, Localization.StringTable.GetString5352(), Localization.StringTable.GetString10357(), ReurbPlans.GeneralPage, 841d, gsheets[0].Draw)
                : PlanSheetsDoc(Localization.StringTable.GetString10356(), DocKind.ReurbGeneralPlan, Localization.StringTable.GetString5352(), Localization.StringTable.GetString10357(), gsheets));
            warns.AddRange(generalWarnings.Select(e => new DocWarning(e, Localization.StringTable.GetString3157(), Localization.StringTable.GetString10356())));
        }
        if (IncludesKind(options, DocKind.ReurbRegistrations))
        {
            var registrationWarnings = new System.Collections.Generic.List<string>();
            var rsheets = ReurbPlans.RegistrationSheets(ctx, info, registrationWarnings);
            var size = rsheets[0].Page;
            // One sheet at least as wide as LotPage becomes a single image, 841 mm wide when wider
            // than LotPage and 420 mm when equal. Narrower or multiple sheets go through
            // PlanSheetsDoc.
            docs.Add(rsheets.Count == 1 && size.Width >= ReurbPlans.LotPage.Width
                ? PlanDoc(Localization.StringTable.GetString10358(), DocKind.ReurbRegistrations, Localization.StringTable.GetString10359(), Localization.StringTable.GetString10360(), size, size.Width > ReurbPlans.LotPage.Width ? 841 : 420, rsheets[0].Draw)
                : PlanSheetsDoc(Localization.StringTable.GetString10358(), DocKind.ReurbRegistrations, Localization.StringTable.GetString10359(), Localization.StringTable.GetString10360(), rsheets));
            warns.AddRange(registrationWarnings.Select(e => new DocWarning(e, Localization.StringTable.GetString3157(), Localization.StringTable.GetString10358())));
        }
        var place = NucleusPlace(nucleus);
        // The label passed to the occupant and CRF tables depends on whether personal data is
        // shown.
        var family = options.ShowPersonal ? Localization.StringTable.GetString10362() : Localization.StringTable.GetString10361();
        if (TabVisible(options, DocKind.ReurbAreaTable))
            docs.Add(FromPiece(Localization.StringTable.GetString10363(), DocKind.ReurbAreaTable, Localization.StringTable.GetString5354(), ReurbDocuments.AreaTablePiece(ctx, PlaceDate(place, today)), Localization.StringTable.GetString3157()));
        if (TabVisible(options, DocKind.ReurbOccupants))
            docs.Add(FromPiece(Localization.StringTable.GetString10364(), DocKind.ReurbOccupants, Localization.StringTable.GetString10365(),
                ReurbDocuments.OccupantPiece(ctx, ordered, e => ReurbStore.Occupants(nucleus, e.Polyline), options.ShowPersonal, PlaceDate(place, today), family), Localization.StringTable.GetString3169()));
        if (TabVisible(options, DocKind.ReurbCrf))
            docs.Add(FromPiece(Localization.StringTable.GetString10366(), DocKind.ReurbCrf, Localization.StringTable.GetString10367(),
                ReurbDocuments.CrfPiece(ctx, ordered, e => ReurbStore.Occupants(nucleus, e.Polyline), options.ShowPersonal, PlaceDate(place, today), family), Localization.StringTable.GetString10368()));
        if (TabVisible(options, DocKind.ReurbNotices))
        {
            // Notice ids use a running counter in list order, so reordering the notices moves
            // saved edits onto different letters.
            var n = 0;
            foreach (var it in ReurbNotices.List(ctx))
                docs.Add(FromPiece(Localization.StringTable.GetString10369() + (n++), DocKind.ReurbNotices, it.Confrontant.Name.Trim().Length > 0 ? it.Confrontant.Name.Trim() : it.Span,
                    ReurbNotices.Letter(ctx, it, today, withPlans), Localization.StringTable.GetString10370() + it.Span));
        }
        // Consistency checks run when every tab is requested, or when at most 80 lots exist, so
        // large single-tab builds skip them. A zero handle marks a nucleus-level issue.
        if (options.VisibleKind is null || ordered.Count <= 80)
            warns.AddRange(ctx.Check().Select(e => new DocWarning(e.Text, e.Handle == 0 ? Localization.StringTable.GetString3157() : Localization.StringTable.GetString10345() + e.Handle.ToString(), Owner(e, docs))));
        // Arrange may report text; each such warning is owned by the document being arranged and
        // has an empty source.
        docs = [.. docs.Select(e => DocStructure.Arrange(e, state0, _ => [], text => warns.Add(new(text, string.Empty, e.Id))))];
        // Collects every live paragraph id plus the ids each document lists in Removed, compared
        // ordinally.
        var ids = docs.SelectMany(e => e.Paragraphs.Select(x => x.Id).Concat(e.Removed)).ToHashSet(StringComparer.Ordinal);
        // Counts saved edits whose id matches no live or removed paragraph. Example: 3 saved
        // edits, with 1 id no longer produced, gives done = 1 and one warning.
        var done = state0.Edits.Keys.Count(id => !ids.Contains(id));
        if (done > 0)
            warns.Add(new DocWarning(ReurbText.Done(done, Localization.StringTable.GetString10371(), Localization.StringTable.GetString10372()) + Localization.StringTable.GetString10373()));
        // Edits are overlaid only after arranging, so they apply to the final paragraph ids.
        return new DocSet([.. docs.Select(e => Apply(e, state0))], warns);
    }
    /// <summary>
    /// Chooses the document that owns a check issue. Handle 0 goes to the perimeter document;
    /// otherwise the lot memorial or lot plan with that handle, then any lot memorial, and null
    /// when none was built.
    /// </summary>
    private static string? Owner(ReurbIssue issue, System.Collections.Generic.List<GeoDoc> docs)
    {
        if (issue.Handle == 0) return docs.FirstOrDefault(e => e.Kind is DocKind.ReurbPerimeter)?.Id;
        return docs.FirstOrDefault(e => e.Id == Localization.StringTable.GetString10343() + issue.Handle || e.Id == Localization.StringTable.GetString10348() + issue.Handle)?.Id
            ?? docs.FirstOrDefault(e => e.Kind is DocKind.ReurbLotMemorial)?.Id;
    }
    private static GeoDoc Apply(GeoDoc d, DocState state)
    {
        // The record copy receives the new paragraph list, so the arranged document passed in
        // keeps its own list.
        var next = d with { };
        next.Paragraphs = [.. d.Paragraphs.Select(e => Apply(e, state))];
        return next;
    }
    private static DocParagraph Apply(DocParagraph p, DocState state)
    {
        // Only editable paragraphs that have a saved edit change. Stale is set when the generated
        // text no longer matches the text the edit was based on.
        if (!p.Editable || !state.Edits.TryGetValue(p.Id, out var edit)) return p;
        return p with { Text = edit.Text, Origin = edit.Origin, EditedAt = edit.At, Stale = edit.Base != p.Generated };
    }
    /// <summary>
    /// Turns a text piece into paragraphs whose ids are the document id plus a fixed suffix, or a
    /// suffix and an index for repeated lines. Text and Generated start out equal, and Apply
    /// compares against Generated.
    /// </summary>
    public static GeoDoc FromPiece(string id, DocKind kind, string title, ReurbPiece piece, string source)
    {
        var paragraphs = new System.Collections.Generic.List<DocParagraph>
        {
            new() { Id = id + Localization.StringTable.GetString10374(), Block = DocBlock.Title, Text = piece.Title, Generated = piece.Title, Source = source }
        };
        // The identification lines are stored both as newline-joined text and as one parsed row
        // per line.
        if (piece.Identification.Count > 0)
            paragraphs.Add(new DocParagraph
            {
                Id = id + Localization.StringTable.GetString10375(), Block = DocBlock.Info, Text = string.Join('\n', piece.Identification), Generated = string.Join('\n', piece.Identification),
                Info = [.. piece.Identification.Select(InfoRow)],
                Source = source
            });
        if (piece.DescriptionTitle.Trim().Length > 0)
            paragraphs.Add(new() { Id = id + Localization.StringTable.GetString10376(), Block = DocBlock.Heading, Text = piece.DescriptionTitle, Generated = piece.DescriptionTitle, Source = source });
        // Description and occupant lines are numbered by position, so inserting a line shifts the
        // ids of every later one.
        for (var i = 0; i < piece.Description.Count; i++)
            paragraphs.Add(new() { Id = id + Localization.StringTable.GetString10377() + i, Block = DocBlock.Text, Text = piece.Description[i], Generated = piece.Description[i], Source = source });
        var occupant = piece.Occupant;
        if (occupant is { Count: > 0 })
            for (var i = 0; i < occupant.Count; i++)
                paragraphs.Add(new() { Id = id + Localization.StringTable.GetString10378() + i, Block = DocBlock.Text, Text = occupant[i], Generated = occupant[i], Source = source });
        if (piece.Rows.Count > 0)
        {
            if (piece.TableTitle.Trim().Length > 0) paragraphs.Add(new() { Id = id + Localization.StringTable.GetString10379(), Block = DocBlock.Heading, Text = piece.TableTitle, Generated = piece.TableTitle, Source = source });
            // The first row is the table header and the remaining rows become body cells. The text
            // form joins cells with tabs and rows with newlines.
            var head = piece.Rows[0];
            var body = piece.Rows.Skip(1).Select(e => (IReadOnlyList<DocCell>)e.Select(x => new DocCell(x)).ToList()).ToList();
            paragraphs.Add(new() { Id = id + Localization.StringTable.GetString10380(), Block = DocBlock.Table, Text = string.Join('\n', piece.Rows.Select(e => string.Join('\t', e))), Generated = string.Join('\n', piece.Rows.Select(e => string.Join('\t', e))),
                Table = new(head.ToList(), body), Source = source });
        }
        // A blank place-date or technician line adds no paragraph.
        if (piece.PlaceDate.Trim().Length > 0) paragraphs.Add(new() { Id = id + Localization.StringTable.GetString10381(), Block = DocBlock.Place, Text = piece.PlaceDate, Generated = piece.PlaceDate, Source = source });
        if (piece.Technician.Trim().Length > 0) paragraphs.Add(new() { Id = id + Localization.StringTable.GetString10382(), Block = DocBlock.Note, Text = piece.Technician, Generated = piece.Technician, Source = source });
        // The signer names are joined into one field value.
        return new GeoDoc(id, kind, title, piece.FileTitle, paragraphs)
        {
            Sketch = piece.Sketch,
            Fields = new System.Collections.Generic.Dictionary<string, DocField>(System.StringComparer.Ordinal)
            {
                [FooterField] = new(piece.Footer),
                [NucleusField] = new(piece.Nucleus),
                [SignersField] = new(string.Join(Localization.StringTable.GetString5990(), piece.Signers))
            }
        };
    }
    public static GeoDoc PlanDoc(string id, DocKind kind, string title, string fileName, SkiaSharp.SKSize page, double widthMm, System.Action<SkiaSharp.SKCanvas> draw)
    {
        // The page is rendered at scale 1.25 and then decoded to read the actual pixel size. If
        // decoding yields no bitmap, the page size is used instead.
        var png = ReurbPlans.Png(page, 1.25f, draw);
        using var bitmap = SkiaSharp.SKBitmap.Decode(png);
        return new GeoDoc(id, kind, title, fileName,
        [
            new DocParagraph
            {
                Id = id + Localization.StringTable.GetString10386(), Block = DocBlock.Image, Text = title, Generated = title, Source = Localization.StringTable.GetString2410(),
                Picture = new(png, bitmap?.Width ?? (int)page.Width, bitmap?.Height ?? (int)page.Height, widthMm, Localization.StringTable.GetString216())
            }
        ]);
    }
    public static GeoDoc PlanSheetsDoc(string id, DocKind kind, string title, string fileName, System.Collections.Generic.IReadOnlyList<(SkiaSharp.SKSize Page, System.Action<SkiaSharp.SKCanvas> Draw)> sheets)
    {
        var paragraphs = new System.Collections.Generic.List<DocParagraph>();
        for (var i = 0; i < sheets.Count; i++)
        {
            var (page, draw) = sheets[i];
            // The width in mm is the page width divided by 72/25.4 points per mm; for example
            // 1190.55 / 2.8346 gives about 420. Sheets after the first get the id plus a suffix
            // and a one-based number, starting at 2.
            var d = PlanDoc(i == 0 ? id : id + Localization.StringTable.GetString10387() + (i + 1), kind, title, fileName, page, page.Width / 2.834645669291339, draw);
            // Only the image paragraph of each per-sheet document is kept, and all of them are
            // gathered under one document id.
            paragraphs.Add(d.Paragraphs[0]);
        }
        return new GeoDoc(id, kind, title, fileName, paragraphs);
    }
    private static DocInfoRow InfoRow(string line)
    {
        // The label slice skips the first two characters and the value slice starts three
        // characters past the separator, so both depend on the lengths of those two table strings.
        if (line.StartsWith(Localization.StringTable.GetString5372(), System.StringComparison.Ordinal) && line.IndexOf(Localization.StringTable.GetString10388(), System.StringComparison.Ordinal) is var at and >= 0)
            return new DocInfoRow(line[2..at], line[(at + 3)..].Trim());
        // Lines not in label form keep the whole line as the value with an empty label.
        return new DocInfoRow(string.Empty, line);
    }
    /// <summary>
    /// An empty place drops both the place and its separator, leaving only the formatted date and
    /// the trailing text.
    /// </summary>
    private static string PlaceDate(string place, System.DateTime day) => (place.Length > 0 ? place + Localization.StringTable.GetString205() : string.Empty) + day.ToString(Localization.StringTable.GetString10389(), Culture) + Localization.StringTable.GetString165();
    /// <summary>
    /// A blank municipality gives an empty place even when a state is set. Otherwise the trimmed,
    /// upper-cased state is appended when present.
    /// </summary>
    private static string NucleusPlace(ReurbNucleus n) => n.Municipality.Trim().Length == 0 ? string.Empty : n.Municipality.Trim() + (n.State.Trim().Length > 0 ? Localization.StringTable.GetString916() + n.State.Trim().ToUpperInvariant() : string.Empty);
    private static bool IncludesKind(Options options, DocKind kind) => options.IncludePlans || options.VisibleKind == kind;
    private static bool TabVisible(Options options, DocKind kind) => options.VisibleKind is null || options.VisibleKind == kind;
}

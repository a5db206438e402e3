/*
 * Builds the sheet sets of the memorial plans and turns them into PDF bytes or a PNG preview. The
 * Build*Sheets methods gather DrawBlocks (titled texts, tables and note lists) and pass them to
 * BuildPlanSheets. BuildPlanSheets fills the first sheet, which takes blocks only in landscape,
 * and packs the rest into columns on continuation sheets. Each sheet comes back as a page size
 * paired with a draw callback, which Pdf renders one page per pair and Png rasterises.
 * DrawLotSheet draws one lot on its page: the frame, the plan at a computed scale, the side panel
 * with bands, the course table, wrapped course lines and the stamp.
 */
using Localization;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Memorial plans. Sheets are drawn through an external
/// <see cref="SKCanvas"/>, so the vector PDF and the preview image
/// render through the same code.
/// </summary>
public static partial class ReurbPlans
{
    /// <summary>
    /// Lays the blocks out over the main sheet and as many continuation
    /// sheets as they need.
    /// </summary>
    private static IReadOnlyList<(SKSize, Action<SKCanvas>)> BuildPlanSheets(
        PageLayout layout, int count, ReurbSheetInfo info,
        Func<string, StampSpec> stampFor, Action<SKCanvas> overlay,
        IReadOnlyList<DrawBlock> blocks)
    {
        // The composer holds the state shared by every sheet; continuation pages reach it through
        // Parent, so the layout, overlay, count, info and stamp factory set here apply to all of
        // them.
        var composer = new PlanPageComposer();
        composer.Sheet = layout;
        composer.Overlay = overlay;
        composer.Count = count;
        composer.SheetInfo = info;
        composer.StampFactory = stampFor;
        // Portrait keeps 70 mm free on the right of the first sheet's area; landscape keeps 19 + 2
        // mm free at the bottom. Both inset the other sides by 3 mm.
        var area = composer.Sheet.Portrait
            ? new SKRect(composer.Sheet.Info.Left + Mm(3),
                composer.Sheet.Info.Top + Mm(3),
                composer.Sheet.Info.Right - Mm(70),
                composer.Sheet.Info.Bottom - Mm(3))
            : new SKRect(composer.Sheet.Info.Left + Mm(3),
                composer.Sheet.Info.Top + Mm(3),
                composer.Sheet.Info.Right - Mm(3),
                composer.Sheet.Info.Bottom - Mm(19) - Mm(2));
        List<DrawBlock> rest;
        // Only landscape places blocks on the first sheet: SplitBlocksToFit returns the blocks
        // that fit the area and the leftovers. In portrait every block goes to the continuation
        // sheets.
        if (!composer.Sheet.Portrait)
        {
            var split = SplitBlocksToFit(area, blocks);
            composer.Pieces = split.Item1;
            rest = split.Item2;
        }
        else
        {
            rest = blocks.ToList();
            composer.Pieces = new List<(SKRect, DrawBlock)>();
        }
        var frame = InnerFrame(composer.Sheet);
        // Continuation columns are at most 190 mm wide, and narrower when the inner frame is.
        var columns = PackBlocksIntoColumns(frame,
            Math.Min(frame.Width, Mm(190)), rest);
        // StampIndex is the total sheet count: the first sheet plus one per column. For example, 2
        // columns give 3 sheets.
        composer.StampIndex = 1 + columns.Count;
        var sheets = new List<(SKSize, Action<SKCanvas>)> {
            (composer.Sheet.Page, new Action<SKCanvas>(composer.Draw11))
        };
        // Each column becomes its own sheet with the parent's page size. Its label gets its
        // ordinal, from 2 for the first continuation, and the total sheet count.
        for (var i = 0; i < columns.Count; i++)
        {
            var page = new ComposedOverlayRenderer();
            page.Parent = composer;
            page.Pieces = columns[i];
            page.Label = FormatSheetRange(i + 2, page.Parent.StampIndex);
            sheets.Add((page.Parent.Sheet.Page,
                new Action<SKCanvas>(page.Draw)));
        }
        return sheets;
    }

    /// <summary>
    /// The perimeter sheets: the area table and the notes on the
    /// registrations and the perimeter.
    /// </summary>
    private static IReadOnlyList<(SKSize, Action<SKCanvas>)> BuildMemorialSheets(
        ReurbContext ctx, ReurbMemorialData perimeter, ReurbSheetInfo info,
        PageLayout layout, int sheetNumber)
    {
        var table = new AreaTableRenderer();
        table.Context = ctx;
        table.Memorial = perimeter;
        table.SheetInfo = info;
        table.Index = sheetNumber;
        table.Layout = layout;
        // Uses the same width rule as the registration sheets: portrait caps at 190 mm, landscape
        // takes the info area width less 6 mm.
        var width = table.Layout.Portrait
            ? Math.Min(InnerFrame(table.Layout).Width, Mm(190))
            : table.Layout.Info.Width - Mm(6);
        // A missing nucleus is replaced by a new instance so the notes below can still read its
        // registrations, office and Cns.
        var nucleus = table.Context.Nucleus ?? new ReurbNucleus();
        table.Rows = table.Context.PlanAreaTable();
        // The first block reserves six lines of 4.76 mm. The table reserves 4 mm per row plus one
        // header row, so 10 rows take 44 mm.
        var blocks = new List<DrawBlock> {
            CreateTextBlock(StringTable.Bpy(), Mm(4.76f) * 6f,
                DelegateCache.Instance.DrawTopRule),
            CreateTextBlock(StringTable.aog(),
                Mm(4) * (table.Rows.Count + 1), table.DrawTable),
        };
        // With no registrations a single fallback note is shown. Otherwise each registration is
        // turned into a note through PrefixWithLabel.
        var notes = nucleus.Registrations.Count <= 0
            ? new List<string> { StringTable.Cff() }
            : nucleus.Registrations.Select<string, string>(
                DelegateCache.Instance.PrefixWithLabel).ToList();
        // The office note is added only when the trimmed office is non-blank. The Cns suffix is
        // appended only when it too is non-blank.
        if (nucleus.Office.Trim().Length > 0)
        {
            notes.Add(nucleus.Office.Trim() +
                (nucleus.Cns.Trim().Length > 0
                    ? StringTable.CfG() + nucleus.Cns.Trim()
                    : string.Empty));
        }
        // The area, perimeter and vertex-count note and the system note appear only when memorial
        // data was given.
        if (table.Memorial != null)
        {
            notes.Add($"{StringTable.BEp()}{ReurbMemorial.Meters(table.Memorial.Area)}" +
                $"{StringTable.Cfg()}{ReurbMemorial.Meters(table.Memorial.Perimeter)}" +
                $"{StringTable.bVO()}{table.Memorial.Vertices.Count}{StringTable.BLZ()}");
            notes.Add(StringTable.bnm() + table.Memorial.System);
        }
        blocks.Add(CreateListBlock(StringTable.CfH(), notes, width));
        // The table's BuildStamp becomes the stamp factory and Draw12 the overlay of every sheet
        // in the set.
        return BuildPlanSheets(table.Layout, table.Index, table.SheetInfo,
            table.BuildStamp, table.Draw12, blocks);
    }

    /// <summary>
    /// The registry sheets: the registrations the nucleus hits, with
    /// their summed, covered and uncovered areas.
    /// </summary>
    private static IReadOnlyList<(SKSize, Action<SKCanvas>)> BuildRegistrationSheets(
        ReurbContext ctx, ReurbSheetInfo info, PageLayout layout,
        int sheetNumber)
    {
        var sheet = new RegistrationSheetContext();
        sheet.Context = ctx;
        sheet.SheetNumber = sheetNumber;
        sheet.SheetInfo = info;
        sheet.PlanSet = layout;
        float width;
        // Portrait caps the width at 190 mm within the inner frame; landscape uses the info area
        // width less 6 mm.
        if (!sheet.PlanSet.Portrait)
            width = sheet.PlanSet.Info.Width - Mm(6);
        else
            width = Math.Min(InnerFrame(sheet.PlanSet).Width, Mm(190));
        sheet.Registration = sheet.Context.RegistrationReport();
        // Each hit gives one row, built by RegistrationHitCells. Four summary rows follow, each
        // with an empty third cell to match the three headers.
        sheet.Rows = sheet.Registration.Hits
            .Select<ReurbRegistrationHit, IReadOnlyList<string>>(
                DelegateCache.Instance.RegistrationHitCells)
            .ToList();
        sheet.Rows.Add(new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] {
            StringTable.Cfh(), ReurbMemorial.Meters(sheet.Registration.HitSum),
            string.Empty }));
        sheet.Rows.Add(new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] {
            StringTable.CfI(), ReurbMemorial.Meters(sheet.Registration.NucleusArea),
            string.Empty }));
        sheet.Rows.Add(new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] {
            StringTable.Cfi(), ReurbMemorial.Meters(sheet.Registration.Covered),
            string.Empty }));
        sheet.Rows.Add(new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] {
            StringTable.CfJ(), ReurbMemorial.Meters(sheet.Registration.Without),
            string.Empty }));
        // The overlap row is added only above 0.005, so negligible overlaps are not listed.
        if (sheet.Registration.Overlap > 0.005)
        {
            sheet.Rows.Add(new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] {
                StringTable.Cfj(), ReurbMemorial.Meters(sheet.Registration.Overlap),
                string.Empty }));
        }
        sheet.Headers = new[] {
            StringTable.BGY(), StringTable.CfK(), StringTable.atQ() };
        // The column fractions sum to 1.0, so the three columns span the full width.
        sheet.ColumnWidths = new[] { 0.34f, 0.28f, 0.38f };
        // The height is measured with the same headers, widths, 4.4 mm rows and compact text size
        // that the table is drawn with, so the block reserves the space the table needs.
        var tableHeight = TableHeight(sheet.Headers, sheet.ColumnWidths,
            sheet.Rows, width, Mm(4.4f), CompactTextSize);
        // When there is no overlap the fourth note is an empty string, which IsNonEmpty then
        // filters out. The uncovered-area note falls back to a fixed text at or below 0.005.
        var notes = new[] {
            StringTable.Cfl() + ReurbMemorial.Meters(sheet.Registration.HitSum) +
                StringTable.ul(),
            StringTable.CfM() + ReurbMemorial.Meters(sheet.Registration.NucleusArea) +
                StringTable.ul(),
            sheet.Registration.Without > 0.005
                ? StringTable.CfN() + ReurbMemorial.Meters(sheet.Registration.Without) +
                    StringTable.ul()
                : StringTable.Cfm(),
            sheet.Registration.Overlap > 0.005
                ? StringTable.Cfn() + ReurbMemorial.Meters(sheet.Registration.Overlap) +
                    StringTable.CfO()
                : string.Empty,
        }.Where(DelegateCache.Instance.IsNonEmpty);
        var blocks = new List<DrawBlock>();
        // An 11 mm block comes first, before the table and the notes.
        blocks.Add(CreateTextBlock(StringTable.Bpy(), Mm(11),
            DelegateCache.Instance.DrawLegendSwatch));
        blocks.Add(CreateTextBlock(StringTable.Cfk(), tableHeight,
            sheet.DrawTable));
        blocks.Add(CreateListBlock(StringTable.CfL(), notes, width));
        return BuildPlanSheets(sheet.PlanSet, sheet.SheetNumber,
            sheet.SheetInfo, sheet.BuildStamp, sheet.DrawRegistration, blocks);
    }

    /// <summary>A4/A3/other millimetres → points.</summary>
    public static float Mm(double mm) => (float)(mm * PointsPerMm);

    /// <summary>Landscape A3 — lot summaries.</summary>
    public static SKSize LotPage => new(Mm(420), Mm(297));

    /// <summary>Landscape A1 — the general perimeter.</summary>
    public static SKSize GeneralPage => new(Mm(841), Mm(594));

    /// <summary>A single-page PDF.</summary>
    public static byte[] Pdf(SKSize page, string title, Action<SKCanvas> draw)
    {
        // The stream is declared outside the document's using block, so it is still open when the
        // finished bytes are read.
        using var stream = new MemoryStream();
        using (var document = SKDocument.CreatePdf(stream,
            new SKDocumentPdfMetadata
            {
                Title = title,
                Creator = StringTable.GetString314(),
                Producer = StringTable.GetString314(),
                Creation = DateTime.Now,
                Modified = DateTime.Now,
            }))
        {
            // Exactly one page is begun, sized in points to the given page.
            var canvas = document.BeginPage(page.Width, page.Height);
            draw(canvas);
            document.EndPage();
            // The document is closed inside its using block, so the whole PDF is written to the
            // stream before ToArray copies it.
            document.Close();
        }
        return stream.ToArray();
    }

    /// <summary>A PDF with one page per sheet.</summary>
    public static byte[] Pdf(IReadOnlyList<(SKSize, Action<SKCanvas>)> sheets,
        string title)
    {
        using var stream = new MemoryStream();
        using (var document = SKDocument.CreatePdf(stream,
            new SKDocumentPdfMetadata
            {
                Title = title,
                Creator = StringTable.GetString314(),
                Producer = StringTable.GetString314(),
                Creation = DateTime.Now,
                Modified = DateTime.Now,
            }))
        {
            // Each sheet keeps its own page size, so one PDF can mix formats. An empty list still
            // produces a closed document, with no pages.
            foreach (var (size, draw) in sheets)
            {
                var canvas = document.BeginPage(size.Width, size.Height);
                draw(canvas);
                document.EndPage();
            }
            document.Close();
        }
        return stream.ToArray();
    }

    /// <summary>A PNG preview of the page on a white background.</summary>
    public static byte[] Png(SKSize page, float scale, Action<SKCanvas> draw)
    {
        // Pixel sizes round up. A 100.2 pt width at scale 1.5 gives 150.3, so the bitmap is 151 px
        // wide.
        using var bitmap = new SKBitmap(
            (int)Math.Ceiling(page.Width * scale),
            (int)Math.Ceiling(page.Height * scale), false);
        using (var canvas = new SKCanvas(bitmap))
        {
            // The white clear comes first, since the sheets may not paint their own background.
            canvas.Clear(SKColors.White);
            // Scaling the canvas lets the draw callbacks work in points, as they do for the PDF.
            canvas.Scale(scale);
            draw(canvas);
        }
        // The canvas is already disposed here, so the drawing is complete before encoding.
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Scale denominator of the lot's sheet.</summary>
    public static int LotScale(ReurbContext ctx, ReurbLot lot) =>
        ComputeLotScale(ctx, lot, LotContentRect(), Mm(30));

    /// <summary>
    /// Without an outline the first scale step is returned.
    /// </summary>
    private static int ComputeLotScale(ReurbContext ctx, ReurbLot lot,
        SKRect area, float margin)
    {
        LotOutline outline = ctx.Outline(lot);
        if (outline is null)
            return scaleSteps[0];
        // The outline is densified at 0.01 before its bounds are taken, so the bounding box
        // follows the outline's densified shape rather than only its original vertices.
        var (minX, minY, maxX, maxY) = GetBounds(outline.Densify(0.01));
        // The extents are enlarged by 55% for a margin: a lot 20 units wide is treated as 31. The
        // area is then reduced by the margin, and MetersPerUnit converts the units for
        // PickScaleDenominator.
        return PickScaleDenominator((maxX - minX) * 1.55,
            (maxY - minY) * 1.55, area.Width - margin,
            area.Height - margin, ctx.MetersPerUnit);
    }

    /// <summary>
    /// The side panel width depends on the sheet name: 120 mm, 140 mm, or 160 mm for any other
    /// name.
    /// </summary>
    private static float MarginForSheet(SKSize page)
    {
        var name = SheetName(page);
        if (name == StringTable.BOU())
            return Mm(120);
        if (name == StringTable.BOu())
            return Mm(140);
        return Mm(160);
    }

    /// <summary>
    /// The plan sits 25 mm from the left and 10 mm from the top and bottom. Its right edge leaves
    /// 10 mm plus the side panel width.
    /// </summary>
    private static SKRect ContentRect(SKSize page) =>
        new(Mm(25), Mm(10), page.Width - Mm(10) - MarginForSheet(page),
            page.Height - Mm(10));

    private static SKRect LotContentRect() => ContentRect(LotPage);

    /// <summary>The lot's memorial sheet on the A3 page.</summary>
    public static void DrawLot(SKCanvas c, ReurbContext ctx, ReurbLot lot,
        ReurbMemorialData m, ReurbSheetInfo info) =>
        DrawLotSheet(c, ctx, lot, m, info, LotPage);

    /// <summary>
    /// The plan scale uses the same content rectangle and 30 mm margin as LotScale, so for the A3
    /// page both give the same value.
    /// </summary>
    private static void DrawLotSheet(SKCanvas canvas, ReurbContext ctx,
        ReurbLot lot, ReurbMemorialData memorial, ReurbSheetInfo info,
        SKSize page)
    {
        using (PlanStyle.Use(info.Style))
        {
            // The side panel spans from the plan's right edge to 10 mm from the page edge, so its
            // width equals MarginForSheet.
            var plan = ContentRect(page);
            var side = new SKRect(plan.Right, plan.Top,
                page.Width - Mm(10), plan.Bottom);
            // The frame is drawn with true before the plan and again with false after it.
            HouseFrame(canvas, new SKRect(plan.Left, plan.Top, side.Right,
                side.Bottom), plan.Right, true);
            // When there is no outline only the first frame is drawn; no plan, panel or stamp
            // follows.
            LotOutline outline = ctx.Outline(lot);
            if (outline is null)
                return;
            var scale = ComputeLotScale(ctx, lot, plan, Mm(30));
            DrawLotSheet(canvas, ctx, lot, memorial, outline, plan, scale);
            HouseFrame(canvas, new SKRect(plan.Left, plan.Top, side.Right,
                side.Bottom), plan.Right, false);
            var stamp = BuildStamp(ctx, memorial, info, scale,
                SheetName(page), StringTable.aAM());
            var y = side.Top;
            var left = side.Left + Mm(3);
            var right = side.Right - Mm(3);
            // The extra is the panel's width beyond 120 mm, converted to millimetres and times
            // 0.6. A 160 mm panel gives 24 mm, and a 120 mm panel gives none. It enlarges the
            // quadra area and moves every later band down by the same amount.
            var extra = (side.Width - Mm(120)) / PointsPerMm * 0.6f;
            Band(canvas, new SKRect(left, y + Mm(3), right, y + Mm(8)),
                StringTable.CFz(), 7f, null);
            DrawQuadraSheet(canvas, ctx, lot,
                new SKRect(left, y + Mm(9.5), right, y + Mm(76f + extra)));
            y += Mm(79f + extra);
            Band(canvas, new SKRect(left, y, right, y + Mm(5)),
                StringTable.bgK(), 7f, null);
            // The rows count the courses plus a header. Each row is at most 4.2 mm, but the rows
            // share no more than 80 mm: 10 courses take 46.2 mm, while 30 courses are squeezed to
            // 80 mm in total.
            var rows = memorial.Courses.Count + 1;
            var tableBottom = y + Mm(6.5) +
                Mm(Math.Min(4.2, 80d / rows) * rows);
            PlanTrace.AddRegion(StringTable.Cfo(),
                new SKRect(left, y, right, tableBottom));
            DrawCourseTable(canvas, memorial,
                new SKRect(left, y + Mm(6.5), right, tableBottom));
            y = tableBottom + Mm(3);
            Band(canvas, new SKRect(left, y, right, y + Mm(5)),
                StringTable.Cfa(), 7f, null);
            y += Mm(9);
            // Text stops above the stamp. The stamp's height, measured at scale 1, sets where the
            // stamp starts, and DrawSheetHeader gives the lowest line the course text may use.
            var stampTop = side.Bottom - StampHeight(stamp, 1f);
            var textBottom = DrawSheetHeader(canvas, side, stampTop, scale, 1f);
            using (var paint = CreateTextPaint(6.5f, false, false, null))
            {
                foreach (var course in memorial.Courses)
                {
                    // The course's From and To are indexes into memorial.Vertices.
                    var text = $"{course.Side}{StringTable.GetString1043()}" +
                        $"{memorial.Vertices[course.From].Name}{StringTable.BSY()}" +
                        $"{memorial.Vertices[course.To].Name}{StringTable.aak()}" +
                        $"{course.Neighbor}";
                    foreach (var line in WrapText(text, paint,
                        side.Width - Mm(6)))
                    {
                        // Once y passes 2 mm above the limit, the remaining lines are dropped.
                        // Later courses break at once too, since y no longer advances.
                        if (y > textBottom - Mm(2))
                            break;
                        canvas.DrawText(line, side.Left + Mm(3), y, paint);
                        y += Mm(3.2f);
                    }
                }
            }
            HouseStamp(canvas, new SKRect(side.Left, stampTop, side.Right,
                side.Bottom), info, stamp, 1f);
        }
    }

    /// <summary>
    /// A missing nucleus falls back to a new instance. The stamp has five rows of fields, and each
    /// field's last number is its relative width within its row, for example 2.2 to 1 in the first
    /// row.
    /// </summary>
    private static StampSpec BuildStamp(ReurbContext ctx,
        ReurbMemorialData memorial, ReurbSheetInfo info, int scale,
        string format, string sheet)
    {
        var nucleus = ctx.Nucleus ?? new ReurbNucleus();
        return new StampSpec
        {
            Title = StringTable.CfP(),
            Sheet = sheet,
            Rows = new System.Collections.ObjectModel.ReadOnlyCollection<IReadOnlyList<StampField>>(
                new IReadOnlyList<StampField>[] {
                    new System.Collections.ObjectModel.ReadOnlyCollection<StampField>(new[] {
                        new StampField(StringTable.bBi(), memorial.Subject, 2.2f),
                        new StampField(StringTable.bGX(),
                            ReurbMemorial.Meters(memorial.Area), 1f),
                    }),
                    new System.Collections.ObjectModel.ReadOnlyCollection<StampField>(new[] {
                        new StampField(StringTable.btI(),
                            OrPlaceholder(nucleus.Name), 1.4f),
                        new StampField(StringTable.Cfc(),
                            OrPlaceholder(memorial.Place), 1f),
                        new StampField(StringTable.Cfp(),
                            ReurbMemorial.Meters(memorial.Perimeter), 1f),
                    }),
                    new[] { 
                        new StampField(StringTable.bHL(), memorial.System, 1f) },
                    new System.Collections.ObjectModel.ReadOnlyCollection<StampField>(new[] {
                        new StampField(StringTable.CfQ(), StringTable.Cfq(), 2.45f),
                        new StampField(StringTable.GetString237(),
                            ScaleText(scale), 0.55f),
                    }),
                    new System.Collections.ObjectModel.ReadOnlyCollection<StampField>(new[] {
                        new StampField(StringTable.CfR(), format, 0.5f),
                        new StampField(StringTable.atS(), info.Date, 0.8f),
                    }),
                }),
            Technician = nucleus.Technician,
            TechnicianTitle = nucleus.TechnicianTitle,
            TechnicianRegistry = nucleus.TechnicianRegistry,
            Art = nucleus.Art,
        };
    }
}

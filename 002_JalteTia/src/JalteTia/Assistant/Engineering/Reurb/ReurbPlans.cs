/*
 * Builds REURB drawing sheets as lists of (page size, draw callback) pairs for three public entry
 * points: a lot's location plan, the general map and the registry-search map. A page is split into
 * frame, drawing area, info area and stamp. Content is measured as DrawBlock heights and stacked
 * top-down into that space; what does not fit goes onto continuation sheets. When the nucleus plan
 * format normalizes to one particular table entry, landscape and portrait A4 are compared and the
 * one needing the smaller scale denominator is used. Otherwise, or when no A4 fit is found, a
 * single fixed page is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;
using JalteTia.Rendering;
using SkiaSharp;
using Strings = Localization.StringTable;
namespace JalteTia.Assistant.Engineering.Reurb
{
    /// <summary>
    /// Desenhadores das pranchas do REURB: planta de locação, mapa geral e
    /// mapa de buscas cartoriais. Renderizam em SkiaSharp.
    /// </summary>
    public static partial class ReurbPlans
    {
        /// <summary>
        /// Equals 72 / 25.4, i.e. PointsPerInch divided by the millimetres in an inch.
        /// </summary>
        public const float PointsPerMm = 2.8346457f;
        public const float Bold = 0.9f, Regular = 0.5f, Thin = 0.3f;
        public const float MinTextPt = 5.67f;
        public const float MinMeasurePt = 5.1f;

        public const float SignLineMm = 64;
        public const float SignFreeMm = 20;
        public const float SignInk = 0.45f;

        const float LabelBaselineOffset = 2.5f;
        const float FrameMarginMm = 10f;
        const float LabelFontSize = 7.5f;
        const float BodyTextPt = 7f;
        const float FrameStrokeWidth = 1.2f;
        const float PointsPerInch = 72f;
        const float SmallTextPt = 5.67f;
        const float CompactTextSize = 6.6f;
        const float InfoBoxWidthMm = 80f;
        const float FooterHeightMm = 19f;
        const string QuadrasLabel = "quadros";
        const string DetailLabel = "detalhe";
        const string SignaturesLabel = "assinaturas";
        const float CellTextPt = 6f;
        const float CaptionTextSize = 6.4f;
        const float SmallGapMm = 2.7f;

        /// <summary>
        /// Disposição de uma página: moldura e carimbo abaixo. Em paisagem, a
        /// coluna de informações fica à direita do desenho; em retrato, a faixa
        /// de informações fica logo acima do carimbo.
        /// </summary>
        static PageLayout ComputeSheetLayout(SKSize page, StampSpec stamp, float portraitBandMm = 46f)
        {
            // The frame sits 25 mm in from the left edge and 10 mm in from the other three. The
            // stamp spans the full frame width at its bottom, with a height that
            // CompactStampHeight derives for that width.
            float top = Mm(10);
            var frame = new SKRect(Mm(25), top, page.Width - Mm(10), page.Height - Mm(10));
            var stampArea = new SKRect(frame.Left, frame.Bottom - CompactStampHeight(stamp, frame.Width),
                frame.Right, frame.Bottom);
            // Only a page wider than it is tall takes the landscape branch; a square page is laid
            // out as portrait.
            if (page.Width > page.Height)
            {
                // The landscape info column is a fixed 80 mm wide, running from the frame top down
                // to the stamp. The drawing area takes the remaining width to its left.
                const float infoWidth = 80f;
                var info = new SKRect(frame.Right - Mm(infoWidth), frame.Top, frame.Right, stampArea.Top);
                var draw = new SKRect(frame.Left, frame.Top, info.Left, stampArea.Top);
                return new PageLayout(page, frame, draw, info, stampArea);
            }
            {
                // In portrait the info band is portraitBandMm tall and sits directly on the stamp;
                // with the default 46 mm it spans from 46 mm above the stamp top to the stamp top.
                // The drawing area fills the frame above it.
                var header = new SKRect(frame.Left, stampArea.Top - Mm(portraitBandMm), frame.Right,
                    stampArea.Top);
                var draw = new SKRect(frame.Left, frame.Top, frame.Right, header.Top);
                return new PageLayout(page, frame, draw, header, stampArea);
            }
        }

        /// <summary>
        /// Draws the frame via HouseFrame and a rule along the stamp top. When header is false it
        /// also draws the info separator: a horizontal rule at the info top in portrait, or a
        /// vertical rule at the info left in landscape.
        /// </summary>
        static void DrawFrameLines(SKCanvas sk, PageLayout scenery, bool drawBorder, bool header)
        {
            HouseFrame(sk, scenery.Frame, scenery.Frame.Right + 1, drawBorder);
            using var ink = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = SKColors.Black,
                StrokeWidth = FrameStrokeWidth
            };
            sk.DrawLine(scenery.Frame.Left, scenery.Stamp.Top, scenery.Frame.Right, scenery.Stamp.Top, ink);
            // With header set, only the stamp rule is drawn.
            if (header)
                return;
            if (scenery.Portrait)
                sk.DrawLine(scenery.Frame.Left, scenery.Info.Top, scenery.Frame.Right, scenery.Info.Top, ink);
            else
                sk.DrawLine(scenery.Info.Left, scenery.Frame.Top, scenery.Info.Left, scenery.Stamp.Top, ink);
        }

        /// <summary>Área interna da moldura, acima do carimbo, com 3 mm de margem.</summary>
        static SKRect InnerFrame(PageLayout scenery) => new SKRect(
            scenery.Frame.Left + Mm(3), scenery.Frame.Top + Mm(3),
            scenery.Frame.Right - Mm(3), scenery.Stamp.Top - Mm(3));

        /// <summary>
        /// Distribui os blocos em colunas de largura fixa, enchendo uma a uma.
        /// </summary>
        static List<List<(SKRect Rect, DrawBlock Content)>> PackBlocksIntoColumns(SKRect area, float width, IReadOnlyList<DrawBlock> contents)
        {
            // Greedy fill: each block goes under the previous one at area.Left with the given
            // width. When the next block would pass area.Bottom, the column is closed and a new
            // one restarts at area.Top. For example, in a 100 mm area, blocks of 40, 40 and 30 mm
            // give columns [40, 40] and [30].
            var groups = new List<List<(SKRect Rect, DrawBlock Content)>>();
            var column = new List<(SKRect Rect, DrawBlock Content)>();
            float top = area.Top;
            foreach (var content in contents)
            {
                // Coluna cheia (mas não vazia) passa para a próxima.
                if (column.Count > 0 && top + content.Height > area.Bottom)
                {
                    groups.Add(column);
                    column = new List<(SKRect, DrawBlock)>();
                    top = area.Top;
                }
                column.Add((new SKRect(area.Left, top, area.Left + width, top + content.Height), content));
                top += content.Height;
            }
            // Keeps the last partial column; empty input yields an empty list.
            if (column.Count > 0)
                groups.Add(column);
            return groups;
        }

        /// <summary>Distribui os blocos numa única coluna; o que não couber fica no excesso.</summary>
        static (List<(SKRect Rect, DrawBlock Content)> Blocks, List<DrawBlock> Overflow) SplitBlocksToFit(SKRect area, IReadOnlyList<DrawBlock> contents)
        {
            // Blocks span the full area width. Fitting stops at the first block that would cross
            // area.Bottom, and that block plus every later one becomes overflow, even if a later,
            // shorter block would fit.
            var blocks = new List<(SKRect Rect, DrawBlock Content)>();
            float top = area.Top;
            for (int i = 0; i < contents.Count; i++)
            {
                if (top + contents[i].Height > area.Bottom)
                    return (blocks, contents.Skip(i).ToList());
                blocks.Add((new SKRect(area.Left, top, area.Right, top + contents[i].Height), contents[i]));
                top += contents[i].Height;
            }
            // Everything fitted, so overflow is an empty list rather than null.
            return (blocks, new List<DrawBlock>());
        }

        static DrawBlock CreateTextBlock(string text, float height, Action<SKCanvas, SKRect> draw)
        {
            var painter = new SectionPainter { Title = text, BodyPainter = draw, BodyHeight = height };
            // Block height is the body height plus fixed allowances of 6.5 mm and 3 mm; a 20 mm
            // body gives a 29.5 mm block.
            return new DrawBlock(Mm(6.5) + painter.BodyHeight + Mm(3), painter.DrawSection);
        }

        static DrawBlock CreateListBlock(string title, IEnumerable<string> paragraphs, float width)
        {
            var list = new ListBlockState { MaxWidth = width };
            using var f = CreateTextPaint(6.5f, false, false, null);
            list.Paint = f;
            // Paragraphs are wrapped to MaxWidth using the 6.5 size paint. The body height is 1.5
            // mm plus 3.2 mm per wrapped line, so 5 lines give a 17.5 mm body and a 27 mm block.
            list.Lines = paragraphs.SelectMany(list.WrapToWidth).ToList();
            return CreateTextBlock(title, Mm(1.5) + list.Lines.Count * Mm(3.2f), list.DrawLines);
        }

        /// <summary>
        /// Páginas da planta de locação de um lote, conforme o formato de prancha do núcleo.
        /// </summary>
        public static IReadOnlyList<(SKSize Page, Action<SKCanvas> Draw)> LotSheets(ReurbContext ctx,
            ReurbLot lot, ReurbMemorialData m, ReurbSheetInfo info, List<string>? notes = null)
        {
            var painter = new LotPagePainter { Context = ctx, Lot = lot, Memorial = m, SheetInfo = info };
            // Formato A4 ODF: paisagem ou retrato, o que melhor enquadrar a planta de locação.
            string planFormat = PlanFormats.Normalize(painter.Context.Nucleus?.PlanFormat);
            // One format entry builds the multi-sheet A4 set and stamps sheet info on every page.
            // Two others draw one page of the PageOf size through OneSheetPlan. Any other value
            // draws the single LotPage.
            if (planFormat == Strings.BOt())
                return StampSheetInfo(BuildLotSheetSet(painter.Context, painter.Lot, painter.Memorial, painter.SheetInfo, notes), painter.SheetInfo);
            if (planFormat == Strings.BOu() || planFormat == Strings.ahY())
            {
                var plan = new OneSheetPlan { Painter = painter, PageSize = PageOf(planFormat) };
                return [(plan.PageSize, new Action<SKCanvas>(plan.DrawScaled))];
            }

            return [(LotPage, new Action<SKCanvas>(painter.DrawLotPage))];
        }

        static IReadOnlyList<(SKSize Page, Action<SKCanvas> Draw)> StampSheetInfo(
                   IReadOnlyList<(SKSize Page, Action<SKCanvas> Draw)> sheets, ReurbSheetInfo info)
        {
            var stamper = new SheetInfoStamper { SheetInfo = info };
            // Passes each sheet, in order, through SheetInfoStamper.WrapSheet.
            return [.. sheets.Select(stamper.WrapSheet)];
        }

        static IReadOnlyList<(SKSize Page, Action<SKCanvas> Draw)> BuildLotSheetSet(ReurbContext ctx,
                    ReurbLot lot, ReurbMemorialData m, ReurbSheetInfo info, List<string>? notes)
        {
            var state = new LotSheetBuilderState { Context = ctx, Lot = lot, Memorial = m, SheetInfo = info };
            var spec = BuildStamp(state.Context, state.Memorial, state.SheetInfo, 100, Strings.BOt(), Strings.aAM());
            var landscapeScenery = ComputeSheetLayout(PageA4, spec, portraitBandMm: 46f);
            var portraitScenery = ComputeSheetLayout(PageA4Portrait, spec, portraitBandMm: 46f);

            // Each orientation's scale is computed for its drawing area with a 20 mm allowance.
            // The smaller denominator, which gives a larger drawing, wins, and ties keep
            // landscape. For example, landscape 1:500 against portrait 1:250 picks portrait.
            int landscapeScale = ComputeLotScale(state.Context, state.Lot, landscapeScenery.Main, Mm(20));
            int portraitScale = ComputeLotScale(state.Context, state.Lot, portraitScenery.Main, Mm(20));
            state.Sheet = portraitScale < landscapeScale ? portraitScenery : landscapeScenery;
            // The minimum equals the scale of the chosen layout, so Index holds the denominator
            // actually used.
            state.Index = Math.Min(landscapeScale, portraitScale);

            // Info column blocks are measured 6 mm narrower than the info area, matching the 3 mm
            // inset on each side of columnArea.
            float infoWidth = state.Sheet.Info.Width - Mm(6);
            var measures = new List<DrawBlock>();
            state.Cells = new List<(SKRect, DrawBlock)>();
            // Blocks on continuation sheets are at most 190 mm wide.
            float drawWidth = Math.Min(InnerFrame(state.Sheet).Width, Mm(190));
            var blocks = new List<DrawBlock>
            {
                CreateCoursesTableBlock(state.Memorial, infoWidth),
                CreateCoursesListBlock(state.Memorial, infoWidth),
            };

            // In portrait the course table and list never go in the info band; they always become
            // continuation-sheet blocks.
            if (state.Sheet.Portrait)
            {
                measures.AddRange([CreateCoursesTableBlock(state.Memorial, drawWidth), CreateCoursesListBlock(state.Memorial, drawWidth)]);
            }
            else
            {
                var columnArea = new SKRect(
                    state.Sheet.Info.Left + Mm(3), state.Sheet.Info.Top + Mm(3),
                    state.Sheet.Info.Right - Mm(3), state.Sheet.Info.Bottom - Mm(19) - Mm(2));
                // The summary gets what remains after the course blocks' band heights and 9.5 mm,
                // clamped to between 34 and 70 mm. A 150 mm column with bands of 40 and 30 mm
                // leaves 70.5 mm, which clamps to 70 mm.
                float avail = columnArea.Height - blocks.Sum(DelegateCache.Instance.BandHeight) - Mm(9.5);
                float summaryHeight = Math.Clamp(avail, Mm(34), Mm(70));
                // The summary comes first, so any overflow hits the course blocks first.
                var (fitted, overflow) = SplitBlocksToFit(columnArea, [CreateLotSummaryBlock(state.Context, state.Lot, summaryHeight), .. blocks]);
                state.Cells = fitted;
                // On any overflow, the column keeps only the summary at the 70 mm maximum and both
                // course blocks move to continuation sheets at draw width. The table and list are
                // therefore never split between the column and later sheets.
                if (overflow.Count > 0)
                {
                    var extra = SplitBlocksToFit(columnArea, [CreateLotSummaryBlock(state.Context, state.Lot, Mm(70))]);
                    state.Cells = extra.Blocks;
                    measures.AddRange([CreateCoursesTableBlock(state.Memorial, drawWidth), CreateCoursesListBlock(state.Memorial, drawWidth)]);
                }
            }

            var draw = InnerFrame(state.Sheet);
            // Each packed column becomes one continuation sheet. With no measure blocks, groups is
            // empty and only the main sheet is returned.
            var groups = PackBlocksIntoColumns(draw, Math.Min(draw.Width, Mm(190)), measures);
            // Total sheet count is the main sheet plus one per column; two columns give 3.
            state.StampIndex = 1 + groups.Count;
            // The note is added only when continuation sheets exist and the caller supplied a
            // list.
            if (groups.Count > 0 && notes != null)
            {
                notes.Add($"{Strings.CFX()}{state.Lot.Title}{Strings.CFx()}{(state.Sheet.Portrait ? Strings.CFy() : Strings.CFY())}{Strings.CFZ()}");
            }

            // The main sheet always comes first; continuation sheets follow in column order.
            var sheets = new List<(SKSize Page, Action<SKCanvas> Draw)>
            {
                (state.Sheet.Page, new Action<SKCanvas>(state.Draw)),
            };
            for (int i = 0; i < groups.Count; i++)
            {
                var overlay = new PlanOverlayRenderer { Plan = state, Entries = groups[i] };
                // Continuation sheets are labelled 2 through StampIndex and share the same page,
                // layout and state object as the main sheet.
                overlay.StampLabel = FormatSheetRange(i + 2, overlay.Plan.StampIndex);
                sheets.Add((overlay.Plan.Sheet.Page, new Action<SKCanvas>(overlay.Draw)));
            }
            return sheets;
        }

        static DrawBlock CreateLotSummaryBlock(ReurbContext ctx, ReurbLot lot, float height)
        {
            var drawer = new LotDrawer { Context = ctx, Lot = lot };
            return CreateTextBlock(Strings.CFz(), height, drawer.Draw);
        }

        static DrawBlock CreateCoursesTableBlock(ReurbMemorialData m, float width)
        {
            var table = new CoursesTableState { Memorial = m };
            table.Headers = new[] { Strings.aRI(), Strings.aRi(), Strings.aRJ(), Strings.aRk(), Strings.CfA() };
            // The five fractions add up to 1.0 and pair one-to-one with the five headers.
            table.ColumnWidths = new[] { 0.15f, 0.22f, 0.22f, 0.2f, 0.21f };
            table.Rows = table.Memorial.Courses.Select(table.BuildRow).ToList();
            // The height is measured with a 4.2 mm row height and size 7, at the width passed in.
            // The same memorial is therefore measured separately for the info column and for
            // continuation sheets.
            float height = TableHeight(table.Headers, table.ColumnWidths, table.Rows, width, Mm(4.2f), 7f);
            return CreateTextBlock(Strings.bgK(), height, table.Draw);
        }

        static DrawBlock CreateCoursesListBlock(ReurbMemorialData m, float width)
        {
            var describer = new CourseDescriber { Memorial = m };
            return CreateListBlock(Strings.Cfa(), describer.Memorial.Courses.Select(describer.DescribeCourse), width);
        }

        public static IReadOnlyList<(SKSize Page, Action<SKCanvas> Draw)> GeneralSheets(ReurbContext ctx,
            ReurbMemorialData perimeter, ReurbSheetInfo info, List<string>? notes = null)
        {
            var renderer = new GeneralPageRenderer { Context = ctx, Memorial = perimeter, SheetInfo = info };
            // Only the multi-sheet format attempts an A4 fit. If no fit is legible, a note is
            // recorded when notes is given, and the single GeneralPage is drawn instead.
            if (PlanFormats.Normalize(renderer.Context.Nucleus?.PlanFormat) == Strings.BOt())
            {
                var stamp = BuildLotStamp(renderer.Context, renderer.Memorial, renderer.SheetInfo, 100, Strings.BOt(), Strings.aAM());
                var fit = FindBestFitSheet(renderer.Context, GetBoundaryPoints(renderer.Context), stamp);
                if (fit.HasValue)
                {
                    var (layout, scale) = fit.Value;
                    return StampSheetInfo(BuildMemorialSheets(renderer.Context, renderer.Memorial, renderer.SheetInfo, layout, scale), renderer.SheetInfo);
                }
                notes?.Add(Strings.CfB());
            }
            return [(GeneralPage, new Action<SKCanvas>(renderer.Draw))];
        }

        public static IReadOnlyList<(SKSize Page, Action<SKCanvas> Draw)> RegistrationSheets(ReurbContext ctx,
            ReurbSheetInfo info, List<string>? notes = null)
        {
            var renderer = new RegistrationRenderer { Context = ctx, SheetInfo = info };
            if (PlanFormats.Normalize(renderer.Context.Nucleus?.PlanFormat) == Strings.BOt())
            {
                // With null or empty outline points, the fallback page is drawn and no note is
                // added.
                var points = CollectOutlinePoints(renderer.Context);
                if (points != null && points.Count > 0)
                {
                    var stamp = BuildRegistrationStamp(renderer.Context, 100, Strings.BOt(), Strings.aAM(), renderer.SheetInfo.Date);
                    var fit = FindBestFitSheet(renderer.Context, points, stamp);
                    if (fit.HasValue)
                    {
                        var (layout, scale) = fit.Value;
                        return StampSheetInfo(BuildRegistrationSheets(renderer.Context, renderer.SheetInfo, layout, scale), renderer.SheetInfo);
                    }
                    notes?.Add(Strings.Cfb());
                }
            }
            // The fallback page size is the first element that RegistrationLayout returns.
            var page = RegistrationLayout(renderer.Context).Item1;
            return [(page, new Action<SKCanvas>(renderer.Draw))];
        }

        static (PageLayout Layout, int Scale)? FindBestFitSheet(ReurbContext ctx, List<Vector3d> points, StampSpec stamp)
        {
            var fit = new LotFitState { Context = ctx };
            // No points means no fit.
            if (points.Count == 0)
                return null;
            var (minX, minY, maxX, maxY) = GetBounds(points);
            (PageLayout Layout, int Scale)? best = null;
            // Both A4 orientations are tried with a 30 mm portrait band. The point extent is
            // enlarged by 12% and the drawing area reduced by 20 mm before the denominator is
            // picked.
            foreach (var page in new[] { PageA4, PageA4Portrait })
            {
                var layout = ComputeSheetLayout(page, stamp, 30f);
                int scale = PickScaleDenominator((maxX - minX) * 1.12, (maxY - minY) * 1.12,
                    layout.Main.Width - Mm(20), layout.Main.Height - Mm(20), fit.Context.MetersPerUnit);
                // A strict comparison keeps landscape on ties.
                if (!best.HasValue || scale < best.Value.Scale)
                    best = (layout, scale);
            }
            // This is the smallest side, in metres, across the minimum rectangles of every lot
            // that has an outline. With no such lot it defaults to 100.
            double smallestSide = fit.Context.Lots
                .Select(fit.OutlineOf)
                .Where(DelegateCache.Instance.HasOutline)
                .Select(fit.MinRectangleMeters)
                .DefaultIfEmpty(100d)
                .Min();
            // The fit is accepted only if that side measures at least 6 mm on paper, computed as
            // metres × 1000 / denominator. A 12 m side at 1:1000 gives 12 mm and is accepted; 5 m
            // gives 5 mm and yields null.
            if (best.HasValue && smallestSide * 1000d / best.Value.Scale >= 6d)
                return best;
            return null;
        }

        static StampSpec BuildLotStamp(ReurbContext ctx, ReurbMemorialData? perimeter, ReurbSheetInfo info, int part, string format, string sheet)
        {
            // A missing nucleus is replaced by a default one, so the fields below read its
            // defaults.
            var n = ctx.Nucleus ?? new ReurbNucleus();
            // The place comes from the perimeter, or an empty string that OrPlaceholder handles.
            // The system text uses the perimeter's value or falls back to the nucleus description.
            var spec = BuildStamp(n, Strings.CfC(), [
                new StampField(Strings.btI(), OrPlaceholder(n.Name), 2f),
                new StampField(Strings.bUf(), ReurbLists.Label(ReurbLists.Modalities, n.Modality), 1f)],
                [new StampField(Strings.Cfc(), OrPlaceholder(perimeter?.Place ?? string.Empty), 1.4f),
                 new StampField(Strings.CfD(), $"{ReurbText.Lots(ctx.Lots.Count)}{Strings.aAP()}{ReurbText.Quadras(ReurbQuadras.List(ctx.Lots).Count)}{Strings.adi()}{ReurbText.PublicAreas(ctx.Areas.Count)}", 1.6f)],
                perimeter?.System ?? n.SystemDescription(), part, format, info.Date);
            return CloneStampWithSheet(spec, sheet);
        }

        static StampSpec BuildRegistrationStamp(ReurbContext ctx, int part, string format, string sheet,
            string date)
        {
            var n = ctx.Nucleus ?? new ReurbNucleus();
            var report = ctx.RegistrationReport();
            var spec = BuildStamp(n, Strings.Cfd(), [
                new StampField(Strings.btI(), OrPlaceholder(n.Name), 2f),
                new StampField(Strings.bUf(), ReurbLists.Label(ReurbLists.Modalities, n.Modality), 1f)],
                [new StampField(Strings.Cfc(), OrPlaceholder(n.Municipality) + (n.State.Trim().Length > 0 ? Strings.GetString916() + n.State.Trim() : string.Empty), 1.3f),
                 new StampField(Strings.bYX(), ReurbText.Count(report.Hits.Count, Strings.CfE(), Strings.Cfe(), true) + Strings.CfF(), 1.7f)],
                n.SystemDescription(), part, format, date);
            return CloneStampWithSheet(spec, sheet);
        }

        /// <summary>
        /// Builds a new spec with Sheet replaced and the listed properties copied over. Properties
        /// not listed keep their defaults.
        /// </summary>
        static StampSpec CloneStampWithSheet(StampSpec spec, string carimboLegal)
            => new StampSpec
            {
                Title = spec.Title, Sheet = carimboLegal,
                Rows = spec.Rows, Technician = spec.Technician,
                TechnicianTitle = spec.TechnicianTitle,
                TechnicianRegistry = spec.TechnicianRegistry, Art = spec.Art
            };
    }
}

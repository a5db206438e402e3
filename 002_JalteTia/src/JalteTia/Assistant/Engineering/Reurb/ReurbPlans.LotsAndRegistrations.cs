/*
 * Draws two plan sheets with SkiaSharp: a lot sheet with its side panel, and a registration sheet
 * with its own panel. RegistrationLayout picks the page and scale from the bounds of the points
 * gathered by CollectOutlinePoints, and DrawRegistrations then places the plan, the header, the
 * registration section and the stamp from that result. Both panels get their stamp from
 * BuildStamp, and PageFrame sets the plot area that leaves room for the side panel. Each plan
 * method clips to its area between Save and Restore, and draws in a fixed layer order so that
 * later layers paint over earlier ones.
 */
using Resources = global::Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbPlans
{
    /// <summary>
    /// Draws the lot plan in area, centred on the bounds of GetBoundaryPoints. The layers go in
    /// this order: public area fills, grid, buildings, lot outlines and labels, public area labels,
    /// quadra boxes, and last the dashed nucleus perimeter with its vertex names.
    /// </summary>
    private static void DrawLotsSheet(SKCanvas canvas, ReurbContext ctx, ReurbMemorialData perimeter, SKRect area, int scale)
    {
        // Centre of the bounding box, for example minX 100 and maxX 300 give 200, and the same for
        // Y. It goes to PlanTransform with the sheet scale and ctx.MetersPerUnit.
        var (minX, minY, maxX, maxY) = GetBounds(GetBoundaryPoints(ctx));
        var transform = new PlanTransform(area, (minX + maxX) / 2.0, (minY + maxY) / 2.0, scale, ctx.MetersPerUnit);
        // Both rects stay SKRect.Empty in this method and are passed as they are to every
        // LabelOverlapsAny call below.
        var reservedA = SKRect.Empty;
        var reservedB = SKRect.Empty;
        // Save comes before ClipRect so that the Restore at the end removes the clip; nothing
        // drawn here can spill past area into the panel.
        canvas.Save();
        canvas.ClipRect(area, SKClipOperation.Intersect, false);
        // Áreas públicas antes dos lotes: o fundo continua aparecendo entre parcelas.
        foreach (ReurbArea publicArea in ctx.Areas)
        {
            // Public areas with no outline are skipped here and again in the label pass further
            // down.
            LotOutline outline = ctx.Outline(publicArea);
            if (outline == null)
            {
                continue;
            }
            using (var path = BuildLotPath(outline, transform))
            {
                // Areas whose Data.Kind equals StringTable.aee() are filled white; every other
                // kind gets the pale grey (0xEC, 0xEE, 0xF1).
                FillPath(canvas, path,
                    publicArea.Data.Kind == Resources.StringTable.aee()
                        ? SKColors.White
                        : new SKColor(0xEC, 0xEE, 0xF1));
                StrokePath(canvas, path, SKColors.DimGray, 0.4f, false);
            }
        }
        // The grid comes after the public area fills but before the buildings and lots, so it
        // shows over the fills and under everything after.
        DrawCoordinateGrid(canvas, transform, area);
        // Buildings are drawn straight from ctx.Buildings with no Outline lookup, filled light
        // grey and stroked with the Thin width.
        foreach (LotOutline building in ctx.Buildings)
        {
            using (var path = BuildLotPath(building, transform))
            {
                FillPath(canvas, path, SKColors.LightGray);
                StrokePath(canvas, path, SKColors.Gray, Thin, false);
            }
        }
        // Lots are only stroked, never filled, so the fills and grid below stay visible inside
        // each parcel.
        foreach (ReurbLot lot in ctx.Lots)
        {
            LotOutline outline = ctx.Outline(lot);
            if (outline == null)
            {
                continue;
            }
            using (var path = BuildLotPath(outline, transform))
            {
                StrokePath(canvas, path, SKColors.Black, 0.5f, false);
                // The label sits at the visual centre of the outline with its baseline 3 units
                // lower, and is dropped when LabelOverlapsAny reports an overlap.
                var center = transform.A(GetVisualCenter(outline));
                var label = GetLotLabel(ctx, lot);
                if (!LabelOverlapsAny(label, center.X, center.Y + 3f, 9f, reservedA, reservedB))
                {
                    DrawCenteredText(canvas, label, center.X, center.Y + 3f, 9f, true, false, null);
                }
            }
        }
        foreach (ReurbArea publicArea in ctx.Areas)
        {
            LotOutline outline = ctx.Outline(publicArea);
            if (outline == null)
            {
                continue;
            }
            // The anchor is worked out before the crossing test, but areas with IsCrossing get no
            // label at all.
            var anchor = transform.A(outline.Pole().Item1);
            if (publicArea.IsCrossing)
            {
                continue;
            }
            if (publicArea.Data.Kind == Resources.StringTable.aee())
            {
                // Sistema viário: título ao longo do eixo.
                var longest = outline.Edges().OrderByDescending(edge => edge.Length).First();
                SKPoint start = transform.A(longest.Start);
                SKPoint end = transform.A(longest.End);
                (Vector3d pole, double perp) = ctx.StreetLabelSpot(publicArea);
                anchor = transform.A(pole);
                using SKPaint streetPaint = CreateTextPaint(FrameMarginMm, true, false, null);
                string streetText = ReurbContext.StreetLabel(publicArea,
                    perp * transform.Zoom * 0.9, s => streetPaint.MeasureText(s)).ToUpperInvariant();
                if (!LabelOverlapsAny(streetText, anchor.X, anchor.Y + 3.5f,
                    FrameMarginMm, reservedA, reservedB))
                {
                    // Atan2 of the start-to-end vector gives radians; times 180/π gives degrees,
                    // which NormalizeAngle adjusts before rotating. The text is fitted to at most
                    // Mm(200).
                    DrawFittedRotatedText(canvas, streetText, anchor.X, anchor.Y + 3.5f,
                        NormalizeAngle(MathF.Atan2(end.Y - start.Y, end.X - start.X) * 180f / MathF.PI), FrameMarginMm,
                        Mm(200.0), true, false, SKColors.DimGray);
                }
                // The continue keeps aee-kind areas from also getting the generic title and area
                // lines below.
                continue;
            }
            // Only the title is tested for overlap, but both lines depend on it: the area in
            // square metres is drawn 11 units lower, or not at all.
            if (!LabelOverlapsAny(publicArea.Title, anchor.X, anchor.Y, 9f, reservedA, reservedB))
            {
                DrawCenteredText(canvas, publicArea.Title, anchor.X, anchor.Y, 9f, false, true, null);
                DrawCenteredText(canvas, ReurbMemorial.Meters(ctx.SquareMeters(outline.Area)) + Resources.StringTable.ul(), anchor.X, anchor.Y + 11f, 8f, false, true, null);
            }
        }
        // Only lots that have an outline are grouped, keyed by QuadraKey, and each group gets one
        // boxed label.
        foreach (IGrouping<string, ReurbLot> quadra in ctx.Lots
            .Where(lot => ctx.Outline(lot) != null)
            .GroupBy(DelegateCache.Instance.QuadraKey))
        {
            List<LotOutline> outlines = quadra.Select(lot => ctx.Outline(lot)).ToList();
            // The bounds come from the densified perimeters of every outline in the group; only
            // left, right and the maximum Y are kept.
            var (quadraLeft, _, quadraRight, quadraTop) = GetBounds(outlines.SelectMany(DelegateCache.Instance.DensifyPerimeter));
            SKPoint top = transform.A(new Vector3d((quadraLeft + quadraRight) / 2.0, quadraTop, 0.0));
            // The label point sits Mm(11) further down the canvas than the point returned for the
            // group's top middle.
            var labelAt = new SKPoint(top.X, top.Y + Mm(11.0));
            using SKPaint quadraPaint = CreateTextPaint(12f, true, false, null);
            // The text is the StringTable.aas() prefix plus the Quadra of the first lot in the
            // group.
            string quadraText = Resources.StringTable.aas() + quadra.First().Quadra;
            float textWidth = quadraPaint.MeasureText(quadraText);
            using var fill = new SKPaint
            {
                IsAntialias = true,
                Color = SKColors.White,
                Style = SKPaintStyle.Fill
            };
            using var stroke = new SKPaint
            {
                IsAntialias = true,
                Color = SKColors.Black,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 0.5f
            };
            // The box pads the text by 4 on each side and runs from 16 above to 2 below labelAt.
            // For example, with width 40 at X 100 the box spans 76 to 124.
            var box = new SKRect(labelAt.X - textWidth / 2f - 4f, labelAt.Y - 16f, labelAt.X + textWidth / 2f + 4f, labelAt.Y + 2f);
            canvas.DrawRoundRect(box, 3f, 3f, fill);
            // The fill is drawn before the stroke so that the border stays on top; the baseline
            // sits 3 above labelAt.Y.
            canvas.DrawRoundRect(box, 3f, 3f, stroke);
            canvas.DrawText(quadraText, labelAt.X - textWidth / 2f, labelAt.Y - 3f, quadraPaint);
        }
        // The nucleus perimeter is drawn last, so its dashes of 14 on, 3 off, 2 on, 3 off lie over
        // lots and labels.
        LotOutline nucleusOutline = ctx.NucleusOutline;
        if (nucleusOutline != null)
        {
            using (var path = BuildLotPath(nucleusOutline, transform))
            {
                using (SKPathEffect effect = SKPathEffect.CreateDash(new float[4] { 14f, 3f, 2f, 3f }, 0f))
                {
                    using var paint = new SKPaint
                    {
                        IsAntialias = true,
                        Style = SKPaintStyle.Stroke,
                        Color = SKColors.Black,
                        StrokeWidth = FrameStrokeWidth,
                        PathEffect = effect
                    };
                    canvas.DrawPath(path, paint);
                    var centroid = transform.A(nucleusOutline.Centroid);
                    for (int i = 0; i < nucleusOutline.Count; i++)
                    {
                        var vertex = transform.A(nucleusOutline.Vertices[i]);
                        float dx = vertex.X - centroid.X;
                        float dy = vertex.Y - centroid.Y;
                        // Each vertex name is pushed Mm(4) outward along the line from the
                        // centroid. The 0.001 floor avoids a division by zero when a vertex falls
                        // on the centroid.
                        float length = MathF.Max(0.001f, MathF.Sqrt(dx * dx + dy * dy));
                        // The name is taken from the perimeter vertex at the same index when one
                        // exists and has a name; otherwise it is the uo() prefix plus a 1-based
                        // number, so i = 0 gives prefix + "1".
                        DrawCenteredText(canvas, perimeter?.Vertices.ElementAtOrDefault(i)?.Name
                            ?? $"{Resources.StringTable.uo()}{i + 1}", vertex.X + dx / length * Mm(4.0), vertex.Y + dy / length * Mm(4.0) + 3f, 8f, true, false, null);
                    }
                }
            }
        }
        // This matches the Save above and drops the clip before the caller draws anything else.
        canvas.Restore();
    }

    /// <summary>
    /// Painel lateral da planta de parcelamento: quadro de áreas, matrículas,
    /// resumo do perímetro e carimbo.
    /// </summary>
    private static void DrawPerimeterSheet(SKCanvas canvas, ReurbContext ctx, ReurbMemorialData perimeter, ReurbSheetInfo info, SKRect panel, int scale)
    {
        // A null Nucleus is replaced by a default instance, so the property reads below need no
        // null checks.
        ReurbNucleus nucleus = ctx.Nucleus ?? new ReurbNucleus();
        float left = panel.Left + Mm(4.0);
        float maxWidth = panel.Width - Mm(8.0);
        float y = panel.Top;
        DrawTitleBand(canvas, left, y, maxWidth, Resources.StringTable.Bpy());
        // Each section advances y past its title band. DrawHeaderBlock returns the next y itself.
        y += Mm(13.5);
        y = DrawHeaderBlock(canvas, left, y, maxWidth, 1f);
        DrawTitleBand(canvas, left, y, maxWidth, Resources.StringTable.aog());
        List<ReurbAreaRow> areaRows = ctx.PlanAreaTable();
        float tableTop = y + Mm(10.0);
        // One row of Mm(6.5) per area row plus one for the header, so 3 rows give Mm(26).
        float tableBottom = tableTop + Mm(6.5 * (areaRows.Count + 1));
        var cells = new List<IReadOnlyList<string>>();
        cells.AddRange(areaRows.Select(DelegateCache.Instance.AreaRowValues));
        // The column fractions 0.52, 0.1, 0.24 and 0.14 add up to 1, which fills maxWidth.
        DrawTable(canvas, new SKRect(left, tableTop, left + maxWidth, tableBottom),
            new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[]
            {
                Resources.StringTable.bAT(),
                Resources.StringTable.CfU(),
                Resources.StringTable.bGX(),
                Resources.StringTable.aoF()
            }),
            new System.Collections.ObjectModel.ReadOnlyCollection<float>(new[] { 0.52f, 0.1f, 0.24f, 0.14f }),
            new System.Collections.ObjectModel.ReadOnlyCollection<IReadOnlyList<string>>(cells), 8.5f, false);
        y = tableBottom + Mm(4.0);
        DrawTitleBand(canvas, left, y, maxWidth, Resources.StringTable.Cfu());
        y += Mm(13.0);
        using (SKPaint paint = CreateTextPaint(8.5f, false, false, null))
        {
            // With no registrations, a single CfV line stands in; otherwise each registration
            // passes through PrefixWithMark.
            List<string> registrations = nucleus.Registrations.Count <= 0
                ? new List<string> { Resources.StringTable.CfV() }
                : nucleus.Registrations.Select(DelegateCache.Instance.PrefixWithMark).ToList();
            // The office line is added only when non-blank after trimming. The Cns is appended
            // after the CfG separator only when it is non-blank too.
            if (nucleus.Office.Trim().Length > 0)
            {
                registrations.Add(nucleus.Office.Trim() + (nucleus.Cns.Trim().Length > 0 ? Resources.StringTable.CfG() + nucleus.Cns.Trim() : string.Empty));
            }
            // Each entry is wrapped to maxWidth, and the lines are spaced Mm(4.2) apart.
            foreach (string line in registrations.SelectMany(text => WrapText(text, paint, maxWidth)))
            {
                canvas.DrawText(line, left, y, paint);
                y += Mm(4.2f);
            }
            y += Mm(2.0);
            DrawTitleBand(canvas, left, y, maxWidth, Resources.StringTable.Cfv());
            y += Mm(13.0);
            // The perimeter summary is written only when perimeter data exists; the title band
            // above it is drawn either way.
            if (perimeter != null)
            {
                var summary = new[]
                {
                    $"{Resources.StringTable.aRM()}{ReurbMemorial.Meters(perimeter.Area)}{Resources.StringTable.CfW()}{ReurbMemorial.Meters(perimeter.Perimeter)}{Resources.StringTable.bVO()}{perimeter.Vertices.Count}{Resources.StringTable.BLZ()}",
                    Resources.StringTable.bnm() + perimeter.System
                };
                foreach (string line in summary.SelectMany(text => WrapText(text, paint, maxWidth)))
                {
                    canvas.DrawText(line, left, y, paint);
                    y += Mm(4.2f);
                }
            }
        }
        // Place falls back to an empty string and then to OrPlaceholder. The system comes from the
        // perimeter and otherwise from nucleus.SystemDescription(). The last field joins the
        // counts of lots, quadras and public areas.
        StampSpec stamp = BuildStamp(nucleus, Resources.StringTable.CfC(),
            new System.Collections.ObjectModel.ReadOnlyCollection<StampField>(new[]
            {
                new StampField(Resources.StringTable.btI(), OrPlaceholder(nucleus.Name), 2f),
                new StampField(Resources.StringTable.bUf(), ReurbLists.Label(ReurbLists.Modalities, nucleus.Modality), 1f)
            }),
            new System.Collections.ObjectModel.ReadOnlyCollection<StampField>(new[]
            {
                new StampField(Resources.StringTable.Cfc(), OrPlaceholder(perimeter?.Place ?? string.Empty), 1.4f),
                new StampField(Resources.StringTable.CfD(),
                    $"{ReurbText.Lots(ctx.Lots.Count)}{Resources.StringTable.aAP()}{ReurbText.Quadras(ReurbQuadras.List(ctx.Lots).Count)}{Resources.StringTable.adi()}{ReurbText.PublicAreas(ctx.Areas.Count)}", 1.6f)
            }),
            perimeter?.System ?? nucleus.SystemDescription(), scale, Resources.StringTable.ahY(), info.Date);
        // The stamp is pinned to the panel bottom, and its height at factor 1.35 sets where the
        // sheet header must stop.
        float stampTop = panel.Bottom - StampHeight(stamp, 1.35f);
        DrawSheetHeader(canvas, panel, stampTop, scale, 1.4f);
        HouseStamp(canvas, new SKRect(panel.Left, stampTop, panel.Right, panel.Bottom), info, stamp, 1.35f);
    }

    /// <summary>
    /// Carimbo: as duas linhas dadas, mais sistema, escala e folha, a linha
    /// com a data, e o responsável técnico do núcleo.
    /// </summary>
    private static StampSpec BuildStamp(ReurbNucleus reurbNucleus, string title, IReadOnlyList<StampField> firstRow, IReadOnlyList<StampField> secondRow, string systemDescription, int scale, string sheet, string date)
        => new()
        {
            Title = title,
            Rows = new System.Collections.ObjectModel.ReadOnlyCollection<IReadOnlyList<StampField>>(new IReadOnlyList<StampField>[]
            {
                firstRow,
                secondRow,
                new System.Collections.ObjectModel.ReadOnlyCollection<StampField>(new[]
                {
                    new StampField(Resources.StringTable.bHL(), systemDescription, 3f),
                    new StampField(Resources.StringTable.GetString237(), ScaleText(scale), 1f),
                    new StampField(Resources.StringTable.CfR(), sheet, 0.7f)
                }),
                new System.Collections.ObjectModel.ReadOnlyCollection<StampField>(new[]
                {
                    new StampField(Resources.StringTable.CfQ(), Resources.StringTable.Cfq(), 3f),
                    new StampField(Resources.StringTable.atS(), date, 1.7f)
                })
            }),
            Technician = reurbNucleus.Technician,
            TechnicianTitle = reurbNucleus.TechnicianTitle,
            TechnicianRegistry = reurbNucleus.TechnicianRegistry,
            Art = reurbNucleus.Art
        };

    /// <summary>Faixa de título de uma seção do painel.</summary>
    private static void DrawTitleBand(SKCanvas canvas, float x, float y, float width, string title)
    {
        // The band runs from 2.5 mm to 9 mm below y. Callers then move y down by 13 or 13.5 mm to
        // clear it.
        Band(canvas, new SKRect(x, y + Mm(2.5), x + width, y + Mm(9.0)),
            title, 9f, null);
    }

    /// <summary>
    /// Gathers the nucleus outline and every registration outline that exists, densified with step
    /// 0.01. The list is empty when neither is present, and DrawRegistrations uses that to skip the
    /// plan.
    /// </summary>
    private static List<Vector3d> CollectOutlinePoints(ReurbContext ctx)
    {
        var points = new List<Vector3d>();
        LotOutline nucleusOutline = ctx.NucleusOutline;
        if (nucleusOutline != null)
        {
            points.AddRange(nucleusOutline.Densify(0.01));
        }
        foreach (ReurbRegistration registration in ctx.Registrations)
        {
            LotOutline outline = ctx.Outline(registration);
            if (outline != null)
            {
                points.AddRange(outline.Densify(0.01));
            }
        }
        return points;
    }

    /// <summary>
    /// Folha da planta de registro: a do parcelamento, salvo quando a geral
    /// permite uma escala maior.
    /// </summary>
    public static (SKSize size, string formato, int escala) RegistrationLayout(ReurbContext ctx)
    {
        var list = CollectOutlinePoints(ctx);
        if (list.Count == 0)
        {
            // With nothing to measure, the lot page, the BOU format and the first entry of
            // scaleSteps are returned.
            return (LotPage, Resources.StringTable.BOU(), scaleSteps[0]);
        }
        var (minU, minV, maxU, maxV) = GetBounds(list);
        // The extent grows by 12% as a margin, so a 500-unit width becomes 560.
        double width = (maxU - minU) * 1.12;
        double height = (maxV - minV) * 1.12;
        var margin = PageFrame(LotPage);
        var margin2 = PageFrame(GeneralPage);
        // A denominator is picked for each page's plot frame, less 30 mm in each direction.
        int num = PickScaleDenominator(width, height, margin.Width - Mm(30.0), margin.Height - Mm(30.0), ctx.MetersPerUnit);
        int value = PickScaleDenominator(width, height, margin2.Width - Mm(30.0), margin2.Height - Mm(30.0), ctx.MetersPerUnit);
        // A larger denominator means the lot page needs a smaller scale. In that case the general
        // page is used: 2000 against 1000 gives the general page at 1000. Ties keep the lot page.
        if (num > value)
        {
            return (GeneralPage, Resources.StringTable.ahY(), value);
        }
        return (LotPage, Resources.StringTable.BOU(), num);
    }

    /// <summary>
    /// Área do desenho na folha: 20 mm à esquerda, 10 mm em cima e embaixo e
    /// 215 mm à direita para o painel lateral.
    /// </summary>
    private static SKRect PageFrame(SKSize size)
        => new(Mm(20.0), Mm(10.0), size.Width - Mm(215.0), size.Height - Mm(10.0));

    /// <summary>
    /// Desenha a planta de registro: matrículas atingidas, perímetro do núcleo
    /// tracejado e, ao lado, o quadro das matrículas e o carimbo.
    /// </summary>
    public static void DrawRegistrations(SKCanvas c, ReurbContext ctx, ReurbSheetInfo info)
    {
        // The style scope set by PlanStyle.Use lasts until the method returns.
        using var plotTheme = PlanStyle.Use(info.Style);
        (SKSize pageSize, string pageFormat, int scaleValue) = RegistrationLayout(ctx);
        var plot = PageFrame(pageSize);
        // The side panel spans from the right edge of the plot to 10 mm short of the page edge.
        var stampFrame = new SKRect(plot.Right, plot.Top, pageSize.Width - Mm(10.0), plot.Bottom);
        // HouseFrame is called here with true and again after the hits with false.
        HouseFrame(c, new SKRect(plot.Left, plot.Top, stampFrame.Right, stampFrame.Bottom), plot.Right, true);
        ReurbRegistrationReport report = ctx.RegistrationReport();
        var list = CollectOutlinePoints(ctx);
        ReurbNucleus reurbNucleus = ctx.Nucleus ?? new ReurbNucleus();
        // The stamp factor is 1.35 on pages wider than LotPage and 1 otherwise; the header uses
        // its own factor, 1.4 or 1.1.
        float num = pageSize.Width > LotPage.Width ? 1.35f : 1f;
        StampSpec stampSpec = BuildStamp(reurbNucleus, Resources.StringTable.Cfd(),
            new System.Collections.ObjectModel.ReadOnlyCollection<StampField>(new[]
            {
                new StampField(Resources.StringTable.btI(), OrPlaceholder(reurbNucleus.Name), 2f),
                new StampField(Resources.StringTable.bUf(), ReurbLists.Label(ReurbLists.Modalities, reurbNucleus.Modality), 1f)
            }),
            new System.Collections.ObjectModel.ReadOnlyCollection<StampField>(new[]
            {
                new StampField(Resources.StringTable.Cfc(), OrPlaceholder(reurbNucleus.Municipality) + ((reurbNucleus.State.Trim().Length > 0) ? (Resources.StringTable.GetString916() + reurbNucleus.State.Trim()) : string.Empty), 1.3f),
                new StampField(Resources.StringTable.bYX(), (list.Count == 0) ? Resources.StringTable.Cfw() : (ReurbText.Count(report.Hits.Count, Resources.StringTable.CfE(), Resources.StringTable.Cfe(), true) + Resources.StringTable.CfF()), 1.7f)
            }),
            reurbNucleus.SystemDescription(), scaleValue, pageFormat, info.Date);
        float stampTop = stampFrame.Bottom - StampHeight(stampSpec, num);
        // With no points, only the stamp is drawn. The plan, the header and the registration
        // section are skipped, since there are no bounds to centre on.
        if (list.Count == 0)
        {
            HouseStamp(c, new SKRect(stampFrame.Left, stampTop, stampFrame.Right, stampFrame.Bottom), info, stampSpec, num);
            return;
        }
        float num2 = ((pageSize.Width > LotPage.Width) ? 1.4f : 1.1f);
        DrawRegistrationHits(c, ctx, report, plot, scaleValue);
        HouseFrame(c, new SKRect(plot.Left, plot.Top, stampFrame.Right, stampFrame.Bottom), plot.Right, false);
        // DrawSheetHeader returns the y where it ended, and the registration section starts there.
        float bottom = DrawSheetHeader(c, stampFrame, stampTop, scaleValue, num2);
        DrawRegistrationSection(c, report, stampFrame, bottom);
        HouseStamp(c, new SKRect(stampFrame.Left, stampTop, stampFrame.Right, stampFrame.Bottom), info, stampSpec, num);
    }

    /// <summary>
    /// Desenha as matrículas atingidas sobre o núcleo, com o perímetro
    /// tracejado e os vértices numerados.
    /// </summary>
    private static void DrawRegistrationHits(SKCanvas canvas, ReurbContext ctx, ReurbRegistrationReport report, SKRect area, int scale)
    {
        // Same centring as the lot plan, but on the bounds of the nucleus and registration points.
        var (minX, minY, maxX, maxY) = GetBounds(CollectOutlinePoints(ctx));
        var transform = new PlanTransform(area, (minX + maxX) / 2.0, (minY + maxY) / 2.0, scale, ctx.MetersPerUnit);
        var reservedA = SKRect.Empty;
        var reservedB = SKRect.Empty;
        canvas.Save();
        canvas.ClipRect(area, SKClipOperation.Intersect, false);
        DrawCoordinateGrid(canvas, transform, area);
        // The index i counts every hit, including those skipped for lacking an outline, so each
        // hit's colour follows its position in report.Hits.
        for (int i = 0; i < report.Hits.Count; i++)
        {
            ReurbRegistrationHit hit = report.Hits[i];
            LotOutline outline = ctx.Outline(hit.Registration);
            if (outline == null)
            {
                continue;
            }
            using (var path = BuildLotPath(outline, transform))
            {
                // Fill colours cycle through HitPalette; with four colours the fifth hit (i = 4)
                // reuses the first.
                FillPath(canvas, path, HitPalette[i % HitPalette.Length]);
                StrokePath(canvas, path, SKColors.Maroon, 1.1f, false);
                var labelAt = transform.A(hit.LabelAt);
                string text = Resources.StringTable.CfX() + hit.Number;
                // The number label sits 4 above LabelAt and the hit area 8 below it; both are
                // dropped when the number overlaps.
                if (!LabelOverlapsAny(text, labelAt.X, labelAt.Y - 4f, 9f, reservedA, reservedB))
                {
                    DrawCenteredText(canvas, text, labelAt.X, labelAt.Y - 4f, 9f, true, false, null);
                    DrawCenteredText(canvas, ReurbMemorial.Meters(hit.HitArea) + Resources.StringTable.ul(), labelAt.X, labelAt.Y + 8f, 8f, false, false, null);
                }
            }
        }
        LotOutline nucleusOutline = ctx.NucleusOutline;
        if (nucleusOutline != null)
        {
            using (var path = BuildLotPath(nucleusOutline, transform))
            {
                // Same dash pattern as the lot plan, but with a fixed stroke width of 2.2.
                using (SKPathEffect effect = SKPathEffect.CreateDash(new float[4] { 14f, 3f, 2f, 3f }, 0f))
                {
                    using var paint = new SKPaint
                    {
                        IsAntialias = true,
                        Style = SKPaintStyle.Stroke,
                        Color = SKColors.Black,
                        StrokeWidth = 2.2f,
                        PathEffect = effect
                    };
                    canvas.DrawPath(path, paint);
                    var centroid = transform.A(nucleusOutline.Centroid);
                    for (int i = 0; i < nucleusOutline.Count; i++)
                    {
                        var vertex = transform.A(nucleusOutline.Vertices[i]);
                        float dx = vertex.X - centroid.X;
                        float dy = vertex.Y - centroid.Y;
                        float length = MathF.Max(0.001f, MathF.Sqrt(dx * dx + dy * dy));
                        // Unlike the lot plan, these vertices always get generated names from the
                        // uo() prefix and a 1-based index.
                        DrawCenteredText(canvas,
                            $"{Resources.StringTable.uo()}{i + 1}",
                            vertex.X + dx / length * Mm(4.0), vertex.Y + dy / length * Mm(4.0) + 3f,
                            8f, true, false, null);
                    }
                }
            }
        }
        // This matches the Save above and removes the clip before the panel is drawn.
        canvas.Restore();
    }
}

/*
 * Chooses the sheet, print scale and region rects for an urban plan, and draws the compact title
 * stamp. UrbanLayoutOf dispatches on the normalized plan format: one format goes to
 * ChooseBestLayout, which compares A4 landscape and portrait built by CompactLayout; three formats
 * map to a fixed sheet through LayoutOnSheet; anything else goes to FirstFittingLayout, which
 * walks LotPage, PageA2 and PageA1 in that order. Each path carves the printable area into plan,
 * info and stamp rects and asks BestScale and PickScale for the first entry in UrbanScales at
 * which the outline fits. SignaturesFit then decides whether the signer band can share the plan
 * sheet, and the resulting layouts all come out of ComposeLayout with notes from SheetWarning or
 * ScaleNotes. CompactStamp is separate drawing code that renders a stamp rect onto a canvas.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Localization;
using SkiaSharp;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbPlans
{
    /// <summary>
    /// PickScale walks this list in order and takes the first entry that fits, so the order of
    /// UrbanScaleSteps decides which scale is preferred.
    /// </summary>
    public static IReadOnlyList<int> UrbanScales => UrbanScaleSteps;
    public static SKSize PageA2 => new(Mm(594), Mm(420));
    public static SKSize PageA1 => new(Mm(841), Mm(594));

    /// <summary>
    /// Margins are asymmetric: Mm(25) on the left and Mm(10) on top, right and bottom. PlanArea,
    /// StampArea and CompactLayout all carve their rects out of this one.
    /// </summary>
    private static SKRect PrintableArea(SKSize p) => new(Mm(25), Mm(10), p.Width - Mm(10), p.Height - Mm(10));

    private static float StampWidthFor(SKSize p)
    {
        // The stamp band width depends on the sheet. The name matching the string that
        // UrbanLayoutOf maps to LotPage gets Mm(120), the one it maps to PageA2 gets Mm(140), and
        // every other name gets Mm(160).
        var name = SheetName(p);
        return name == StringTable.GetString6904() ? Mm(120)
            : name == StringTable.GetString6905() ? Mm(140)
            : Mm(160);
    }

    /// <summary>Main body: the printable area left of the right bar.</summary>
    private static SKRect PlanArea(SKSize p)
    {
        // Plan and stamp rects split the printable area at the same x, m.Right minus the stamp
        // width, so they share an edge and cover it without overlap.
        var m = PrintableArea(p);
        var rw = StampWidthFor(p);
        return new SKRect(m.Left, m.Top, m.Right - rw, m.Bottom);
    }

    /// <summary>Reserved right band of the sheet.</summary>
    private static SKRect StampArea(SKSize p)
    {
        var m = PrintableArea(p);
        var rw = StampWidthFor(p);
        return new SKRect(m.Right - rw, m.Top, m.Right, m.Bottom);
    }

    /// <summary>Height taken by the signature block; zero without signers.</summary>
    private static float SignatureBlockHeight(IReadOnlyList<UrbanSignatureLine> signers, float w) =>
        signers.Count == 0 ? 0 : Mm(3) + SignBlockHeight(signers, w) + Mm(3);

    /// <summary>Rects of the attached tables: one area, or split into two columns (two rows when stacked).</summary>
    private static IReadOnlyList<SKRect> SignatureSlots(SKRect main, bool split, float reserved, bool thin = false)
    {
        // The reserved signature height is cut from the bottom first. With no split, the whole
        // remaining rect is the only slot and no gap is applied.
        var inner = new SKRect(main.Left, main.Top, main.Right, main.Bottom - reserved);
        if (!split) return new[] { inner };
        var g = Mm(3);
        // When thin, the two slots are stacked around the vertical midpoint; otherwise they sit
        // side by side around the horizontal midpoint. Either way each slot keeps an outer margin
        // of g, and the two are separated by g in total.
        if (thin)
        {
            var yHeader = inner.MidY;
            return new[]
            {
                new SKRect(inner.Left + g, inner.Top + g, inner.Right - g, yHeader - g / 2),
                new SKRect(inner.Left + g, yHeader + g / 2, inner.Right - g, inner.Bottom - g)
            };
        }

        var xm = inner.MidX;
        return new[]
        {
            new SKRect(inner.Left + g, inner.Top + g, xm - g / 2, inner.Bottom - g),
            new SKRect(xm + g / 2, inner.Top + g, inner.Right - g, inner.Bottom - g)
        };
    }

    /// <summary>Content area of the plan view: margins and a top band when the plan is split.</summary>
    private static SKRect InnerBox(SKRect main, bool split)
    {
        // Split plans lose Mm(1) on three sides and Mm(8) at the top, leaving room for a top band.
        // Unsplit plans use the slot as is.
        if (!split) return main;
        return new SKRect(
            main.Left + Mm(1),
            main.Top + Mm(8),
            main.Right - Mm(1),
            main.Bottom - Mm(1));
    }

    /// <summary>Scale where plan view + tables fit in the given area.</summary>
    private static int PickScale(IReadOnlyList<int> urbanScales, double w, double h,
        float areaW, float areaH, double m)
    {
        // The drawing size per outline unit is m times 1000 over the scale, times PointsPerMm.
        // Example: m = 1 and scale 500 give 2·PointsPerMm per unit, so an outline 100 units wide
        // needs 200·PointsPerMm. The 0.5 allowance absorbs rounding at the edge.
        foreach (var scale in urbanScales)
        {
            var dW = m * 1000.0 / scale * PointsPerMm;
            if (w * dW <= areaW + 0.5 && h * dW <= areaH + 0.5) return scale;
        }

        // Nothing fit, so the last list entry is returned even though the outline overflows the
        // area. An empty list makes this index -1, and the indexer throws.
        return urbanScales[urbanScales.Count - 1];
    }

    private static int BestScale(UrbanScene s, IReadOnlyList<SKRect> contents, bool showPlanLinework = false)
    {
        // Only the first content rect is measured, reduced by InnerBox, so for a split plan the
        // scale is chosen against the first slot.
        var (uMinX, uMinY, uMaxX, uMaxY) = GetBounds(s.Outline.Densify(0.01));
        var content = InnerBox(contents[0], s.IsSplit);
        // A reserve is subtracted from both area width and height before fitting: Mm(40) for a
        // single plan and Mm(24) when split. It rises to Mm(28) when plan linework is shown and
        // the split has more than two parts.
        var rq = s.IsSplit ? Mm(24) : Mm(40);
        if (showPlanLinework && s.IsSplit && s.Parts.Count > 2) rq = Mm(28);
        return PickScale(UrbanScales,
            uMaxX - uMinX, uMaxY - uMinY,
            content.Width - rq, content.Height - rq,
            s.MetersPerUnit);
    }

    private static SKRect MarginBox(SKRect main, float reserved) =>
        new(main.Left + Mm(3), main.Top + Mm(3), main.Right - Mm(3), main.Bottom - reserved - Mm(3));

    /// <summary>Print layout of an urban plan for the chosen format.</summary>
    public static UrbanLayout UrbanLayoutOf(UrbanScene s, bool showPersonal = true)
    {
        // Formats are compared after PlanFormats.Normalize. An unrecognised value falls through to
        // FirstFittingLayout, so unknown formats still get a sheet.
        var format = PlanFormats.Normalize(s.Property.PlanFormat);
        if (format == StringTable.GetString6903()) return ChooseBestLayout(s, showPersonal);
        if (format == StringTable.GetString6904()) return LayoutOnSheet(s, LotPage, showPersonal);
        if (format == StringTable.GetString6905()) return LayoutOnSheet(s, PageA2, showPersonal);
        if (format == StringTable.GetString3532()) return LayoutOnSheet(s, PageA1, showPersonal);
        return FirstFittingLayout(s, showPersonal);
    }

    /// <summary>The block's signers — centralized rule in UrbanSignatures.Signers.</summary>
    public static List<UrbanSignatureLine> PlanSigners(UrbanScene s, bool showPersonal) =>
        UrbanSignatures.Signers(s.Property, s.Memorial, showPersonal);

    /// <summary>Whether the signature band fits below the plan while keeping a usable scale and plan height.</summary>
    private static bool SignaturesFit(UrbanScene s, SKRect inner, IReadOnlyList<UrbanSignatureLine> sign,
        int goal, bool thin, bool split, out int scale)
    {
        // The band is measured at the slot width less Mm(6), the same Mm(3) inset on each side
        // that MarginBox uses.
        var reserved = SignatureBlockHeight(sign, inner.Width - Mm(6));
        // s.IsSplit decides whether two slots are made. The split parameter is passed on as
        // SignatureSlots' thin argument, which stacks them.
        var contents = SignatureSlots(inner, s.IsSplit, reserved, split);
        scale = BestScale(s, contents, thin);
        var plan = InnerBox(contents[0], s.IsSplit);
        var min = thin ? Mm(20) : Mm(28);
        // Even when the scale would work, a signer band taller than half the area is rejected.
        if (reserved > inner.Height * 0.5f) return false; // band cannot overflow the sheet

        // The band is accepted when it costs no scale (scale not above goal), or when the plan
        // still fills at least 0.45 by FitScale and its smallest part reaches min. In both cases
        // the plan box must keep a minimum height: Mm(110), or Mm(90) for thin layouts.
        if (scale <= goal || (FitScale(s, plan, scale) >= 0.45 && MinimumPartScale(s, scale) >= min))
            return plan.Height >= (thin ? Mm(90) : Mm(110));
        return false;
    }

    /// <summary>Note naming why smaller formats were passed over; none on the lot format.</summary>
    private static List<string> SheetWarning(SKSize page, List<string> leftovers) =>
        SheetName(page) != StringTable.GetString6904() && leftovers.Count > 0
            ? new List<string>
            {
                StringTable.GetString11460() + SheetName(page) + StringTable.GetString167() +
                string.Join(StringTable.GetString208(), leftovers.Take(2)) + StringTable.GetString165()
            }
            : new List<string>();

    /// <summary>First standard format where the plan and its signature band fit on one sheet.</summary>
    private static UrbanLayout FirstFittingLayout(UrbanScene s, bool showPersonal)
    {
        // Signers decide the path. With none, the first usable sheet wins at once; otherwise each
        // sheet must also pass SignaturesFit.
        var signers = PlanSigners(s, showPersonal);
        var hasActors = signers.Count > 0;
        // goal is the unreserved scale on LotPage, the first sheet tried. Every sheet is then
        // accepted outright only if the signer band keeps its scale at or below this lot-page
        // scale.
        var goal = BestScale(s, SignatureSlots(PlanArea(LotPage), s.IsSplit, 0, false));
        UrbanLayout? best = null;
        var leftovers = new List<string>();
        // Sheets are tried in a fixed order. Each rejection appends a reason, and SheetWarning
        // reports the first two of them on the sheet finally chosen.
        foreach (var page2 in new[] { LotPage, PageA2, PageA1 })
        {
            // A sheet whose sign layout spacing cannot be fitted is skipped entirely and never
            // becomes best.
            if (FitSignLayout(s, page2, showPersonal, true) is not (var pd2, var rb2)) { leftovers.Add(StringTable.GetString11458() + SheetName(page2)); continue; }
            var block = new UrbanLayout(page2, BestScale(s, SignatureSlots(PlanArea(page2), s.IsSplit, 0, false)), false, hasActors, pd2, rb2)
            {
                Main = PlanArea(page2), Info = StampArea(page2)
            };
            // best keeps the first sheet that passed FitSignLayout. It is the fallback when no
            // sheet can carry the signatures on the plan.
            best ??= block;
            if (!hasActors)
                return ComposeLayout(s, block with { ExtraSheet = false }, showPersonal, SheetWarning(page2, leftovers));
            if (SignaturesFit(s, PlanArea(page2), signers, goal, false, false, out var scaleHere))
                return ComposeLayout(s, block with { Scale = scaleHere, SignaturesOnPlan = true, ExtraSheet = false }, showPersonal, SheetWarning(page2, leftovers));
            leftovers.Add(StringTable.GetString11459() + SheetName(page2));
        }

        // Reached with a null best only when no sheet passed FitSignLayout: A1 with spacing 30 and
        // 3.7 and TablesApart set.
        best ??= new UrbanLayout(PageA1, BestScale(s, SignatureSlots(PlanArea(PageA1), s.IsSplit, 0, false)), false, hasActors, 30, 3.7f)
        {
            Main = PlanArea(PageA1), Info = StampArea(PageA1), TablesApart = true
        };
        return ComposeLayout(s, best, showPersonal, SheetWarning(best.Page, leftovers));
    }

    /// <summary>Plan, infobox and stamp on a single sheet of the given size.</summary>
    private static UrbanLayout LayoutOnSheet(UrbanScene s, SKSize page, bool showPersonal)
    {
        var signers = PlanSigners(s, showPersonal);
        var hasActors = signers.Count > 0;
        // Spacing comes from the first FitSignLayout call that succeeds, then the call with false,
        // and finally the 30/3.7 defaults. TablesApart records that the first attempt failed, even
        // when the second succeeded.
        var fit = FitSignLayout(s, page, showPersonal, true);
        var tablesApart = !fit.HasValue;
        var (pd, rb) = fit ?? FitSignLayout(s, page, showPersonal, false) ?? (30f, 3.7f);
        var main = PlanArea(page);
        var goal = BestScale(s, SignatureSlots(main, s.IsSplit, 0, false));
        var layout = new UrbanLayout(page, goal, false, hasActors, pd, rb)
        {
            Main = main, Info = StampArea(page), TablesApart = tablesApart
        };
        // The fixed sheet is kept either way. Signatures move onto the plan only when
        // SignaturesFit accepts them, and that may coarsen the scale.
        if (hasActors && SignaturesFit(s, main, signers, goal, false, false, out var scaleHere))
            layout = layout with { Scale = scaleHere, SignaturesOnPlan = true, ExtraSheet = false };
        return ComposeLayout(s, layout, showPersonal, ScaleNotes(s, layout, showPersonal));
    }

    /// <summary>Note explaining the scale taken when it is coarser than the first fitting layout's.</summary>
    private static List<string> ScaleNotes(UrbanScene s, UrbanLayout l, bool showPersonal)
    {
        // This runs the whole FirstFittingLayout search, including ComposeLayout, just to obtain
        // its scale for comparison.
        var goal = FirstFittingLayout(s, showPersonal);
        // A larger number is a coarser scale. A note is added only when this layout is coarser
        // than the first fitting one, e.g. 1000 here against 500 there.
        return l.Scale <= goal.Scale
            ? new List<string>()
            : new()
            {
                StringTable.GetString11461() + l.FormatText + StringTable.GetString11462() + ScaleText(l.Scale) +
                StringTable.GetString11463() + ScaleText(goal.Scale) + StringTable.GetString11464() + goal.Format +
                StringTable.GetString1126()
            };
    }

    /// <summary>"Automatic" mode: the better of the A4 landscape and A4 portrait layouts.</summary>
    private static UrbanLayout ChooseBestLayout(UrbanScene s, bool showPersonal)
    {
        // Both orientations are built in full before comparing.
        var a4 = CompactLayout(s, PageA4, showPersonal);
        var a4p = CompactLayout(s, PageA4Portrait, showPersonal);
        // The smaller scale number wins outright. On a tie, portrait wins if its FitScale beats
        // landscape's by more than 0.02, and then if it needs fewer sheets; otherwise landscape is
        // kept.
        var best = a4p.Scale < a4.Scale ? a4p
            : a4.Scale < a4p.Scale ? a4
            : FitScale(s, a4.Main, a4.Scale) + 0.02 < FitScale(s, a4p.Main, a4p.Scale) ? a4p
            : a4p.SheetCount < a4.SheetCount ? a4p // less paper wins when the scale difference is insignificant
            : a4;
        // The scale note comes first, followed by the notes the chosen compact layout already
        // carried.
        var notes = ScaleNotes(s, best, showPersonal);
        notes.AddRange(best.Notes);
        return best with { Notes = notes };
    }

    /// <summary>
    /// The number is formatted with a format string from the table under ScaleCulture, so
    /// separators follow that culture rather than the current thread's.
    /// </summary>
    public static string ScaleText(int scale) => StringTable.GetString1196() + scale.ToString(StringTable.GetString7226(), ScaleCulture);

    /// <summary>Compact A4 layout: stamp at the bottom, notes either in a right column (landscape) or in a band above the stamp.</summary>
    private static UrbanLayout CompactLayout(UrbanScene s, SKSize page, bool showPersonal)
    {
        var landscape = page.Width > page.Height;
        var m = PrintableArea(page);
        // This layout is built only to produce the stamp spec passed to CompactStampHeight, which
        // measures the stamp at the full printable width.
        var info = new UrbanLayout(page, 100, false, false, 30f, 4.2f) { Compact = true };
        var stampH = CompactStampHeight(UrbanSpec(s, info, StringTable.GetString2728(), showPersonal, StringTable.GetString1545()), m.Width);

        var texts = UrbanNotes(s);
        // The stamp takes a full-width band at the bottom of the printable area, and the plan and
        // info rects are placed above it.
        var stamp = new SKRect(m.Left, m.Bottom - stampH, m.Right, m.Bottom);
        SKRect main, info2;
        float pd = 30, rb = 4.2f;
        var tablesApart = true;
        if (landscape)
        {
            // Landscape puts an Mm(80) right column for notes and tables with the plan to its
            // left. Spacing is tried with tables together first. If only the apart variant fits,
            // its spacing is used and TablesApart stays true; if neither fits, 30 and 4.2 remain.
            info2 = new SKRect(m.Right - Mm(80), m.Top, m.Right, stamp.Top);
            main = new SKRect(m.Left, m.Top, info2.Left, stamp.Top);
            if (FitDetailSpacing(s, info2, texts, true) is (var p1, var r1))
            {
                pd = p1; rb = r1;
                tablesApart = false;
            }
            else if (FitDetailSpacing(s, info2, texts, false) is (var p2, var r2))
            {
                pd = p2; rb = r2;
            }
        }
        else
        {
            // Portrait places a band as tall as the tables need directly above the stamp, and the
            // plan takes what is left above it.
            var need2 = TableBandHeight(s, m.Width, texts);
            info2 = new SKRect(m.Left, stamp.Top - need2, m.Right, stamp.Top);
            main = new SKRect(m.Left, m.Top, m.Right, info2.Top);
            // pd is derived from the band height: a band of 50·PointsPerMm gives pd = 50 − 12.5 =
            // 37.5. Portrait never clears TablesApart.
            pd = need2 / PointsPerMm - 12.5f;
        }

        // Portrait stacks the signature slots vertically, and the same flag is passed on to
        // SignaturesFit.
        var stacked = !landscape;
        var goal = BestScale(s, SignatureSlots(main, s.IsSplit, 0, stacked), true);
        var thinSplit = false;
        // If a split plan's smallest part would be under Mm(20) at goal, the outline is refit as a
        // whole in one margin box. The whole-plan scale replaces goal only when its number is
        // smaller, and the layout is then flagged SplitApart.
        if (s.IsSplit && MinimumPartScale(s, goal) < Mm(20))
        {
            var whole = BestScale(s, new[] { MarginBox(main, 0) }, true);
            if (whole < goal)
            {
                thinSplit = true;
                goal = whole;
            }
        }

        var layout = new UrbanLayout(page, goal, false, false, pd, rb)
        {
            Compact = true, Main = main, Info = info2, Stamp = stamp, TablesApart = tablesApart, SplitApart = thinSplit
        };
        var signersHere = PlanSigners(s, showPersonal);
        if (signersHere.Count > 0)
        {
            // Signatures go to an extra sheet when the split was dropped, when they don't fit, or
            // when fitting them needs a coarser scale than goal. Unlike LayoutOnSheet, the compact
            // layout never trades scale for signatures.
            if (thinSplit || !SignaturesFit(s, main, signersHere, goal, true, stacked, out var scaleHere) || scaleHere > goal)
                layout = layout with { ExtraSheet = true };
            else
                layout = layout with { Scale = scaleHere, SignaturesOnPlan = true };
        }

        // Compact layouts add no notes here; ChooseBestLayout attaches the scale note afterwards.
        return ComposeLayout(s, layout, showPersonal, new List<string>());
    }

    /// <summary>Central meridian of a UTM zone or an explicit meridian named in the coordinate system text.</summary>
    public static string CentralMeridian(string system)
    {
        // The first pattern's group 1 is read as a UTM zone, and zones 1 to 60 map to their
        // central meridian as number·6 − 183. For example, zone 23 gives -45 and zone 60 gives
        // 177. Zones out of range or unparsable fall through to the explicit meridian pattern.
        var zone = Regex.Match(system, StringTable.GetString11456(), RegexOptions.IgnoreCase);
        if (zone.Success && int.TryParse(zone.Groups[1].Value, out var number) && number >= 1 && number <= 60)
            return (number * 6 - 183).ToString(CultureInfo.InvariantCulture) + StringTable.GetString2126();
        var meridian = Regex.Match(system, StringTable.GetString11457(), RegexOptions.IgnoreCase);
        // The result is empty when neither pattern matches. A matched meridian is copied as
        // written, with only the suffix added.
        if (!meridian.Success) return string.Empty;
        return meridian.Groups[1].Value + StringTable.GetString2126();
    }

    /// <summary>Compact stamp: logo and company lines, title and sheet cells, packed fields and the technician's signature box.</summary>
    public static void CompactStamp(SKCanvas c, SKRect box, ReurbSheetInfo info, StampSpec spec)
    {
        // The object from PlanStyle.Use is disposed when the method exits, including after the
        // early return below.
        using var style = PlanStyle.Use(info.Style);
        PlanTrace.AddRegion(StringTable.GetString2722(), box);
        var pad = Mm(2.5);
        var gap = Mm(1.2f);
        var left = box.Left + pad;
        var right = box.Right - pad;
        // Columns run left to right: logo and text, field cells up to fieldsRight, a gap, then the
        // signature column. That column's width comes from SignBlockWidth(spec).
        var signLeft = right - Mm(SignBlockWidth(spec));
        var fieldsRight = signLeft - gap;
        var y = box.Top + pad;
        var logoRect = new SKRect(left, y, left + Mm(20), y + Mm(10));
        // The logo is scaled uniformly to fit logoRect, left aligned and vertically centred. For
        // example, a 400×100 image in a rect 20 wide and 10 high gets k = min(0.05, 0.1) = 0.05
        // and is drawn 20×5. Bytes that SKBitmap.Decode cannot read give null, so no logo is
        // drawn, but the text still starts after the logo slot.
        if (info.Logo != null)
        {
            using var logo = SKBitmap.Decode(info.Logo);
            if (logo != null)
            {
                var k = Math.Min(logoRect.Width / logo.Width, logoRect.Height / logo.Height);
                var w = logo.Width * k;
                var h = logo.Height * k;
                using var image = SKImage.FromBitmap(logo);
                c.DrawImage(image, new SKRect(logoRect.Left, logoRect.MidY - h / 2f, logoRect.Left + w, logoRect.MidY + h / 2f));
            }
        }

        var textLeft = logoRect.Right + Mm(2.5);
        var textWidth = fieldsRight - textLeft;
        using (var brandPaint = CreateTextPaint(7f, true, false, HeadingColor()))
        using (var detailPaint = CreateTextPaint(5.67f, false, false, LabelInk))
        {
            c.DrawText(TruncateText(info.Brand.Name, brandPaint, textWidth), textLeft, y + Mm(3.2f), brandPaint);
            // Empty parts are dropped before joining, so no doubled separators appear. The Cnpj
            // value gets its label prefix only when present.
            var contact = string.Join(StringTable.GetString3085(),
                new[] { info.Brand.Cnpj.Length > 0 ? StringTable.GetString11440() + info.Brand.Cnpj : string.Empty, info.Brand.Site, info.Brand.Phone }
                    .Where(x => x.Length > 0));
            c.DrawText(TruncateText(contact, detailPaint, textWidth), textLeft, y + Mm(6.3f), detailPaint);
            var address = string.Join(StringTable.GetString3085(),
                new[] { info.Brand.Address, info.Brand.City }.Where(x => x.Length > 0));
            // The address line is skipped when both parts are empty.
            if (address.Length > 0)
                c.DrawText(TruncateText(address, detailPaint, textWidth), textLeft, y + Mm(9.1f), detailPaint);
        }

        // The next row starts below the Mm(10) header plus a gap.
        y += Mm(10) + gap;
        var sheetWidth = Mm(17);
        // The title box fills the row up to the Mm(17) sheet cell on its right.
        var titleRect = new SKRect(left, y, fieldsRight - sheetWidth - gap, y + Mm(7.5));
        PlanTrace.AddField(StringTable.GetString11441(), spec.Title, titleRect);
        // DrawTitleBox draws the box, and its result is passed where the other paints take a
        // colour such as HeadingColor().
        using (var titlePaint = CreateTextPaint(8.6f, true, false, DrawTitleBox(c, titleRect, Mm(0.9f), true)))
        {
            // Long titles are shrunk in proportion to fit the width less Mm(4), but never below
            // 5.67. For example, a title measuring 200 against 150 available goes from 8.6 to
            // 6.45. Anything still too long after that floor is truncated.
            if (titlePaint.MeasureText(spec.Title) > titleRect.Width - Mm(4))
                titlePaint.TextSize = Math.Max(5.67f, titlePaint.TextSize * (titleRect.Width - Mm(4)) / titlePaint.MeasureText(spec.Title));
            // Adding 0.36 of the text size to MidY lowers the baseline so the glyphs sit roughly
            // centred in the box.
            c.DrawText(TruncateText(spec.Title, titlePaint, titleRect.Width - Mm(4)), titleRect.Left + Mm(2), titleRect.MidY + titlePaint.TextSize * 0.36f, titlePaint);
        }

        DrawFieldCell(c, new SKRect(fieldsRight - sheetWidth, y, fieldsRight, y + Mm(7.5)), StringTable.GetString4769(), spec.Sheet,
            5.67f, 7.4f, Mm(2.4f), Mm(1.3f));
        y += Mm(7.5) + gap;
        // PackRows supplies each row's fields with widths within fieldsRight − left. Each row
        // advances y by Mm(7) plus the gap.
        foreach (var row in PackRows(spec, fieldsRight - left))
        {
            var x = left;
            foreach (var (field, width) in row)
            {
                DrawFieldCell(c, new SKRect(x, y, x + width, y + Mm(7)), field.Label, field.Value, 5.67f, CompactTextSize, Mm(2.4f), Mm(1.3f));
                x += width + gap;
            }

            y += Mm(7) + gap;
        }

        // The signature column spans the full stamp height inside the padding, however many field
        // rows were drawn.
        var signBox = new SKRect(signLeft, box.Top + pad, right, box.Bottom - pad);
        DrawRoundedOutline(c, signBox, Mm(0.9f), true);
        var signArea = new SKRect(signBox.Left + Mm(1.2f), signBox.Top + Mm(1.2f), signBox.Right - Mm(1.2f), signBox.Bottom - Mm(1.2f));
        // When the technician does not sign here, the column lists caption, name, credentials and
        // the normalized Art text as wrapped lines Mm(2.8) apart. It then returns without drawing
        // the dashed signing area.
        if (!spec.SignsHere)
        {
            using var captionPaint = CreateTextPaint(5.67f, false, false, LabelInk);
            using var technicianPaint = CreateTextPaint(CompactTextSize, true, false, null);
            using var creditPaint = CreateTextPaint(5.67f, false, false, null);
            var lineY = signBox.Top + Mm(3.4f);
            c.DrawText(StringTable.GetString4766(), signBox.Left + Mm(1.6f), lineY, captionPaint);
            lineY += Mm(3.6f);
            var wrapWidth = signBox.Width - Mm(3.2f);
            // A blank or whitespace-only name falls back to a table string. Title and registry are
            // trimmed, and blank ones are dropped.
            var technician = spec.Technician.Trim().Length > 0 ? spec.Technician.Trim() : StringTable.GetString8742();
            var credits = string.Join(StringTable.GetString3085(),
                new[] { spec.TechnicianTitle, spec.TechnicianRegistry }.Where(x => x.Trim().Length > 0).Select(x => x.Trim()));
            var lines = WrapText(technician, technicianPaint, wrapWidth).Select(line => (Text: line, Paint: technicianPaint))
                .Concat(WrapText(credits, creditPaint, wrapWidth).Select(line => (Text: line, Paint: creditPaint)))
                .Concat(WrapText(NormalizeAddress(spec.Art), creditPaint, wrapWidth).Select(line => (Text: line, Paint: creditPaint)));
            foreach (var (text, paint) in lines)
            {
                c.DrawText(text, signBox.Left + Mm(1.6f), lineY, paint);
                lineY += Mm(2.8f);
            }

            // Whatever height remains under the text becomes a dashed note box, drawn only when
            // taller than Mm(7).
            var noteBox = new SKRect(signBox.Left + Mm(1.2f), lineY - Mm(1), signBox.Right - Mm(1.2f), signBox.Bottom - Mm(1.2f));
            if (noteBox.Height > Mm(7))
                DrawDashedTextBox(c, noteBox, captionPaint);
            return;
        }

        // In the signing variant, the signature line sits Mm(8.4) above the area's bottom. The
        // three centred rows below it, at +2.7, +5.1 and +7.3, therefore fit within that space.
        using (var dash = SKPathEffect.CreateDash(new[] { Mm(1.2f), Mm(0.8f) }, 0f))
        using (var dashPaint = new SKPaint
               {
                   IsAntialias = true, Style = SKPaintStyle.Stroke, Color = LabelInk, StrokeWidth = 0.35f, PathEffect = dash
               })
        {
            c.DrawRoundRect(signArea, Mm(0.8f), Mm(0.8f), dashPaint);
        }

        using var labelPaint = CreateTextPaint(5.67f, false, false, LabelInk);
        DrawCenteredText(c, TruncateText(StringTable.GetString11455(), labelPaint, signArea.Width - Mm(2)), signArea.MidX, signArea.Top + Mm(2.6f), labelPaint);
        var signY = signArea.Bottom - Mm(8.4f);
        using (var linePaint = new SKPaint
               {
                   IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = SignInk
               })
        {
            c.DrawLine(signArea.Left + Mm(2), signY, signArea.Right - Mm(2), signY, linePaint);
        }

        using var namePaint = CreateTextPaint(CaptionTextSize, true, false, null);
        using var infoPaint = CreateTextPaint(5.67f, false, false, null);
        // Name and credentials each fall back to a table string when blank. The name fallback is a
        // different string from the one used in the unsigned variant.
        DrawCenteredText(c, TruncateText(spec.Technician.Trim().Length > 0 ? spec.Technician.Trim() : StringTable.GetString10452(), namePaint, signArea.Width - Mm(3)),
            signArea.MidX, signY + Mm(2.7f), namePaint);
        var credentials = string.Join(StringTable.GetString3085(),
            new[] { spec.TechnicianTitle, spec.TechnicianRegistry }.Where(x => x.Trim().Length > 0).Select(x => x.Trim()));
        DrawCenteredText(c, TruncateText(credentials.Length > 0 ? credentials : StringTable.GetString4766(), infoPaint, signArea.Width - Mm(3)),
            signArea.MidX, signY + Mm(5.1f), infoPaint);
        // Art goes through the same NormalizeAddress call as in the unsigned variant, but here it
        // is truncated to one line instead of wrapped.
        DrawCenteredText(c, TruncateText(NormalizeAddress(spec.Art), infoPaint, signArea.Width - Mm(3)), signArea.MidX, signY + Mm(7.3f), infoPaint);
    }
}

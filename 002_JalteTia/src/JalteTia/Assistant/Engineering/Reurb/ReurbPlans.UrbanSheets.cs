using System.Globalization;
using Localization;
using SkiaSharp;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbPlans
{
  // The layout's verdict on which pieces leave the plan sheet, with a note for each one that does.
  private static UrbanLayout ComposeLayout(UrbanScene s, UrbanLayout layout, bool showPersonal, List<string> notes)
  {
    if (!layout.Compact)
    {
      // Only a compact layout draws the stamp in its own rect, so any other layout drops it.
      layout = layout with { Stamp = SKRect.Empty };
    }
    // DetailApart has to be settled before PaginateSheets runs, because the pagination reads it to
    // decide whether the detail goes onto an annex sheet.
    layout = layout with { DetailApart = !FitsWithoutDetail(s, layout, showPersonal) };
    var parts = PaginateSheets(s, layout, showPersonal);
    // AnnexSheets is the page count from that same pagination, so FirstAnnex and the sheet labels
    // in the notes below agree with the sheets UrbanSheets produces.
    layout = layout with { AnnexSheets = parts.Count };
    var firstAnnex = layout.FirstAnnex;
    if (layout.SplitApart)
    {
      notes.Add(StringTable.GetString11465() + layout.FormatText + StringTable.GetString11466());
    }
    if (layout.TablesApart)
    {
      notes.Add(StringTable.GetString11467() + layout.FormatText + StringTable.GetString11468() + LabelFor(parts, firstAnnex, StringTable.GetString1045()) + StringTable.GetString165());
    }
    if (layout.DetailApart)
    {
      notes.Add(StringTable.GetString11469() + LabelFor(parts, firstAnnex, StringTable.GetString3528()) + StringTable.GetString165());
    }
    if (layout.ExtraSheet)
    {
      notes.Add(StringTable.GetString11470() + SignLineMm.ToString(StringTable.GetString17()) + StringTable.GetString11471() + SignFreeMm.ToString(StringTable.GetString17()) + StringTable.GetString11472() + LabelFor(parts, firstAnnex, StringTable.GetString1674()) + StringTable.GetString165());
    }
    return layout with { Notes = notes };
  }

  private static double FitScale(UrbanScene s, SKRect area, int scale) // the whole cadastre at `scale`, as a share of the area
  {
    var (minX, minY, maxX, maxY) = GetBounds(s.Outline.Densify(0.01));
    // These are points per metre on the ground at 1:scale. With MetersPerUnit = 1 and scale 500,
    // that is 1000/500 = 2 mm per metre before the PointsPerMm factor.
    double mmPerMeter = s.MetersPerUnit * 1000d / scale * PointsPerMm;
    // The larger of the width and height ratios, so a value above 1 means the outline overflows
    // the area in at least one direction.
    return Math.Max((maxX - minX) * mmPerMeter / area.Width, (maxY - minY) * mmPerMeter / area.Height);
  }

  private static float MinimumPartScale(UrbanScene s, int scale) // the smallest parcel ON the sheet at `scale`, mm
  {
    if (!s.IsSplit)
    {
      // An unsplit scene has no parcels, so any minimum-size test passes.
      return float.MaxValue;
    }
    double mmPerMeter = s.MetersPerUnit * 1000d / scale * PointsPerMm;
    // The square root of the area is the side of a square of the same area. A 100 m² parcel gives
    // 10 m, which at scale 500 is 20 mm before PointsPerMm.
    return (float)s.Parts.Min(shape => mmPerMeter * Math.Sqrt(shape.Area));
  }

  // The signer line length and stamp scale the page can afford: the longest line that still fits,
  // grown into the spare height up to 90mm.
  private static (float Sign, float StampScale)? FitSignLayout(UrbanScene s, SKSize page, bool showPersonal, bool onPlan)
  {
    SKRect sheet = StampArea(page);
    float sheetW = sheet.Width - Mm(6);
    StampSpec full = UrbanSpec(s, new UrbanLayout(page, 100, false, false, 50f, 4.2f), StringTable.GetString2728(), showPersonal, StringTable.GetString1545());
    List<string> notes = UrbanNotes(s);
    float fixedTop = Mm(3) + MeasureLegendHeight(s, sheetW) + NoteHeight(notes, sheetW, 6.2f) + Mm(3) + Mm(22) + StampHeight(full, 1f);
    // This sheet size starts from a 50 mm line instead of SignLineMm.
    float effSign = SheetName(page) == StringTable.GetString6904() ? 50f : SignLineMm;
    // The larger stamp scale is tried first. The smaller one is used only if no line length fits
    // with it.
    foreach (float stampScale in new float[] { 4.2f, 3.7f })
    {
      // Lengths step down by 4 mm to a 30 mm floor, and the first that fits wins, so this is the
      // longest one.
      for (float sign = effSign; sign >= 30f; sign -= 4f)
      {
        float need = fixedTop + Mm(9.5f + sign + 3f) + (onPlan ? SumBlockHeights(s, stampScale, sheetW) : 0f);
        if (need > sheet.Height)
        {
          continue;
        }
        float staircase = (sheet.Height - need) / PointsPerMm;
        // The line grows into the spare height, less 2 mm, and is never shorter than the fitted
        // length or longer than 90 mm. For example, sign 50 with 20 mm spare gives 68.
        float signer = Math.Max(sign, Math.Min(sign + staircase - 2f, 90f));
        return (signer, stampScale);
      }
    }
    // Null means nothing fits, even at 30 mm and the smaller stamp scale.
    return null;
  }

  // The height the table blocks need at these widths
  private static float SumBlockHeights(UrbanScene s, float stampScale, float sheetW)
  {
    return BuildTables(s, sheetW, stampScale).Sum(block => block.Height);
  }

  // The signer line length and stamp scale an area affords once its fixed bands are placed.
  private static (float Sign, float StampScale)? FitDetailSpacing(UrbanScene s, SKRect area, IReadOnlyList<string> notes, bool onPlan)
  {
    float sheetW = area.Width - Mm(6);
    float fixedTop = Mm(3) + Mm(6.5) + Mm(3) + MeasureLegendHeight(s, sheetW) + NoteHeight(notes, sheetW, 6.2f) + Mm(3) + Mm(19);
    foreach (float stampScale in new float[] { 4.2f, 3.7f })
    {
      float need = fixedTop + Mm(30) + (onPlan ? SumBlockHeights(s, stampScale, sheetW) : 0f);
      if (need > area.Height)
      {
        continue;
      }
      float staircase = (area.Height - need) / PointsPerMm;
      // This starts at 30 mm and grows by the spare height, capped at 50. For example, 12 mm spare
      // gives 42.
      float signer = Math.Min(30f + staircase, 50f);
      return (signer, stampScale);
    }
    return null;
  }

  private static (float T1, float T, float T2) ColumnWidths(float area) // the three column widths of the table band
  {
    float width = area - Mm(6) - Mm(6);
    // The two side margins come off first. The middle and right columns take 33% and 37% of the
    // rest, and the left takes Thin.
    return (width * Thin, width * 0.33f, width * 0.37f);
  }

  // The table band: the legend or the notes, whichever is taller, with its margins
  private static float TableBandHeight(UrbanScene s, float area, IReadOnlyList<string> notes)
  {
    var (_, t, t2) = ColumnWidths(area);
    // Despite its name, this value is a height, floored at 40.5 mm. The legend is measured in the
    // middle column and the notes in the right.
    float width = Math.Max(Mm(40.5), Math.Max(MeasureLegendHeight(s, t) + Mm(19), NoteHeight(notes, t2, 6.2f)));
    return Mm(3) + width + Mm(3);
  }

  // Every sheet of the file, in order: the plan, the split cadastre, then the annex sheets.
  // The PDF draws every one, the PNG the one indexed.
  public static IReadOnlyList<(SKSize Page, Action<SKCanvas> Draw)> UrbanSheets(UrbanScene s, ReurbSheetInfo info, bool showPersonal)
  {
    var layout = UrbanLayoutOf(s, showPersonal);
    int total = layout.SheetCount;
    // The plan is always sheet index 0, and the PNG export falls back to it by default.
    // The plan is sheet 1 of the total; a split cadastre is sheet 2, the intended plan.
    var page = new SheetContext { Scene = s, Layout = layout, SheetInfo = info, ShowLabels = showPersonal, PageIndex = total };
    var sheets = new List<(SKSize, Action<SKCanvas>)> { (layout.Page, page.DrawFirst) };
    if (layout.SplitApart)
    {
      sheets.Add((layout.Page, page.DrawSecond));
    }
    var parts = PaginateSheets(s, layout, showPersonal);
    for (int i = 0; i < parts.Count; i++)
    {
      // This is a fresh local on each pass, so each draw closure keeps its own sheet's items.
      var items = parts[i];
      // Annex sheets are numbered on from FirstAnnex out of the full sheet count.
      string sheet = FormatSheetRange(layout.FirstAnnex + i, total);
      sheets.Add((layout.Page, c => DrawSheetContent(c, s, layout, info, showPersonal, items, sheet)));
    }
    return sheets;
  }

  private static string FormatSheetRange(int n, int total) => n.ToString(StringTable.GetString4148(), CultureInfo.InvariantCulture) + StringTable.GetString916() + total.ToString(StringTable.GetString4148(), CultureInfo.InvariantCulture);

  // Where the cadastre AREA of this page is -- the first thing a sheet is drawn into.
  public static SKRect UrbanMainArea(UrbanLayout layout)
  {
    return layout.Main.IsEmpty ? PlanArea(layout.Page) : layout.Main;
  }

  // The signature board sits on the cadastre area, along its bottom edge.
  public static SKRect UrbanSignatureArea(UrbanScene s, UrbanLayout layout, bool showPersonal)
  {
    if (!layout.SignaturesOnPlan)
    {
      return SKRect.Empty;
    }
    SKRect main = UrbanMainArea(layout);
    float height = SignatureBlockHeight(PlanSigners(s, showPersonal), main.Width - Mm(6));
    return new SKRect(main.Left, main.Bottom - height, main.Right, main.Bottom);
  }

  // Every sheet in one PDF, in UrbanSheets' order
  public static byte[] UrbanPdf(UrbanScene s, ReurbSheetInfo info, bool showPersonal = true)
  {
    var sheets = UrbanSheets(s, info, showPersonal);
    using var stream = new MemoryStream();
    using var doc = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata { Title = UrbanBook.PlanTitle(s.Property.Service), Creator = StringTable.GetString314(), Producer = StringTable.GetString314() });
    foreach (var (size, draw) in sheets)
    {
      var canvas = doc.BeginPage(size.Width, size.Height);
      draw(canvas);
      doc.EndPage();
    }
    // The document is closed before the bytes are read, so the PDF is complete in the stream.
    doc.Close();
    return stream.ToArray();
  }

  // One of the same sheets as a PNG, by its index in UrbanSheets
  public static byte[] UrbanPng(UrbanScene s, ReurbSheetInfo info, float scale = 2f, bool showPersonal = true, int sheet = 0)
  {
    var sheets = UrbanSheets(s, info, showPersonal);
    // An out-of-range index yields the nearest end sheet, never an exception.
    var (page, draw) = sheets[Math.Clamp(sheet, 0, sheets.Count - 1)];
    return Png(page, scale, draw);
  }

  // One urban plan sheet: the frame, the plan area with its signature board, then the notes and
  // the stamp.
  public static void DrawUrban(SKCanvas c, UrbanScene s, UrbanLayout layout, ReurbSheetInfo info, bool showPersonal, string sheet = "01/01", bool intended = false)
  {
    using var _ = PlanStyle.Use(info.Style);
    var main = UrbanMainArea(layout);
    // The frame lines go down first, so the plan and the signer strokes are drawn over them.
    DrawFrame(c, layout, true);
    var signers = PlanSigners(s, showPersonal);
    // An intended-plan drawing never reserves a signature board.
    float signatureHeight = layout.SignaturesOnPlan && !intended ? SignatureBlockHeight(signers, main.Width - Mm(6)) : 0f;
    DrawPlanSheet(c, s, layout, main, signatureHeight, intended);
    if (signatureHeight > 0)
    {
      float rule = main.Bottom - signatureHeight;
      using var band = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = FrameStrokeWidth };
      c.DrawLine(main.Left, rule, main.Right, rule, band);
      DrawSignBlock(c, new SKRect(main.Left + Mm(3), rule + Mm(3), main.Right - Mm(3), main.Bottom - Mm(3)), signers, false);
    }
    // The second pass draws the frame without its bottom rule, on top of the plan and the
    // signature strokes.
    DrawFrame(c, layout, false);
    if (layout.Compact)
    {
      DrawInfoPanel(c, s, layout);
      CompactStamp(c, layout.Stamp, info, UrbanSpec(s, layout, sheet, showPersonal, info.Date));
    }
    else
    {
      DrawSidePanel(c, s, layout, StampArea(layout.Page), info, sheet, showPersonal);
    }
  }

  // The cadastre area: one plan, or the current and the intended plans side by side.
  // Answers whether the first of them fitted.
  private static bool DrawPlanSheet(SKCanvas c, UrbanScene s, UrbanLayout layout, SKRect area, float signatureHeight, bool intended)
  {
    if (!s.IsSplit)
    {
      return DrawPlanSheet(c, s, SignatureSlots(area, false, signatureHeight, false)[0], layout.Scale, false, new List<SKRect>(), layout.DetailApart);
    }
    if (layout.SplitApart)
    {
      SKRect box = MarginBox(area, signatureHeight);
      DrawTitledBox(c, box, intended ? StringTable.GetString11474() : StringTable.GetString11473(), ScaleText(layout.Scale));
      return DrawPlanSheet(c, s, InnerBox(box, true), layout.Scale, intended, new List<SKRect>(), layout.DetailApart);
    }
    var slots = SignatureSlots(area, true, signatureHeight, layout.Compact && layout.Portrait);
    DrawTitledBox(c, slots[0], StringTable.GetString11473(), ScaleText(layout.Scale));
    DrawTitledBox(c, slots[1], StringTable.GetString11474(), ScaleText(layout.Scale));
    bool fits = DrawPlanSheet(c, s, InnerBox(slots[0], true), layout.Scale, false, new List<SKRect>(), layout.DetailApart);
    DrawPlanSheet(c, s, InnerBox(slots[1], true), layout.Scale, true, new List<SKRect>(), layout.DetailApart);
    return fits;
  }

  // The house frame, and on a compact sheet the rules that set off the stamp and the info panel
  private static void DrawFrame(SKCanvas c, UrbanLayout layout, bool bottomRule)
  {
    SKRect frame = PrintableArea(layout.Page);
    if (!layout.Compact)
    {
      HouseFrame(c, frame, PlanArea(layout.Page).Right, bottomRule);
      return;
    }
    HouseFrame(c, frame, frame.Right + 1f, bottomRule);
    using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = FrameStrokeWidth };
    // This compact-sheet rule separates the stamp. A portrait sheet adds a horizontal rule over
    // the info panel, and a landscape sheet adds a vertical one beside it.
    c.DrawLine(frame.Left, layout.Stamp.Top, frame.Right, layout.Stamp.Top, paint);
    if (layout.Portrait)
    {
      c.DrawLine(frame.Left, layout.Info.Top, frame.Right, layout.Info.Top, paint);
      return;
    }
    c.DrawLine(layout.Info.Left, frame.Top, layout.Info.Left, layout.Stamp.Top, paint);
  }

  // Does the plan fit with its detail kept on the sheet? Measured by drawing it on a canvas that
  // draws nothing.
  private static bool FitsWithoutDetail(UrbanScene s, UrbanLayout layout, bool showPersonal)
  {
    // An unsplit plan with no linked edges at this scale has no detail that could need to move, so
    // it counts as fitting.
    if (s.IsSplit || FindLinkedEdgeIndices(s, layout.Scale).Count == 0)
    {
      return true;
    }
    var area = UrbanMainArea(layout);
    float signatures = layout.SignaturesOnPlan ? SignatureBlockHeight(PlanSigners(s, showPersonal), area.Width - Mm(6)) : 0;
    // The one extra pixel covers a page size with a fractional part, which the int cast would
    // otherwise cut off.
    using var surface = new SKNoDrawCanvas((int)layout.Page.Width + 1, (int)layout.Page.Height + 1);
    // DetailApart is forced off so the trial draw keeps the detail on the plan. Otherwise the
    // answer would depend on the verdict it is meant to produce.
    return DrawPlanSheet(surface, s, layout with { DetailApart = false }, area, signatures, false);
  }

  // The area an annex sheet's tables and blocks are laid out in.
  private static SKRect ContentArea(UrbanLayout layout)
  {
    var sheet = PrintableArea(layout.Page);
    var plan = PlanArea(layout.Page);
    return layout.Compact
      ? new SKRect(sheet.Left + Mm(3), sheet.Top + Mm(3), sheet.Right - Mm(3), layout.Stamp.Top - Mm(3)) // above the stamp
      : new SKRect(plan.Left + Mm(3), plan.Top + Mm(3), plan.Right - Mm(3), plan.Bottom - Mm(3));
  }

  // The annex sheets: the tables, the detail and the signer lines that left the plan, packed top
  // to bottom and onto a new sheet whenever the current one is full.
  private static List<List<DrawItem>> PaginateSheets(UrbanScene s, UrbanLayout layout, bool showPersonal)
  {
    var rows = new List<List<DrawItem>>();
    if (!layout.TablesApart && !layout.DetailApart && !layout.ExtraSheet)
    {
      return rows;
    }
    SKRect bounds = ContentArea(layout);
    var row = new List<DrawItem>();
    float cursorY = bounds.Top;
    if (layout.TablesApart)
    {
      // Tables are capped at 190 mm wide even on wider sheets.
      float width = Math.Min(bounds.Width, Mm(190));
      foreach (DrawBlock block in BuildTables(s, width, 4.2f))
      {
        AddItem(rows, ref row, ref cursorY, bounds, StringTable.GetString1045(), width, block.Height, block.Draw);
      }
    }
    if (layout.DetailApart)
    {
      // The detail gets at most 120 mm of height.
      var detail = CreateLayout(s, layout.Scale, new SKSize(bounds.Width, Math.Min(bounds.Height, Mm(120))));
      if (detail != null)
      {
        AddItem(rows, ref row, ref cursorY, bounds, StringTable.GetString3528(), detail.Size.Width, detail.Size.Height + Mm(3), (canvas, rect) => DrawSymbol(canvas, rect, s, detail));
      }
    }
    if (layout.ExtraSheet)
    {
      var lines = PlanSigners(s, showPersonal);
      List<SignColumn> columns = SignColumns(lines, bounds.Width);
      float header = Mm(5) + Mm(1.5);
      int next = 0;
      while (next < columns.Count)
      {
        float room = bounds.Bottom - cursorY - header;
        int count = 0;
        // Greedy packing: this takes consecutive columns while their summed height stays within
        // the room left under the header.
        for (float used = 0f; next + count < columns.Count && used + columns[next + count].Height <= room; used += columns[next + count].Height, count++)
        {
        }
        // When nothing fits on a sheet that already holds items, a new sheet is started. On an
        // empty sheet at least one column is forced in, so a column taller than the whole area
        // still gets placed and the loop always ends.
        if (count == 0 && row.Count > 0)
        {
          rows.Add(row);
          row = new List<DrawItem>();
          cursorY = bounds.Top;
        }
        else
        {
          count = Math.Max(1, count);
          var chunk = columns.GetRange(next, count);
          // Chunks after the first are flagged so they can be drawn as a continuation.
          bool continued = next > 0;
          AddItem(rows, ref row, ref cursorY, bounds, StringTable.GetString1674(), bounds.Width, header + chunk.Sum(column => column.Height) + Mm(3), (canvas, rect) => DrawSignColumns(canvas, rect, chunk, lines, continued));
          next += count;
        }
      }
    }
    // The last, partly filled sheet is flushed here. An empty result means no annex sheets.
    if (row.Count > 0)
    {
      rows.Add(row);
    }
    return rows;
  }

  // One annex sheet: the frame, the items placed on it, then the notes and the stamp.
  private static void DrawSheetContent(SKCanvas c, UrbanScene s, UrbanLayout layout, ReurbSheetInfo info, bool showPersonal, IReadOnlyList<DrawItem> items, string sheet)
  {
    using var _ = PlanStyle.Use(info.Style);
    if (layout.Compact)
    {
      var strip = PrintableArea(layout.Page);
      HouseFrame(c, strip, strip.Right + 1f, true);
      using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = FrameStrokeWidth })
      {
        c.DrawLine(strip.Left, layout.Stamp.Top, strip.Right, layout.Stamp.Top, paint);
      }
    }
    else
    {
      HouseFrame(c, PrintableArea(layout.Page), PlanArea(layout.Page).Right, true);
    }
    foreach (var item in items)
    {
      item.Draw(c, item.Rect);
    }
    var spec = UrbanSpec(s, layout, sheet, showPersonal, info.Date);
    if (layout.Compact)
    {
      CompactStamp(c, layout.Stamp, info, spec);
      return;
    }
    var drawing = StampArea(layout.Page);
    // The stamp is bottom-aligned in the side panel, and the notes hang from its top.
    float stampTop = drawing.Bottom - StampHeight(spec, 1f);
    var notes = UrbanNotes(s);
    float left = drawing.Left + Mm(3);
    float right = drawing.Right - Mm(3);
    float notesHeight = NoteHeight(notes, right - left, 6.2f);
    Note(c, new SKRect(left, drawing.Top + Mm(3), right, drawing.Top + Mm(3) + notesHeight), notes, 6.2f);
    HouseStamp(c, new SKRect(drawing.Left, stampTop, drawing.Right, drawing.Bottom), info, spec, 1f);
  }

  // A framed box with its title band and scale
  private static void DrawTitledBox(SKCanvas c, SKRect box, string title, string scale)
  {
    using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 0.6f })
    {
      c.DrawRect(box, paint);
    }
    Band(c, new SKRect(box.Left + Mm(1), box.Top + Mm(1), box.Right - Mm(1), box.Top + Mm(6.5)), title, LabelFontSize, StringTable.GetString11475() + scale);
  }

  // The normal of an edge that points out of the outline
  private static Vector3d OutwardNormal(LotOutline outline, LotEdge edge)
  {
    Vector3d direction = edge.Direction;
    // This is one perpendicular of the edge direction. The probe test below flips it when it
    // points inward.
    var normal = new Vector3d(direction.Y, -direction.X, 0d);
    // The probe steps 1% of the edge length off the midpoint, but never less than 0.001, so short
    // edges still leave the line.
    Vector3d probe = edge.Mid + normal * Math.Max(0.001, edge.Length * 0.01);
    return outline.Contains(probe) ? normal * -1d : normal;
  }

  // The street frontages: each street side with its name, its extended edge, the outward normal
  // and the street width, taken from a parallel street axis 2 to 30 m away when there is one.
  private static List<Frontage> BuildSideLabels(UrbanScene s)
  {
    var frontages = new List<Frontage>();
    var edges = s.Outline.Edges();
    // Edges are extended by 2000 m, converted to drawing units, along both directions.
    double reach = 2000d / s.MetersPerUnit;
    foreach (UrbanSideInfo side in s.Sides.Where(side => IsStreetWithEdge(side, edges)))
    {
      LotEdge edge = edges[side.Index];
      Vector3d normal = OutwardNormal(s.Outline, edge);
      Vector3d direction = edge.Direction;
      // When no street width is recorded, the default is 12 m.
      double width = (s.Vias.TryGetValue(side.Index, out UrbanStreetTouch via) && via.Width > 0d ? via.Width : 12d) / s.MetersPerUnit;
      // A neighbour name on the side takes precedence over the street record's name.
      string name = side.Neighbor.Length > 0 || via == null ? side.Neighbor : via.Name;
      foreach (LotStreet street in s.StreetAxes)
      {
        for (int i = 0; i + 1 < street.Axis.Count; i++)
        {
          Vector3d a = street.Axis[i];
          Vector3d b = street.Axis[i + 1];
          Vector3d d = b - a;
          double length = Math.Sqrt(d.X * d.X + d.Y * d.Y);
          // This skips degenerate axis segments and those not parallel to the edge. When the edge
          // direction has unit length, the tested value is the sine of the angle between them.
          if (length < 1e-09 || Math.Abs((d.X * direction.Y - d.Y * direction.X) / length) > 0.15)
          {
            continue;
          }
          double distance = LotGeometry.DistanceToSegment(edge.Mid, a, b);
          // A positive value means the segment's midpoint lies on the outward side of the edge.
          double ahead = ((a.X + b.X) / 2d - edge.Mid.X) * normal.X + ((a.Y + b.Y) / 2d - edge.Mid.Y) * normal.Y;
          if (ahead > 0d)
          {
            double meters = distance * s.MetersPerUnit;
            if (meters >= 2d && meters <= 30d)
            {
              // The width is taken as twice the distance to the axis, and any later matching
              // segment overrides an earlier one.
              width = 2d * distance;
              if (name.Length == 0)
              {
                name = street.Name;
              }
            }
          }
        }
      }
      // The frontage line is the edge extended by the reach at both ends.
      frontages.Add(new Frontage(side.Index, name, edge.Start - direction * reach, edge.End + direction * reach, normal, width));
    }
    return frontages;
  }
}

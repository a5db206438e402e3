/*
 * Draws the urban plan sheet and builds the text that goes around it: the notes, the title-box
 * fields, the signature cells and the ruled tables. DrawPlan takes one of two paths. If the
 * situation image draws, it only frames that image. Otherwise it fits a square window around the
 * lot, draws the frontage offset lines, neighbour outlines and edge-group boundaries, then hatches
 * the lot and names the frontages. BoundarySegments feeds both SignLineHeight and DrawSignColumns,
 * so a measured signature band matches the drawn one. DrawTable and TableHeight share LayoutTable
 * and the same font-size rule for the same reason.
 */
namespace JalteTia.Assistant.Engineering.Reurb;

using SkiaSharp;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

public static partial class ReurbPlans
{
    /// <summary>The urban working sheet: the lot, its frontages and the neighbours.</summary>
    private static void DrawPlan(SKCanvas c, UrbanScene s, SKRect sheet)
    {
        // The opaque white panel goes down first, before either branch, so the image or the vector
        // drawing always sits on a white rounded sheet.
        using (SKPath panel = Rounded(sheet, Mm(0.9f)))
        using (SKPaint fill = new() { IsAntialias = true, Style = SKPaintStyle.Fill, Color = SKColors.White })
            c.DrawPath(panel, fill);
        LotOutline outline = s.Outline;
        // The image branch runs only when an image exists and DrawSituationImage returns true. In
        // that case the whole vector plan below is skipped. A false return falls through to the
        // vector drawing.
        if (s.SituationImage is { } plate && DrawSituationImage(c, s, sheet, plate))
        {
            using SKPaint stroke = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = BoxLine, StrokeWidth = 0.4f };
            using (SKPath panel = Rounded(sheet, Mm(0.9f))) c.DrawPath(panel, stroke);
            // This white patch is 7 mm wide and 8.8 mm tall in the top-right corner. It backs the
            // north arrow so the arrow stays legible over the image.
            using (SKPaint fill = new() { IsAntialias = true, Style = SKPaintStyle.Fill, Color = SKColors.White })
            using (SKPath panel = Rounded(new SKRect(sheet.Right - Mm(8.2f), sheet.Top + Mm(0.8f), sheet.Right - Mm(1.2f), sheet.Top + Mm(9.6f)), Mm(0.8f)))
                c.DrawPath(panel, fill);
            DrawNorthArrow(c, new SKPoint(sheet.Right - Mm(5), sheet.Top + Mm(3.5f)), SignInk);
            return;
        }
        (double minx, double miny, double maxx, double maxy) = GetBounds(outline.Densify(0.01));
        // The window side is 3.2 times the lot's larger span, with a floor of 60 / MetersPerUnit.
        // For example, with MetersPerUnit 1, a 20 by 30 lot gives max(96, 60) = 96, while a 10 by
        // 12 lot gives max(38.4, 60) = 60.
        double extent = Math.Max(Math.Max(maxx - minx, maxy - miny) * 3.2, 60 / s.MetersPerUnit);
        // Both axes divide by the same extent, so the shorter sheet side sets the scale. The
        // square window is centred on the lot's bounding box in the next line.
        double k = Math.Min(sheet.Width / extent, sheet.Height / extent);
        PlanTransform frame = new(sheet, (minx + maxx) / 2, (miny + maxy) / 2, k);
        PlanTrace.AddWindow(sheet, frame.CenterX, frame.CenterY, frame.Zoom, "área de trabalho");
        List<Frontage> frontages = BuildSideLabels(s);
        c.Save();
        // The clip keeps the long offset lines and labels inside the sheet. It lasts until the
        // Restore after the labels.
        c.ClipRect(sheet, SKClipOperation.Intersect, false);
        using (SKPaint ink = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = LineColor, StrokeWidth = 0.4f })
        {
            foreach (Frontage frontage in frontages)
            {
                // The outermost offset line lies at the frontage width plus 0.9 of the lot's
                // larger span.
                double far = frontage.Width + Math.Max(maxx - minx, maxy - miny) * 0.9;
                // Each frontage is clipped only against the frontages that compare unequal to it,
                // never against its own strip.
                List<Frontage> others = frontages.Where(other => other != frontage).ToList();
                // Three parallel runs are drawn per frontage: on the edge itself, at its width,
                // and at the far offset. Each run is drawn only as the pieces ClipOffsetSegments
                // returns against the other frontages.
                foreach (double depth in new[] { 0, frontage.Width, far })
                    foreach ((Vector3d Start, Vector3d End) run in ClipOffsetSegments(frontage.Start + frontage.Normal * depth,
                                 frontage.End + frontage.Normal * depth, others))
                        c.DrawLine(frame.A(run.Start), frame.A(run.End), ink);
            }
            foreach (UrbanNeighborShape neighbor in s.Neighbors)
            using (SKPath path = BuildLotPath(neighbor.Outline, frame))
                c.DrawPath(path, ink);
            // Edge-group boundaries are clipped against all frontages, unlike the offset lines,
            // which skip their own.
            foreach ((Vector3d Start, Vector3d End) boundary in ComputeEdgeGroupBounds(s, frontages)
                         .SelectMany(run => ClipOffsetSegments(run.Item1, run.Item2, frontages)))
            {
                SKPoint from = frame.A(boundary.Start), to = frame.A(boundary.End);
                c.DrawLine(from, to, ink);
            }
        }
        using (SKPath path = BuildLotPath(outline, frame))
        {
            // The hatch uses black at alpha 60 and 120, spaced 0.7 mm at 45 degrees. The solid
            // black outline is stroked afterwards, so it lies on top of the hatch.
            Hatch(c, path, new SKColor(0, 0, 0, 60), new SKColor(0, 0, 0, 120), Mm(0.7f), 45f, Thin);
            StrokePath(c, path, SKColors.Black, 0.5f, false);
        }
        // The same tags list is passed to every TryDrawLabel call, so all frontage labels share
        // one list of rectangles.
        List<SKRect> tags = new();
        foreach (Frontage frontage in frontages)
        {
            LotEdge edge = outline.Edge(frontage.Side);
            // The label anchor sits halfway across the frontage strip from the edge midpoint. It
            // is then pushed along the edge direction by 0.6 of the lot's larger span.
            Vector3d depth = edge.Mid + frontage.Normal * (frontage.Width / 2);
            Vector3d outside = edge.Direction * (Math.Max(maxx - minx, maxy - miny) * 0.6);
            // The angle comes from a second point one unit further along the edge, measured after
            // the transform. Any axis flip in frame.A is therefore already included before
            // normalising.
            SKPoint inside = frame.A(depth + outside), beyond = frame.A(depth + outside + edge.Direction);
            TryDrawLabel(c, frontage.Name, inside.X, inside.Y, NormalizeAngle(MathF.Atan2(beyond.Y - inside.Y, beyond.X - inside.X) * 180f / MathF.PI),
                6f, sheet.Width * 0.8f, tags, true, SKColors.Black, true, false, 5.67f);
        }
        // Restoring here drops the clip, so the border stroke drawn next is not cut in half at the
        // sheet edge.
        c.Restore();
        using SKPaint frameInk = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = BoxLine, StrokeWidth = 0.4f };
        using (SKPath panel = Rounded(sheet, Mm(0.9f))) c.DrawPath(panel, frameInk);
        DrawNorthArrow(c, new SKPoint(sheet.Right - Mm(5), sheet.Top + Mm(3.5f)), SignInk);
    }

    /// <summary>The plan's notes: the service note, the neighbours to notify, the deed warning and the datum.</summary>
    public static List<string> UrbanNotes(UrbanScene s)
    {
        // The service note is always the first entry, whatever follows.
        List<string> notes = new() { UrbanBook.Note(s.Property.Service) };
        // Each scene side becomes a ReurbSide using its outline edge, with null and false for two
        // arguments. UrbanSignatures.ToNotify then picks who must sign.
        List<UrbanSignatureLine> signs = UrbanSignatures.ToNotify(s.Property, s.Sides.Select(side => new ReurbSide(side.Index, side.Side, s.Outline.Edge(side.Index), side.Neighbor, null, false, side.Street)).ToList());
        // The signature note appears only when at least one signer exists. A signer with an empty
        // name is written as "confrontante".
        if (signs.Count > 0)
            notes.Add("As assinaturas confrontantes desta planta serão obtidas: " + string.Join("; ", signs.Select(sign =>
                    (sign.Name.Length > 0 ? sign.Name : "confrontante") + ", " + sign.Stretch))
                + Localization.StringTable.GetString163());
        // The deed warning is added only for one particular service value, and only when
        // UrbanDeed.Warns accepts the property-versus-memorial comparison.
        if (s.Property.Service == Localization.StringTable.bGg() && UrbanDeed.Warns(UrbanDeed.Compare(s.Property, s.Memorial)))
            notes.Add(UrbanDeed.Warning(s.Property));
        // A blank or whitespace-only memorial system falls back to "SAD69". The datum note is
        // always the last entry.
        notes.Add("Datum: " + (s.Memorial.System.Trim().Length > 0 ? s.Memorial.System.Trim() : "SAD69")
            + Localization.StringTable.GetString163());
        return notes;
    }

    /// <summary>The title-box fields of the urban plan.</summary>
    public static StampSpec UrbanSpec(UrbanScene s, UrbanLayout layout, string sheet, bool showPersonal, string date = "")
    {
        UrbanProperty p = s.Property;
        ReurbMemorialData M = s.Memorial;
        string address = p.Address.Trim();
        // The applicant is left empty when people are locked or the name is blank. Otherwise
        // showPersonal chooses between the full trimmed name and ReurbPrivacy.ShortName.
        string applicant = p.PeopleLocked || p.Applicant.Name.Trim().Length == 0 ? string.Empty
            : showPersonal ? p.Applicant.Name.Trim() : ReurbPrivacy.ShortName(p.Applicant.Name);
        string meridian = CentralMeridian(M.System);
        // Four field rows are built. The date defaults to an empty string, so the Data field
        // prints blank unless a caller supplies one.
        StampSpec spec = new()
        {
            Title = UrbanBook.PlanTitle(p.Service),
            Sheet = sheet,
            Rows = new[]
            {
                new[] { new StampField("Matrícula", p.Title, 1.5f), new StampField("Gleba", ReurbMemorial.Meters(M.Area), 0.8f), new StampField("Perímetro", ReurbMemorial.Meters(M.Perimeter), 0.8f) },
                new[] { new StampField("Endereço / quadra", address, 1.6f), new StampField("Localidade", p.Place, Bold), new StampField("Inscrição", p.Inscription, Bold) },
                new[] { new StampField(p.RegistrationLabel, p.Registration.Trim(), 0.75f), new StampField("Cartório", p.Office, 1.65f), new StampField(UrbanServices.ApplicantRole(p.Service), applicant, 1.3f) },
                new[] { new StampField("Datum / SAD69", M.System, 1.4f), new StampField("Meridiano", meridian, 0.75f), new StampField("Escala", ScaleText(layout.Scale), 0.55f), new StampField("Formato", layout.Format, SignInk), new StampField("Data", date, 0.7f) },
            },
            Technician = p.Technician,
            TechnicianTitle = p.TechnicianTitle,
            Art = p.Art,
            SignsHere = false,
        };
        return spec;
    }

    /// <summary>Smallest acceptable signature cell.</summary>
    private static float SignCellMin => Mm(72);

    /// <summary>The lines of one signature cell, its name wrapped and bolded.</summary>
    private static List<(string Text, bool Bold)> BoundarySegments(UrbanSignatureLine sign, float width)
    {
        using SKPaint bold = CreateTextPaint(CaptionTextSize, true, false, null);
        using SKPaint plain = CreateTextPaint(6f, false, false, null);
        List<(string Text, bool Bold)> lines = new();
        // Name lines are bold and come first. An empty name falls back to "confrontante".
        lines.AddRange(WrapText(sign.Name.Length > 0 ? sign.Name : "confrontante", bold, width).Select(line => (line, true)));
        // An owner ("proprietário") shows the document or a "CPF/CNPJ" placeholder. Anyone else
        // gets an "InscEst" prefix or the bare "InscEst." placeholder.
        string document = sign.Who == "proprietário"
            ? (sign.Document.Length > 0 ? sign.Document : "CPF/CNPJ")
            : (sign.Document.Length > 0 ? "InscEst " + sign.Document : "InscEst.");
        lines.AddRange(WrapText(sign.Who + ", " + document, plain, width).Select(line => (line, false)));
        // Reference and stretch are joined with empty parts dropped. The extra line is added only
        // if at least one is non-empty.
        string box = string.Join(", ", new[] { sign.Reference, sign.Stretch }.Where(s => s.Length > 0));
        if (box.Length > 0) lines.AddRange(WrapText(box, plain, width).Select(line => (line, false)));
        return lines;
    }

    /// <summary>Height of one signature cell.</summary>
    private static float SignLineHeight(UrbanSignatureLine sign, float width) => Mm(25.4f) + (BoundarySegments(sign, width - Mm(4)).Count - 1) * Mm(2.7f);

    /// <summary>The signature cells, packed into rows of equal-width cells.</summary>
    private static List<SignColumn> SignColumns(IReadOnlyList<UrbanSignatureLine> signatures, float paper)
    {
        // The column count is the whole number of 72 mm cells that fit, but never less than one.
        // Paper of 200 mm gives 2 cells of 100 mm each, while 60 mm gives one 60 mm cell, narrower
        // than the minimum.
        int cols = Math.Max(1, (int)(paper / SignCellMin));
        float width = paper / cols;
        List<SignColumn> rows = new();
        for (int skip = 0; skip < signatures.Count; skip += cols)
        {
            List<UrbanSignatureLine> row = signatures.Skip(skip).Take(cols).ToList();
            // A row's height is its tallest cell. A short last row keeps the same cell width as
            // the full rows.
            rows.Add(new SignColumn(row, row.Max(sign => SignLineHeight(sign, width)), width));
        }
        return rows;
    }

    /// <summary>The height of the box's signature band.</summary>
    private static float SignBlockHeight(IReadOnlyList<UrbanSignatureLine> signatures, float paper)
    {
        // The 5 mm heading band plus a 1.5 mm gap make up the 6.5 mm that DrawSignColumns skips
        // before the first row.
        return Mm(5) + Mm(1.5f) + SignColumns(signatures, paper).Sum(row => row.Height);
    }

    private static string FrontagesOf(IReadOnlyList<UrbanSignatureLine> signatures)
        => signatures.Count > 0 ? "ASSINATURAS DOS CONFRONTANTES" : "ASSINATURAS DOS CONFRONTANTES — não há confrontantes.";

    private static void DrawSignBlock(SKCanvas c, SKRect box, IReadOnlyList<UrbanSignatureLine> signatures, bool frenteOf)
    {
        DrawSignColumns(c, box, SignColumns(signatures, box.Width), signatures, frenteOf);
    }

    private static void DrawSignColumns(SKCanvas c, SKRect box, IReadOnlyList<SignColumn> rows, IReadOnlyList<UrbanSignatureLine> signatures, bool frenteOf)
    {
        // The traced region covers the 6.5 mm header plus every row's height, matching
        // SignBlockHeight.
        PlanTrace.AddRegion("ASSINATURAS DOS CONFRONTANTES", new SKRect(box.Left, box.Top, box.Right, box.Top + Mm(6.5f) + rows.Sum(r => r.Height)));
        Band(c, new SKRect(box.Left, box.Top, box.Right, box.Top + Mm(5)), FrontagesOf(signatures) + (frenteOf ? " (continuação)" : ""), 7);
        float top = box.Top + Mm(6.5f);
        using SKPaint frame = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = BoxLine, StrokeWidth = Thin };
        using SKPaint mark = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = SignInk };
        using SKPaint bold = CreateTextPaint(CaptionTextSize, true, false, null);
        using SKPaint plain = CreateTextPaint(6f, false, false, null);
        foreach (SignColumn row in rows)
        {
            for (int i = 0; i < row.People.Count; i++)
            {
                float left = box.Left + i * row.CellWidth;
                c.DrawRect(new SKRect(left, top, left + row.CellWidth, top + row.Height), frame);
                // The signature line sits 21 mm below the cell top. Text starts 2.6 mm below it
                // and advances 2.7 mm per line, the same step SignLineHeight adds for each extra
                // line.
                float line = top + Mm(21);
                c.DrawLine(left + Mm(4), line, left + row.CellWidth - Mm(4), line, mark);
                float y = line + Mm(2.6f);
                // Wrapping uses the cell width minus 4 mm, the same width SignLineHeight measures
                // with, so the drawn line count matches the reserved height.
                foreach ((string text, bool weight) in BoundarySegments(row.People[i], row.CellWidth - Mm(4)))
                {
                    SKPaint face = weight ? bold : plain;
                    string trimmed = TruncateText(text, face, row.CellWidth - Mm(4));
                    c.DrawText(trimmed, left + row.CellWidth / 2 - face.MeasureText(trimmed) / 2, y, face);
                    y += Mm(2.7f);
                }
            }
            top += row.Height;
        }
    }

    /// <summary>A ruled table with a shaded header row; numeric columns are right-aligned.</summary>
    private static void DrawTable(SKCanvas c, SKRect box, IReadOnlyList<string> header, IReadOnlyList<float> widths, IReadOnlyList<IReadOnlyList<string>> rows, float letter, float rowHeight = 0f)
    {
        // Without an explicit row height, the box height is split evenly over the data rows plus
        // the header.
        rowHeight = rowHeight > 0f ? rowHeight : box.Height / (rows.Count + 1);
        // The font is capped at 62% of the row height. For example, a 10-unit row limits the text
        // to 6.2.
        float size = Math.Min(letter, rowHeight * 0.62f);
        List<List<(List<string> Lines, float Size)>> cells = LayoutTable(header, widths, rows, box.Width, size);
        float step = size * 1.15f;
        using SKPaint frame = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = BoxLine, StrokeWidth = Thin };
        using SKPaint fill = new() { Style = SKPaintStyle.Fill, Color = PlanTrace.BlendOverWhite(BoxFill) };
        // The header grows by one line step for each wrapped line beyond the first in its tallest
        // cell.
        float headHeight = rowHeight + (cells[0].Max(cell => cell.Lines.Count) - 1) * step;
        c.DrawRect(new SKRect(box.Left, box.Top, box.Right, box.Top + headHeight), fill);
        // A column counts as numeric only if every data row has a non-empty cell there that starts
        // with a digit. A table with no rows has no numeric columns.
        List<bool> numeric = Enumerable.Range(0, widths.Count)
            .Select(column => rows.Count > 0 && rows.All(r => column < r.Count && r[column].Length > 0 && char.IsDigit(r[column][0])))
            .ToList();
        float top = box.Top;
        for (int i = 0; i <= rows.Count; i++)
        {
            List<(List<string> Lines, float Size)> row = cells[i];
            float height = rowHeight + (row.Max(cell => cell.Lines.Count) - 1) * step;
            float left = box.Left;
            for (int column = 0; column < widths.Count; column++)
            {
                float width = box.Width * widths[column];
                c.DrawRect(new SKRect(left, top, left + width, top + height), frame);
                using SKPaint paint = CreateTextPaint(row[column].Size, i == 0, false, null);
                List<string> lines = row[column].Lines;
                // The block of lines is centred vertically. The 0.35 × size term lowers the
                // baseline so the text looks centred.
                float y = top + height / 2 + size * 0.35f - (lines.Count - 1) * step / 2;
                foreach (string line in lines)
                {
                    string fitted = TruncateText(line, paint, width - 4);
                    // Numeric cells are right-aligned with a 2-unit margin. Header cells stay
                    // left-aligned even in numeric columns.
                    float x = numeric[column] && i > 0 ? left + width - 2 - paint.MeasureText(fitted) : left + 2;
                    c.DrawText(fitted, x, y, paint);
                    y += step;
                }
                left += width;
            }
            top += height;
        }
    }

    /// <summary>The wrapped lines and text size of every cell, the header first.</summary>
    private static List<List<(List<string> Lines, float Size)>> LayoutTable(IReadOnlyList<string> header, IReadOnlyList<float> widths, IReadOnlyList<IReadOnlyList<string>> rows, float tableWidth, float size)
    {
        List<List<(List<string> Lines, float Size)>> table = new();
        for (int i = 0; i <= rows.Count; i++)
        {
            IReadOnlyList<string> source = i == 0 ? header : rows[i - 1];
            List<(List<string> Lines, float Size)> cells = new();
            for (int column = 0; column < widths.Count; column++)
            {
                // The 4-unit allowance matches the 2-unit left and right margins DrawTable uses.
                float width = tableWidth * widths[column] - 4f;
                string text = column < source.Count ? source[column] : string.Empty;
                using SKPaint paint = CreateTextPaint(size, i == 0, false, null);
                if (paint.MeasureText(text) > width)
                    paint.TextSize = Math.Max(5.67f, size * width / paint.MeasureText(text));
                List<string> lines = paint.MeasureText(text) > width ? WrapText(text, paint, width) : new List<string> { text };
                cells.Add((lines, paint.TextSize));
            }
            table.Add(cells);
        }
        return table;
    }

    /// <summary>The height a table takes once its cells are wrapped.</summary>
    private static float TableHeight(IReadOnlyList<string> header, IReadOnlyList<float> widths, IReadOnlyList<IReadOnlyList<string>> rows, float tableWidth, float rowHeight, float letter)
    {
        // This uses the same size cap and 1.15 line step as DrawTable with an explicit row height,
        // so the height returned matches the height drawn.
        float size = Math.Min(letter, rowHeight * 0.62f);
        return LayoutTable(header, widths, rows, tableWidth, size)
            .Sum(row => rowHeight + (row.Max(cell => cell.Lines.Count) - 1) * (size * 1.15f));
    }
}

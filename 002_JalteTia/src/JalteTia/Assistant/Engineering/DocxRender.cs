using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SkiaSharp;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Paginates a filled DOCX into <see cref="DocPage"/>s: paragraphs are wrapped with the run fonts,
/// tables are laid out on their grid, inline pictures keep their extent, and the header and footer
/// of the section repeat on every page. Bookmarks named in the map tie the drawn text back to the
/// paragraph id it came from; a picture named as a key of the vectors is drawn by that callback.
/// </summary>
public static class DocxRender
{
    /// <summary>
    /// All lengths are points. Twips are divided by 20 and EMUs by 12700 to match, so CellPad 5.4
    /// pt is 108 twips.
    /// </summary>
    private const float DefaultSize = 11f;
    private const string DefaultFont = "Arial";
    private const float CellPad = 5.4f;

    /// <summary>
    /// The holder lets a failed decode be cached as null instead of being retried on every call.
    /// </summary>
    private sealed class Holder { public SKImage? Image; }

    /// <summary>
    /// Keyed by array identity: equal bytes in two arrays decode twice, and an entry goes when its
    /// array is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], Holder> Images = new();

    /// <summary>The decoded raster of the bytes, cached for the life of the array; null when it can't be read.</summary>
    public static SKImage? Decode(byte[] raw) => Images.GetValue(raw, b => new Holder { Image = SKImage.FromEncodedData(b) }).Image;

    public static IReadOnlyList<DocPage> Pages(byte[] docx, IReadOnlyDictionary<string, string>? map = null,
        IReadOnlyDictionary<string, Action<SKCanvas, SKRect>>? vectors = null)
    {
        using var ms = new MemoryStream(docx, false);
        using var doc = WordprocessingDocument.Open(ms, false);
        var main = doc.MainDocumentPart;
        var body = main?.Document?.Body;
        // Page size, margins, header and footer come from one section and apply to every page.
        // That section is the last body-level one, or else the last one nested in a paragraph.
        var w = new Writer(main!, map, vectors, body?.Elements<SectionProperties>().LastOrDefault() ?? body?.Descendants<SectionProperties>().LastOrDefault());
        if (body is not null)
            foreach (var e in body.Elements())
            {
                if (e is Paragraph p) w.Place(w.Lay(p, w.Left, w.Width, main!), Twips(p.ParagraphProperties?.SpacingBetweenLines?.Before?.Value),
                    Twips(p.ParagraphProperties?.SpacingBetweenLines?.After?.Value), p.ParagraphProperties?.PageBreakBefore is not null);
                else if (e is Table t) w.PlaceTable(t);
                // A paragraph-level section break that is not continuous starts a new page.
                if (e is Paragraph q && q.ParagraphProperties?.SectionProperties is { } s && s.GetFirstChild<SectionType>()?.Val?.Value != SectionMarkValues.Continuous)
                    w.Break();
            }
        return w.Finish();
    }

    /// <summary>
    /// 240 twips gives 12 pt. A missing or unparsable value gives 0.
    /// </summary>
    private static float Twips(string? v) => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) ? t / 20f : 0f;

    private sealed class Piece
    {
        public string Text = string.Empty;
        public float X, W, H, Size = DefaultSize;
        public string Font = DefaultFont;
        public bool Bold, Italic;
        public SKColor? Color;
        public string? Id;
        public byte[]? Image;
        public Action<SKCanvas, SKRect>? Vector;
        public bool IsImage => Image is not null || Vector is not null;
    }

    private sealed class Line
    {
        public readonly List<Piece> Pieces = [];
        public float Ascent, Height;
        public bool PageBreak;
    }

    private sealed class Writer
    {
        private readonly MainDocumentPart main;
        private readonly IReadOnlyDictionary<string, string>? map;
        private readonly IReadOnlyDictionary<string, Action<SKCanvas, SKRect>>? vectors;
        private readonly List<DocPage> pages = [];
        private readonly List<(int Page, string Id, SKRect Rect)> hits = [];
        private readonly Dictionary<string, string> open = [];
        /// <summary>
        /// These defaults hold when the section gives no size or margins: 72 pt is one inch and 36
        /// pt half an inch.
        /// </summary>
        private readonly float pageW = DocLayout.PageWidth, pageH = DocLayout.PageHeight, top = 72, bottom = 72, headerAt = 36, footerAt = 36;
        private readonly HeaderPart? header;
        private readonly FooterPart? footer;
        private float y;
        private DocPage? page;

        public float Left { get; } = 72;
        public float Width { get; }

        public Writer(MainDocumentPart main, IReadOnlyDictionary<string, string>? map, IReadOnlyDictionary<string, Action<SKCanvas, SKRect>>? vectors, SectionProperties? section)
        {
            this.main = main;
            this.map = map;
            this.vectors = vectors;
            var size = section?.GetFirstChild<PageSize>();
            var m = section?.GetFirstChild<PageMargin>();
            if (size?.Width?.Value is { } pw) pageW = pw / 20f;
            if (size?.Height?.Value is { } ph) pageH = ph / 20f;
            if (m is not null)
            {
                // Missing sides fall back to 1440 twips (72 pt). Top and bottom take the absolute
                // value, so a negative margin counts by its size.
                Left = (m.Left?.Value ?? 1440) / 20f;
                top = Math.Abs(m.Top?.Value ?? 1440) / 20f;
                bottom = Math.Abs(m.Bottom?.Value ?? 1440) / 20f;
                headerAt = (m.Header?.Value ?? 720) / 20f;
                footerAt = (m.Footer?.Value ?? 720) / 20f;
            }
            // The 72 pt floor keeps a usable column when the margins exceed the page. A 612 pt
            // page with 72 pt margins gives 468.
            Width = Math.Max(72f, pageW - Left - (m?.Right?.Value ?? 1440) / 20f);
            // The default header and footer repeat on every page; without one marked default the first is taken.
            header = Part<HeaderPart>(section?.Elements<HeaderReference>().Select(r => (r.Type?.Value, r.Id?.Value)), main.HeaderParts);
            footer = Part<FooterPart>(section?.Elements<FooterReference>().Select(r => (r.Type?.Value, r.Id?.Value)), main.FooterParts);
        }

        private T? Part<T>(IEnumerable<(HeaderFooterValues? Type, string? Id)>? refs, IEnumerable<T> all) where T : OpenXmlPart
        {
            // A reference with no type counts as the default one.
            var id = refs?.FirstOrDefault(r => r.Type is null || r.Type == HeaderFooterValues.Default).Id;
            if (id is not null && main.GetPartById(id) is T p) return p;
            return all.FirstOrDefault();
        }

        private float Bottom => pageH - bottom;

        /// <summary>
        /// Pages are made lazily, so Break alone never leaves an empty page. Body text starts at
        /// the top margin or below the last header line, whichever is lower.
        /// </summary>
        private DocPage Page()
        {
            if (page is not null) return page;
            page = new DocPage { Number = pages.Count + 1, Width = pageW, Height = pageH };
            pages.Add(page);
            y = top;
            // Header lines from the header distance down, footer lines ending at the footer distance.
            if (header?.Header is { } h)
            {
                float hy = headerAt;
                foreach (var l in Flat(h).SelectMany(p => Lay(p, Left, Width, header))) { Emit(page, l, hy, false); hy += l.Height; }
                y = Math.Max(y, hy);
            }
            if (footer?.Footer is { } f)
            {
                var lines = Flat(f).SelectMany(p => Lay(p, Left, Width, footer)).ToList();
                float fy = pageH - footerAt - lines.Sum(l => l.Height);
                foreach (var l in lines) { Emit(page, l, fy, false); fy += l.Height; }
            }
            return page;
        }

        // The paragraphs of a header or footer, those of its table cells stacked in reading order.
        private static IEnumerable<Paragraph> Flat(OpenXmlElement root) => root.Descendants<Paragraph>().Where(p => !p.Ancestors<TextBoxContent>().Any());

        public void Break() => page = null;

        /// <summary>Places a paragraph's lines: its spacing before, a new page whenever a line would pass the bottom margin.</summary>
        public void Place(List<Line> lines, float before, float after, bool pageBreakBefore)
        {
            // A page break before the paragraph is ignored at the top of a page, and spacing
            // before is dropped there too.
            if (pageBreakBefore && page is not null && y > top) Break();
            var pg = Page();
            if (y > top) y += before;
            foreach (var l in lines)
            {
                // The y > top test lets a line taller than the page sit alone on a fresh page
                // instead of breaking again and again.
                if (y + l.Height > Bottom && y > top) { Break(); pg = Page(); }
                Emit(pg, l, y, true);
                y += l.Height;
                // An explicit page break ends the page after the line that holds it.
                if (l.PageBreak) { Break(); pg = Page(); }
            }
            y += after;
        }

        public void PlaceTable(Table t)
        {
            var grid = t.GetFirstChild<TableGrid>()?.Elements<GridColumn>().Select(c => Twips(c.Width?.Value)).ToList() ?? [];
            // The column count is the widest row, counted in grid spans. A grid that is short or
            // sums to zero gives way to equal columns: 468 pt over 3 columns gives 156 pt each.
            int n = Math.Max(1, t.Elements<TableRow>().Select(r => r.Elements<TableCell>().Sum(c => c.TableCellProperties?.GridSpan?.Val?.Value ?? 1)).DefaultIfEmpty(1).Max());
            if (grid.Count < n || grid.Sum() <= 0) grid = Enumerable.Repeat(Width / n, n).ToList();
            float indent = t.GetFirstChild<TableProperties>()?.TableIndentation?.Width?.Value is { } ti ? ti / 20f : 0f;
            var borders = t.GetFirstChild<TableProperties>()?.TableBorders;
            // Boxes are drawn when the table sets no borders, or sets any border other than nil or
            // none.
            bool boxed = borders is null || borders.ChildElements.OfType<BorderType>().Any(b => b.Val?.Value != BorderValues.Nil && b.Val?.Value != BorderValues.None);
            var pg = Page();
            foreach (var row in t.Elements<TableRow>())
            {
                var cells = new List<(float X, float W, List<Line> Lines)>();
                float x = Left + indent;
                int col = 0;
                foreach (var cell in row.Elements<TableCell>())
                {
                    int span = (int)(cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1);
                    float cw = grid.Skip(col).Take(span).Sum();
                    col += span;
                    // Text sits CellPad in from each side, in a column at least 8 pt wide.
                    var lines = cell.Elements<Paragraph>().SelectMany(p => Lay(p, x + CellPad, Math.Max(8f, cw - 2 * CellPad), main)).ToList();
                    cells.Add((x, cw, lines));
                    x += cw;
                }
                // The extra 4 pt is 2 pt above the text (ly = y + 2) and 2 pt below it.
                float h = cells.Select(c => c.Lines.Sum(l => l.Height)).DefaultIfEmpty(0).Max() + 4;
                // Rows are not split: a row that does not fit starts the next page.
                if (y + h > Bottom && y > top) { Break(); pg = Page(); }
                foreach (var (cx, cw, lines) in cells)
                {
                    float ly = y + 2;
                    foreach (var l in lines) { Emit(pg, l, ly, true); ly += l.Height; }
                    if (boxed) pg.Items.Add(new DocDraw(DocDrawKind.Box, cx, y, cw, h));
                }
                y += h;
            }
            y += 4;
        }

        private void Emit(DocPage pg, Line l, float at, bool body)
        {
            foreach (var p in l.Pieces)
            {
                if (p.IsImage)
                {
                    // A picture sits on the baseline, with its bottom edge at the line's ascent.
                    pg.Items.Add(new DocDraw(DocDrawKind.Image, p.X, at + l.Ascent - p.H, p.W, p.H) { Image = p.Image, Vector = p.Vector, Paragraph = p.Id });
                }
                else if (p.Text.Trim().Length > 0)
                {
                    pg.Items.Add(new DocDraw(DocDrawKind.Text, p.X, at + l.Ascent, p.W, p.Size)
                    { Text = p.Text, Bold = p.Bold, Italic = p.Italic, Size = p.Size, Font = p.Font, Color = p.Color, Paragraph = p.Id, Body = body });
                }
                else continue;
                // Only drawn pieces record a hit. Whitespace-only text records none.
                if (p.Id is not null) hits.Add((pages.IndexOf(pg), p.Id, new SKRect(p.X, at, p.X + p.W, at + l.Height)));
            }
        }

        public IReadOnlyList<DocPage> Finish()
        {
            // A document with no content still yields one page, with its header and footer.
            if (pages.Count == 0) Page();
            // One hit per paragraph and page, the union of its pieces.
            foreach (var g in hits.GroupBy(h => (h.Page, h.Id)))
            {
                var r = g.Select(h => h.Rect).Aggregate((a, b) => SKRect.Union(a, b));
                pages[g.Key.Page].Hits.Add(new DocHit(g.Key.Id, r));
            }
            return pages;
        }

        /// <summary>Wraps a paragraph into lines inside [left, left + width].</summary>
        public List<Line> Lay(Paragraph p, float left, float width, OpenXmlPart part)
        {
            var ppr = p.ParagraphProperties;
            var ind = ppr?.Indentation;
            float li = Twips(ind?.Left?.Value ?? ind?.Start?.Value), ri = Twips(ind?.Right?.Value ?? ind?.End?.Value);
            // A hanging indent pulls the first line left: hanging 360 twips gives −18 pt.
            float first = Twips(ind?.FirstLine?.Value) - Twips(ind?.Hanging?.Value);
            float x0 = left + li, x1 = left + width - ri;
            // Sizes are half-points, so 24 gives 12 pt. Runs without a size take the paragraph
            // mark's size, else 11 pt.
            var markSize = HalfPoints(ppr?.ParagraphMarkRunProperties?.GetFirstChild<FontSize>()?.Val?.Value) ?? DefaultSize;
            var lines = new List<Line> { new() };
            float x = x0 + first;
            foreach (var e in p.Descendants())
            {
                // Only bookmarks named in the map open. Since open is a field, a bookmark spanning
                // paragraphs keeps tagging runs until its end.
                if (e is BookmarkStart bs && bs.Name?.Value is { } name && bs.Id?.Value is { } bid && map is not null && map.TryGetValue(name, out var pid)) { open[bid] = pid; continue; }
                if (e is BookmarkEnd be && be.Id?.Value is { } eid) { open.Remove(eid); continue; }
                // Runs of paragraphs nested inside p, such as text-box content, are skipped. Runs
                // inside hyperlinks and other wrappers are kept.
                if (e is not Run run || !ReferenceEquals(run.Ancestors<Paragraph>().FirstOrDefault(), p)) continue;
                var rp = run.RunProperties;
                bool bold = On(rp?.Bold), italic = On(rp?.Italic);
                float size = HalfPoints(rp?.FontSize?.Val?.Value) ?? markSize;
                string font = rp?.RunFonts?.Ascii?.Value ?? DefaultFont;
                // Only six-digit hex is taken. "auto" or any other value leaves the colour unset.
                SKColor? color = rp?.Color?.Val?.Value is { Length: 6 } hex && SKColor.TryParse(hex, out var c) ? c : null;
                string? id = open.Count > 0 ? open.Values.Last() : null;
                using var paint = new SKPaint { Typeface = DocLayout.Face(font, bold, italic), TextSize = size };
                foreach (var child in run.ChildElements)
                {
                    if (child is Break br)
                    {
                        if (br.Type?.Value == BreakValues.Page) lines[^1].PageBreak = true;
                        lines.Add(new Line()); x = x0;
                        continue;
                    }
                    if (child is Drawing d)
                    {
                        var ext = d.Descendants<DW.Extent>().FirstOrDefault();
                        // There are 12700 EMU per point, so 914400 EMU gives 72 pt.
                        float iw = (ext?.Cx?.Value ?? 0) / 12700f, ih = (ext?.Cy?.Value ?? 0) / 12700f;
                        var docPr = d.Descendants<DW.DocProperties>().FirstOrDefault();
                        // A vector callback for the drawing's name replaces its embedded picture,
                        // which is then not read.
                        Action<SKCanvas, SKRect>? vector = vectors is not null && docPr?.Name?.Value is { } dn && vectors.TryGetValue(dn, out var v) ? v : null;
                        byte[]? bytes = vector is null && d.Descendants<A.Blip>().FirstOrDefault()?.Embed?.Value is { } rid && part.GetPartById(rid) is ImagePart ip ? Read(ip) : null;
                        if (bytes is null && vector is null) continue;
                        // A picture or word wider than the column wraps only when the line already
                        // holds something. It then overflows on a line of its own.
                        if (x + iw > x1 && lines[^1].Pieces.Count > 0) { lines.Add(new Line()); x = x0; }
                        lines[^1].Pieces.Add(new Piece { X = x, W = iw, H = ih, Image = bytes, Vector = vector, Id = id });
                        x += iw;
                        continue;
                    }
                    string text = child is Text t ? t.Text : child is TabChar ? "    " : string.Empty;
                    foreach (Match m in Regex.Matches(text, @"\S+|\s+"))
                    {
                        float tw = paint.MeasureText(m.Value);
                        bool space = m.Value.Trim().Length == 0;
                        // Whitespace never starts a wrap. At the head of a wrapped line it is
                        // dropped; on the first line it stays.
                        if (space && lines[^1].Pieces.Count == 0 && lines.Count > 1) continue;
                        if (!space && x + tw > x1 && lines[^1].Pieces.Count > 0) { lines.Add(new Line()); x = x0; }
                        lines[^1].Pieces.Add(new Piece { Text = m.Value, X = x, W = tw, Size = size, Font = font, Bold = bold, Italic = italic, Color = color, Id = id });
                        x += tw;
                    }
                }
            }
            var jc = ppr?.Justification?.Val?.Value;
            foreach (var l in lines)
            {
                // Neighbouring words of one look join into one piece, so a line draws (and reads) as its runs.
                for (int i = l.Pieces.Count - 1; i > 0; i--)
                {
                    Piece a = l.Pieces[i - 1], b = l.Pieces[i];
                    if (a.IsImage || b.IsImage || a.Font != b.Font || a.Size != b.Size || a.Bold != b.Bold || a.Italic != b.Italic || a.Color != b.Color || a.Id != b.Id) continue;
                    a.Text += b.Text;
                    a.W = b.X + b.W - a.X;
                    l.Pieces.RemoveAt(i);
                }
                // An empty line takes its height from the paragraph mark: 11 pt gives an ascent of
                // 9.9 and a height of 13.2.
                l.Ascent = l.Pieces.Select(q => q.IsImage ? q.H : q.Size * 0.9f).DefaultIfEmpty(markSize * 0.9f).Max();
                l.Height = l.Pieces.Select(q => q.IsImage ? q.H + 2 : q.Size * 1.2f).DefaultIfEmpty(markSize * 1.2f).Max();
                if (l.Pieces.Count == 0 || (jc != JustificationValues.Center && jc != JustificationValues.Right && jc != JustificationValues.End)) continue;
                // Centred and right-aligned lines move by the room left after their last non-blank piece.
                var last = l.Pieces.LastOrDefault(q => q.IsImage || q.Text.Trim().Length > 0) ?? l.Pieces[^1];
                float room = x1 - (last.X + last.W);
                // Centring counts the first piece's offset from x0: room 100 with the first piece
                // 18 in gives a shift of 41.
                float shift = jc == JustificationValues.Center ? (room - (l.Pieces[0].X - x0)) / 2 : room;
                foreach (var q in l.Pieces) q.X += shift;
            }
            return lines;
        }

        /// <summary>
        /// An on/off element with no val means on.
        /// </summary>
        private static bool On(OnOffType? v) => v is not null && (v.Val is null || v.Val.Value);

        private static float? HalfPoints(string? v) => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hp) ? hp / 2f : null;

        private static byte[] Read(ImagePart ip)
        {
            using var s = ip.GetStream(FileMode.Open, FileAccess.Read);
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            // Each call returns a new array, so Decode's identity-keyed cache never matches it
            // across two Pages calls.
            return ms.ToArray();
        }
    }
}

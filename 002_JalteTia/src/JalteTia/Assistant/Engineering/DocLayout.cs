/*
 * Lays out engineering documents as A4 pages of drawing primitives and renders those pages to a
 * canvas, a PNG, a recorded picture or a vector PDF. Pages chooses a layout by document kind, and
 * Draw is the one painter every output goes through, so screen, print and PDF show the same page.
 * Editor overlays from DocMarks are painted in two passes around the content: tint bands and
 * search highlights underneath, then mark bars on top. Typefaces are cached in a shared static
 * dictionary behind a lock.
 */
using Localization;
using SkiaSharp;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Engineering.Urban;
namespace JalteTia.Assistant.Engineering;

/// <summary>A4 pages drawn with SkiaSharp, vector PDF, no Word/LibreOffice.</summary>
public static class DocLayout
{
    /// <summary>A4 portrait, PDF points (1 pt = 1/72 in).</summary>
    public const float PageWidth = 595.27563f;

    public const float PageHeight = 841.8898f;

    /// <summary>Millimetres to PDF points.</summary>
    public const float PointsPerMm = 2.8346457f;

    /// <summary>The serif family of the map labels; <see cref="Face"/> falls back to the default when it is missing.</summary>
    public const string Quattrocento = "Quattrocento";

    public static float Mm(float mm)
    {
        // For example, Mm(20) gives about 56.69 points, which is the default MarkX of a page.
        return mm * PointsPerMm;
    }

    /// <summary>The single layout: the Reurb and Urban kinds have their own, the rest is composed
    /// as DOCX and paginated. The same pages drive screen, print and PDF.</summary>
    public static IReadOnlyList<DocPage> Pages(GeoDoc doc, DocBrand brand, byte[]? model = null, DocCompareSet? compare = null)
    {
        // Reurb kinds are checked first, then Urban; every other kind goes through the DOCX
        // composer.
        if (IsReurb(doc.Kind)) return ReurbDocLayout.Pages(doc, brand, compare);

        // The Urban kinds carry their own frame.
        if (UrbanDocLayout.IsUrban(doc.Kind)) return UrbanDocLayout.Pages(doc, brand);

        DocDocx.Composed c = DocDocx.Compose(doc, brand, true, model, compare);
        // The composed DOCX bytes, their map and the vector callbacks are paginated back into
        // DocPage objects.
        return DocxRender.Pages(c.Result.Bytes, c.Result.Map, c.Vectors);
    }

    public static bool IsReurb(DocKind kind)
    {
        return kind is DocKind.ArFichaTecnica or DocKind.ArParecer or DocKind.ArPersonalizado
            or DocKind.ArComplementar or DocKind.ArDecisorioFaseI or DocKind.ArBancaLitigio
            or DocKind.ArMinuta or DocKind.ArPrefacio or DocKind.ArEpiloRodape or DocKind.ArMemorialUnificado;
    }

    /// <summary>The paragraph under a canvas point, or null (margins, gaps, the mark bar).</summary>
    public static string? HitTest(DocPage page, float x, float y)
    {
        // The first hit whose rectangle contains the point wins, so overlapping rectangles resolve
        // by their order in Hits.
        return page.Hits.FirstOrDefault(h => h.Rect.Contains(x, y))?.Paragraph;
    }

    /// <summary>Paints one page.</summary>
    public static void Draw(SKCanvas canvas, DocPage page, DocMarks? marks = null)
    {
        using SKPaint band = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        if (marks is not null)
        {
            // Tint bands, under the text.
            foreach (DocHit h in page.Hits)
            {
                // Precedence is highlight, then suggested, then selected. A paragraph that is both
                // highlighted and suggested gets only the highlight colour.
                SKColor tint = marks.HighlightIds.Contains(h.Paragraph) ? marks.Highlight : marks.SuggestedIds.Contains(h.Paragraph) ? marks.Suggested : h.Paragraph == marks.SelectedId ? marks.Selected : SKColors.Transparent;
                if (tint != SKColors.Transparent)
                {
                    band.Color = tint;
                    // The band is grown by 2 points on every side so it shows around the glyphs
                    // rather than just under them.
                    canvas.DrawRect(Inflate(h.Rect, 2), band);
                }
            }

            string? find = marks.Find;
            // Queries shorter than two characters are ignored. Matching is done per text item, so
            // a match split across two items is not marked.
            if (find is not null && find.Length > 1)
            {
                band.Color = marks.Found;
                foreach (DocDraw d in page.Items.Where(d => d.Kind == DocDrawKind.Text && d.Text.Contains(find, StringComparison.OrdinalIgnoreCase)))
                {
                    // The box runs from 0.85 of the font size above the baseline to 0.25 below it.
                    // At size 10 and Y 100, that is 91.5 to 102.5.
                    canvas.DrawRect(new SKRect(d.X, d.Y - (d.Size * 0.85f), d.X + (d.W), d.Y + d.Size * 0.25f), band);
                }
            }
        }

        using SKPaint pen = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke
        };
        using SKPaint ink = new()
        {
            IsAntialias = true,
            SubpixelText = true
        };
        foreach (DocDraw d in page.Items)
        {
            // An explicit colour wins; otherwise Gray is used for all three channels, so 128 gives
            // mid grey.
            SKColor c = d.Color ?? new SKColor(d.Gray, d.Gray, d.Gray);
            switch (d.Kind)
            {
                case DocDrawKind.Text:
                    // A null Font falls back to the default family name.
                    ink.Typeface = Face(d.Font ?? Lang.t("z12KLzy5hQWI3"), d.Bold, d.Italic);
                    ink.TextSize = d.Size;
                    ink.Color = c;
                    canvas.DrawText(d.Text, d.X, d.Y, ink);
                    break;

                case DocDrawKind.Line:
                case DocDrawKind.Box:
                    pen.Color = c;
                    pen.StrokeWidth = d.Stroke;
                    // The dash, 3 units on and 2 off, is disposed after each item. Resetting
                    // PathEffect afterwards keeps the shared pen from holding a disposed effect.
                    using (SKPathEffect? dash = d.Dashed ? SKPathEffect.CreateDash([3, 2], 0) : null)
                    {
                        pen.PathEffect = dash;
                        // W and H are offsets from the start point, so a line runs from (X, Y) to
                        // (X+W, Y+H).
                        if (d.Kind == DocDrawKind.Line)
                            canvas.DrawLine(d.X, d.Y, d.X + d.W, d.Y + d.H, pen);
                        else
                            canvas.DrawRect(d.X, d.Y, d.W, d.H, pen);
                        pen.PathEffect = null;
                    }

                    break;

                case DocDrawKind.Fill:
                    band.Color = c;
                    canvas.DrawRect(d.X, d.Y, d.W, d.H, band);
                    break;

                case DocDrawKind.Image:
                    DrawImage(canvas, d);
                    break;
            }
        }

        // This pass runs after the content, so the bars sit above anything drawn in the margin.
        if (marks is not null)
        {
            // The mark bar beside each edited or stale paragraph, painted after the
            // text; a stale paragraph takes the stale colour.
            foreach (DocHit h in page.Hits)
            {
                bool stale = marks.StaleIds.Contains(h.Paragraph);
                if (stale || marks.EditedIds.Contains(h.Paragraph))
                {
                    band.Color = stale ? marks.Stale : marks.Edited;
                    // The bar is 2.5 points wide at MarkX and spans the paragraph's full height.
                    canvas.DrawRect(new SKRect(page.MarkX, h.Rect.Top, page.MarkX + 2.5f, h.Rect.Bottom), band);
                }
            }
        }
    }

    public static byte[] Png(DocPage page, float scale, DocMarks? marks = null)
    {
        using SKBitmap bmp = Raster(page, scale, marks);
        using SKData data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public static SKBitmap Raster(DocPage page, float scale, DocMarks? marks = null)
    {
        // The size is rounded up. At scale 2, an A4 page gives 1191 by 1684 pixels. The caller
        // owns and disposes the returned bitmap.
        SKBitmap bmp = new(new SKImageInfo((int)Math.Ceiling(page.Width * scale), (int)Math.Ceiling(page.Height * scale), SKColorType.Bgra8888, SKAlphaType.Premul));
        using SKCanvas canvas = new(bmp);
        canvas.Clear(SKColors.White);
        // Scaling after the clear lets Draw work in page points while the bitmap is in pixels.
        canvas.Scale(scale);
        Draw(canvas, page, marks);
        return bmp;
    }

    public static SKPicture Picture(DocPage page, DocMarks? marks = null)
    {
        using SKPictureRecorder rec = new();
        SKRect rect = new(0, 0, page.Width, page.Height);
        // The recorder owns this canvas, so it is not disposed here.
        SKCanvas canvas = rec.BeginRecording(rect);
        // The white background is recorded into the picture, so a replay is opaque.
        using (SKPaint bg = new()
        {
            Color = SKColors.White,
            Style = SKPaintStyle.Fill
        })
            canvas.DrawRect(rect, bg);
        Draw(canvas, page, marks);
        return rec.EndRecording();
    }

    /// <summary>Vector PDF through the same draw calls.</summary>
    public static void WritePdf(Stream output, GeoDoc doc, DocBrand brand)
    {
        // The seal check runs before any layout work, so if it throws nothing is written to the
        // stream.
        EngineeringSeal.Require(Lang.t("z10L9XOcieWlDlhnV1z"));
        WritePdf(output, Pages(doc, brand), doc.FileName);
    }

    public static void WritePdf(Stream output, IReadOnlyList<DocPage> pages, string title)
    {
        // Creation and modification times use local time. RasterDpi applies to content the PDF
        // backend must rasterize.
        SKDocumentPdfMetadata metadata = new()
        {
            Title = title,
            Creator = StringTable.GetString314(),
            Producer = StringTable.GetString314(),
            Creation = DateTime.Now,
            Modified = DateTime.Now,
            RasterDpi = 300,
            EncodingQuality = 95
        };
        using SKDocument pdf = SKDocument.CreatePdf(output, metadata);
        foreach (DocPage page in pages)
        {
            SKCanvas canvas = pdf.BeginPage(page.Width, page.Height);
            // No marks are passed, so an exported PDF never carries editor overlays.
            Draw(canvas, page);
            pdf.EndPage();
        }

        // Closing finishes the PDF in the stream; Pdf reads the memory stream only after this
        // returns.
        pdf.Close();
    }

    public static byte[] Pdf(GeoDoc doc, DocBrand brand)
    {
        using MemoryStream ms = new();
        WritePdf(ms, doc, brand);
        return ms.ToArray();
    }

    private static SKRect Inflate(SKRect r, float by)
    {
        return new SKRect(r.Left - by, r.Top - by, r.Right + by, r.Bottom + by);
    }

    private static readonly Dictionary<(string, bool, bool), SKTypeface> Faces = [];

    /// <summary>A cached typeface; falls back to the default family when the requested one is missing.</summary>
    public static SKTypeface Face(string family, bool bold, bool italic)
    {
        // Faces is static and shared across threads, so both lookup and insertion happen under
        // this lock.
        lock (Faces)
        {
            if (!Faces.TryGetValue((family, bold, italic), out SKTypeface? tf))
            {
                SKFontStyleWeight weight = bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
                SKFontStyleSlant slant = italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
                tf = SKTypeface.FromFamilyName(family, weight, SKFontStyleWidth.Normal, slant);
                // A lookup can hand back a different family instead of failing. Comparing the name
                // catches that case and falls back to the default family, then to SkiaSharp's
                // default.
                if (tf is null || !tf.FamilyName.Equals(family, StringComparison.OrdinalIgnoreCase))
                    tf = SKTypeface.FromFamilyName(Lang.t("z12KLzy5hQWI3"), weight, SKFontStyleWidth.Normal, slant) ?? SKTypeface.Default;
                // The fallback is cached under the requested key, so a missing family is resolved
                // only once.
                Faces[(family, bold, italic)] = tf;
            }

            return tf;
        }
    }

    /// <summary>Draws a vector, an in-memory raster or an image file into its box; an image
    /// that cannot be read leaves the box blank.</summary>
    private static void DrawImage(SKCanvas canvas, DocDraw d)
    {
        // A vector callback draws into the page's own canvas, clipped to the box.
        Action<SKCanvas, SKRect>? vector = d.Vector;
        if (vector is not null)
        {
            // Save and Restore bound the clip, so later items on the page are not clipped to this
            // box.
            canvas.Save();
            SKRect dest = new(d.X, d.Y, d.X + d.W, d.Y + d.H);
            canvas.ClipRect(dest, SKClipOperation.Intersect, false);
            vector(canvas, dest);
            canvas.Restore();
            return;
        }

        // A raster held in memory, drawn at its crop.
        byte[]? raw = d.Image;
        if (raw is not null)
        {
            SKImage? qr = DocxRender.Decode(raw);
            if (qr is null) return;
            SKRect cr = d.Crop;
            // Crop values are fractional insets from each edge. On a 200-pixel-wide image, left
            // 0.1 and right 0.1 give a source span from 20 to 180.
            SKRect src = new(cr.Left * qr.Width, cr.Top * qr.Height, qr.Width * (1 - cr.Right), qr.Height * (1 - cr.Bottom));
            using SKPaint qp = new()
            {
                FilterQuality = SKFilterQuality.High,
                IsAntialias = true
            };
            // The cropped source is stretched to the box, with no aspect ratio kept.
            canvas.DrawImage(qr, src, new SKRect(d.X, d.Y, d.X + d.W, d.Y + d.H), qp);
            return;
        }

        // In this case Text holds a file path rather than display text.
        if (!File.Exists(d.Text)) return;
        using SKBitmap? bmp = SKBitmap.Decode(d.Text);
        if (bmp is null || bmp.Width == 0 || bmp.Height == 0) return;

        // The image is fitted inside the box. A 400×100 bitmap in a 100×50 box gets scale
        // min(0.25, 0.5) = 0.25, which gives 100×25.
        float scale = Math.Min(d.W / bmp.Width, d.H / bmp.Height);
        float w = bmp.Width * scale;
        float h = bmp.Height * scale;
        using SKPaint paint = new()
        {
            FilterQuality = SKFilterQuality.High,
            IsAntialias = true
        };
        // The image is centred vertically and left-aligned; in the example above it is offset by
        // (50 − 25) / 2 = 12.5.
        canvas.DrawBitmap(bmp, new SKRect(d.X, d.Y + (d.H - h) / 2, d.X + w, d.Y + (d.H - h) / 2 + h), paint);
    }
}

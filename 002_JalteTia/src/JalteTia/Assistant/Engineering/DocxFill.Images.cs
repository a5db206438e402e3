/*
 * Rebrands a Word document's header and footer images and builds new inline PNG pictures.
 * ApplyBrandImages hashes every image part in the headers and footers once. It then swaps images
 * whose hash is in the banner set for the configured header or footer image, cropping each frame
 * to the new aspect ratio. Images whose hash is in the site set are either removed or overwritten
 * with a QR code for the site address. CreateInlineImage draws its picture ids from the context's
 * shared drawing counter, and VertexTable locates the table holding a vertex placeholder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using Localization;
using QRCoder;
using SkiaSharp;
using Drawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using PictureDrawing = DocumentFormat.OpenXml.Drawing.Pictures;
using WpDrawing = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace JalteTia.Assistant.Engineering;

public static partial class DocxFill
{
    private static void ApplyBrandImages(DocumentContext ctx)
    {
        var brand = ctx.Content.Brand;
        string? headerImage = brand.HeaderImage;
        string? footerImage = brand.FooterImage;
        // Nothing to do when neither banner is set and the site is unchanged, so the package is
        // left untouched.
        if (headerImage is null && footerImage is null && brand.Site == StringTable.DefaultSite()) return;

        (byte[] Bytes, (int W, int H) Px) headerBytes = headerImage is null ? default : DecodeImage(headerImage);
        (byte[] Bytes, (int W, int H) Px) footerBytes = footerImage is null ? default : footerImage == headerImage ? headerBytes : DecodeImage(footerImage);

        var (bannerHashes, siteHashes) = StringSetCache.Value;
        var parts = ctx.Main.HeaderParts.Cast<OpenXmlPart>()
            .Concat(ctx.Main.FooterParts.Cast<OpenXmlPart>()).ToList();
        // Distinct is needed because one image part can be related from several headers or
        // footers, and ToDictionary throws on a duplicate key; each part is hashed only once.
        var media = parts.SelectMany(p => p.Parts)
            .Select(idpp => idpp.OpenXmlPart).OfType<ImagePart>().Distinct()
            .ToDictionary(ip => ip, ip => ComputeSha256Hex(ReadPartBytes(ip)));

        foreach (var part in parts)
        {
            // A header takes the header banner and a footer the footer banner; an unset banner is
            // the default tuple, whose null Bytes skips the banner branch below.
            var banner = part is HeaderPart ? headerBytes : footerBytes;
            var root = part.RootElement;
            // The relationship list is copied with ToList because the banner branch adds and
            // deletes parts of this same container while iterating.
            foreach (var entry in part.Parts.Where(e => e.OpenXmlPart is ImagePart).ToList())
            {
                var hash = media[(ImagePart)entry.OpenXmlPart];
                // Blips are gathered before any Embed changes, so they still match the old
                // relationship id.
                var blips = root!.Descendants<Blip>().Where(b => b.Embed?.Value == entry.RelationshipId).ToList();
                if (banner.Bytes is not null && bannerHashes.Contains(hash))
                {
                    // A fresh PNG part receives the banner, every blip referencing the old image
                    // is re-pointed to it, and only then is the old relationship removed.
                    ImagePart? img = part switch { HeaderPart hp => hp.AddImagePart(ImagePartType.Png), FooterPart fp => fp.AddImagePart(ImagePartType.Png), _ => null };
                    if (img is not null)
                    {
                        SetImageData(img, banner.Bytes);
                        var newId = part.GetIdOfPart(img);
                        foreach (var blip in blips)
                        {
                            blip.Embed = newId;
                            CropBlipToAspect(blip, banner.Px.W, banner.Px.H);
                        }
                        part.DeletePart(entry.RelationshipId);
                    }
                }
                else if (siteHashes.Contains(hash) && brand.Site != StringTable.DefaultSite())
                {
                    if (brand.Site.Length == 0)                      // site "" = banners only, no footer link
                    {
                        foreach (var blip in blips)
                            blip.Ancestors<Drawing>().FirstOrDefault()?.Remove();
                    }
                    else
                    {
                        // A site already starting with the scheme prefix is used as is; otherwise
                        // the URL prefix is prepended. The existing part's data is overwritten, so
                        // its relationship id and blips stay valid.
                        var eng = brand.Site.StartsWith(StringTable.SiteSchemePrefix(), StringComparison.OrdinalIgnoreCase) ? brand.Site : StringTable.SiteUrlPrefix() + brand.Site;
                        SetImageData((ImagePart)entry.OpenXmlPart, GenerateQrPng(eng));
                    }
                }
            }
        }
    }

    private static void SetImageData(ImagePart part, byte[] newBytes) { using var ms = new MemoryStream(newBytes); part.FeedData(ms); }

    private static (byte[] Bytes, (int W, int H) Px) DecodeImage(string path)
    {
        // Decode yields null for an unreadable file, which becomes an exception naming the path.
        // Re-encoding as PNG makes the bytes fit the PNG part type.
        using var source = SKBitmap.Decode(path) ?? throw new InvalidDataException(StringTable.UndecodableImage() + path);
        using var data = source.Encode(SKEncodedImageFormat.Png, quality: 100);
        return (data.ToArray(), (source.Width, source.Height));
    }

    private static void CropBlipToAspect(Blip blip, int imgW, int imgH)
    {
        if (imgW <= 0 || imgH <= 0) return;
        // Clearing the source rectangle removes any template cropping so the whole new image is
        // shown.
        if (blip.Parent?.GetFirstChild<SourceRectangle>() is { } src)
        { src.Left = src.Top = src.Right = src.Bottom = null; }
        var drawing = blip.Ancestors<Drawing>().FirstOrDefault();
        var ext = drawing?.Descendants<WpDrawing.Extent>().FirstOrDefault();
        if (ext?.Cx == null || ext.Cy == null) return;
        double curCx = ext.Cx.Value, curCy = ext.Cy.Value;
        double imgAspect = (double)imgW / imgH;
        // Ratios within 1% are treated as equal and the frame is kept.
        if (Math.Abs(imgAspect / (curCx / curCy) - 1) < 0.01) return;   // frame already matches the image aspect
        double newCx, newCy;
        // The frame shrinks to fit inside the old box. For example, a 2000×1000 frame (ratio 2)
        // with a 300×300 image (aspect 1) becomes 1000×1000, because 2 > 1.
        if (curCx / curCy > imgAspect) { newCx = curCy * imgAspect; newCy = curCy; }
        else { newCy = curCx / imgAspect; newCx = curCx; }
        ext.Cx = (long)newCx; ext.Cy = (long)newCy;
        // The graphic's transform extents must match the drawing extent, or the picture scales
        // differently from its frame.
        foreach (var a in drawing!.Descendants<DocumentFormat.OpenXml.Drawing.Extents>()) { a.Cx = (long)newCx; a.Cy = (long)newCy; }
    }

    public static byte[] GenerateQrPng(string text)
    {
        using var generator = new QRCodeGenerator();
        // Error correction level Q, no forced UTF-8, and version -1, which lets QRCoder pick the
        // smallest version that fits.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q, false, false, QRCodeGenerator.EciMode.Default, -1);
        // 10 pixels per module, with quiet zones drawn.
        return new PngByteQRCode(data).GetGraphic(10, true);
    }

    private static Drawing CreateInlineImage(DocumentContext ctx, OpenXmlPartContainer container, byte[] bytes, long cx, long cy, string name)
    {
        var extId = container switch { MainDocumentPart m => m.AddImagePart(ImagePartType.Png), HeaderPart h => h.AddImagePart(ImagePartType.Png), FooterPart f => f.AddImagePart(ImagePartType.Png), _ => throw new InvalidOperationException(StringTable.UnsupportedImageContainer()) };
        SetImageData(extId, bytes);

        var relId = container switch { MainDocumentPart m => m.GetIdOfPart(extId), HeaderPart h => h.GetIdOfPart(extId), _ => ((FooterPart)container).GetIdOfPart(extId) };
        // Pre-increment gives each drawing a new id from the shared counter, so picture ids stay
        // distinct across calls in the document.
        var id = ++ctx.NextDrawing;
        return new Drawing(new WpDrawing.Inline
        {
            Extent = new WpDrawing.Extent { Cx = cx, Cy = cy },
            EffectExtent = new WpDrawing.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
            DocProperties = new WpDrawing.DocProperties { Id = id, Name = name },
            NonVisualGraphicFrameDrawingProperties = new WpDrawing.NonVisualGraphicFrameDrawingProperties(new GraphicFrameLocks { NoChangeAspect = true }),
            DistanceFromTop = 0, DistanceFromBottom = 0, DistanceFromLeft = 0, DistanceFromRight = 0,
            Graphic = new Graphic(new GraphicData(new PictureDrawing.Picture(
                new PictureDrawing.NonVisualPictureProperties(
                    new PictureDrawing.NonVisualDrawingProperties { Id = id, Name = name + StringTable.PngExtension() },
                    new PictureDrawing.NonVisualPictureDrawingProperties()),
                new PictureDrawing.BlipFill(new Blip { Embed = relId }, new Stretch(new FillRectangle())),
                new PictureDrawing.ShapeProperties(
                    new Transform2D(new Offset { X = 0, Y = 0 }, new DocumentFormat.OpenXml.Drawing.Extents { Cx = cx, Cy = cy }),
                    new PresetGeometry(new AdjustValueList()) { Preset = ShapeTypeValues.Rectangle })))
                { Uri = StringTable.PictureGraphicUri() }),
        });
    }

    /// <summary>
    /// Only the first table is returned, and the placeholder must sit within one run; text split
    /// across runs does not match.
    /// </summary>
    public static Table? VertexTable(OpenXmlElement body) => body.Descendants<Table>()
        .FirstOrDefault(t => t.Descendants<Run>().Any(r => r.InnerText.Contains("{vertex")));
}

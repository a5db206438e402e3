using System.Security.Cryptography;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering;

/// <summary>The eight image slots of the company profile. <see cref="Of"/> resolves a
/// stored tag to its slot; <see cref="FactoryImage"/> is the shipped picture behind a
/// tag; <see cref="Prepare"/> fits an uploaded picture to a slot's proportion.</summary>
public static class BrandSlots
{
    /// <summary>Every slot: the document header and footer first, then the four mark
    /// slots of the factory stamp models, then the stamp's logo and barcode sheet.</summary>
    public static IReadOnlyList<BrandSlot> All => allSlot.Value;
    /// <summary>
    /// The factory documents and stamp layouts are measured only once, on first access to All.
    /// </summary>
    static readonly Lazy<IReadOnlyList<BrandSlot>> allSlot = new(AllSlots);

    /// <summary>
    /// The term document is opened only once, on the first fallback request, and the result is then
    /// reused.
    /// </summary>
    static readonly Lazy<byte[]?> termoHeaderImage = new(LoadTermoImage);

    static IReadOnlyList<BrandSlot> AllSlots()
    {
        var supply = new List<BrandMeasure>();
        var history = new List<BrandMeasure>();
        foreach (var kind in DocModels.GeoKinds)
        {
            using var stream = new MemoryStream(DocModels.Factory(kind));
            using var doc = WordprocessingDocument.Open(stream, false);
            var part = doc.MainDocumentPart!;
            supply.AddRange(Images(part.HeaderParts, DocModels.Label(kind) + " cabeçalho"));
            history.AddRange(Images(part.FooterParts, DocModels.Label(kind) + " rodapé"));
        }
        // The four mark slots are keyed by the mark tags of the factory stamp models;
        // each model's mark box is measured into its own slot.
        var marks = new Dictionary<string, List<BrandMeasure>>(StringComparer.Ordinal)
        {
            [GeoStamp.AssinaturaTag] = [],
            [GeoStamp.MarkTag(BuiltInExt.MarkId)] = [],
            [GeoStamp.VerifiedTag] = [],
            [GeoStamp.SealTag] = [],
        };
        var stampLogos = new List<BrandMeasure>();
        var stampBrands = new List<BrandMeasure>();
        foreach (var model in GeoStampModels.Factory)
        {
            // Each factory stamp model is laid out with a sample at font size 400 so that its
            // boxes can be measured; only the layout is used.
            var (_, layout) = GeoStamp.SampleWithLayout(model, frameWidth: 400);
            foreach (var image in layout.Boxes)
            {
                // Boxes of any other field are not measured into a slot.
                var slotMeasures = image.Cell.Field switch
                {
                    GeoStamp.MarkField => marks[GeoStamp.MarkTag(model.Id)],
                    GeoStamp.StampField => stampBrands,
                    GeoStamp.BrandField => stampLogos,
                    _ => null,
                };
                slotMeasures?.Add(CreateMeasure(image, "selo " + model.Name));
            }
            // A stamp model without a strip is also measured with the sample strip.
            if (model.StripWidth == 0)
            {
                // A model without a strip is measured a second time with SampleStripWidth (15) as
                // its strip width, and only the logo boxes of that layout are kept, so the logo
                // slot also lists the measure it would take with a strip.
                stampLogos.AddRange(GeoStamp.SampleWithLayout(model with { StripWidth = SampleStripWidth }, frameWidth: 400).Layout.Boxes
                    .Where(box => box.Cell.Field == GeoStamp.BrandField)
                    .Select(box => CreateMeasure(box, $"selo {model.Name} com {SampleStripWidth:0}% de faixa")));
            }
        }
        return new[]
        {
            new BrandSlot(BrandSlot.CabecalhoTag, "Imagem de cabeçalho dos documentos",
                "Banner da tabela na primeira página e topo de cada página seguinte — gravado sem " +
                "alteração, conforme a proporção do arquivo enviado.",
                supply.Distinct().ToArray()),
            new BrandSlot(BrandSlot.RodapeTag, "Imagem de rodapé dos documentos",
                "Faixa inferior de cada página, centralizada em 90% da largura útil — gravada em " +
                "escala de cinza 8 bits, sem alteração da proporção (600 × 90 px).",
                history.Distinct().ToArray()),
            new BrandSlot(GeoStamp.AssinaturaTag, "Assinatura digitalizada do declarante",
                "Encaixa em cada assinatura em branco dos documentos conforme a proporção enviada e " +
                "alimenta a caixa 'assinatura-digital' do carimbo.",
                marks[GeoStamp.AssinaturaTag].Distinct().ToArray()),
            new BrandSlot(GeoStamp.MarkTag(BuiltInExt.MarkId), "Carimbo digital",
                "Selo da versão do programa em cada página do PDF e embutido no documento de " +
                "histórico do termo — posição e tamanho de fábrica.",
                marks[GeoStamp.MarkTag(BuiltInExt.MarkId)].Distinct().ToArray()),
            new BrandSlot(GeoStamp.VerifiedTag, "Emblema de investigação verificada",
                "Sela a página em que a assinatura digital passa na validação criptográfica e " +
                "proporciona 'YY/MM/AAAA' aos dois primeiros e '-DD/MM/AAAA' ao décimo pixel da " +
                "data da apresentação da denúncia, ' Nº ' ao décimo cinco e o protocolo a partir " +
                "do décimo dezoito ao documento assinado estampado.",
                marks[GeoStamp.VerifiedTag].Distinct().ToArray()),
            new BrandSlot(GeoStamp.SealTag, "Marca do selo",
                "Marca do modelo de selo, no tamanho da caixa que o modelo lhe reserva.",
                marks[GeoStamp.SealTag].Distinct().ToArray()),
            new BrandSlot(GeoStamp.BrandTag, "Logomarca da marca do selo",
                "Ao lado do código de barras, emoldurada: 100% da barra humana e 120% da digital, " +
                "separação de 2,3 vezes a largura do UUID dos primeiros dez e último dez " +
                "caracteres centralizados em 2,3 vezes a altura do selo e sela automática ao " +
                "habilitar a segurança de proteção do PDF — sem caixa, o selo fica sem a imagem.",
                stampLogos.Distinct().ToArray()),
            new BrandSlot(GeoStamp.StampTag, "Planilha do selo com código de barras",
                "Quadro do selo com o código de barras do resumo do laudo: tamanho e proporção " +
                "livres — a mesma imagem reposiciona-se sozinha em 2,5 cm à direita do emblema " +
                "verificado; sem planilha, o selo fica sem o código.",
                stampBrands.Distinct().ToArray()),
        };
    }

    /// <summary>The measure of one stamp picture: the box its slot places the
    /// image in, rounded to one decimal.</summary>
    internal static BrandMeasure CreateMeasure(GeoStampBox box, string context)
    {
        // The image box is measured when the layout gives one, otherwise the whole box.
        var frame = box.ImageBox ?? box.Box;
        return new BrandMeasure(context,
            Math.Round(frame.Width, 1), Math.Round(frame.Height, 1));
    }

    /// <summary>English Metric Units per millimetre — the drawing extents are
    /// measured in English Metric Units.</summary>
    const double EmuPerMm = 36000;

    /// <summary>The strip width a stamp model without a strip is also measured
    /// with for the logo slot.</summary>
    public const double SampleStripWidth = 15;

    /// <summary>
    /// First throws for a tag that matches no slot, so only the eight known tags may be passed.
    /// </summary>
    public static BrandSlot Of(string tag) => All.First(slot => slot.Tag == tag);

    /// <summary>The slot tags a stamp model fills: the barcode sheet, its own mark
    /// and the logo, each only when the model carries that field.</summary>
    public static IReadOnlyList<string> UsedBy(GeoStampModel model)
    {
        // A field key repeated in the model yields its tag only once.
        var fields = model.FieldKeys.ToHashSet(StringComparer.Ordinal);
        string[] stamp = fields.Contains(GeoStamp.StampField) ? [GeoStamp.StampTag] : [];
        string[] mark = fields.Contains(GeoStamp.MarkField) ? [GeoStamp.MarkTag(model.Id)] : [];
        string[] brand = fields.Contains(GeoStamp.BrandField) ? [GeoStamp.BrandTag] : [];
        // The order is fixed as barcode sheet, mark, then logo.
        return [.. stamp, .. mark, .. brand];
    }

    /// <summary>The header and footer tags plus every tag the given stamps fill.</summary>
    public static IReadOnlySet<string> UsedTags(IEnumerable<GeoStampModel> stamps) =>
        new HashSet<string>([BrandSlot.CabecalhoTag, BrandSlot.RodapeTag, .. stamps.SelectMany(UsedBy)],
            StringComparer.Ordinal);

    /// <summary>Every picture of one header or footer part, each with its sheet
    /// measure in millimetres to one decimal — square pictures and pictures whose
    /// extent cannot be read are left out.</summary>
    static IEnumerable<BrandMeasure> Images(IEnumerable<OpenXmlPart> parts, string context)
    {
        foreach (var part in parts)
        {
            foreach (var drawing in part.RootElement!.Descendants<Drawing>())
            {
                var extent = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>()
                    .FirstOrDefault();
                var blip = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().FirstOrDefault();
                // A drawing without a readable extent, an embedded picture reference or an image
                // part behind that reference is skipped and not treated as an error.
                if (extent?.Cx is null || extent.Cy is null || blip?.Embed?.Value is not { } embed ||
                    part.GetPartById(embed) is not ImagePart image)
                {
                    continue;
                }
                // Square pictures are left out.
                using var pictureStream = image.GetStream();
                using var buffer = new MemoryStream();
                pictureStream.CopyTo(buffer);
                buffer.Position = 0;
                using var codec = SKCodec.Create(buffer);
                // Pictures that cannot be decoded are skipped as well.
                if (codec is null || codec.Info.Width == codec.Info.Height)
                {
                    continue;
                }
                // Extents are in EMU, so 36000 per millimetre: an extent of 5400000 × 810000 gives
                // 150 × 22.5 mm.
                yield return new BrandMeasure(context,
                    Math.Round(extent.Cx.Value / EmuPerMm, 1),
                    Math.Round(extent.Cy.Value / EmuPerMm, 1));
            }
        }
    }

    /// <summary>The shipped picture behind a tag: the supply default when there is
    /// one, else the first header picture of the term document model for the header
    /// and footer slots. <c>Null</c> marks a picture with no shipped fallback.</summary>
    public static byte[]? FactoryImage(string tag)
    {
        var supply = BrandDefaults.Bytes(tag);
        // A shipped default for the tag always comes before the term document's header picture.
        if (supply is { })
        {
            return supply;
        }
        // The header and footer slots share the same fallback picture.
        return (tag == BrandSlot.CabecalhoTag || tag == BrandSlot.RodapeTag)
            ? termoHeaderImage.Value
            : null;
    }

    /// <summary>The first picture in the headers of the term document model.</summary>
    static byte[]? LoadTermoImage()
    {
        using var stream = new MemoryStream(DocModels.Factory(DocKind.Termo));
        using var document = WordprocessingDocument.Open(stream, false);
        // The loop only ever returns the first image part found across the headers; null comes
        // back when no header holds an image.
        foreach (var image in document.MainDocumentPart!.HeaderParts
                     .SelectMany(header => header.ImageParts))
        {
            using var pictureStream = image.GetStream();
            using var buffer = new MemoryStream();
            pictureStream.CopyTo(buffer);
            return buffer.ToArray();
        }
        return null;
    }

    /// <summary>An uploaded picture fitted to the slot's proportion: cropped around
    /// its centre or padded with transparency, written once as PNG under a name that
    /// carries a hash of its content.</summary>
    public static string Prepare(string path, BrandSlot slot, BrandFit fit)
    {
        var rasterized = CompanyProfile.Rasterized(path);
        // The original fit returns the rasterized file unchanged, with no decoding, hashing or
        // copy.
        if (fit == BrandFit.Original)
        {
            return rasterized;
        }
        // An undecodable file fails here with the path in the message rather than returning a file
        // that cannot be used.
        using var bitmap = SKBitmap.Decode(rasterized)
            ?? throw new InvalidDataException("Imagem de decoração ilegível: " + path);
        int width = bitmap.Width, height = bitmap.Height;
        var aspect = slot.Aspect;
        int targetWidth, targetHeight;
        SKRectI source;
        if (fit == BrandFit.Crop)
        {
            // Crop keeps the full side that is too short for the slot's proportion and trims the
            // other around the centre. A 1000 × 500 picture for aspect 1.5 is wider (2 > 1.5), so
            // it becomes 750 × 500 taken from x = 125.
            if ((double)width / height > aspect)
            {
                targetWidth = (int)Math.Round(height * aspect);
                targetHeight = height;
            }
            else
            {
                targetWidth = width;
                targetHeight = (int)Math.Round(width / aspect);
            }
            source = SKRectI.Create((width - targetWidth) / 2, (height - targetHeight) / 2, targetWidth, targetHeight);
        }
        else
        {
            // Pad keeps the whole picture and grows the short side with transparency. The same
            // 1000 × 500 picture at aspect 1.5 becomes a 1000 × 667 canvas with the picture drawn
            // 83.5 px from the top.
            if ((double)width / height > aspect)
            {
                targetWidth = width;
                targetHeight = (int)Math.Round(width / aspect);
            }
            else
            {
                targetWidth = (int)Math.Round(height * aspect);
                targetHeight = height;
            }
            source = SKRectI.Create(0, 0, width, height);
        }
        // Rounding a very thin picture can give a zero side; the surface is never created with
        // less than one pixel per side.
        using var surface = SKSurface.Create(new SKImageInfo(Math.Max(1, targetWidth), Math.Max(1, targetHeight),
            SKColorType.Rgba8888, SKAlphaType.Premul));
        // The canvas is cleared to transparent first, so the padding around a padded picture stays
        // see-through in the PNG.
        surface.Canvas.Clear(SKColors.Transparent);
        var target = fit == BrandFit.Crop
            ? SKRect.Create(0f, 0f, targetWidth, targetHeight)
            : SKRect.Create((targetWidth - width) / 2f, (targetHeight - height) / 2f, width, height);
        using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true })
        {
            surface.Canvas.DrawBitmap(bitmap, source, target, paint);
        }
        using var snapshot = surface.Snapshot();
        using var png = snapshot.Encode(SKEncodedImageFormat.Png, 100);
        var bytes = png.ToArray();
        // Without a profile image folder the result goes to a folder under the system temp path.
        var folder = CompanyProfile.ImageFolder
            ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), Localization.StringTable.GetString903(), "marcas");
        Directory.CreateDirectory(folder);
        // The name carries only the first 12 hex digits of the SHA-256 of the encoded PNG, so
        // identical output maps to the same file and is written once; a picture with different
        // content gets a different name.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).Substring(0, 12).ToLowerInvariant();
        var file = System.IO.Path.Combine(folder,
            $"{System.IO.Path.GetFileNameWithoutExtension(path)}-{(fit == BrandFit.Crop ? "recorte" : "moldura")}-{hash}.png");
        // An existing file with this name is left as it is, so repeating Prepare on the same
        // picture and fit costs no rewrite.
        if (!File.Exists(file))
        {
            File.WriteAllBytes(file, bytes);
        }
        return file;
    }
}

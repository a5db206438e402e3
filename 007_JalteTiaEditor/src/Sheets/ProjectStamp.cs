using System.Globalization;

using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;

namespace JalteTia.Editor.Sheets;

// Conteúdo do carimbo escrito a partir do perfil do projeto. O carimbo é qualquer bloco cujo
// nome comece por UMB-CARIMBO; seus campos são gravados nos AttributeReferences de cada
// instância, em todos os layouts.
//
// O logotipo do carimbo é uma imagem (RasterImage) posicionada na célula LogoCell do bloco.
// O atributo de logotipo em texto só fica visível quando não há imagem.

/// <summary>Preenche o carimbo principal a partir do perfil e da imagem do logotipo.</summary>
public static partial class ProjectStamp
{
    public const string BlockPrefix = "UMB-CARIMBO";

    public const string LogoMark = "UMB_LOGOTIPO";

    // Fator de largura mínimo ao comprimir um texto para caber na célula.
    public const double MinWidthFactor = 0.6;

    public const string GeoImageMark = "UMB_GEO_PRANCHA";

    /// <summary>
    /// Grava o perfil no documento (com desfazer) e escreve os campos nos atributos de todos os
    /// carimbos do modelo e dos layouts. Devolve quantos atributos mudaram.
    /// </summary>
    public static int Apply(Document d, Transaction tr, ITextMeasurer measurer, ProjectData data)
    {
        // The old profile is cloned so the undo action restores a snapshot that later edits to the
        // live profile cannot alter.
        var old = d.Settings.Project.Clone();
        // The incoming data is cloned as well, so the caller's object is never the one the
        // document or the redo action holds.
        var projected = data.Clone();
        // Nothing is stored and no undo step is recorded when the profile is unchanged.
        if (!old.SameAs(projected))
        {
            d.Settings.Project = projected;
            tr.Record(
                () => d.Settings.Project = old,
                () => d.Settings.Project = projected,
                false);
        }

        var edited = 0;
        // Distinct keeps a block from being visited twice when it is reached both as model space
        // and as a layout block.
        foreach (var block in new[] { d.ModelSpace }.Concat(d.Layouts.Select(L => L.Block)).Distinct())
        {
            // ToList takes a snapshot because SyncLogo adds and erases entities in this same block
            // during the loop.
            foreach (var insert in block.Entities.OfType<Insert>().Where(IsStamp).ToList())
            {
                var opened = false;
                foreach (var attribute in insert.Attributes)
                {
                    var field = ProjectData.Field(attribute.Tag);
                    if (field is null) continue;
                    var value = StampValue(projected, field.Tag);
                    // A field that is empty both before and after is left alone, so text typed
                    // straight into the attribute is not wiped.
                    if (value.Length == 0 && old[field.Tag].Length == 0) continue;
                    if (attribute.Value == value) continue;
                    // The insert is registered for undo once, just before its first attribute
                    // changes. Inserts with no change record nothing.
                    if (!opened)
                    {
                        tr.Modify(insert, block);
                        opened = true;
                    }
                    attribute.Value = value;
                    // The text is fitted before alignment so the insert point is worked out from
                    // the final width factor and height.
                    FitCell(insert, attribute, measurer);
                    attribute.UpdateInsertPointFromAlignment(measurer);
                    edited++;
                }
                SyncLogo(d, tr, insert, block);
            }
        }
        return edited;
    }

    /// <summary>
    /// Largura de cada célula do carimbo, por nome do bloco e tag do atributo. Nulo — célula sem
    /// largura conhecida — nunca comprime o texto.
    /// </summary>
    public static Func<string, string, double?> CellWidth { get; set; } =
        static (_, _) => null;

    /// <summary>
    /// Escalona o atributo na mesma passada em que o escreve, para o texto caber na célula. O fator
    /// de largura nunca fica abaixo de <see cref="MinWidthFactor"/>; além disso reduz-se a altura.
    /// </summary>
    public static bool FitCell(Insert insert, AttributeReference attribute, ITextMeasurer measurer)
    {
        // When no cell width is known, the attribute keeps its current width factor and height.
        if (CellWidth(insert.Block?.Name, attribute.Tag) is not { } cell) return false;
        if (attribute.Value.Length == 0) return false;
        var owner = insert.Block?.Entities.OfType<AttributeDefinition>()
                          .FirstOrDefault(D => string.Equals(D.Tag, attribute.Tag, StringComparison.OrdinalIgnoreCase));
        var scale = Math.Abs(insert.Scale.X);
        // The definition height is in block units and is scaled to paper. Without a definition,
        // the attribute's current height is used, and the division followed by multiplication
        // cancels out.
        var height = (owner?.Height ?? attribute.Height / scale) * scale;
        var paper = cell * scale;
        var natural = measurer.MeasureWidth(attribute.Value, attribute.Style, height, 1.0);
        var factor = 1.0; var fitted = height;
        // For a 100-unit cell and text 125 wide, paper/natural is 0.8, so the factor becomes 0.8
        // and the height is kept. For text 200 wide the ratio is 0.5, so the factor is clamped to
        // 0.6 and the height becomes height·100/(200·0.6) ≈ 0.833·height, which brings the width
        // back to 100.
        if (natural > paper)
        {
            factor = Math.Max(MinWidthFactor, paper / natural);
            fitted = paper / natural >= MinWidthFactor ? height
                   : height * paper / (natural * MinWidthFactor);
        }
        // The tolerances stop an unchanged fit from reporting a change on every pass.
        if (Math.Abs(attribute.WidthFactor - factor) < 1e-6 && Math.Abs(attribute.Height - fitted) < 1e-9) return false;
        attribute.WidthFactor = factor; attribute.Height = fitted;
        return true;
    }

    /// <summary>Sincroniza o logotipo de todos os carimbos do modelo e dos layouts; devolve quantos mudaram.</summary>
    public static int SyncLogos(Document d, Transaction tr)
    {
        var changed = 0;
        foreach (var block in new[] { d.ModelSpace }.Concat(d.Layouts.Select(L => L.Block)).Distinct())
        {
            foreach (var insert in block.Entities.OfType<Insert>().Where(IsStamp).ToList())
                changed += SyncLogo(d, tr, insert, block) ? 1 : 0;
        }
        return changed;
    }

    /// <summary>
    /// Valor de reserva para um campo de logotipo vazio no perfil do projeto.
    /// </summary>
    public static Func<string, string> ProfileValue { get; set; } =
        static _ => string.Empty;

    private static bool IsLogoTag(string tag) =>
        tag.StartsWith("UMB-LOGO", StringComparison.OrdinalIgnoreCase)
        || string.Equals(tag, ProjectStamp.LogoMark, StringComparison.OrdinalIgnoreCase)
        || string.Equals(tag, ProjectStamp.GeoImageMark, StringComparison.OrdinalIgnoreCase)
        || string.Equals(tag, "UMB_LOGOTYPE", StringComparison.OrdinalIgnoreCase) || string.Equals(tag, "UMB_LOGOSUL", StringComparison.OrdinalIgnoreCase);

    public static string StampValue(ProjectData data, string tag)
    {
        var value = data[tag];
        // The fallback is used only for logo tags. Other empty fields stay empty.
        if (value.Length == 0 && IsLogoTag(tag))
            return ProfileValue(tag).Trim();
        return value;
    }

    /// <summary>
    /// Os campos do carimbo com o texto já resolvido, só os que não ficam vazios.
    /// </summary>
    public static IEnumerable<(ProjectField Field, string Value)> StampValues(ProjectData data) =>
        ProjectData.Fields.Select(F => (Field: F, Value: ProjectStamp.StampValue(data, F.Tag))).Where(X => X.Value.Length > 0);

    public static bool IsStamp(Insert insert) =>
        insert.Block?.Name.StartsWith(ProjectStamp.BlockPrefix, StringComparison.OrdinalIgnoreCase) ?? false;

    #region Logotipo do carimbo — a imagem Logotipo

    // O logotipo é uma imagem dentro do bloco do carimbo, centrada e ajustada na célula LogoCell.

    /// <summary>Célula do logotipo no referencial do bloco do carimbo.</summary>
    public static readonly (double Left, double Bottom, double Right, double Top) LogoCell = (-179.0, 45.0, -131.0, 56.6);

    /// <summary>O caminho da imagem do logotipo, resolvido contra o desenho; nulo quando não há.</summary>
    public static string? LogoPath(Document d) => ImagePath(d, ProjectData.ImageTags[0]);

    /// <summary>O caminho de qualquer imagem do perfil, resolvido contra o desenho; nulo se vazia.</summary>
    public static string? ImagePath(Document d, string tag)
    {
        var relative = d.Settings.Project[tag];
        return relative.Length == 0 ? null : DocumentFiles.Resolve(d, relative);
    }

    // Extensões aceitas para a imagem do logotipo.
    public static readonly string[] LogoExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".webp"];

    /// <summary>Trata e grava no perfil o arquivo escolhido pelo usuário, e devolve o caminho que o perfil
    /// passa a guardar.</summary>
    public static string AdoptLogo(string source, string? drawingPath, bool copy = true)
    {
        var full = Path.GetFullPath(source);
        if (!File.Exists(full))
            throw new FileNotFoundException("Imagem do logotipo não encontrada: " + source + ".", full);
        if (!ProjectStamp.LogoExtensions.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("O logotipo precisa ser um PNG, JPG, BMP, TIF ou WEBP.", nameof(source));
        return CopyIntoDrawingFolder(full, drawingPath, copy);
    }

    /// <summary>As extensões que o perfil aceita como certificado: as da logo mais o documento escaneado.</summary>
    public static IReadOnlyList<string> CertificateExtensions => CertificateExtensionList;

    private static readonly IReadOnlyList<string> CertificateExtensionList =
        Array.AsReadOnly(new[] { ".pdf" }.Concat(ProjectStamp.LogoExtensions).ToArray());

    /// <summary>Trata e grava no perfil a imagem escolhida para o certificado técnico.
    /// Mesmo contrato da logo: a imagem passa a viver na pasta do desenho, relativa.</summary>
    public static string AdoptCertificate(string source, string? drawingPath, bool copy = true)
    {
        var full = Path.GetFullPath(source);
        if (!File.Exists(full))
            throw new FileNotFoundException("Imagem do certificado não encontrada: " + source + ".", full);
        if (!ProjectStamp.CertificateExtensions.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("O certificado precisa ser uma imagem (PNG, JPG, BMP, TIF ou WEBP) ou um escaneamento em PDF.", nameof(source));
        return CopyIntoDrawingFolder(full, drawingPath, copy);
    }

    private static string CopyIntoDrawingFolder(string source, string? drawingPath, bool copy)
    {
        // With no drawing path, or a path without a folder, the full source path is returned
        // unchanged and nothing is copied.
        if (drawingPath is not { Length: > 0 } || Path.GetDirectoryName(Path.GetFullPath(drawingPath)) is not { Length: > 0 } folder)
            return source;
        var name = Path.GetFileName(source);
        var destination = Path.Combine(folder, name);
        var index = 2;
        // Name clashes get a numeric suffix, "logo.png" → "logo 2.png" → "logo 3.png". An existing
        // file with identical bytes is reused instead.
        while (File.Exists(destination) && !SameContent(source, destination))
        {
            name = $"{Path.GetFileNameWithoutExtension(source)} {index}{Path.GetExtension(source)}";
            destination = Path.Combine(folder, name);
            index++;
        }
        // With copy false, the name is still resolved as above, but the file is not written.
        if (copy && !File.Exists(destination))
            File.Copy(source, destination);
        return name;
    }

    #endregion

    /// <summary>Regrava, na pasta nova do desenho, as imagens do perfil (ProjectData.ImageTags) e
    /// devolve os caminhos novos separados por "; ", ou nulo quando nada mudou.</summary>
    public static string? RelocateLogo(Document d, Transaction tr, string newPath)
    {
        string? saved = null;
        foreach (var tag in ProjectData.ImageTags)
        {
            var kept = RelocateImage(d, tr, newPath, tag);
            // Each image that is kept adds its path to the result, joined with "; ".
            if (kept is not null) saved = saved is null ? kept : saved + "; " + kept;
        }
        return saved;
    }

    private static string? RelocateImage(Document d, Transaction tr, string newPath, string tag)
    {
        var old = d.Settings.Project[tag];
        var source = ImagePath(d, tag);
        if (source is null || !File.Exists(source)
            || string.Equals(Path.GetDirectoryName(Path.GetFullPath(source)), Path.GetDirectoryName(Path.GetFullPath(newPath)), StringComparison.OrdinalIgnoreCase)
            && !Path.IsPathRooted(old))
            return null;
        var logo = ProjectStamp.AdoptLogo(source, newPath);
        // If the adopted path equals the stored one, no profile change or undo step is recorded.
        if (logo == old) return logo;

        var oldProject = d.Settings.Project.Clone();
        var newProject = oldProject.Clone();
        newProject[tag] = logo;
        d.Settings.Project = newProject;
        tr.Record(
            () => d.Settings.Project = oldProject,
            () => d.Settings.Project = newProject,
            false);

        // Block definitions are included because stamp logos live inside the stamp block. Only
        // images that carry one of the two AppData marks and point at the old path are repointed.
        foreach (var block in new[] { d.ModelSpace }.Concat(d.Layouts.Select(L => L.Block)).Concat(d.Blocks).Distinct())
            foreach (var image in block.Entities.OfType<RasterImage>().Where(I => I.FilePath == old
                && (I.GetAppData(ApplicationIdentity.Outsider) is not null || I.GetAppData(ApplicationIdentity.GeoTable) is not null)).ToList())
            { tr.Modify(image, block); image.FilePath = logo; }
        return logo;
    }

    /// <summary>
    /// Mantém o logotipo do carimbo na célula <see cref="LogoCell"/>. A imagem pertence ao carimbo
    /// pelo AppData que guarda o handle da instância.
    /// </summary>
    public static bool SyncLogo(Document d, Transaction tr, Insert insert, BlockDefinition owner)
    {
        // The hex handle is the key written to the image's AppData, and it ties each logo image to
        // one stamp instance.
        var blockKey = insert.Handle.ToString("X", CultureInfo.InvariantCulture);
        var configured = d.Settings.Project[ProjectData.ImageTags[0]];
        var source = configured.Length > 0 ? LogoPath(d) : null;
        // When the profile has no logo, the fallback value is used only if it names an existing
        // file.
        if (configured.Length == 0 && ProfileValue(ProjectData.ImageTags[0]).Trim() is { Length: > 0 } inherited
            && File.Exists(inherited))
        {
            configured = inherited;
            source = inherited;
        }
        var size = source is null ? null : ProjectStamp.PixelSize(source);
        // Only images keyed to this instance are considered, so logos belonging to other stamps in
        // the same block are not touched.
        var images = owner.Entities.OfType<RasterImage>().Where(I => I.GetAppData(ApplicationIdentity.Outsider) == blockKey).ToList();
        var placement = size is { } value ? LogoPlacement(insert, value.Width, value.Height) : null;

        // When exactly one image already has the right path and placement, nothing is rebuilt;
        // only the visibility of the text logo is set.
        if (placement.HasValue && images.Count == 1
            && images[0].FilePath == configured
            && images[0].InsertPoint.IsAlmostEqualTo(placement.Value.Insertion, 1e-9)
            && images[0].UVector.IsAlmostEqualTo(placement.Value.U, 1e-9)
            && images[0].VVector.IsAlmostEqualTo(placement.Value.V, 1e-9))
            return ShowTextLogo(tr, insert, owner, false);

        var changed = false;
        // Every matching image is erased, including duplicates, before at most one replacement is
        // added.
        foreach (var image in images)
        {
            tr.Erase(image, owner);
            changed = true;
        }
        if (placement is { } panel && size is { } pixels)
        {
            // The image takes the insert's layer, and its pixel size comes from the file header.
            var added = new RasterImage(insert.Layer, configured, panel.Insertion, panel.U, panel.V, pixels.Width, pixels.Height);
            added.SetAppData(ApplicationIdentity.Outsider, blockKey);
            tr.Add(added, owner);
            changed = true;
        }
        // O atributo de logotipo em texto só fica visível quando não há imagem.
        return ShowTextLogo(tr, insert, owner, placement is null) || changed;
    }

    private static bool ShowTextLogo(Transaction tr, Insert insert, BlockDefinition owner, bool show)
    {
        var attribute = insert.Attributes.FirstOrDefault(R => string.Equals(R.Tag, "UMB-LOGO", StringComparison.OrdinalIgnoreCase));
        // When the Invisible flag already matches the requested state, nothing is modified and
        // false is returned.
        if (attribute is null || attribute.IsHidden == !show) return false;
        tr.Modify(insert, owner);
        attribute.Modes = show
            ? attribute.Modes & ~AttributeModes.Invisible
            : attribute.Modes | AttributeModes.Invisible;
        return true;
    }

    private static (Vector3d Insertion, Vector3d U, Vector3d V)? LogoPlacement(Insert insert, double width, double height)
    {
        if (width <= 0.0 || height <= 0.0 || insert.Block is null) return null;
        // Only the first block transform is used to map the cell from block coordinates to drawing
        // coordinates.
        var transform = insert.GetBlockTransforms().First();
        var (left, bottom, right, top) = ProjectStamp.LogoCell;
        // One scale factor for both axes keeps the aspect ratio. With the 48 × 11.6 cell, a 480 ×
        // 116 image gets scale 0.1 and fills the cell; a 480 × 480 image gets about 0.0242 and is
        // limited by the height.
        var scale = Math.Min((right - left) / width, (top - bottom) / height);
        var centerX = (left + right) / 2.0;
        var centerY = (bottom + top) / 2.0;
        // The insertion corner is offset by half the scaled size so the image sits centred in the
        // cell.
        var insertion = transform.Transform(new Vector3d(centerX - width * scale / 2.0, centerY - height * scale / 2.0, 0.0));
        return (insertion, transform.TransformVector(new Vector3d(scale, 0.0, 0.0)),
            transform.TransformVector(new Vector3d(0.0, scale, 0.0)));
    }

    /// <summary>
    /// Tamanho da imagem sem decodificar os pixels: só o cabeçalho. Nulo quando o arquivo não
    /// existe ou não é imagem.
    /// </summary>
    public static (int Width, int Height)? PixelSize(string path)
    {
        try
        {
            // SKCodec reads only the header, so the pixels are never decoded. A file it cannot
            // recognise yields a null codec and therefore a null size.
            if (!File.Exists(path)) return null; using var codec = SkiaSharp.SKCodec.Create(path);
            return codec is null ? null : (codec.Info.Width, codec.Info.Height);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Compara dois arquivos byte a byte; um destino igual à origem é reaproveitado em vez
    /// de receber sufixo.</summary>
    private static bool SameContent(string first, string second)
    {
        var firstInfo = new FileInfo(first); var secondInfo = new FileInfo(second);
        // The lengths are compared first, so files of different sizes are never read in full.
        return firstInfo.Length == secondInfo.Length
            && File.ReadAllBytes(first).AsSpan().SequenceEqual(File.ReadAllBytes(second).AsSpan());
    }
}

using SkiaSharp;
using System.Globalization;
using JalteTia.Core.Agents;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor.Input;
using JalteTia.Rendering.Text;

namespace JalteTia.Editor.Commands;

// Tela TextStyle (gerenciador de estilos de texto): à esquerda os campos do
// estilo, à direita a amostra do estilo SENDO EDITADO, desenhada pelo próprio
// motor de texto, com o nome da fonte que o motor realmente usa logo abaixo.

/// <summary>Tela TextStyle — gerenciador de estilos de texto.</summary>
public static partial class TextStyleDialog
{
    /// <summary>Nome do formulário.</summary>
    public const string FormName = "TextStyle";

    // Opção "(Um novo estilo)" do campo Nome.
    private const string NewChoice = "*novo";

    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    // Caracteres que um estilo novo não pode receber (regra conhecida do CAD).
    private static readonly char[] InvalidNameChars = ['<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`'];

    /// <summary>
    /// A chave da lista de fontes de um estilo: o prefixo de .shx com o arquivo
    /// (e a big font, se houver) ou o prefixo de sistema com a família canônica.
    /// </summary>
    public static string FontKey(TextStyle style)
    {
        if (style.IsShx)
        {
            // A stroke style with no file maps to the base .shx, so it matches the base entry in
            // the font list.
            var file = style.FontFile.Length > 0 ? style.FontFile : UmbrellaFonts.BaseShxName;
            return ShxKeyPrefix + (style.BigFontFile.Length > 0 ? file + "," + style.BigFontFile : file);
        }
        var family = style.TrueTypeFamily.Length > 0
            ? style.TrueTypeFamily
            : Path.GetFileNameWithoutExtension(style.FontFile);
        // The family is canonicalised first, then looked up from the file, then used as it stands,
        // so a key matches the list entry built from SystemFonts.Families.
        return SysKeyPrefix + (SystemFonts.Canonical(family) ?? SystemFonts.FamilyOf(style.FontFile) ?? family);
    }

    /// <summary>Grava na <paramref name="style"/> a fonte escolhida numa chave da lista.</summary>
    public static void ApplyFontKey(TextStyle style, string key)
    {
        if (key.StartsWith(ShxKeyPrefix, StringComparison.Ordinal))
        {
            // The split allows at most two parts, so only the first comma separates the main file
            // from the big font. Example: "…a.shx,big.shx" gives FontFile "a.shx" and BigFontFile
            // "big.shx".
            var parts = key[ShxKeyPrefix.Length..].Split(',', 2);
            style.FontFile = parts[0].Trim();
            style.BigFontFile = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            style.TrueTypeFamily = string.Empty;
            // Como no AutoCAD: um estilo .shx não tem Negrito/Itálico.
            style.Bold = false;
            style.Italic = false;
            return;
        }
        // A key without the system prefix is still treated as a family name.
        var family = key.StartsWith(SysKeyPrefix, StringComparison.Ordinal) ? key[SysKeyPrefix.Length..] : key;
        // A família é a DO SISTEMA; o arquivo vem do sistema ou, na falta dele, das fontes embarcadas.
        style.TrueTypeFamily = SystemFonts.Canonical(family) ?? family;
        // This prefers the installed file for the family and falls back to the bundled fonts.
        style.FontFile = SystemFonts.FileOf(style.TrueTypeFamily) ?? UmbrellaFonts.FileOf(style.TrueTypeFamily);
        style.BigFontFile = string.Empty;
        style.IsVertical = false;
    }

    private static string NewStyleName(Document doc)
    {
        // The loop stops at the first numbered name not already in the drawing.
        for (var i = 1; ; i++)
        {
            var n = Strings.TextStyleNewPrefix + i.ToString(CultureInfo.InvariantCulture);
            if (doc.TextStyles[n] is null) return n;
        }
    }

    /// <summary>O estilo que a tela descreve: um clone do estilo do desenho com o que se preencheu.</summary>
    public static TextStyle Edited(Document doc, FormValues v)
    {
        var name = v.Text(FieldName);
        var style = new TextStyle(name);
        var existing = doc.TextStyles[name];
        if (existing is not null) style.CopyFrom(existing);     // ficam os demais.

        // A fonte escolhida decide quando mudou; um estilo novo sem escolha recebe a fonte padrão.
        var font = v.Text(FieldFont);
        // The font field is applied only when it differs from the style's current key, ignoring
        // case. Re-applying an unchanged key would reset Bold/Italic on .shx styles and overwrite
        // the stored file with the system lookup.
        if (font.Length > 0 && !string.Equals(font, FontKey(style), StringComparison.OrdinalIgnoreCase))
            ApplyFontKey(style, font);
        else if (doc.TextStyles[name] is null)
            ApplyFontKey(style, "SystemFonts:" + Strings.DefaultFontFile);

        // This runs after the font step, so IsShx already reflects the chosen font and the check
        // boxes never turn on Bold/Italic for a stroke font.
        if (!style.IsShx)
        {
            // Negrito e Itálico só valem para TrueType.
            style.Bold = v.Check(FieldBold);
            style.Italic = v.Check(FieldItalic);
        }

        // Height is kept at zero or above; zero is the "varies" value noted on the field. The
        // previous value is the fallback when the field is not a number.
        style.FixedHeight = Math.Max(0, v.Number(FieldHeight, style.FixedHeight));
        // The width factor is held within the field's own bounds, 0.01 to 100, even if a value
        // arrives outside them.
        style.WidthFactor = Math.Clamp(v.Number(FieldWidth, style.WidthFactor), 0.01, 100.0);
        // The field is in degrees and the style stores radians. The fallback converts the stored
        // angle to degrees first, and the clamp to ±85° is applied in degrees. Example: 15° →
        // 0.2618 rad.
        style.ObliqueAngle = Math.Clamp(v.Number(FieldOblique, style.ObliqueAngle * 180.0 / System.Math.PI), -85.0, 85.0) * System.Math.PI / 180.0;
        return style;
    }

    /// <summary>Volta à tela os valores do estilo <paramref name="d"/>.</summary>
    private static IReadOnlyList<FormUpdate> Refreshed(TextStyle d) => new[]
    {
        new FormUpdate(FieldFont)   { Value = FontKey(d) },
        new FormUpdate(FieldBold)   { Value = FormField.Bool(d.Bold) },
        new FormUpdate(FieldItalic) { Value = FormField.Bool(d.Italic) },
        new FormUpdate(FieldHeight) { Value = FormField.Num(d.FixedHeight) },
        new FormUpdate(FieldWidth)  { Value = FormField.Num(d.WidthFactor) },
        new FormUpdate(FieldOblique){ Value = FormField.Num(Math.Round(d.ObliqueAngle * 180.0 / System.Math.PI, 4)) },
    };

    /// <summary>Monta o formulário do gerenciador sobre o nosso motor de texto.</summary>
    public static FormRequest Request(Document doc, SkiaTextEngine? engine)
    {
        // Esconde os estilos que só existem dentro do texto — ver TextStyle.IsInline.
        var styles = doc.TextStyles.Where(s => !s.IsInline)
                        .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Fallback order: the current style, then the first visible style, then a fresh style, so
        // the form always has a starting value.
        var current = doc.TextStyles[doc.Settings.CurrentTextStyleName]
                      ?? styles.FirstOrDefault()
                      ?? new TextStyle(Strings.DefaultFontFile);

        var choices = FontChoices(doc, engine);
        var request = new FormRequest
        {
            Name = FormName,
            Title = Strings.TitleTextStyle,
            AcceptLabel = Strings.TextStyleApply,             // Aplicar, não OK.
            HelpCommand = "_help _textstyle",
            Width = 860,
            PictureWidth = 380,
            Intro = Strings.TextStyleIntro,
            Picture = (v, space) => Preview(engine, Edited(doc, v), space),
            // Trocar o estilo no campo Nome traz os valores dele para a tela.
            Refresh = (v, changed) => changed == FieldName
                  ? (doc.TextStyles[v.Text(FieldName)] is { } s ? Refreshed(s) : Array.Empty<FormUpdate>())
                  : Array.Empty<FormUpdate>(),
            Validate = valid => valid.Text(FieldName).Length != 0 ? null! : Strings.TextStyleNameRequired,
            Fields = new[]
            {
                new FormField
                {
                    Key = FieldName, Label = Strings.TextStyleName,
                    Kind = FormFieldKind.Choice, Value = current.Name, Width = 300,
                    Options = [.. styles.Select(s => new FormOption(s.Name, s.Name)), new FormOption(NewChoice, Strings.TextStyleNewChoice)],
                    NewOption = new FormNewOption(
                        NewChoice,
                        Strings.TextStyleNewPromptFmt,
                        Strings.OK,
                        () => NewStyleName(doc),
                        text => Free(doc, text),
                        text => new FormOption(text.Trim(), text.Trim())),
                    Tip = Strings.TextStyleNameTip,
                },
                new FormField
                {
                    Key = FieldFont, Label = Strings.TextStyleFont,
                    Kind = FormFieldKind.Choice, Value = FontKey(current),
                    Options = choices, Width = 300,
                    Tip = Strings.TextStyleFontTip,
                    Note = SystemFonts.Families.Count.ToString(PtBr) + Strings.TextStyleFamiliesMeasured,
                },
                new FormField
                {
                    Key = FieldBold, Label = Strings.TextStyleBoldLabel, Kind = FormFieldKind.Check,
                    Value = FormField.Bool(current.Bold), Tip = Strings.TextStyleBoldTip,
                },
                new FormField
                {
                    Key = FieldItalic, Label = Strings.TextStyleItalicLabel, Kind = FormFieldKind.Check,
                    Value = FormField.Bool(current.Italic), Tip = Strings.TextStyleItalicTip,
                },
                new FormField
                {
                    Key = FieldHeight, Label = Strings.TextStyleHeight, Kind = FormFieldKind.Number,
                    Value = FormField.Num(current.FixedHeight), Minimum = 0, Decimals = 4, Width = 110,
                    Section = Strings.TextStyleFaceSection, Note = Strings.TextStyleZeroVaries,
                },
                new FormField
                {
                    Key = FieldWidth, Label = Strings.TextStyleWidth, Kind = FormFieldKind.Number,
                    Value = FormField.Num(current.WidthFactor), Minimum = 0.01, Maximum = 100, Step = 0.05, Decimals = 4, Width = 110,
                    Section = Strings.TextStyleFaceSection, Tip = Strings.TextStyleWidthTip,
                },
                new FormField
                {
                    Key = FieldOblique, Label = Strings.TextStyleOblique, Kind = FormFieldKind.Number,
                    Value = FormField.Num(Math.Round(current.ObliqueAngle * 180.0 / System.Math.PI, 4)),
                    Unit = Strings.DegreeSign, Minimum = -85, Maximum = 85, Step = 5, Decimals = 2, Width = 110,
                    Section = Strings.TextStyleFaceSection,
                },
            },
        };
        return request;
    }

    // A lista de escolha de fonte: as famílias do sistema, a .shx base, as .shx das
    // pastas da biblioteca e, no topo, as fontes dos estilos do desenho que ainda
    // não estejam na lista.
    public static List<FormOption> FontChoices(Document doc, SkiaTextEngine? engine)
    {
        var options = new List<FormOption>();
        // Keys compare ignoring case, so the same font reached by different routes shows once. The
        // first label added wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string key, string label)
        {
            if (seen.Add(key)) options.Add(new FormOption(key, label));
        }
        foreach (var family in SystemFonts.Families) Add(SysKeyPrefix + family, family);
        Add(ShxKeyPrefix + UmbrellaFonts.BaseShxName, Strings.TextStyleDefaultFontChoice);

        // De cada pasta da biblioteca .shx, os arquivos que existem.
        foreach (var folder in engine?.ShxLibrary.SearchPaths ?? Array.Empty<string>())
        {
            IEnumerable<string> files;
            // A search folder that vanished or is unreadable is skipped instead of aborting the
            // whole list.
            try { files = Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.shx") : Array.Empty<string>(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var file in files.Select(Path.GetFileName).OfType<string>().OrderBy(
                         static name => name, StringComparer.OrdinalIgnoreCase))
                Add(ShxKeyPrefix + file.ToLowerInvariant(), Path.GetFileNameWithoutExtension(file) + Strings.TextStyleFontSuffix);
        }

        var dynamic = new List<FormOption>();
        foreach (var existing in doc.TextStyles.Where(s => !s.IsInline))
        {
            var choice = FontKey(existing);
            // A bare .shx name in a drawing style may stand for the same file listed with an
            // extension. Both forms are checked against the list so the entry is not offered
            // twice. Keys with a big font (comma) are left as they are.
            var aliased = choice.StartsWith(ShxKeyPrefix, StringComparison.Ordinal)
                && !choice.EndsWith(Strings.TextStyleFileExtension, StringComparison.OrdinalIgnoreCase)
                && !choice.Contains(',', StringComparison.Ordinal)
                && !choice.EndsWith(UmbrellaFonts.ShxExtension, StringComparison.OrdinalIgnoreCase)
                    ? choice + Strings.TextStyleFileExtension
                    : choice;
            if (seen.Contains(choice) || seen.Contains(aliased)) continue;
            seen.Add(choice);
            dynamic.Add(new FormOption(choice, choice.StartsWith(ShxKeyPrefix, StringComparison.Ordinal)
                ? choice[ShxKeyPrefix.Length..] + Strings.TextStyleFontSuffix
                : choice[SysKeyPrefix.Length..] + Strings.TextStyleFontReplaceSuffix));
        }

        // Fonts used by the drawing but absent from the library go at the top of the list, in
        // drawing order.
        options.InsertRange(0, dynamic);

        return options;
    }

    private static string Free(Document doc, string typed)
    {
        // The name is checked in this order: empty, forbidden characters, then already in use. A
        // null result means the name is accepted.
        if (typed.Trim().Length == 0) return Strings.TextStyleNameRequired;
        if (typed.IndexOfAny(InvalidNameChars) >= 0) return Strings.InvalidName;
        return doc.TextStyles[typed.Trim()] is null ? null! : Strings.Existing;
    }

    /// <summary>O comando TEXTSTYLE: mostra a tela e aplica o estilo editado numa transação.</summary>
    public static async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        var valuesResult = await s.Ui.ShowFormAsync(Request(doc, s.TextMeasurer as SkiaTextEngine));
        var values = valuesResult;
        // A null result means the form was closed without applying, so nothing is changed.
        if (values is null) return;

        var style = Edited(doc, values);
        // This is read before Apply, so the transaction receives the previous state, or null for a
        // new style.
        var before = doc.TextStyles[style.Name];
        using var t = s.StartTransaction(Strings.TextStyle);
        StyleCommand.ApplyStyle(doc, t, before, style);
        t.Commit();
        s.WriteLine(Strings.TextStyle + " " + style.Name + Strings.DashSep + Summary(style));
    }

    private static string Summary(TextStyle d)
        => d.IsShx ? Strings.TextStyleSummaryShx + d.FontFile
                   : d.TrueTypeFamily + (d.Bold ? Strings.TextStyleBoldMark : "")
                                      + (d.Italic ? Strings.TextStyleItalicMark : "");

    /// <summary>A amostra do estilo editado, desenhada pelo motor de texto e encaixada
    /// na área, com o nome da fonte que o motor usa logo abaixo. Devolve um PNG.</summary>
    public static byte[]? Preview(
        SkiaTextEngine? engine, TextStyle style, FormPictureSpace space)
    {
        // Below 20 logical units there is no room for the margins and footer, so no picture is
        // returned.
        if (engine is null || space.Width < 20 || space.Height < 20) return null;

        // Pixel size follows the display scale, but never below half scale. Example: a 380×200
        // space at scale 2 gives a 760×400 surface, and every margin and font size below is
        // multiplied by the same factor.
        var factor = (float)Math.Max(space.Scale, 0.5);
        var w = (int)Math.Round(space.Width * factor);
        var h = (int)Math.Round(space.Height * factor);

        using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        if (surface is null)
            return null;
        var canvas = surface.Canvas;
        canvas.Clear(new SKColor(space.Paper));

        // Maiúsculas, minúsculas e algarismos, uma linha cada.
        string[] sample = { Strings.PreviewGlyphs, Strings.PreviewLower, Strings.PreviewDigits };

        using var face = SKTypeface.FromFamilyName("sans-serif") ?? SKTypeface.Default;

        // 1. A amostra, contida na área.
        using var path = new SKPath();
        // Each line is flipped (Y scale -1) into the engine's y-up text space and stacked 1.9 text
        // units apart. Letter height is 1.0, so the rule holds whatever the style's fixed height
        // is.
        for (var i = 0; i < sample.Length; i++)
        {
            // Linhas a 1.9 da altura da letra.
            engine.AppendText(path, new TextRun(sample[i], Matrix3d.Identity, 1.0,
                style.WidthFactor > 0 ? style.WidthFactor : 1.0, style.ObliqueAngle, style), SKMatrix.CreateScaleTranslation(1f, -1f, 0, i * 1.9f));
        }

        var titleHeight = 46f * factor;
        var margin = 18f * factor;
        var box = path.TightBounds;
        // An empty or degenerate box, for example all-blank sample strings, would divide by zero
        // in the fit, so in that case only the footer is drawn.
        if (!box.IsEmpty && box.Width > 0 && box.Height > 0)
        {
            // The path is fitted to the area left after the margins and the footer band, keeping
            // aspect: the smaller of the two ratios wins. The Min below caps the scale, so a short
            // sample is not blown up to fill the box.
            var scale = (float)Math.Min((w - 2 * margin) / box.Width, (h - titleHeight - 2 * margin) / box.Height);
            // Teto de 34 unidades lógicas por unidade do texto.
            scale = Math.Min(scale, 34f * factor);
            // This shifts the box's left edge to the margin and centres it vertically in the space
            // above the footer. The offsets are computed with the final scale, so they have to
            // come after the cap.
            path.Transform(SKMatrix.CreateScaleTranslation(scale, scale,
                margin - box.Left * scale,
                margin + (h - titleHeight - 2 * margin - box.Height * scale) / 2 - box.Top * scale));
            // Fill or stroke follows the engine's own stroke-font decision, not style.IsShx, so
            // the preview is painted the way the drawing paints it.
            var shx = engine.IsStrokeFont(style);     // a MESMA decisão do desenho
            using var ink = new SKPaint
            {
                IsAntialias = true,
                Color = new SKColor(space.Ink),
                Style = shx ? SKPaintStyle.Stroke : SKPaintStyle.Fill,
                StrokeWidth = Math.Max(1.2f * factor, scale * 0.07f),
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round,
            };
            canvas.DrawPath(path, ink);
        }

        // 2. Sob a amostra, o nome da fonte que o motor realmente usa; quando não é
        // a pedida, o rodapé diz o que se pediu e o que se desenha.
        var desc = engine.DescribeFont(style);
        var chosen = style.IsShx ? style.FontFile : style.TrueTypeFamily;
        // "Honest" means the engine draws the font that was asked for. For a stroke style it is
        // enough that the file name, without extension, appears in the description, with the base
        // .shx standing in for an empty file. For a system font the description must end with the
        // chosen family, or with the family the style's font file belongs to.
        var honest = style.IsShx
            ? desc.Contains(Path.GetFileNameWithoutExtension(chosen.Length > 0 ? chosen : UmbrellaFonts.BaseShxName), StringComparison.OrdinalIgnoreCase)
            : desc.EndsWith(chosen, StringComparison.OrdinalIgnoreCase)
              || (SystemFonts.FamilyOf(style.FontFile) is { } was && desc.EndsWith(was, StringComparison.OrdinalIgnoreCase));
        // The footer shows the engine's description with its known prefix removed, so that the
        // sample names the font as the user sees it in the list.
        var shown = desc.StartsWith(DescPrefixTt, StringComparison.Ordinal)
             ? Strings.TextStyleSummaryShx + desc[4..]
             : desc.StartsWith(DescPref, StringComparison.Ordinal)
                ? desc[9..]
                : desc;
        string source;
        // When the drawn font is not the requested one, the footer states both, and the warning
        // colour below is chosen from the same flag.
        if (!honest)
            source = $"(pedir \"{chosen}\" → da fonte do computador do desenho: “{shown}”.)";
        else
            source = style.IsShx
                ? Strings.TextStyleShxFontNote + shown[15..]
                : Strings.TextStyleImportedFontNote + shown;
        using var reading = new SKPaint
        {
            IsAntialias = true, Typeface = face,
            TextSize = 12.5f * factor,
            // Cinza quando a fonte é a pedida; cor de aviso quando não é.
            Color = new SKColor(honest ? space.Dim : space.Warn),
        };
        using var rule = new SKPaint { IsAntialias = false, Color = new SKColor(space.Dim).WithAlpha(70), StrokeWidth = 1 };
        canvas.DrawLine(margin, h - titleHeight, w - margin, h - titleHeight, rule);
        var y = h - titleHeight + 19 * factor;
        foreach (var it in WrapTwoLines(source, reading, w - 2 * margin))
        { canvas.DrawText(it, margin, y, reading); y += 16 * factor; }

        using var snap = surface.Snapshot();
        using var png = snap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    // Parte o texto em linhas que caibam na largura, quebrando entre palavras.
    private static IEnumerable<string> WrapTwoLines(string text, SKPaint paint, float maxWidth)
    {
        var line = "";
        foreach (var word in text.Split(' '))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            // A single word wider than maxWidth is still emitted on a line of its own. The number
            // of lines is not limited here.
            if (line.Length > 0 && paint.MeasureText(candidate) > maxWidth) { yield return line; line = word; continue; }
            line = candidate;
        }
        if (line.Length > 0) yield return line;
    }
}
